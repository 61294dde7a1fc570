/*
 * Registers the MQTT source type with the host by giving its id, its icon, a factory for source
 * adapters, and the editor view model and view. Services come from the supplied IServiceProvider,
 * and a missing logger falls back to a null logger. The type has no rule integration.
 */
using System;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Mqtt;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;

namespace Norrelio.Plugin.Mqtt
{
    public class MqttPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.mqtt";
        /// <summary>
        /// This is expression-bodied, so every access reads the embedded resource again and returns
        /// a new array.
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
            return new MqttSourceAdapterFactory(logger);
        }

        public object CreateEditorViewModel(IServiceProvider services, SourceDto source)
        {
            var ipcClient = (IIpcClient?)services.GetService(typeof(IIpcClient));
            // A null source gets a fresh DTO stamped with this plugin's type id, so the editor
            // always has an object to bind to.
            var dto = source ?? new SourceDto { SourceType = SourceTypeId };
            return new MqttSourceEditorViewModel(ipcClient!, dto);
        }

        public Type EditorViewType => typeof(MqttSourceEditorView);

        public PluginRuleIntegration? RuleIntegration => null;

        private byte[] GetEmbeddedIconBytes()
        {
            using var stream = GetType().Assembly
                .GetManifestResourceStream("Norrelio.Plugin.Mqtt.icon.png");
            // A missing resource gives an empty array rather than null.
            if (stream == null) return Array.Empty<byte>();
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
        }
    }
}
