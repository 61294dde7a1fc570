/*
 * Builds an HttpClientSourceAdapter for the "norrelio.plugin.httpclient" source type, matched
 * ignoring case; each adapter gets the factory's logger.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Http;

public sealed class HttpClientSourceAdapterFactory(IAviLogger log) : ISourceAdapterFactory
{
    public bool CanCreate(string sourceType) =>
        string.Equals(sourceType, "norrelio.plugin.httpclient", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition) => new HttpClientSourceAdapter(definition, log);
}
