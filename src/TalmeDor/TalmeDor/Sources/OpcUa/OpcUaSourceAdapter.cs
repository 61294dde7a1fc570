using System.Globalization;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.OpcUa;
using ElviZo.Logging;
using OpcUa.StandIn;

namespace TalmeDor.Sources.OpcUa;

/// <summary>
/// OPC UA client source: keeps a session to the endpoint (health check on the server state,
/// reconnect when it fails), polls the selected nodes and publishes their values keyed by NodeId,
/// browses the address space from the root node and writes the Value of writable nodes.
/// </summary>
public sealed class OpcUaSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Read for health checks and connection tests. A value of 0 is reported as Running, and any
    /// other value as its number.
    /// </summary>
    private const string ServerStateNodeId = "i=2259";
    /// <summary>
    /// Objects deeper than this are not descended into, but variables at this depth are still
    /// listed.
    /// </summary>
    private const int MaxBrowseDepth = 10;

    private readonly IAviLogger _log;
    private readonly OpcUaSourceOptions _options;
    private UaSession? _session;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;

    public OpcUaSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true,
        })
    {
        // Without a logger, log output is discarded.
        _log = log?.ForRegion("OPCUA") ?? NullAviLogger.Instance;
        _options = OpcUaSourceOptions.From(definition);
    }

    protected override Task OnStartAsync(CancellationToken ct)
    {
        _runCts = new CancellationTokenSource();
        // Start returns at once. Connecting, health checks and polling run on a pool thread until
        // stop cancels.
        _runTask = Task.Run(() => RunAsync(_runCts.Token));
        return Task.CompletedTask;
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _runCts?.Cancel();
        if (_runTask != null)
        {
            // Waited out before the session is dropped, so no read runs on a disposed session.
            try { await _runTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _runCts?.Dispose();
        _runCts = null;
        _runTask = null;
        DropSession();
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.").ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Starts due, but opening a session pushes it one interval out, so the first check comes a
        // full interval after connecting.
        var nextHealthCheck = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_session == null)
                {
                    await SetConnectionStateAsync(SourceConnectionState.Connecting, $"Connecting to {_options.EndpointUrl}.").ConfigureAwait(false);
                    var session = await OpenSessionAsync(_options, ct).ConfigureAwait(false);
                    // Set only after the open succeeds. A failed open leaves it null, and the
                    // catch retries after ReconnectIntervalMs.
                    _session = session;
                    nextHealthCheck = DateTime.UtcNow.AddMilliseconds(_options.HealthCheckIntervalMs);
                    await SetConnectionStateAsync(SourceConnectionState.Connected, $"Connected to {_options.EndpointUrl}.").ConfigureAwait(false);
                    _log.Info($"[{SourceName}] Connected to {_options.EndpointUrl}.");
                    // A failed auto-browse is logged; the session and polling go on.
                    if (_options.AutoBrowse)
                    {
                        try { await PublishCatalogSnapshotAsync(await BrowseAsync(session, _options, ct).ConfigureAwait(false)).ConfigureAwait(false); }
                        catch (UaException ex) { _log.Warn($"[{SourceName}] Browsing from {_options.RootNodeId} failed: {ex.Message}"); }
                    }
                }

                if (DateTime.UtcNow >= nextHealthCheck)
                {
                    await ReadServerStateAsync(_session, ct).ConfigureAwait(false);
                    nextHealthCheck = DateTime.UtcNow.AddMilliseconds(_options.HealthCheckIntervalMs);
                }

                if (_options.SelectedNodeIds.Count > 0)
                {
                    var snapshot = await ReadNodesAsync(_session, _options.SelectedNodeIds, ct).ConfigureAwait(false);
                    // A read where no node is Good publishes nothing rather than an empty
                    // snapshot.
                    if (snapshot.Values.Count > 0) await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);
                }

                await Task.Delay(_options.PollIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any failure, a failed health check included, drops the session so the next pass
                // reconnects.
                DropSession();
                _log.Warn($"[{SourceName}] {ex.Message}");
                await SetConnectionStateAsync(SourceConnectionState.Disconnected, error: ex.Message).ConfigureAwait(false);
                try { await Task.Delay(_options.ReconnectIntervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private void DropSession()
    {
        // Exchange lets the run loop, stop and dispose drop the session concurrently with only one
        // disposal.
        var session = Interlocked.Exchange(ref _session, null);
        session?.Dispose();
    }

    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // Uses its own session, separate from the running one. Cancellation through ct propagates,
        // and every other failure becomes a failed result.
        try
        {
            using var session = await OpenSessionAsync(_options, ct).ConfigureAwait(false);
            var state = await ReadServerStateAsync(session, ct).ConfigureAwait(false);
            return new SourceTestResult
            {
                Success = true,
                Detail = $"Session opened to {_options.EndpointUrl}; server state {state}.",
                Capabilities = Capabilities,
                RoundTripMs = (int)(DateTime.UtcNow - started).TotalMilliseconds,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new SourceTestResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Answers from the cached catalog (the running source's auto-browse) unless a refresh
    /// is forced or none is cached; otherwise browses the server with this definition's settings
    /// (also for an unsaved source and with auto-browse off).</summary>
    protected override async Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        if (!forceRefresh && await GetCachedCatalogAsync(ct).ConfigureAwait(false) is { } cached) return cached;
        using var session = await OpenSessionAsync(_options, ct).ConfigureAwait(false);
        return await BrowseAsync(session, _options, ct).ConfigureAwait(false);
    }

    protected override async Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var session = _session;
        // Without a live session, the base behaviour answers.
        if (session == null) return await base.OnRefreshValuesAsync(itemIds, ct).ConfigureAwait(false);
        var ids = (itemIds ?? _options.SelectedNodeIds).ToList();
        var snapshot = await ReadNodesAsync(session, ids, ct).ConfigureAwait(false);
        // Only a read of all selected nodes (null ids) counts as a full snapshot.
        snapshot.FullSnapshot = itemIds == null;
        return snapshot;
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        var session = _session;
        if (session == null) return new SourceWriteResult { Success = false, Error = $"Source '{SourceName}' is not connected." };
        // The node is read first for its data type and writability. Only a Good, writable node is
        // written to, and conversion or OPC UA errors become failed results.
        try
        {
            var current = (await session.ReadAsync([request.ItemId], ct).ConfigureAwait(false))[0];
            if (current.StatusCode != "Good")
                return new SourceWriteResult { Success = false, Error = $"Node '{request.ItemId}': {current.StatusCode}." };
            if (!current.Writable)
                return new SourceWriteResult { Success = false, Error = $"Node '{request.ItemId}' is read-only." };

            var value = ConvertForWrite(request.Value, current.DataType);
            var status = await session.WriteAsync(request.ItemId, value, ct).ConfigureAwait(false);
            if (status != "Good")
                return new SourceWriteResult { Success = false, Error = $"Writing node '{request.ItemId}' failed: {status}." };

            // What is published is the converted value that was sent, not a value read back from
            // the server.
            var written = new SourceItemValue { ItemId = request.ItemId, Value = SourceValueData.FromObject(value), Timestamp = DateTimeOffset.UtcNow, TriggerDepth = request.TriggerDepth };
            await PublishValueChangedAsync(request.ItemId, written).ConfigureAwait(false);
            return new SourceWriteResult { Success = true, ReadBackValue = written };
        }
        catch (Exception ex) when (ex is UaException or FormatException or OverflowException or InvalidCastException)
        {
            return new SourceWriteResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Converts a written value to the node's OPC UA data type.</summary>
    private static object ConvertForWrite(SourceValueData value, string dataType)
    {
        // A null value is rejected as a FormatException, which OnWriteAsync reports as a failed
        // write.
        var raw = value.ToObject() ?? throw new FormatException("A value is required.");
        var inv = CultureInfo.InvariantCulture;
        if (raw is string s)
        {
            s = s.Trim();
            // Text is trimmed and parsed with the invariant culture, so "1.5" uses a point.
            // Boolean also takes "1" and "0", DateTime text is taken as UTC, out-of-range text
            // such as "70000" for Int16 throws OverflowException, and unlisted types are written
            // as the text.
            return dataType switch
            {
                "Boolean" => s == "1" || (s != "0" && bool.Parse(s)),
                "Int16" => short.Parse(s, inv),
                "UInt16" => ushort.Parse(s, inv),
                "Int32" => int.Parse(s, inv),
                "UInt32" => uint.Parse(s, inv),
                "Int64" => long.Parse(s, inv),
                "Float" => float.Parse(s, inv),
                "Double" => double.Parse(s, inv),
                "DateTime" => DateTime.Parse(s, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                _ => s,
            };
        }
        // Non-text values are converted. DateTime and unlisted types are written as invariant
        // text.
        return dataType switch
        {
            "Boolean" => Convert.ToBoolean(raw, inv),
            "Int16" => Convert.ToInt16(raw, inv),
            "UInt16" => Convert.ToUInt16(raw, inv),
            "Int32" => Convert.ToInt32(raw, inv),
            "UInt32" => Convert.ToUInt32(raw, inv),
            "Int64" => Convert.ToInt64(raw, inv),
            "Float" => Convert.ToSingle(raw, inv),
            "Double" => Convert.ToDouble(raw, inv),
            _ => Convert.ToString(raw, inv) ?? "",
        };
    }

    private async Task<UaSession> OpenSessionAsync(OpcUaSourceOptions options, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.EndpointUrl)) throw new InvalidOperationException("No endpoint URL is set.");
        // Credentials are passed only for AuthMode "Username" (any case).
        var useName = string.Equals(options.AuthMode, "Username", StringComparison.OrdinalIgnoreCase);
        return await UaSession.OpenAsync(options.EndpointUrl, options.SecurityMode,
            useName ? options.Username : null, useName ? options.Password : null, options.ConnectTimeoutMs, ct).ConfigureAwait(false);
    }

    private static async Task<string> ReadServerStateAsync(UaSession session, CancellationToken ct)
    {
        var state = (await session.ReadAsync([ServerStateNodeId], ct).ConfigureAwait(false))[0];
        if (state.StatusCode != "Good") throw new UaException($"Server state unreadable: {state.StatusCode}.");
        return Convert.ToInt32(state.Value, CultureInfo.InvariantCulture) == 0 ? "Running" : $"{state.Value}";
    }

    private async Task<SourceValuesSnapshot> ReadNodesAsync(UaSession session, List<string> nodeIds, CancellationToken ct)
    {
        var snapshot = BuildEmptyValuesSnapshot(true);
        // An empty list returns an empty snapshot without a server call.
        if (nodeIds.Count == 0) return snapshot;
        var values = await session.ReadAsync(nodeIds, ct).ConfigureAwait(false);
        for (var i = 0; i < nodeIds.Count; i++)
        {
            // Values line up with nodeIds by index. Nodes that are not Good are left out, so the
            // snapshot may hold fewer items than were asked for.
            if (values[i].StatusCode != "Good") continue;
            // The source timestamp is taken as UTC whatever its Kind.
            snapshot.Values.Add(new SourceItemValue
            {
                ItemId = nodeIds[i],
                Value = SourceValueData.FromObject(values[i].Value),
                Timestamp = new DateTimeOffset(DateTime.SpecifyKind(values[i].SourceTimestamp, DateTimeKind.Utc)),
            });
        }
        return snapshot;
    }

    private async Task<SourceCatalogSnapshot> BrowseAsync(UaSession session, OpcUaSourceOptions options, CancellationToken ct)
    {
        var catalog = BuildEmptyCatalogSnapshot();
        // The root is marked visited up front so a reference back to it is not browsed again.
        var visited = new HashSet<string>(StringComparer.Ordinal) { options.RootNodeId };
        await BrowseNodeAsync(session, options, options.RootNodeId, "", 0, visited, catalog.Items, ct).ConfigureAwait(false);
        catalog.Detail = $"{catalog.Items.Count} variables under {options.RootNodeId}.";
        return catalog;
    }

    private static async Task BrowseNodeAsync(UaSession session, OpcUaSourceOptions options, string nodeId, string path, int depth,
        HashSet<string> visited, List<SourceItemDescriptor> items, CancellationToken ct)
    {
        var references = await session.BrowseAsync(nodeId, ct).ConfigureAwait(false);
        // The namespace filter applies to listed variables only. Objects in any namespace are
        // still descended into.
        var variables = references.Where(r => r.NodeClass == "Variable" && IsInNamespaceFilter(r.NodeId, options.NamespaceIndexesFilter)).ToList();
        // All variables of a node are read in one call, and the results line up with the variables
        // by index.
        var values = variables.Count > 0 ? await session.ReadAsync(variables.Select(v => v.NodeId).ToList(), ct).ConfigureAwait(false) : [];
        for (var i = 0; i < variables.Count; i++)
        {
            items.Add(new SourceItemDescriptor
            {
                Id = variables[i].NodeId,
                DisplayName = variables[i].DisplayName,
                Path = $"{path}/{variables[i].BrowseName}",
                Kind = SourceItemKind.Variable,
                ValueType = ToValueType(values[i].DataType),
                Access = values[i].Writable ? SourceItemAccess.ReadWrite : SourceItemAccess.Read,
                IsBrowsable = true,
                SupportsMonitoring = true,
                Metadata = { ["DataType"] = values[i].DataType },
            });
        }
        if (depth >= MaxBrowseDepth) return;
        // visited.Add both skips objects seen before and marks new ones, so cycles and shared
        // objects are browsed once, under the path first reached.
        foreach (var child in references.Where(r => r.NodeClass == "Object" && visited.Add(r.NodeId)))
            await BrowseNodeAsync(session, options, child.NodeId, $"{path}/{child.BrowseName}", depth + 1, visited, items, ct).ConfigureAwait(false);
    }

    /// <summary>An empty filter takes every namespace; a NodeId without "ns=" is in namespace 0.</summary>
    private static bool IsInNamespaceFilter(string nodeId, HashSet<ushort> filter)
    {
        if (filter.Count == 0) return true;
        ushort ns = 0;
        if (nodeId.StartsWith("ns=", StringComparison.Ordinal))
        {
            var end = nodeId.IndexOf(';');
            // "ns=2;s=Tank" is in namespace 2. A prefix without ';' or without a number excludes
            // the node.
            if (end < 0 || !ushort.TryParse(nodeId.AsSpan(3, end - 3), out ns)) return false;
        }
        return filter.Contains(ns);
    }

    /// <summary>
    /// UInt32 maps to Int64 because its range exceeds Int32. Unknown types are shown as strings.
    /// </summary>
    private static SourceValueType ToValueType(string dataType) => dataType switch
    {
        "Boolean" => SourceValueType.Bool,
        "SByte" or "Byte" or "Int16" or "UInt16" or "Int32" => SourceValueType.Int32,
        "UInt32" or "Int64" or "UInt64" => SourceValueType.Int64,
        "Float" or "Double" => SourceValueType.Double,
        "DateTime" => SourceValueType.DateTimeOffset,
        _ => SourceValueType.String,
    };

    protected override Task OnDisposeAsync()
    {
        DropSession();
        return Task.CompletedTask;
    }
}
