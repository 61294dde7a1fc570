using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources;

/// <summary>
/// Base of every source adapter. The public members check the capabilities and call the
/// <c>On…</c> overrides; published values are kept in a per-source cache (which the default read
/// and refresh answer from) and raised as <see cref="ValuesPublished"/>. Browse and test work
/// without a start, so the GUI can use them on unsaved sources.
/// </summary>
public abstract class SourceAdapterBase : ISourceAdapter
{
    private readonly ConcurrentDictionary<string, SourceItemValue> _valueCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _stateLock = new();
    private SourceCatalogSnapshot? _catalog;
    private string? _stateMessage;
    private volatile bool _started;

    protected SourceAdapterBase(SourceDto definition, SourceCapabilities capabilities)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        Capabilities = capabilities ?? new SourceCapabilities();
    }

    public SourceDto Definition { get; }
    public Guid SourceId => Definition.Id;
    public string SourceName => Definition.Name;
    public SourceCapabilities Capabilities { get; }
    public SourceConnectionState ConnectionState { get; private set; } = SourceConnectionState.Stopped;

    public event Action<ISourceAdapter, SourceValuesSnapshot>? ValuesPublished;
    public event Action<ISourceAdapter, SourceConnectionState, string?>? ConnectionStateChanged;

    /// <summary>
    /// _started is set before OnStartAsync runs, so a second call during start returns at once. A
    /// failed start clears it again, so the source can be started anew.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_started) return;
        _started = true;
        try
        {
            await OnStartAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _started = false;
            await SetConnectionStateAsync(SourceConnectionState.Error, error: ex.Message).ConfigureAwait(false);
            throw;
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!_started) return;
        try
        {
            await OnStopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // _started is cleared even when OnStopAsync throws, so a later StartAsync is not
            // blocked.
            _started = false;
        }
    }

    public Task<SourceTestResult> TestConnectionAsync(CancellationToken ct = default) => OnTestConnectionAsync(ct);

    public async Task<SourceCatalogSnapshot?> BrowseCatalogAsync(bool forceRefresh, CancellationToken ct = default)
    {
        // Without the capability, null is returned and the stored catalog is left as it was.
        if (!Capabilities.CanBrowseCatalog) return null;
        var catalog = await OnBrowseCatalogAsync(forceRefresh, ct).ConfigureAwait(false);
        // A null from the override keeps the previously stored catalog.
        if (catalog != null) _catalog = catalog;
        return catalog;
    }

    public async Task<SourceValuesSnapshot?> RefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct = default)
    {
        var snapshot = await OnRefreshValuesAsync(itemIds, ct).ConfigureAwait(false);
        // A refreshed snapshot also goes through the cache and the ValuesPublished event.
        if (snapshot != null) await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Unsupported operations return a failed result instead of throwing.
    /// </summary>
    public Task<SourceReadResult> ReadAsync(SourceReadRequest request, CancellationToken ct = default) =>
        Capabilities.CanReadValues
            ? OnReadAsync(request, ct)
            : Task.FromResult(new SourceReadResult { Success = false, Error = "Reading values is not supported by this source." });

    public Task<SourceWriteResult> WriteAsync(SourceWriteRequest request, CancellationToken ct = default) =>
        Capabilities.CanWriteValues
            ? OnWriteAsync(request, ct)
            : Task.FromResult(new SourceWriteResult { Success = false, Error = "Writing values is not supported by this source." });

    public Task<SourceCommandResult> ExecuteAsync(SourceCommandRequest request, CancellationToken ct = default) =>
        Capabilities.CanExecuteCommands
            ? OnExecuteAsync(request, ct)
            : Task.FromResult(new SourceCommandResult { Success = false, Error = "Commands are not supported by this source." });

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            // OnDisposeAsync runs even when stopping throws.
            await OnDisposeAsync().ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }
    }

    protected abstract Task OnStartAsync(CancellationToken ct);
    protected abstract Task OnStopAsync(CancellationToken ct);
    protected abstract Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct);

    protected virtual Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct) =>
        Task.FromResult<SourceCatalogSnapshot?>(BuildEmptyCatalogSnapshot());

    /// <summary>By default answers from the value cache; null ids mean every cached item.</summary>
    protected virtual Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        // Only a request for all ids gives a full snapshot. Ids with no cached value are left out
        // rather than returned empty.
        var snapshot = BuildEmptyValuesSnapshot(itemIds == null);
        var ids = itemIds ?? (IReadOnlyCollection<string>)_valueCache.Keys.ToList();
        foreach (var id in ids)
        {
            if (TryGetCachedValue(id, out var value)) snapshot.Values.Add(value);
        }
        return Task.FromResult<SourceValuesSnapshot?>(snapshot);
    }

    /// <summary>By default answers with the item's value from a refresh of that item (by default, the cache).</summary>
    protected virtual async Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        var snapshot = await OnRefreshValuesAsync([request.ItemId], ct).ConfigureAwait(false);
        // Item ids match ignoring case, as the cache keys do.
        var value = snapshot?.Values.FirstOrDefault(v => string.Equals(v.ItemId, request.ItemId, StringComparison.OrdinalIgnoreCase));
        return value != null
            ? new SourceReadResult { Success = true, ItemValue = value }
            : new SourceReadResult { Success = false, Error = $"No value for item '{request.ItemId}'." };
    }

    protected virtual Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct) =>
        Task.FromResult(new SourceWriteResult { Success = false, Error = "Writing values is not supported by this source." });

    protected virtual Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct) =>
        Task.FromResult(new SourceCommandResult { Success = false, Error = "Commands are not supported by this source." });

    protected virtual Task OnDisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Records the connection state and tells the host when it changed. Safe from any thread and
    /// never throws, so it can be called from background loops and without await.
    /// </summary>
    protected Task SetConnectionStateAsync(SourceConnectionState state, string? detail = null, string? error = null, DateTimeOffset? lastSuccessfulIoUtc = null)
    {
        var message = error ?? detail;
        lock (_stateLock)
        {
            // Only a change of state or message is reported. Repeated calls with the same pair
            // raise nothing.
            if (state == ConnectionState && message == _stateMessage) return Task.CompletedTask;
            ConnectionState = state;
            _stateMessage = message;
        }
        // The event is raised after the lock is released, so handlers never run while holding
        // _stateLock.
        Raise(() => ConnectionStateChanged?.Invoke(this, state, message));
        return Task.CompletedTask;
    }

    /// <summary>Merges the values into the cache and hands the snapshot to the host.</summary>
    protected Task PublishValuesSnapshotAsync(SourceValuesSnapshot snapshot)
    {
        foreach (var value in snapshot.Values)
        {
            // A value without its own timestamp takes the snapshot's. The value replaces any
            // cached one for the same id, with ids compared ignoring case.
            if (value.Timestamp == default) value.Timestamp = snapshot.Timestamp;
            _valueCache[value.ItemId] = value;
        }
        Raise(() => ValuesPublished?.Invoke(this, snapshot));
        return Task.CompletedTask;
    }

    protected Task PublishValueChangedAsync(string itemId, SourceItemValue value)
    {
        value.ItemId = itemId;
        var snapshot = BuildEmptyValuesSnapshot(false);
        snapshot.Values.Add(value);
        return PublishValuesSnapshotAsync(snapshot);
    }

    /// <summary>Publishes every cached value again, so consumers get the last-known values after a reconnect.</summary>
    protected Task PublishCacheValuesAsync()
    {
        var snapshot = BuildEmptyValuesSnapshot(true);
        snapshot.Values.AddRange(_valueCache.Values);
        // An empty cache publishes nothing.
        return snapshot.Values.Count == 0 ? Task.CompletedTask : PublishValuesSnapshotAsync(snapshot);
    }

    protected Task PublishCatalogSnapshotAsync(SourceCatalogSnapshot snapshot)
    {
        _catalog = snapshot;
        return Task.CompletedTask;
    }

    protected Task<SourceCatalogSnapshot?> GetCachedCatalogAsync(CancellationToken ct) => Task.FromResult(_catalog);

    /// <summary>The last published value of the item, marked as coming from the cache.</summary>
    protected bool TryGetCachedValue(string itemId, [MaybeNullWhen(false)] out SourceItemValue value)
    {
        if (!_valueCache.TryGetValue(itemId, out var cached))
        {
            value = null;
            return false;
        }
        // A new instance is returned, so marking it FromCache leaves the cached entry unchanged.
        value = new SourceItemValue
        {
            ItemId = cached.ItemId,
            Value = cached.Value,
            Timestamp = cached.Timestamp,
            FromCache = true,
            TriggerDepth = cached.TriggerDepth,
        };
        return true;
    }

    protected SourceCatalogSnapshot BuildEmptyCatalogSnapshot() =>
        new() { SourceId = SourceId, RefreshedAt = DateTimeOffset.UtcNow, Items = new() };

    protected SourceValuesSnapshot BuildEmptyValuesSnapshot(bool fullSnapshot) =>
        new() { SourceId = SourceId, Timestamp = DateTimeOffset.UtcNow, FullSnapshot = fullSnapshot, Values = new() };

    protected void EnsureStarted()
    {
        if (!_started) throw new InvalidOperationException($"Source '{SourceName}' is not started.");
    }

    private static void Raise(Action raise)
    {
        try { raise(); } catch { /* a failing subscriber must not break the adapter */ }
    }
}
