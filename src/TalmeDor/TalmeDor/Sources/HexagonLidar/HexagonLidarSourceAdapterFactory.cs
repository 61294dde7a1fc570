/*
 * Lets the source host choose this adapter by type string, and builds one
 * HexagonLidarSourceAdapter per definition using the factory's logger.
 */
using System;
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace TalmeDor.Sources.HexagonLidar
{
    public class HexagonLidarSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly IAviLogger _log;

        public HexagonLidarSourceAdapterFactory(IAviLogger log)
        {
            _log = log;
        }

        public bool CanCreate(string sourceType)
        {
            // Matches the editor's SourceType regardless of case; a null type returns false.
            return string.Equals(sourceType, "norrelio.plugin.hexagonlidar", StringComparison.OrdinalIgnoreCase);
        }

        public ISourceAdapter Create(SourceDto definition)
        {
            return new HexagonLidarSourceAdapter(definition, _log);
        }
    }
}
