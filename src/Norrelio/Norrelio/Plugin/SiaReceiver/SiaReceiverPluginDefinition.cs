/*
 * Registers the SIA receiver as a source plugin. It supplies the type id that the view model and
 * settings codec also write, an embedded icon, a factory for source adapters, the editor view and
 * view model pair, and rule-editor metadata. The host resolves services through the
 * IServiceProvider passed to each factory method. The class keeps no state of its own, so every
 * property getter builds its value fresh.
 */
using System;
using ElviZo.Contracts.Plugins;
using TalmeDor.Sources.Sia;
using TalmeDor.Sources.Abstractions;
using Norrelio.Services.Ipc;
using Norrelio.Views.Editors;
using Norrelio.ViewModels;
using ElviZo.Logging;

namespace Norrelio.Plugin.SiaReceiver
{
    /// <summary>
    /// SIA Receiver plugin definition.
    /// Implements ISourcePluginDefinition for the SIA DC-09 protocol.
    /// </summary>
    public class SiaReceiverPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.siareceiver";

        public byte[] SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            // Falls back to the no-op logger when no IAviLogger is registered, so the adapter
            // factory always receives a non-null logger.
            var logger = services.GetService(typeof(IAviLogger)) as IAviLogger 
                         ?? NullAviLogger.Instance;
                         
            return new SiaSourceAdapterFactory(logger);
        }

        public object? CreateEditorViewModel(IServiceProvider services, ElviZo.Contracts.Sources.SourceDto? source)
        {
            // If no IIpcClient is registered this yields null, and the view model's Save then
            // returns without sending anything.
            var ipcClient = services.GetService(typeof(IIpcClient)) as IIpcClient;
            return new SiaSourceEditorViewModel(ipcClient!, source);
        }

        public Type? EditorViewType => typeof(SiaSourceEditorView);

        /// <summary>
        /// A new object is built on every read. The two descriptors differ only in ArgumentKey, so
        /// the event-code lookup dialog is offered for either spelling of the argument.
        /// </summary>
        public PluginRuleIntegration? RuleIntegration => new()
        {
            FieldDescriptors = new() {
                new RuleFieldDescriptor
                {
                    TargetItemId = "SiaMessage",
                    ArgumentKey = "EventCode",
                    EditorKind = RuleFieldEditorKind.NumericWithLookup,
                    HelperCollectionItemId = "sia:eventCodes",
                    HelperDialogTitle = "Select SIA Event Code",
                    HelperDisplayProperty = "Code",
                    HelperValueProperty = "Code",
                    HelperSubtitleProperty = "Description"
                },
                new RuleFieldDescriptor
                {
                    TargetItemId = "SiaMessage",
                    ArgumentKey = "Event Code",
                    EditorKind = RuleFieldEditorKind.NumericWithLookup,
                    HelperCollectionItemId = "sia:eventCodes",
                    HelperDialogTitle = "Select SIA Event Code",
                    HelperDisplayProperty = "Code",
                    HelperValueProperty = "Code",
                    HelperSubtitleProperty = "Description"
                }
            }
        };

        private byte[] GetEmbeddedIconBytes()
        {
            var assembly = GetType().Assembly;
            using (var stream = assembly.GetManifestResourceStream("Norrelio.Plugin.SiaReceiver.icon.png"))
            {
                // A missing resource yields an empty icon rather than an exception.
                if (stream == null) return Array.Empty<byte>();
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }
    }
}
