/*
 * Registers the DbLink source type with the host by supplying its type id, an embedded icon, the
 * editor view type, and factories for the backend adapter and the editor view model. The factories
 * take the logger and the IPC client from the service provider they are given. It also describes
 * rule fields, so that the Table argument of the insert, update and delete commands gets a
 * drop-down filled from the dblink:tables collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using Norrelio.Plugin.DbLink.Backend;

namespace Norrelio.Plugin.DbLink;

public class DbLinkPluginDefinition : ISourcePluginDefinition
{
    /// <summary>
    /// The same id is passed to the adapter factory, so the definition and the backend share one
    /// source type identity.
    /// </summary>
    public string SourceTypeId => "norrelio.plugin.dblink";
    /// <summary>
    /// Each read runs LoadIcon again and copies the resource bytes anew, because nothing is cached.
    /// </summary>
    public byte[] SourceImage => LoadIcon();

    public Type EditorViewType => typeof(Frontend.DbLinkSourceEditorView);

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // When no logger is registered, the null logger is used, so the factory never receives a
        // null logger.
        var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new Backend.DbLinkSourceAdapterFactory(SourceTypeId, logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto definition)
    {
        // The as cast gives null when no IPC client is registered, and that null is passed to the
        // view model as is.
        var ipcClient = services.GetService(typeof(IIpcClient)) as IIpcClient;
        return new DbLinkSourceEditorViewModel(ipcClient, definition);
    }

    /// <summary>
    /// Each read builds a new integration object and a new descriptor list.
    /// </summary>
    public PluginRuleIntegration? RuleIntegration => new()
    {
        FieldDescriptors = new List<RuleFieldDescriptor>
        {
            new()
            {
                // The three descriptors differ only in TargetItemId; each one stores the chosen
                // table's Name as the Table argument and shows Schema as the subtitle.
                TargetItemId = "dblink:cmd:insert",
                ArgumentKey = "Table",
                EditorKind = RuleFieldEditorKind.DropdownWithEditor,
                HelperCollectionItemId = "dblink:tables",
                HelperDialogTitle = "Select Table",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Name",
                HelperSubtitleProperty = "Schema"
            },
            new()
            {
                TargetItemId = "dblink:cmd:update",
                ArgumentKey = "Table",
                EditorKind = RuleFieldEditorKind.DropdownWithEditor,
                HelperCollectionItemId = "dblink:tables",
                HelperDialogTitle = "Select Table",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Name",
                HelperSubtitleProperty = "Schema"
            },
            new()
            {
                TargetItemId = "dblink:cmd:delete",
                ArgumentKey = "Table",
                EditorKind = RuleFieldEditorKind.DropdownWithEditor,
                HelperCollectionItemId = "dblink:tables",
                HelperDialogTitle = "Select Table",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Name",
                HelperSubtitleProperty = "Schema"
            }
        }
    };

    private byte[] LoadIcon()
    {
        var assembly = typeof(DbLinkPluginDefinition).Assembly;
        // The resource name is the assembly's simple name followed by .icon.png.
        var resourceName = $"{assembly.GetName().Name}.icon.png";
        using var stream = assembly.GetManifestResourceStream(resourceName);
        // A missing resource gives an empty array, not null.
        if (stream == null) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
