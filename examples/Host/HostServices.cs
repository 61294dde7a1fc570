/*
 * Runs source plug-ins inside one console process and answers the GUI's IPC requests there without
 * a separate service. HostServices builds the shared pieces first (the logger, a SourceManager and
 * an InProcessIpcClient over it) and registers them by interface type. Only after that does it ask
 * each plug-in definition for its adapter factory, so plug-ins can fetch the logger and IPC client
 * through GetService. SourceManager keeps one adapter per source id, creates adapters through
 * HostServices.CreateAdapter and re-raises their events. InProcessIpcClient sends upserts to that
 * manager and runs browse and test on throwaway adapters. ValueText converts values between
 * printed text and SourceValueData.
 */
using System.Globalization;
using System.Reflection;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Services.Ipc;
using TalmeDor.Rules.Runtime;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Host;

/// <summary>Log lines go to standard error, so standard output holds values and states.</summary>
public sealed class ConsoleLogger(string? region = null) : IAviLogger
{
    /// <summary>
    /// A per-call area overrides the logger's region, and with neither set no bracket prefix is
    /// written; e.g. Info("net", "up") on a logger for region "io" prints "[net] up".
    /// </summary>
    private void Write(string level, string? area, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {((area ?? region) is { } a ? $"[{a}] " : "")}{message}");

    public void Debug(string message) => Write("DBG", null, message);
    public void Info(string message) => Write("INF", null, message);
    public void Info(string region, string message) => Write("INF", region, message);
    public void Warn(string message) => Write("WRN", null, message);
    public void Warn(string region, string message) => Write("WRN", region, message);
    public void Error(string message) => Write("ERR", null, message);
    public void Error(Exception ex, string message) => Write("ERR", null, $"{message}: {ex.Message}");
    public void Error(string message, Exception ex) => Write("ERR", null, $"{message}: {ex.Message}");
    public void Error(string region, string message) => Write("ERR", region, message);
    public void Error(string region, Exception ex, string message) => Write("ERR", region, $"{message}: {ex.Message}");
    /// <summary>
    /// Calls on the returned logger that take no region carry the given region.
    /// </summary>
    public IAviLogger ForRegion(string region) => new ConsoleLogger(region);
}

/// <summary>
/// The services the host hands to the plug-ins: the logger, the source manager and the IPC client.
/// </summary>
public sealed class HostServices : IServiceProvider
{
    /// <summary>
    /// Lookups match the exact registered interface type, so asking for SourceManager or any other
    /// unregistered type yields null.
    /// </summary>
    private readonly Dictionary<Type, object> _services = new();

    public HostServices(IAviLogger logger)
    {
        Logger = logger;
        // The manager receives this half-built host, but it only calls CreateAdapter later, which
        // needs Factories to be assigned first.
        Sources = new SourceManager(this);
        Ipc = new InProcessIpcClient(Sources);
        _services[typeof(IAviLogger)] = logger;
        _services[typeof(ISourceManager)] = Sources;
        _services[typeof(IIpcClient)] = Ipc;
        // Plug-in definitions are looked up only in the assembly that declares IIpcClient.
        Plugins = FindPluginDefinitions(typeof(IIpcClient).Assembly);
        // The storage factory is appended last, so a plug-in factory that claims the same source
        // type wins in CreateAdapter's first-match search.
        Factories = Plugins.Select(p => p.CreateAdapterFactory(this)).Append(new StorageSourceAdapterFactory()).ToList();
    }

    public IAviLogger Logger { get; }
    public SourceManager Sources { get; }
    public IIpcClient Ipc { get; }
    public IReadOnlyList<ISourcePluginDefinition> Plugins { get; }
    public IReadOnlyList<ISourceAdapterFactory> Factories { get; }

    public object? GetService(Type serviceType) => _services.GetValueOrDefault(serviceType);

