/*
 * Builds ONVIF source adapters for one configured plugin source type: CanCreate matches a
 * requested type name against it, and Create wraps each source definition in a new
 * OnvifSourceAdapter with a fixed capability set and the factory's logger.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.Onvif.Backend
{
    public class OnvifSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly string _pluginSourceType;
        private readonly IAviLogger _logger;

        public OnvifSourceAdapterFactory(string pluginSourceType, IAviLogger logger)
        {
            _pluginSourceType = pluginSourceType;
            _logger = logger;
        }

        public bool CanCreate(string sourceType)
        {
            // Matching ignores case, so "onvif" and "ONVIF" both match. A null type matches only
            // when the configured type is also null.
            return string.Equals(sourceType, _pluginSourceType, StringComparison.OrdinalIgnoreCase);
        }

        public ISourceAdapter Create(SourceDto definition)
        {
            var capabilities = new SourceCapabilities
            {
                CanReadValues = false,
                CanWriteValues = true,
                CanBrowseCatalog = true,
                CanExecuteCommands = true
            };

            return new OnvifSourceAdapter(definition, capabilities, _logger);
        }
    }
}
