/*
 * Matches one configured plugin source type and builds DbLink source adapters from source
 * definitions, handing each adapter the logger given at construction.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.DbLink.Backend;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.DbLink.Backend
{
    public class DbLinkSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly string _pluginSourceType;
        private readonly IAviLogger _log;

        public DbLinkSourceAdapterFactory(string pluginSourceType, IAviLogger log)
        {
            _pluginSourceType = pluginSourceType;
            _log = log;
        }

        /// <summary>
        /// Case-insensitive, so a configured "dblink" also matches "DbLink"; null matches only when
        /// the configured type is null.
        /// </summary>
        public bool CanCreate(string sourceType)
            => string.Equals(sourceType, _pluginSourceType, StringComparison.OrdinalIgnoreCase);

        public ISourceAdapter Create(SourceDto definition)
        {
            // No type check is made here, and each call builds a new adapter.
            return new DbLinkSourceAdapter(definition, _log);
        }
    }
}
