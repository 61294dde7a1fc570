using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace TalmeDor.Sources.Http;

/// <summary>The HTTP client source: everything it does comes from <see cref="HttpSourceAdapterBase"/>.</summary>
public sealed class HttpClientSourceAdapter(SourceDto definition, IAviLogger log)
    : HttpSourceAdapterBase(definition, log, "HttpClient");