    /// <summary>The public, non-abstract plug-in definitions of the assembly, created as the GUI and the service do.</summary>
    public static IReadOnlyList<ISourcePluginDefinition> FindPluginDefinitions(Assembly assembly)
    {
        // The array is nullable because ReflectionTypeLoadException.Types holds null for each type
        // that failed to load; the pattern below drops those nulls.
        Type?[] types;
        // Types built on WPF cannot be loaded here; the plug-in definitions are not among them.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        // Each matching type needs a public parameterless constructor, or Activator throws and the
        // host constructor fails; the ordinal sort keeps the plug-in order stable.
        return types
            .Where(t => t is { IsPublic: true, IsAbstract: false } && typeof(ISourcePluginDefinition).IsAssignableFrom(t))
            .Select(t => (ISourcePluginDefinition)Activator.CreateInstance(t!)!)
            .OrderBy(p => p.SourceTypeId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A source type no factory accepts throws here, and SendAsync turns that into an Error
    /// response.
    /// </summary>
    public ISourceAdapter CreateAdapter(SourceDto source) =>
        (Factories.FirstOrDefault(f => f.CanCreate(source.SourceType))
            ?? throw new InvalidOperationException($"No plug-in creates sources of type '{source.SourceType}'."))
        .Create(source);
}

/// <summary>The service's registry of sources: one running adapter per saved source.</summary>
public sealed class SourceManager(HostServices host) : ISourceManager
{
    /// <summary>
    /// Every access to the dictionary takes lock(_adapters), while the semaphore serialises whole
    /// upserts whose awaited dispose and start could not run inside a lock statement.
    /// </summary>
    private readonly Dictionary<Guid, ISourceAdapter> _adapters = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public HostServices Host => host;

    public event Action<ISourceAdapter, SourceValuesSnapshot>? ValuesPublished;
    public event Action<ISourceAdapter, SourceConnectionState, string?>? ConnectionStateChanged;

    public IReadOnlyList<ISourceAdapter> Adapters
    {
        // The returned copy lets callers iterate while upserts change the dictionary.
        get { lock (_adapters) return _adapters.Values.ToList(); }
    }

    /// <summary>
    /// When several adapters share a name regardless of case, the first one in dictionary order is
    /// returned.
    /// </summary>
    public ISourceAdapter? Find(string name) =>
        Adapters.FirstOrDefault(a => string.Equals(a.SourceName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Creates the source's adapter, replacing (stopping) a running one with the same id, and starts it when enabled.</summary>
    public async Task<ISourceAdapter> UpsertAsync(SourceDto source, CancellationToken ct = default)
    {
        // The adapter is created before taking the semaphore, so a failed creation leaves the
        // registry unchanged.
        var adapter = host.CreateAdapter(source);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ISourceAdapter? old;
            lock (_adapters)
            {
                // The remove and insert happen under one lock, so readers never see the id
                // missing.
                _adapters.Remove(source.Id, out old);
                _adapters[source.Id] = adapter;
            }
            if (old != null) await old.DisposeAsync().ConfigureAwait(false);
            // The forwarders read the manager's events at the moment an adapter raises them, so
            // handlers subscribed later still receive values.
            adapter.ValuesPublished += (a, s) => ValuesPublished?.Invoke(a, s);
            adapter.ConnectionStateChanged += (a, s, m) => ConnectionStateChanged?.Invoke(a, s, m);
            // A disabled source is registered but not started; if StartAsync throws, the adapter
            // stays registered and the finally block still releases the semaphore.
            if (source.Enabled) await adapter.StartAsync(ct).ConfigureAwait(false);
            return adapter;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task StopAllAsync()
    {
        // Adapters from a snapshot are disposed one at a time, in snapshot order, before the
        // dictionary is cleared.
        foreach (var adapter in Adapters) await adapter.DisposeAsync().ConfigureAwait(false);
        lock (_adapters) _adapters.Clear();
    }

    public IEnumerable<SourceDto> GetDefinitions() => Adapters.Select(a => a.Definition);

    /// <summary>
    /// Get runs before any task exists, so an unknown id throws KeyNotFoundException from the call
    /// itself.
    /// </summary>
    public Task<SourceCatalogSnapshot?> GetCatalogAsync(Guid sourceId, bool forceRefresh, CancellationToken ct) =>
        Get(sourceId).BrowseCatalogAsync(forceRefresh, ct);

    public Task<SourceWriteResult> WriteAsync(Guid sourceId, SourceWriteRequest req, CancellationToken ct) =>
        Get(sourceId).WriteAsync(req, ct);

    private ISourceAdapter Get(Guid id)
    {
        lock (_adapters)
            return _adapters.TryGetValue(id, out var a) ? a : throw new KeyNotFoundException($"Source {id} is not configured.");
    }
}

/// <summary>
/// The GUI's IPC channel, answered in process: upsert goes to the source manager; browse and test
/// run on a temporary adapter, since the source may be unsaved.
/// </summary>
public sealed class InProcessIpcClient(SourceManager sources) : IIpcClient
{
    public async Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request, CancellationToken ct = default)
    {
        try
        {
            // The null-forgiving operator assumes IpcPayload.As yields a payload of the command's
            // request type.
            object payload = request.Command switch
            {
                IpcCommand.UpsertSource => await Upsert(IpcPayload.As<UpsertSourceRequest>(request.Payload)!, ct),
                IpcCommand.BrowseSourceCatalog => await Browse(IpcPayload.As<BrowseSourceCatalogRequest>(request.Payload)!, ct),
                IpcCommand.TestSourceConnection => await Test(IpcPayload.As<TestSourceConnectionRequest>(request.Payload)!, ct),
                _ => throw new NotSupportedException($"Command {request.Command} is not supported."),
            };
            return new IpcResponseEnvelope { Code = IpcResultCode.Success, Payload = payload };
        }
        catch (Exception ex)
        {
            // Every exception, including unsupported commands and cancellation, becomes an Error
            // envelope, so SendAsync keeps the interface's promise of a non-null response.
            return new IpcResponseEnvelope { Code = IpcResultCode.Error, ErrorMessage = ex.Message };
        }
    }

    private async Task<object> Upsert(UpsertSourceRequest request, CancellationToken ct)
    {
        await sources.UpsertAsync(request.Source, ct);
        // The upsert answers with the source definition it received.
        return request.Source;
    }

    private async Task<object> Browse(BrowseSourceCatalogRequest request, CancellationToken ct)
    {
        // The temporary adapter is never registered or started, and await using disposes it after
        // browsing.
        await using var adapter = Temporary(request.Source);
        var catalog = await adapter.BrowseCatalogAsync(request.ForceRefresh, ct);
        // A null catalog gives Success false with an explanatory message rather than an error
        // envelope.
        return new BrowseSourceCatalogResponse { Success = catalog != null, Catalog = catalog, Error = catalog == null ? "Browsing is not supported by this source." : null };
    }

    private async Task<object> Test(TestSourceConnectionRequest request, CancellationToken ct)
    {
        await using var adapter = Temporary(request.Source);
        var result = await adapter.TestConnectionAsync(ct);
        return new TestSourceConnectionResponse { Success = result.Success, Detail = result.Detail, Error = result.Error };
    }

    /// <summary>
    /// Adapters are built through the host's factories without touching the manager's registry, so
    /// unsaved sources work.
    /// </summary>
    private ISourceAdapter Temporary(SourceDto source) => sources.Host.CreateAdapter(source);
}

/// <summary>
/// Name returns the first public static field whose value equals the argument, so of several alias
/// names for one number only one is printed; values with no matching field fall back to ToString.
/// </summary>
public static class ValueText
{
    /// <summary>The first declared name of an enum value (the parts' enums carry alias spellings).</summary>
    public static string Name<T>(T value) where T : struct, Enum =>
        typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => value.Equals(f.GetValue(null)))?.Name ?? value.ToString();

    /// <summary>A value as the host prints it: bytes as hex pairs, JSON raw, numbers invariant.</summary>
    public static string Format(SourceValueData? value) =>
        value?.ByteArrayValue != null ? value.StringValue ?? "" : Convert.ToString(value?.ToObject(), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// A value typed by the user: JSON when it starts with { or [, else text, also converted to the
    /// item's type when that is a number or a bool.
    /// </summary>
    public static SourceValueData Parse(string text, SourceValueType? type = null)
    {
        // Leading whitespace is ignored only for the check, and the untrimmed text goes to
        // FromJson; e.g. "  [1,2]" is parsed as JSON.
        if (text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[')) return SourceValueData.FromJson(text);
        // Without a type, or with any type other than these four, the text stays a string, so "42"
        // with no type is text.
        if (type is not (SourceValueType.Bool or SourceValueType.Int32 or SourceValueType.Int64 or SourceValueType.Double)) return SourceValueData.FromString(text);
        var value = RuleValueConverter.ConvertToSourceValueData(text, type.Value);
        // When the converter leaves StringValue unset, the user's original text is kept there.
        value.StringValue ??= text;
        return value;
    }
}
