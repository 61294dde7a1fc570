/*
 * Turns a relational database into a generic graph data source, publishing its tables and stored
 * procedures as catalog items, values and commands. Schema discovery fills two cached lists that
 * are swapped whole under _cacheSync, and readers copy them under the same lock. The write and
 * stored-procedure executors receive lambdas that read the current lists, so every rediscovery
 * reaches them without rewiring. Starting runs one discovery and then launches a background loop
 * that rediscovers the schema and refreshes all values on an interval. Stopping or disposing
 * cancels that loop, waits a bounded time for it, and clears the provider's connection pools
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Norrelio.Plugin.DbLink.Backend.Operations;
using Norrelio.Plugin.DbLink.Backend.Schema;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources;

namespace Norrelio.Plugin.DbLink.Backend;

/// <summary>
/// Source adapter exposing a db connection schema as a generic graph data source.
/// </summary>
public sealed class DbLinkSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Built from the source definition in the constructor and shared by the schema service and all
    /// three executors, so they agree on provider and connection settings.
    /// </summary>
    private readonly DbLinkOptions         _options;
    private readonly SchemaDiscoveryService _schema;
    private readonly DbQueryExecutor       _queryExecutor;
    private readonly DbWriteExecutor       _writeExecutor;
    private readonly DbStoredProcExecutor  _spExecutor;
    private readonly IAviLogger            _log;

    /// <summary>
    /// Non-null exactly while the adapter is started; OnStartAsync uses it as the guard against a
    /// second start, and it is set and cleared only under _cacheSync.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task?                    _pollTask;
    /// <summary>
    /// Stamped after each successful discovery and each complete value refresh, and passed to every
    /// connection-state update so the host can show the last good I/O time.
    /// </summary>
    private DateTimeOffset?          _lastSuccessfulCommunicationUtc;
    /// <summary>
    /// Guards both the cached schema lists and the run state (_runCts, _pollTask), so start, stop
    /// and discovery never interleave on those fields.
    /// </summary>
    private readonly object          _cacheSync   = new();

    /// <summary>
    /// Replaced wholesale by discovery, never mutated in place, so a copy taken under the lock
    /// stays consistent while a new pass runs.
    /// </summary>
    private List<DbTableInfo>    _tables      = new();
    private List<DbStoredProcInfo> _storedProcs = new();
    private DateTimeOffset       _lastSchemaDiscoveryUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Value-change notification is declared unsupported, so consumers see changes only through the
    /// polling refresh and explicit reads.
    /// </summary>
    public DbLinkSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog        = true,
            CanReadValues           = true,
            CanWriteValues          = true,
            CanExecuteCommands      = true,
            CanRefreshInBackground  = true,
            CanNotifyValueChanges   = false
        })
    {
        // Falls back to a null logger, so the many log calls below never need a null check.
        _log     = log?.ForRegion("DbLink") ?? NullAviLogger.Instance;
        _options = DbLinkOptions.From(definition);
        _schema  = new SchemaDiscoveryService(_options);
        _queryExecutor = new DbQueryExecutor(_options, _schema);
        // The lambda takes the lock each time it runs, so the executor always sees the list from
        // the latest discovery rather than the empty list that exists at construction.
        _writeExecutor = new DbWriteExecutor(_options, _schema, () =>
        {
            lock (_cacheSync) return _tables;
        });
        _spExecutor    = new DbStoredProcExecutor(_options, _schema, () =>
        {
            lock (_cacheSync) return _storedProcs;
        });
    }

    #region Lifecycle

    /// <summary>
    /// Delegates the probe to the schema service and wraps its success flag, error text and
    /// round-trip time in a result that also carries this adapter's capabilities.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Testing connection to {_options.DbProvider}...");
        var (success, error, roundTripMs) = await _schema.TestConnectionAsync(ct).ConfigureAwait(false);

        if (success) _log.Info($"[{SourceName}] Connection test succeeded.");
        else         _log.Error($"[{SourceName}] Connection test failed: {error}");

        return new SourceTestResult
        {
            Success      = success,
            Error        = error,
            Detail       = success ? $"Connected to {_options.DbProvider} database successfully." : $"Failed to connect to {_options.DbProvider}: {error}",
            Timestamp    = DateTimeOffset.UtcNow,
            RoundTripMs  = roundTripMs,
            Capabilities = Capabilities
        };
    }

    /// <summary>
    /// A failed initial discovery does not abort the start: the state becomes Error and the poll
    /// loop still launches, so discovery is retried on the next interval.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // Checked before the run CTS is created, so a start that is already cancelled allocates
        // nothing and leaves the adapter stopped.
        ct.ThrowIfCancellationRequested();
        CancellationToken runToken;
        lock (_cacheSync)
        {
            // A second start while running returns here without touching state or launching
            // another loop.
            if (_runCts != null) return; // already running
            _runCts = new CancellationTokenSource();
        }

        _log.Info($"[{SourceName}] Starting DbLink adapter for {_options.DbProvider}...");

        await SetConnectionStateAsync(
            SourceConnectionState.Connecting,
            $"Starting DB Link. Connecting to {_options.DbProvider}...",
            lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);

        try
        {
            // Uses the caller's token, while the poll loop below runs on the adapter's own token
            // and so outlives this call.
            await DiscoverSchemaAsync(ct).ConfigureAwait(false);
            _log.Info($"[{SourceName}] Connected. Discovered {_tables.Count} tables, {_storedProcs.Count} stored procedures.");
            await SetConnectionStateAsync(
                SourceConnectionState.Connected,
                $"Connected to {_options.DbProvider}. Discovered {_tables.Count} table(s) and {_storedProcs.Count} stored procedure(s).",
                lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Initial schema discovery failed.");
            await SetConnectionStateAsync(
                SourceConnectionState.Error,
                "Initial schema discovery failed.",
                ex.Message,
                lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);
        }

        lock (_cacheSync)
        {
            runToken = _runCts!.Token;
        }
        // Scheduled with CancellationToken.None so the loop always starts; its exit is driven only
        // by runToken, which stop and dispose cancel.
        _pollTask = Task.Run(() => RunPollLoopAsync(runToken), CancellationToken.None);
    }

    /// <summary>
    /// Detaches the run CTS and poll task under the lock before cancelling outside it, so a
    /// concurrent start sees a stopped adapter and can begin fresh.
    /// </summary>
    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping adapter...");
        CancellationTokenSource? runCts;
        Task? pollTask;
        lock (_cacheSync)
        {
            runCts = _runCts;
            _runCts = null;
            pollTask = _pollTask;
            _pollTask = null;
        }

        if (runCts != null)
        {
            // Cancel can throw from registered callbacks; swallowing that ensures Dispose still
            // runs and the stop completes.
            try { runCts.Cancel(); } catch { }
            runCts.Dispose();
        }

        if (pollTask != null)
        {
            // Waits at most five seconds for the loop; WhenAny neither throws for a faulted loop
            // nor blocks longer if the loop ignores cancellation, and cancelling ct ends the wait
            // early.
            try { await Task.WhenAny(pollTask, Task.Delay(TimeSpan.FromSeconds(5), ct)).ConfigureAwait(false); }
            catch { }
        }

        // Runs after the loop is signalled, so pooled connections opened by the last poll are
        // released.
        ClearConnectionPools();

        await SetConnectionStateAsync(
            SourceConnectionState.Disconnected,
            "DB Link stopped.",
            lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);
    }

    /// <summary>
    /// Same teardown as OnStopAsync, but with a fixed three-second wait, no caller token and no
    /// final connection-state update.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        CancellationTokenSource? runCts;
        Task? pollTask;
        lock (_cacheSync)
        {
            runCts = _runCts;
            _runCts = null;
            pollTask = _pollTask;
            _pollTask = null;
        }

        if (runCts != null)
        {
            try { runCts.Cancel(); } catch { }
            runCts.Dispose();
        }

        if (pollTask != null)
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The infinite delay completes as cancelled once timeoutCts fires after three
                // seconds, which bounds the WhenAny wait without a caller token.
                await Task.WhenAny(pollTask, Task.Delay(Timeout.Infinite, timeoutCts.Token)).ConfigureAwait(false);
            }
            catch { }
        }

        ClearConnectionPools();
    }

    /// <summary>
    /// Looks each driver up by reflection so this class needs no compile-time reference to any of
    /// them. Type.GetType yields null when a driver assembly is not loaded, and the
    /// null-conditional chain then does nothing. The provider is lowercased first, so "PostgreSQL"
    /// matches "postgresql"; an unknown provider clears nothing.
    /// </summary>
    private void ClearConnectionPools()
    {
        try
        {
            var prov = _options?.DbProvider?.ToLower();
            if (prov == "postgresql")
            {
                var type = Type.GetType("Npgsql.NpgsqlConnection, Npgsql");
                type?.GetMethod("ClearAllPools", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.Invoke(null, null);
            }
            else if (prov == "mysql")
            {
                var type = Type.GetType("MySqlConnector.MySqlConnection, MySqlConnector");
                type?.GetMethod("ClearAllPools", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.Invoke(null, null);
            }
            else if (prov == "mssql")
            {
                var type = Type.GetType("Microsoft.Data.SqlClient.SqlConnection, Microsoft.Data.SqlClient");
                type?.GetMethod("ClearAllPools", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.Invoke(null, null);
            }
            else if (prov == "oracle")
            {
                var type = Type.GetType("Oracle.ManagedDataAccess.Client.OracleConnection, Oracle.ManagedDataAccess");
                type?.GetMethod("ClearAllPools", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.Invoke(null, null);
            }
        }
        catch { }
    }
    #endregion

    #region SourceAdapterBase overrides

    /// <summary>
    /// Rediscovers when a refresh is forced or nothing is cached yet. A failed discovery is
    /// swallowed, so the snapshot is built from the last good schema, or from only the fixed
    /// collection and command items when none exists.
    /// </summary>
    protected override async Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // With a database that has no tables, Count stays 0, so every browse runs a discovery.
        if (forceRefresh || _tables.Count == 0)
        {
            try { await DiscoverSchemaAsync(ct).ConfigureAwait(false); }
            catch { /* return whatever we have */ }
        }

        return new SourceCatalogSnapshot
        {
            SourceId    = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items       = BuildCatalogItems()
        };
    }

    /// <summary>
    /// A null or empty itemIds means every item. One opened connection serves all tables in the
    /// pass. Any exception ends the pass and returns the values gathered so far. For example, a
    /// filter of just "&lt;tableId&gt;:count" runs only that table's row count and skips the
    /// content read.
    /// </summary>
    protected override async Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var values = new List<SourceItemValue>();
        List<DbTableInfo> tablesCopy;
        // Iterates over a copy, so a concurrent rediscovery that replaces _tables cannot change
        // the list mid-loop.
        lock (_cacheSync) { tablesCopy = new List<DbTableInfo>(_tables); }

        try
        {
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            foreach (var table in tablesCopy)
            {
                // 1. Row count item
                var countItemId = table.CatalogItemId + ":count";
                if (itemIds == null || itemIds.Count == 0 || itemIds.Contains(countItemId))
                {
                    var rowCount = await _schema.GetRowCountAsync(connection, table, ct).ConfigureAwait(false);
                    values.Add(new SourceItemValue
                    {
                        ItemId    = countItemId,
                        Timestamp = DateTimeOffset.UtcNow,
                        Value     = SourceValueData.FromInt64(rowCount)
                    });
                }

                // 2. Table Content item
                if (itemIds == null || itemIds.Count == 0 || itemIds.Contains(table.CatalogItemId))
                {
                    var json = await _queryExecutor.ReadTableAsync(connection, table, ct).ConfigureAwait(false);
                    values.Add(new SourceItemValue
                    {
                        ItemId    = table.CatalogItemId,
                        Timestamp = DateTimeOffset.UtcNow,
                        Value     = SourceValueData.FromJson(json)
                    });
                }
            }

            // 3. Tables list overall
            if (itemIds == null || itemIds.Count == 0 || itemIds.Contains("dblink:tables"))
            {
                // RowCount here comes from the discovered table info, not from the counts queried
                // earlier in this pass.
                var tablesJsonList = tablesCopy.Select(t => new
                {
                    Name    = t.Name,
                    Schema  = t.Schema,
                    RowCount= t.RowCount
                }).ToList();
                var tablesJson = JsonSerializer.Serialize(tablesJsonList);
                values.Add(new SourceItemValue
                {
                    ItemId    = "dblink:tables",
                    Timestamp = DateTimeOffset.UtcNow,
                    Value     = SourceValueData.FromJson(tablesJson)
                });
            }

            // 4. Stored Procedures list overall
            if (itemIds == null || itemIds.Count == 0 || itemIds.Contains("dblink:storedprocs"))
            {
                List<DbStoredProcInfo> spsCopy;
                lock (_cacheSync) { spsCopy = new List<DbStoredProcInfo>(_storedProcs); }

                // Parameter lists are flattened to one comma-separated string of names, matching
                // the "Parameters:string" field declared for this collection in the catalog.
                var spsJsonList = spsCopy.Select(sp => new
                {
                    Name       = sp.Name,
                    Schema     = sp.Schema,
                    Parameters = string.Join(", ", sp.Parameters.Select(p => p.Name))
                }).ToList();
                var spsJson = JsonSerializer.Serialize(spsJsonList);
                values.Add(new SourceItemValue
                {
                    ItemId    = "dblink:storedprocs",
                    Timestamp = DateTimeOffset.UtcNow,
                    Value     = SourceValueData.FromJson(spsJson)
                });
            }

            // Reached only when the whole pass succeeds; a pass cut short by an exception leaves
            // the previous timestamp in place.
            _lastSuccessfulCommunicationUtc = DateTimeOffset.UtcNow;
        }
        catch
        {
            // swallow and return whatever we could collect so far
        }

        // FullSnapshot depends only on whether a filter was given, not on whether the pass
        // finished.
        return new SourceValuesSnapshot
        {
            SourceId     = SourceId,
            Timestamp    = DateTimeOffset.UtcNow,
            FullSnapshot = itemIds == null || itemIds.Count == 0,
            Values       = values
        };
    }

    /// <summary>
    /// Never touches the database: it answers only from TryGetCachedValue, and a miss returns a
    /// failure instead of fetching the item.
    /// </summary>
    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureStarted();

        if (string.IsNullOrWhiteSpace(request.ItemId))
            return Task.FromResult(new SourceReadResult { Success = false, Error = "ItemId is required." });

        if (TryGetCachedValue(request.ItemId, out var cached))
        {
            return Task.FromResult(new SourceReadResult { Success = true, ItemValue = cached });
        }

        return Task.FromResult(new SourceReadResult { Success = false, Error = $"Item '{request.ItemId}' not found in cache." });
    }

    /// <summary>
    /// The payload is taken from JsonValue, then StringValue, then the value's ToString, and
    /// otherwise is an empty string. An empty or malformed payload makes JsonDocument.Parse throw,
    /// which the catch turns into an "Invalid JSON payload" result.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        EnsureStarted();
        ct.ThrowIfCancellationRequested();

        var payload = request.Value.JsonValue ?? request.Value.StringValue ?? request.Value.ToObject()?.ToString() ?? "";
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // "Action" wins over "Operation", and both default to INSERT. For example
            // {"Operation":"update","Table":"t"} gives "update", which the switch uppercases to
            // UPDATE.
            var operation = root.TryGetProperty("Action",    out var actEl)  ? actEl.GetString()  ?? "INSERT" :
                            root.TryGetProperty("Operation", out var opEl)   ? opEl.GetString()   ?? "INSERT" : "INSERT";

            var tableName = root.TryGetProperty("Table",     out var tbEl)   ? tbEl.GetString()   ?? "" : "";

            // When no Table is given, the whole item id, prefix included, becomes the Table value
            // rather than a suffix of it.
            if (string.IsNullOrWhiteSpace(tableName) && request.ItemId.StartsWith("dblink:table:", StringComparison.OrdinalIgnoreCase))
            {
                // Try to derive from itemId if writing to tables directly
                tableName = request.ItemId;
            }

            // The dictionary is case-insensitive, so a data field named "table" or "where" in the
            // Data object overwrites the control entry of that name.
            var parameters = new Dictionary<string, SourceValueData>(StringComparer.OrdinalIgnoreCase)
            {
                ["Table"]     = SourceValueData.FromString(tableName),
                ["Operation"] = SourceValueData.FromString(operation)
            };

            // Passed on as raw condition text; it is not parsed or split here.
            if (root.TryGetProperty("Where", out var whereEl))
                parameters["Where"] = SourceValueData.FromString(whereEl.GetString() ?? "");

            // Two payload shapes are accepted: nested, such as {"Table":"t","Data":{"a":1}}, or
            // flat, such as {"Table":"t","a":1}. In the flat shape every property except Action,
            // Operation and Table is treated as a column, so Where is added again under the same
            // key.
            if (root.TryGetProperty("Data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var field in dataEl.EnumerateObject())
                {
                    parameters[field.Name] = ParseJsonElementToSourceValueData(field.Value);
                }
            }
            else
            {
                // Collect remaining direct properties as data
                foreach (var field in root.EnumerateObject())
                {
                    if (string.Equals(field.Name, "Action",    StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(field.Name, "Operation", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(field.Name, "Table",     StringComparison.OrdinalIgnoreCase))
                        continue;

                    parameters[field.Name] = ParseJsonElementToSourceValueData(field.Value);
                }
            }

            // An unknown operation yields a failed result without calling any executor.
            var result = operation.ToUpper() switch
            {
                "INSERT" => await _writeExecutor.InsertAsync(parameters, ct).ConfigureAwait(false),
                "UPDATE" => await _writeExecutor.UpdateAsync(parameters, ct).ConfigureAwait(false),
                "DELETE" => await _writeExecutor.DeleteAsync(parameters, ct).ConfigureAwait(false),
                _        => new SourceCommandResult { Success = false, Error = $"Unknown operation '{operation}'." }
            };

            // The read-back value echoes the submitted payload rather than re-reading the row, and
            // it is attached even when the executor reports failure.
            return new SourceWriteResult
            {
                Success = result.Success,
                Error   = result.Error,
                ReadBackValue = new SourceItemValue
                {
                    ItemId    = request.ItemId,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value     = SourceValueData.FromJson(payload)
                }
            };
        }
        catch (JsonException ex)
        {
            // Only JSON parse errors are turned into a result here; other exceptions propagate to
            // the caller.
            return new SourceWriteResult { Success = false, Error = $"Invalid JSON payload: {ex.Message}" };
        }
    }

    /// <summary>
    /// The item id is lowercased before matching, so command ids match regardless of case.
    /// Stored-procedure ids reach the executor lowercased, for example "DBLink:SP:X" becomes
    /// "dblink:sp:x".
    /// </summary>
    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        EnsureStarted();
        ct.ThrowIfCancellationRequested();

        var id = request.ItemId?.ToLower() ?? "";

        if (id == "dblink:cmd:insert")
            return await _writeExecutor.InsertAsync(request.Parameters, ct).ConfigureAwait(false);

        if (id == "dblink:cmd:update")
            return await _writeExecutor.UpdateAsync(request.Parameters, ct).ConfigureAwait(false);

        if (id == "dblink:cmd:delete")
            return await _writeExecutor.DeleteAsync(request.Parameters, ct).ConfigureAwait(false);

        if (id == "dblink:cmd:query")
            return await _queryExecutor.QueryAsync(request.Parameters, ct).ConfigureAwait(false);

        if (id.StartsWith("dblink:sp:"))
            return await _spExecutor.ExecuteAsync(id, request.Parameters, ct).ConfigureAwait(false);

        return new SourceCommandResult { Success = false, Error = $"Unknown command '{request.ItemId}'." };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The database round trip happens outside the lock so readers are not blocked during I/O. Both
    /// lists are then swapped together under it, so no reader sees tables from one pass alongside
    /// procedures from another.
    /// </summary>
    private async Task DiscoverSchemaAsync(CancellationToken ct)
    {
        var (tables, storedProcs) = await _schema.DiscoverAsync(ct).ConfigureAwait(false);
        lock (_cacheSync)
        {
            _tables      = tables;
            _storedProcs = storedProcs;
            _lastSchemaDiscoveryUtc = DateTimeOffset.UtcNow;
        }
        _lastSuccessfulCommunicationUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The loop waits before its first pass, because the start already ran a discovery. The
    /// interval is re-read each pass and floored at five seconds, so 0 or 2 becomes 5 and 30 stays
    /// 30. After a failure it adds a ten-second pause on top of the next interval wait.
    /// </summary>
    private async Task RunPollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var pollInterval = TimeSpan.FromSeconds(Math.Max(5, _options.PollIntervalSeconds));
                await Task.Delay(pollInterval, ct).ConfigureAwait(false);

                await DiscoverSchemaAsync(ct).ConfigureAwait(false);
                // With forceRefresh false and the tables just loaded, the browse override skips a
                // second discovery unless the database has no tables.
                await BrowseCatalogAsync(false, ct).ConfigureAwait(false);
                await RefreshValuesAsync(null, ct).ConfigureAwait(false);
                await SetConnectionStateAsync(
                    SourceConnectionState.Connected,
                    $"Connected to {_options.DbProvider}. {_tables.Count} table(s), {_storedProcs.Count} SP(s).",
                    lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                await SetConnectionStateAsync(
                    SourceConnectionState.Error,
                    "Schema poll failed. Will retry.",
                    ex.Message,
                    lastSuccessfulIoUtc: _lastSuccessfulCommunicationUtc).ConfigureAwait(false);

                try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Builds items from a locked snapshot in a fixed order: the tables collection, the procedures
    /// collection when any exist, each table with its row-count tag, the four generic commands,
    /// then one command per procedure.
    /// </summary>
    private List<SourceItemDescriptor> BuildCatalogItems()
    {
        var items = new List<SourceItemDescriptor>();
        List<DbTableInfo>    tables;
        List<DbStoredProcInfo> storedProcs;
        lock (_cacheSync)
        {
            tables      = new List<DbTableInfo>(_tables);
            storedProcs = new List<DbStoredProcInfo>(_storedProcs);
        }

        // 1. Collection of all Tables
        items.Add(BuildCollectionDescriptor("dblink:tables", "Tables", "DB Link/Tables", "Table",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["graph.fields"] = "Name:string;Schema:string;RowCount:int"
            }));

        // 2. Collection of all Stored Procedures
        if (storedProcs.Count > 0)
        {
            items.Add(BuildCollectionDescriptor("dblink:storedprocs", "Stored Procedures", "DB Link/Stored Procedures", "StoredProc",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.fields"] = "Name:string;Schema:string;Parameters:string"
                }));
        }

        // 3. Individual tables & commands
        foreach (var table in tables)
        {
            // Table-level command template: Insert/Update/Delete the row directly
            var tableCmdParams = new List<SourceCommandParameterDescriptor>
            {
                new()
                {
                    // Listed first and required, so a table item doubles as a write template; the
                    // column parameters added after it are all optional.
                    Name          = "Action",
                    DisplayName   = "Action",
                    ValueType     = SourceValueType.String,
                    Required      = true,
                    AllowedValues = new() { "INSERT", "UPDATE", "DELETE" }
                }
            };
            foreach (var col in table.Columns)
            {
                tableCmdParams.Add(new SourceCommandParameterDescriptor
                {
                    Name        = col.Name,
                    DisplayName = col.Name,
                    ValueType   = SchemaDiscoveryService.MapSqlTypeToGraphType(col.DataType) switch
                    {
                        "int"    => SourceValueType.Int32,
                        "long"   => SourceValueType.Int64,
                        "bool"   => SourceValueType.Bool,
                        "double" => SourceValueType.Double,
                        _        => SourceValueType.String
                    },
                    Required    = false
                });
            }

            var tableDesc = BuildCollectionDescriptor(
                table.CatalogItemId,
                table.Name,
                $"DB Link/Tables/{table.FullName}",
                "Row",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.fields"] = SchemaDiscoveryService.BuildGraphFields(table)
                });

            tableDesc.Access   = SourceItemAccess.ReadWrite;
            // Attaching parameters to a collection item lets a UI offer row writes directly on the
            // table, matching the "dblink:table:" fallback in OnWriteAsync.
            tableDesc.Parameters = tableCmdParams;
            items.Add(tableDesc);

            // Row count item
            items.Add(new SourceItemDescriptor
            {
                Id                 = table.CatalogItemId + ":count",
                DisplayName        = $"{table.Name} (Row Count)",
                Path               = $"DB Link/Tables/{table.FullName}/Row Count",
                Category           = "DB Link",
                Kind               = SourceItemKind.Tag,
                Access             = SourceItemAccess.ReadOnly,
                ValueType          = SourceValueType.Int64,
                IsBrowsable        = true,
                IsCached           = true,
                SupportsMonitoring = true
            });
        }

        // 4. Generic query/insert/update/delete commands
        items.Add(BuildCommandDescriptor("dblink:cmd:insert", "Insert Row", "DB Link/Commands/Insert",
            new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Table", DisplayName = "Table Name", ValueType = SourceValueType.String, Required = true }
            }));

        // Update and delete require a Where condition, insert needs only the table, and the query
        // command takes only raw SQL.
        items.Add(BuildCommandDescriptor("dblink:cmd:update", "Update Row", "DB Link/Commands/Update",
            new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Table", DisplayName = "Table Name", ValueType = SourceValueType.String, Required = true },
                new() { Name = "Where", DisplayName = "Where Condition", ValueType = SourceValueType.String, Required = true }
            }));

        items.Add(BuildCommandDescriptor("dblink:cmd:delete", "Delete Row", "DB Link/Commands/Delete",
            new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Table", DisplayName = "Table Name", ValueType = SourceValueType.String, Required = true },
                new() { Name = "Where", DisplayName = "Where Condition", ValueType = SourceValueType.String, Required = true }
            }));

        items.Add(BuildCommandDescriptor("dblink:cmd:query", "Execute Query", "DB Link/Commands/Query",
            new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Sql", DisplayName = "SQL Query", ValueType = SourceValueType.String, Required = true }
            }));

        // 5. Individual stored procedures
        foreach (var sp in storedProcs)
        {
            // IN and INOUT parameters are required and OUT parameters are optional; the direction
            // check ignores case, and Notes reads like "IN int".
            var spParams = sp.Parameters.Select(p => new SourceCommandParameterDescriptor
            {
                Name        = p.Name,
                DisplayName = p.Name,
                ValueType   = SchemaDiscoveryService.MapSqlTypeToGraphType(p.DataType) switch
                {
                    "int"    => SourceValueType.Int32,
                    "long"   => SourceValueType.Int64,
                    "bool"   => SourceValueType.Bool,
                    "double" => SourceValueType.Double,
                    _        => SourceValueType.String
                },
                Required    = p.Direction.ToUpper() is "IN" or "INOUT",
                Notes       = $"{p.Direction} {p.DataType}"
            }).ToList();

            // The display name shows the parameter list, for example "GetOrders(a, b)" for a
            // procedure with parameters a and b.
            items.Add(BuildCommandDescriptor(
                sp.CatalogItemId,
                $"{sp.Name}({string.Join(", ", sp.Parameters.Select(p => p.Name))})",
                $"DB Link/Stored Procedures/{sp.FullName}",
                spParams));
        }

        return items;
    }

    /// <summary>
    /// Mutates the metadata it is given by adding the shape and element-type keys, and creates a
    /// case-insensitive dictionary when none is passed. Every collection is ReadWrite JSON and is
    /// cached and monitorable.
    /// </summary>
    private static SourceItemDescriptor BuildCollectionDescriptor(
        string id, string displayName, string path, string elementType, Dictionary<string, string>? metadata)
    {
        if (metadata == null)
            metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        metadata["graph.shape"]       = "collection";
        metadata["graph.elementType"] = elementType;

        return new SourceItemDescriptor
        {
            Id                 = id,
            DisplayName        = displayName,
            Path               = path,
            Category           = "DB Link",
            Kind               = SourceItemKind.Tag,
            Access             = SourceItemAccess.ReadWrite,
            ValueType          = SourceValueType.Json,
            IsBrowsable        = true,
            IsCached           = true,
            SupportsMonitoring = true,
            Metadata           = metadata
        };
    }

    /// <summary>
    /// Command items are executable only, are not marked cached, and carry their parameter
    /// descriptors for callers to fill in.
    /// </summary>
    private static SourceItemDescriptor BuildCommandDescriptor(
        string id, string displayName, string path, List<SourceCommandParameterDescriptor> parameters)
    {
        return new SourceItemDescriptor
        {
            Id          = id,
            DisplayName = displayName,
            Path        = path,
            Category    = "DB Link",
            Kind        = SourceItemKind.Command,
            Access      = SourceItemAccess.Execute,
            ValueType   = SourceValueType.String,
            IsBrowsable = true,
            Parameters  = parameters
        };
    }

    /// <summary>
    /// Numbers become Int64 when integral, else Double, else their raw text; for example 42 gives
    /// Int64 42 and 4.5 gives Double 4.5. JSON null and undefined both give a null string, and
    /// objects and arrays are kept as raw JSON.
    /// </summary>
    private static SourceValueData ParseJsonElementToSourceValueData(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt64(out var l)
                ? SourceValueData.FromInt64(l)
                : element.TryGetDouble(out var d)
                    ? SourceValueData.FromDouble(d)
                    : SourceValueData.FromString(element.GetRawText()),
            JsonValueKind.True   => SourceValueData.FromBool(true),
            JsonValueKind.False  => SourceValueData.FromBool(false),
            JsonValueKind.String => SourceValueData.FromString(element.GetString()),
            JsonValueKind.Null   => SourceValueData.FromString(null),
            JsonValueKind.Undefined => SourceValueData.FromString(null),
            _                    => SourceValueData.FromJson(element.GetRawText())
        };
    }
    #endregion
}
