using System;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;
using Norrelio.Plugin.ImageProcessors.Backend;
using Norrelio.Plugin.ImageProcessors.Frontend;

namespace Norrelio.Plugin.ImageProcessors
{
    /// <summary>
    /// Plugin definition for NorreLio ImageProcessors Source Type
    /// </summary>
    public class ImageProcessorsPluginDefinition : ISourcePluginDefinition
    {
        /// <summary>
        /// Source type ID
        /// </summary>
        public string SourceTypeId => "norrelio.plugin.imageprocessors";

        /// <summary>
        /// Get the embedded source image bytes
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        /// <summary>
        /// Create the adapter factory for runtime operations
        /// </summary>
        public TalmeDor.Sources.Abstractions.ISourceAdapterFactory CreateAdapterFactory(IServiceProvider sp)
        {
            // With a null provider or no registered logger, the factory receives a null logger.
            var logger = sp?.GetService(typeof(ElviZo.Logging.IAviLogger)) as ElviZo.Logging.IAviLogger;
            return new ImageProcessorsSourceAdapterFactory(logger);
        }

        /// <summary>
        /// Create the editor viewmodel for the UI
        /// </summary>
        public object CreateEditorViewModel(IServiceProvider sp, SourceDto source)
        {
            var ipcClient = sp?.GetService(typeof(IIpcClient)) as IIpcClient;
            // A null source is replaced by a new one tagged with this type's identifier, so the
            // editor always has a source to bind.
            return new ImageProcessorsSourceEditorViewModel(ipcClient, source ?? new SourceDto { SourceType = SourceTypeId }, SourceTypeId);
        }

        /// <summary>
        /// Editor view type (not UIType - must be a Type!)
        /// </summary>
        public Type EditorViewType => typeof(ImageProcessorsSourceEditorView);

        /// <summary>
        /// Optional: Plugin rule integration for rule UI extension
        /// </summary>
        public PluginRuleIntegration? RuleIntegration => null;

        private byte[] GetEmbeddedIconBytes()
        {
            try
            {
                // A missing icon resource yields an empty array rather than null, so callers
                // always get a non-null byte array.
                using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.ImageProcessors.icon.png");
                if (stream == null) return Array.Empty<byte>();
                var buf = new byte[stream.Length];
                // A single Read may return fewer bytes than requested; any unread tail stays zero.
                stream.Read(buf, 0, buf.Length);
                return buf;
            }
            catch
            {
                // Any failure reading the resource also yields an empty array, so the property
                // getter never throws.
                return Array.Empty<byte>();
            }
        }
    }
}
