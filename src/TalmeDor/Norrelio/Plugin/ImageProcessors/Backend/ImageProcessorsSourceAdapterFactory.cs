/*
 * Creates image-processor source adapters for one source type id, matched case-insensitively, and
 * hands each adapter the factory's logger, or a no-op logger when none was given.
 */
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace Norrelio.Plugin.ImageProcessors.Backend
{
    public class ImageProcessorsSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly IAviLogger _logger;

        public string SourceTypeId => "norrelio.plugin.imageprocessors";

        public ImageProcessorsSourceAdapterFactory(IAviLogger? logger = null)
        {
            _logger = logger ?? NullAviLogger.Instance;
        }

        public bool CanCreate(string sourceType)
        {
            return string.Equals(sourceType, SourceTypeId, StringComparison.OrdinalIgnoreCase);
        }

        public ISourceAdapter Create(SourceDto definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Declares catalog browsing, writes, commands and value notifications, which are the
            // operations the adapter overrides. A null definition throws before any adapter is
            // built.
            var capabilities = new SourceCapabilities
            {
                CanBrowseCatalog = true,
                CanWriteValues = true,
                CanExecuteCommands = true,
                CanNotifyValueChanges = true
            };

            return new ImageProcessorsSourceAdapter(definition, capabilities, _logger);
        }
    }
}
