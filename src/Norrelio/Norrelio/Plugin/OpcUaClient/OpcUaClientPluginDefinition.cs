/*
 * Registers the OPC UA client as a source plugin. It supplies a fixed type id, an icon read from
 * an embedded resource, an adapter factory, and the editor view and view model pair. Services are
 * resolved from the given provider on each factory call.
 */
using System;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.OpcUa;

namespace Norrelio.Plugin.OpcUaClient
{
    public class OpcUaClientPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.opcuaclient";

        public byte[]? SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            // Falls back to the null logger when no IAviLogger is registered, so the adapter
            // factory never receives null.
            var logger = services.GetService(typeof(IAviLogger)) as IAviLogger ?? NullAviLogger.Instance;
            return new OpcUaSourceAdapterFactory(logger);
        }

        public object CreateEditorViewModel(IServiceProvider services, SourceDto source)
        {
            var ipcClient = services.GetService(typeof(IIpcClient)) as IIpcClient;
            // A null source means a new one; the editor starts from its default model and saves
            // it under the right source type.
            return new Norrelio.ViewModels.OpcUaSourceEditorViewModel(ipcClient, source);
        }

        public Type EditorViewType => typeof(Norrelio.Views.Editors.OpcUaSourceEditorView);

        public PluginRuleIntegration? RuleIntegration => null;

        private byte[] GetEmbeddedIconBytes()
        {
            // Each read of SourceImage reopens the resource, and a missing resource yields an
            // empty array rather than null.
            using var stream = GetType().Assembly.GetManifestResourceStream(
                "Norrelio.Plugin.OpcUaClient.icon.png");

            if (stream is null) return Array.Empty<byte>();

            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
