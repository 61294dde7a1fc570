/*
 * Describes a signal-generator source plugin: it supplies a fixed type id, builds the adapter
 * factory and editor view model, and reads its icon from the assembly's embedded resources.
 */
using System;
using System.Linq;

namespace Norrelio.Plugin.SignalGenerator
{
    public class SignalGeneratorPluginDefinition : ElviZo.Contracts.Plugins.ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.signalgenerator";

        /// <summary>
        /// No caching, so each read of this property reloads the resource.
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        public TalmeDor.Sources.Abstractions.ISourceAdapterFactory CreateAdapterFactory(IServiceProvider sp)
        {
            return new Backend.SignalGeneratorSourceAdapterFactory(SourceTypeId);
        }

        public object CreateEditorViewModel(IServiceProvider sp, ElviZo.Contracts.Sources.SourceDto source)
        {
            // Falls back to null if the provider has no IIpcClient registered.
            var ipcClient = (Norrelio.Services.Ipc.IIpcClient)sp.GetService(typeof(Norrelio.Services.Ipc.IIpcClient));
            // A null source becomes a new SourceDto tagged with this plugin's type id.
            return new Frontend.ViewModels.SignalGeneratorSourceEditorViewModel(ipcClient, source ?? new ElviZo.Contracts.Sources.SourceDto { SourceType = SourceTypeId });
        }

        public Type EditorViewType => typeof(Frontend.Views.SignalGeneratorSourceEditorView);

        public ElviZo.Contracts.Plugins.PluginRuleIntegration RuleIntegration => null;

        private byte[] GetEmbeddedIconBytes()
        {
            var asm = GetType().Assembly;
            // Takes the first resource ending in "icon.png" ignoring case, so "Assets.Icon.PNG"
            // also matches.
            var name = asm.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith("icon.png", StringComparison.OrdinalIgnoreCase));
            // A missing resource or stream yields an empty array, not null.
            if (name == null) return Array.Empty<byte>();
            using var s = asm.GetManifestResourceStream(name);
            if (s == null) return Array.Empty<byte>();
            var buf = new byte[s.Length];
            s.Read(buf, 0, buf.Length);
            return buf;
        }
    }
}
