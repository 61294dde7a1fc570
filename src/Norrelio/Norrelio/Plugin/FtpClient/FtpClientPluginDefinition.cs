/*
 * Describes an FTP client source plugin to its host. It supplies a type id, an icon read from an
 * embedded resource, an adapter factory, an editor view model with its view type, and rule-field
 * descriptors. The factory and the view model both take their services from the provider passed
 * in, and both receive SourceTypeId so they share one id.
 */
using System;
using System.Collections.Generic;
using ElviZo.Logging;
using System.Runtime.Versioning;
using System.Reflection;
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Plugins;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.FtpClient
{
    public class FtpClientPluginDefinition : ISourcePluginDefinition
    {
        /// <summary>
        /// The same id goes to the adapter factory, to the editor view model, and into the
        /// SourceType of newly created DTOs.
        /// </summary>
        public string SourceTypeId => "norrelio.plugin.ftpclient";

        /// <summary>
        /// Expression-bodied, so every read opens the resource again and returns a new array.
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider sp)
        {
            // The factory is given whatever the provider returns for IAviLogger.
            var logger = (IAviLogger?)sp.GetService(typeof(IAviLogger));
            return new FtpClientSourceAdapterFactory(SourceTypeId, logger!, sp);
        }

        public object CreateEditorViewModel(IServiceProvider sp, SourceDto? source)
        {
            var ipcClient = (IIpcClient)sp.GetService(typeof(IIpcClient))!;
            // With no existing source, the editor starts from an empty DTO already stamped with
            // this plugin's type id.
            var dto = source ?? new SourceDto { SourceType = SourceTypeId };
            
            return new FtpClientSourceEditorViewModel(ipcClient, dto, SourceTypeId);
        }

        public System.Type EditorViewType => typeof(FtpClientSourceEditorView);

        /// <summary>
        /// A new object is built on every read. The upload and download items get matching helpers:
        /// "resultTag" picks from ftp:storage_tags and "folder" from ftp:remote_folders, each
        /// showing Name and storing Id.
        /// </summary>
        public PluginRuleIntegration RuleIntegration => new PluginRuleIntegration
        {
            FieldDescriptors = new List<RuleFieldDescriptor>
            {
                new RuleFieldDescriptor
                {
                    TargetItemId = "ftp:upload",
                    ArgumentKey = "resultTag",
                    EditorKind = RuleFieldEditorKind.ComboBoxWithHelperDialog,
                    HelperCollectionItemId = "ftp:storage_tags",
                    HelperDialogTitle = "Select Storage Point",
                    HelperDisplayProperty = "Name",
                    HelperValueProperty = "Id"
                },
                new RuleFieldDescriptor
                {
                    TargetItemId = "ftp:download",
                    ArgumentKey = "resultTag",
                    EditorKind = RuleFieldEditorKind.ComboBoxWithHelperDialog,
                    HelperCollectionItemId = "ftp:storage_tags",
                    HelperDialogTitle = "Select Storage Point",
                    HelperDisplayProperty = "Name",
                    HelperValueProperty = "Id"
                },
                new RuleFieldDescriptor
                {
                    TargetItemId = "ftp:upload",
                    ArgumentKey = "folder",
                    EditorKind = RuleFieldEditorKind.ComboBoxWithHelperDialog,
                    HelperCollectionItemId = "ftp:remote_folders",
                    HelperDialogTitle = "Select Remote Folder",
                    HelperDisplayProperty = "Name",
                    HelperValueProperty = "Id"
                },
                new RuleFieldDescriptor
                {
                    TargetItemId = "ftp:download",
                    ArgumentKey = "folder",
                    EditorKind = RuleFieldEditorKind.ComboBoxWithHelperDialog,
                    HelperCollectionItemId = "ftp:remote_folders",
                    HelperDialogTitle = "Select Remote Folder",
                    HelperDisplayProperty = "Name",
                    HelperValueProperty = "Id"
                }
            }
        };

        private byte[] GetEmbeddedIconBytes()
        {
            using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.FtpClient.icon.png");
            // A missing resource gives an empty icon instead of an exception.
            if (stream == null) return Array.Empty<byte>();
            // The buffer is sized to the resource's full length so one array holds the whole icon.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }
    }
}
