using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources.Abstractions;

/// <summary>
/// A running source as the service sees it. Values and state changes arrive as events; browse and
/// test work without a start.
/// </summary>
public interface ISourceAdapter : IAsyncDisposable
{
    Guid SourceId { get; }
    string SourceName { get; }
    SourceDto Definition { get; }
    SourceCapabilities Capabilities { get; }
    SourceConnectionState ConnectionState { get; }

    /// <summary>Raised with each published snapshot (also single value changes).</summary>
    event Action<ISourceAdapter, SourceValuesSnapshot>? ValuesPublished;
    /// <summary>Raised when the state, its detail or its error changes.</summary>
    event Action<ISourceAdapter, SourceConnectionState, string?>? ConnectionStateChanged;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task<SourceTestResult> TestConnectionAsync(CancellationToken ct = default);
    Task<SourceCatalogSnapshot?> BrowseCatalogAsync(bool forceRefresh, CancellationToken ct = default);
    /// <summary>Null ids ask for the default full refresh.</summary>
    Task<SourceValuesSnapshot?> RefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct = default);
    Task<SourceReadResult> ReadAsync(SourceReadRequest request, CancellationToken ct = default);
    Task<SourceWriteResult> WriteAsync(SourceWriteRequest request, CancellationToken ct = default);
    Task<SourceCommandResult> ExecuteAsync(SourceCommandRequest request, CancellationToken ct = default);
}

public interface ISourceAdapterFactory
{
    bool CanCreate(string sourceType);
    ISourceAdapter Create(SourceDto definition);
}

/// <summary>The service's registry of configured sources and their running adapters.</summary>
public interface ISourceManager
{
    IEnumerable<SourceDto> GetDefinitions();
    Task<SourceCatalogSnapshot?> GetCatalogAsync(Guid sourceId, bool forceRefresh, CancellationToken ct);
    Task<SourceWriteResult> WriteAsync(Guid sourceId, SourceWriteRequest req, CancellationToken ct);
}
