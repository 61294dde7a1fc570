/*
 * Connects a configured source to a Modbus TCP device through EasyModbus and exposes its points
 * for browsing, reading and writing. Starting the adapter launches a background supervisor loop.
 * The loop connects, polls every readable point and publishes full snapshots, probes the link when
 * it is idle, and reconnects after failures. Every use of the shared client passes through one
 * semaphore, and a failed IO call drops the client so the next loop pass reconnects. Reads,
 * refreshes and writes call EnsureStarted and fail when no client is connected, while browsing and
 * connection tests never touch the shared client. A "Direct Access" item accepts JSON writes to
 * any coil or holding register address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EasyModbus;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Modbus;
using ElviZo.Logging;

namespace TalmeDor.Sources.Modbus;

public sealed class ModbusTcpSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Parsed once from the definition and readonly, so host, port, intervals and points stay fixed
    /// for the adapter's lifetime.
    /// </summary>
    private readonly ModbusSourceOptions _options;
    /// <summary>
    /// Points keyed by Id, matched in any case, so a request for "ABC" finds point "abc".
    /// </summary>
    private readonly Dictionary<string, ModbusPointDto> _pointsById;
    /// <summary>
    /// Guards _client. Connecting, every device read or write, and dropping the client all take it,
    /// so only one call talks to the device at a time and _client cannot be cleared in the middle
    /// of a call.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);

    /// <summary>
    /// Non-null from start until stop or dispose, and its presence makes a second start return
    /// early. It is linked to the start token, so cancelling that token also ends the supervisor.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _supervisorTask;
    /// <summary>
    /// The live connection, or null when disconnected; the supervisor loop reconnects whenever it
    /// finds null.
    /// </summary>
    private ModbusClient? _client;

    /// <summary>
    /// Time of the last successful device call. It is passed as lastSuccessfulIoUtc with each state
    /// change and used to measure how long the link has been idle.
    /// </summary>
    private DateTimeOffset? _lastIoUtc;
    private DateTimeOffset? _lastHealthCheckUtc;
    /// <summary>
    /// Set only by a successful background poll; it decides when the next poll is due.
    /// </summary>
    private DateTimeOffset? _lastPollUtc;
    private readonly IAviLogger _log;


    public ModbusTcpSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = false,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        })
    {
        // A null log falls back to the logger that discards every message.
        _log = log?.ForRegion("ModBus") ?? NullAviLogger.Instance;
        _options = ModbusSourceOptions.From(definition);
        // ToDictionary throws if two points share an id, ignoring case, so such a definition fails
        // here in the constructor.
        _pointsById = _options.Points.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses a throwaway client rather than _client or _ioGate, so a test can run before start or
    /// alongside the supervisor. Success means only that Connect returned; no register is read.
    /// RoundTripMs covers the whole attempt, including thread-pool scheduling.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;

        try
        {
            // EasyModbus calls block, so they run on the thread pool. The token only keeps the
            // work from starting; it does not interrupt a Connect already in progress.
            await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                var probeClient = new ModbusClient(_options.Host, _options.Port);

                try
                {
                    ConfigureClientIfSupported(probeClient);
                    probeClient.Connect();
                }
                finally
                {
                    // Disconnect runs even after a failed Connect, and its own errors are
                    // swallowed so they cannot replace the connect error reported below.
                    try
                    {
                        probeClient.Disconnect();
                    }
                    catch
                    {
                        // Ignore probe disconnect failures.
                    }
                }
            }, ct).ConfigureAwait(false);

            return new SourceTestResult
            {
                Success = true,
                Detail = $"Connected to Modbus TCP endpoint {_options.Host}:{_options.Port}.",
                Timestamp = DateTimeOffset.UtcNow,
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Capabilities = Capabilities
            };
        }
        catch (Exception ex)
        {
            return new SourceTestResult
            {
                Success = false,
                Error = ex.Message,
                Detail = $"Failed to connect to Modbus TCP endpoint {_options.Host}:{_options.Port}.",
                Timestamp = DateTimeOffset.UtcNow,
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Capabilities = Capabilities
            };
        }
    }
    /// <summary>
    /// Returns once the supervisor is scheduled and does not wait for a connection, so the state
    /// right after start is Connecting.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting Modbus supervisor ({_options.Host}:{_options.Port})");
        ct.ThrowIfCancellationRequested();

        if (_runCts is not null)
            return;

        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        await SetConnectionStateAsync(
            SourceConnectionState.Connecting,
            $"Starting Modbus source supervisor for {_options.Host}:{_options.Port}.",
            lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

        // The loop watches _runCts.Token itself. Passing CancellationToken.None means Task.Run
        // does not skip the loop because of the token.
        _supervisorTask = Task.Run(() =>
            RunSupervisorLoopAsync(_runCts.Token),
            CancellationToken.None);
    }

    /// <summary>
    /// The fields are cleared before anything else, so a later start builds a fresh supervisor. The
    /// order of the remaining steps matters: cancel, wait for the loop to exit, dispose the token
    /// source, drop the client under the gate, and only then report Stopped.
    /// </summary>
    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopped.");
        var runCts = _runCts;
        _runCts = null;

        var supervisorTask = _supervisorTask;
        _supervisorTask = null;

        if (runCts is not null)
        {
            try
            {
                runCts.Cancel();
            }
            catch
            {
                // Ignore cancellation races during stop.
            }
        }

        if (supervisorTask is not null)
        {
            try
            {
                // The loop is awaited before runCts is disposed, so its token stays valid for as
                // long as the loop can still use it.
                await supervisorTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during stop when the supervisor observes cancellation.
            }
            catch
            {
                // Best-effort stop. Detailed error state is already reflected in connection state.
            }
        }

        runCts?.Dispose();
        // Takes the gate, so an IO call still in progress finishes before the client is
        // disconnected.
        await DropClientAsync(ct).ConfigureAwait(false);

        await SetConnectionStateAsync(
            SourceConnectionState.Stopped,
            "Stopped.",
            lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
    }

    /// <summary>
    /// Shuts down the same way as OnStopAsync but reports no Stopped state. The gate is disposed
    /// last, after the client is dropped; any later WaitAsync on it throws ObjectDisposedException.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        var runCts = _runCts;
        _runCts = null;

        var supervisorTask = _supervisorTask;
        _supervisorTask = null;

        if (runCts is not null)
        {
            try
            {
                runCts.Cancel();
            }
            catch
            {
                // Ignore cancellation races during dispose.
            }
        }

        if (supervisorTask is not null)
        {
            try
            {
                await supervisorTask.ConfigureAwait(false);
            }
            catch
            {
                // Ignore shutdown exceptions during dispose.
            }
        }

        runCts?.Dispose();
        // Uses CancellationToken.None, so waiting for the gate here cannot be cut short.
        await DropClientAsync(CancellationToken.None).ConfigureAwait(false);
        _ioGate.Dispose();
    }

    /// <summary>
    /// Works from the configured points alone, with no device IO and no start needed. Items are
    /// ordered by area in enum order (coils, discrete inputs, holding registers, input registers),
    /// then by address. The Direct Access item is always appended last, so the catalog is never
    /// empty.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var items = _pointsById.Values
            .OrderBy(x => x.Area)
            .ThenBy(x => x.Address)
            .Select(BuildDescriptor)
            .ToList();

        items.Add(BuildDirectAccessDescriptor());

        var snapshot = new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items
        };

        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// Reads the points one at a time, and each read takes the gate separately, so a write can run
    /// between two reads. The first failed read throws, and no partial snapshot is returned.
    /// </summary>
    protected override async Task<SourceValuesSnapshot> OnRefreshValuesAsync(
        IReadOnlyCollection<string>? itemIds,
        CancellationToken ct)
    {
        EnsureStarted();

        // Unknown or unreadable ids throw here, before any device IO.
        var points = ResolvePointsForRefresh(itemIds);
        var values = new List<SourceItemValue>(points.Count);

        foreach (var point in points)
        {
            var value = await ReadPointValueAsync(point, ct).ConfigureAwait(false);
            values.Add(value);
        }

        var readableCount = _pointsById.Values.Count(x => x.Access.HasFlag(SourceItemAccess.Read));
        // A null or empty id list counts as full. With three readable points, naming all three is
        // also full, while naming two gives a partial snapshot.
        var fullSnapshot = itemIds is null || itemIds.Count == 0 || points.Count == readableCount;

        return new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = fullSnapshot,
            Values = values
        };
    }

    /// <summary>
    /// Invalid requests return a failed result instead of throwing. Only the device read is inside
    /// the try, and its exception message becomes the result's Error.
    /// </summary>
    protected override async Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        EnsureStarted();

        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return new SourceReadResult
            {
                Success = false,
                Error = "ItemId is required."
            };
        }

        if (!_pointsById.TryGetValue(request.ItemId, out var point))
        {
            return new SourceReadResult
            {
                Success = false,
                Error = $"Unknown Modbus point '{request.ItemId}'."
            };
        }

        // The Read flag is checked before touching the device, so a write-only point fails without
        // IO.
        if (!point.Access.HasFlag(SourceItemAccess.Read))
        {
            return new SourceReadResult
            {
                Success = false,
                Error = $"Point '{point.Name}' is not readable."
            };
        }

        try
        {
            var itemValue = await ReadPointValueAsync(point, ct).ConfigureAwait(false);

            return new SourceReadResult
            {
                Success = true,
                ItemValue = itemValue
            };
        }
        catch (Exception ex)
        {
            return new SourceReadResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        EnsureStarted();

        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return new SourceWriteResult
            {
                Success = false,
                Error = "ItemId is required."
            };
        }

        // These two ids match in any case and are checked before any configured point is looked
        // up.
        if (string.Equals(request.ItemId, "Direct Access", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(request.ItemId, "DirectAccess", StringComparison.OrdinalIgnoreCase))
        {
            // The payload can arrive either as a JSON value or as a plain string that holds JSON.
            var jsonText = request.Value.JsonValue ?? request.Value.StringValue;
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                return new SourceWriteResult
                {
                    Success = false,
                    Error = "Invalid Direct Access payload."
                };
            }

            string typeStr = "";
            // -1 marks an Address that was missing or not an integer, and it is rejected below.
            int address = -1;
            string valueStr = "";

            try
            {
                // Property names match in any case, and unknown properties are ignored. A root
                // that is not an object, or an Address number that is fractional or outside the
                // int range, throws here and is reported as a parse failure.
                using var doc = JsonDocument.Parse(jsonText);
                var root = doc.RootElement;
                foreach (var prop in root.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "Type", StringComparison.OrdinalIgnoreCase))
                        typeStr = prop.Value.GetString() ?? "";
                    else if (string.Equals(prop.Name, "Address", StringComparison.OrdinalIgnoreCase))
                    {
                        // Address may be a JSON number or a numeric string, so 40 and "40" both
                        // give 40.
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            address = prop.Value.GetInt32();
                        else if (prop.Value.ValueKind == JsonValueKind.String && int.TryParse(prop.Value.GetString(), out int addrParsed))
                            address = addrParsed;
                    }
                    else if (string.Equals(prop.Name, "Value", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-string Value keeps its JSON text, so 5 becomes "5" and true
                        // becomes "True". Both still parse below.
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            valueStr = prop.Value.GetString() ?? "";
                        else
                            valueStr = prop.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                return new SourceWriteResult
                {
                    Success = false,
                    Error = $"Failed to parse Direct Access arguments: {ex.Message}"
                };
            }

            if (string.IsNullOrWhiteSpace(typeStr))
                return new SourceWriteResult { Success = false, Error = "Direct Access 'Type' is required." };
            if (address < 0)
                return new SourceWriteResult { Success = false, Error = "Direct Access 'Address' must be a non-negative integer." };

            // Type names match in any case. Every spelling offered by the Direct Access descriptor
            // is accepted, along with the extra variants listed here.
            ModbusPointArea? area = null;
            if (string.Equals(typeStr, "Coils", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(typeStr, "Coil", StringComparison.OrdinalIgnoreCase))
            {
                area = ModbusPointArea.Coils;
            }
            else if (string.Equals(typeStr, "Discrete Input", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "DiscreteInput", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "Diuscrete Input", StringComparison.OrdinalIgnoreCase))
            {
                area = ModbusPointArea.DiscreteInputs;
            }
            else if (string.Equals(typeStr, "Holding Register", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "HoldingRegister", StringComparison.OrdinalIgnoreCase))
            {
                area = ModbusPointArea.HoldingRegisters;
            }
            else if (string.Equals(typeStr, "Input registers", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "Input Register", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "InputRegister", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(typeStr, "InputRegisters", StringComparison.OrdinalIgnoreCase))
            {
                area = ModbusPointArea.InputRegisters;
            }

            if (area is null)
            {
                return new SourceWriteResult
                {
                    Success = false,
                    Error = $"Unsupported or invalid Modbus Area type: '{typeStr}'."
                };
            }

            // Rejected before any IO, because the protocol has no write for these areas.
            if (area.Value == ModbusPointArea.DiscreteInputs || area.Value == ModbusPointArea.InputRegisters)
            {
                return new SourceWriteResult
                {
                    Success = false,
                    Error = $"Modbus area '{area.Value}' is read-only by protocol design."
                };
            }

            try
            {
                SourceValueData valueToWrite;
                if (area.Value == ModbusPointArea.Coils)
                {
                    // Accepts "true"/"false" in any case, or "1"/"0"; anything else throws and
                    // becomes a failed result in the catch below.
                    bool boolVal = ParseBoolString(valueStr);
                    valueToWrite = SourceValueData.FromBool(boolVal);
                }
                else
                {
                    // A register value must be an invariant integer, or a boolean word mapped to 1
                    // or 0. For example "true" writes 1, while "12.5" fails without IO.
                    if (!int.TryParse(valueStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal))
                    {
                        if (bool.TryParse(valueStr, out bool bVal))
                            intVal = bVal ? 1 : 0;
                        else
                            return new SourceWriteResult { Success = false, Error = $"Failed to convert '{valueStr}' to a register integer." };
                    }
                    valueToWrite = SourceValueData.FromInt32(intVal);
                }

                // A configured point at the same area and address is reused, so the published
                // value carries that point's id. Otherwise a temporary point is built, with an id
                // such as "__direct_access_HoldingRegisters_40"; it is not added to _pointsById.
                var matchingPoint = _pointsById.Values.FirstOrDefault(p => p.Area == area.Value && p.Address == address);
                var pointToWrite = matchingPoint ?? new ModbusPointDto
                {
                    Id = $"__direct_access_{area.Value}_{address}",
                    Name = $"Direct {area.Value} {address}",
                    Area = area.Value,
                    Address = address,
                    ValueType = area.Value == ModbusPointArea.Coils ? SourceValueType.Boolean : SourceValueType.Int32
                };

                // Goes through the same gated path as other writes, so a failure here also faults
                // the connection and drops the client.
                await WritePointValueAsync(pointToWrite, valueToWrite, ct).ConfigureAwait(false);

                var updatedItem = new SourceItemValue
                {
                    ItemId = pointToWrite.Id,
                    Value = valueToWrite,
                    Timestamp = DateTimeOffset.UtcNow,
                    FromCache = false
                };

                // Published as a partial snapshot that holds the value sent; the device is not
                // read back.
                await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                {
                    SourceId = SourceId,
                    Timestamp = DateTimeOffset.UtcNow,
                    FullSnapshot = false,
                    Values = new List<SourceItemValue> { updatedItem }
                }).ConfigureAwait(false);

                return new SourceWriteResult
                {
                    Success = true,
                    ReadBackValue = updatedItem
                };
            }
            catch (Exception ex)
            {
                return new SourceWriteResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        if (!_pointsById.TryGetValue(request.ItemId, out var point))
        {
            return new SourceWriteResult
            {
                Success = false,
                Error = $"Unknown Modbus point '{request.ItemId}'."
            };
        }

        // A point without the Write flag is refused before any IO.
        if (!point.Access.HasFlag(SourceItemAccess.Write))
        {
            return new SourceWriteResult
            {
                Success = false,
                Error = $"Point '{point.Name}' is not writable."
            };
        }

        try
        {
            await WritePointValueAsync(point, request.Value, ct).ConfigureAwait(false);

            SourceItemValue? readBack;

            // A read-back happens only when the request asks for it and the point is readable.
            // Otherwise the requested value is echoed unchanged.
            if (request.ConfirmReadBack && point.Access.HasFlag(SourceItemAccess.Read))
            {
                readBack = await ReadPointValueAsync(point, ct).ConfigureAwait(false);
            }
            else
            {
                readBack = BuildAckValue(point, request.Value);
            }

            return new SourceWriteResult
            {
                Success = true,
                ReadBackValue = readBack
            };
        }
        catch (Exception ex)
        {
            return new SourceWriteResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
    /// <summary>
    /// Each pass either connects, polls, probes or does nothing, and then waits. Every failure path
    /// sleeps for the reconnect delay instead of the loop delay. A failed IO call has already
    /// dropped _client by then, so the next pass reconnects.
    /// </summary>
    private async Task RunSupervisorLoopAsync(CancellationToken ct)
    {
        // Each interval is raised to at least 250 ms, and the loop delay is the shortest of the
        // three. For example, poll 1000, reconnect 5000 and health 5000 give a 1000 ms loop delay;
        // all three set to 0 give 250 ms.
        var reconnectDelayMs = Math.Max(250, _options.ReconnectIntervalMs);
        var healthCheckIntervalMs = Math.Max(250, _options.HealthCheckIntervalMs);
        var pollIntervalMs = Math.Max(250, _options.PollIntervalMs);
        var loopDelayMs = Math.Max(
            100,
            Math.Min(reconnectDelayMs, Math.Min(healthCheckIntervalMs, pollIntervalMs)));

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_client is null)
                {
                    var connected = await TryConnectOnceAsync(ct).ConfigureAwait(false);

                    if (!connected)
                    {
                        await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
                        continue;
                    }

                    // A fresh connection is polled at once rather than after the poll interval. If
                    // that poll fails, the client is already dropped, so the delay is followed by
                    // a new connect.
                    var firstPollOk = await TryPollAndPublishAsync(ct).ConfigureAwait(false);
                    if (!firstPollOk)
                    {
                        await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
                        continue;
                    }
                }
                else
                {
                    var now = DateTimeOffset.UtcNow;
                    // A poll is due when none has succeeded yet or when the interval has passed.
                    // With a 1000 ms interval and the last poll 900 ms ago, this pass does not
                    // poll.
                    var shouldPoll =
                        _lastPollUtc is null ||
                        (now - _lastPollUtc.Value >= TimeSpan.FromMilliseconds(pollIntervalMs));

                    if (shouldPoll)
                    {
                        var pollOk = await TryPollAndPublishAsync(ct).ConfigureAwait(false);

                        if (!pollOk)
                        {
                            await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
                            continue;
                        }
                    }
                    else
                    {
                        // Idle time counts from the last device call, falling back to the last
                        // health check. When neither exists it counts as infinite, so a probe
                        // runs.
                        var lastActivityUtc = _lastIoUtc ?? _lastHealthCheckUtc;
                        var idleFor = lastActivityUtc is null
                            ? TimeSpan.MaxValue
                            : DateTimeOffset.UtcNow - lastActivityUtc.Value;

                        // Polls and writes are device calls too. With the default 1000 ms poll and
                        // 5000 ms health interval, the probe therefore seldom comes due; it
                        // matters mainly when polls are rarer than health checks.
                        if (idleFor >= TimeSpan.FromMilliseconds(healthCheckIntervalMs))
                        {
                            var probeOk = await TryProbeAsync(ct).ConfigureAwait(false);

                            if (!probeOk)
                            {
                                await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
                                continue;
                            }
                        }
                    }
                }

                await Task.Delay(loopDelayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's token ends the loop. Any other
                // OperationCanceledException falls to the general handler below.
                break;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Supervisor loop failure.");

                // Any other failure marks the source Faulted but keeps the loop alive. _client is
                // left as it is, so unless the failure already dropped it, the next pass polls or
                // probes again instead of reconnecting.
                await SetConnectionStateAsync(
                    SourceConnectionState.Faulted,
                    "Supervisor loop failed. Reconnect will be retried automatically.",
                    error: ex.Message,
                    lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

                // If cancellation arrives during this delay, the exception escapes the loop and
                // the task ends cancelled, which OnStopAsync handles.
                await Task.Delay(reconnectDelayMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The Connecting state is set before waiting for the gate. Cancellation propagates to the
    /// caller. Any other failure is logged, reported as Faulted and returned as false, so the
    /// supervisor waits and retries.
    /// </summary>
    private async Task<bool> TryConnectOnceAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Connecting to {_options.Host}:{_options.Port}");

        await SetConnectionStateAsync(
            SourceConnectionState.Connecting,
            $"Connecting to Modbus TCP endpoint {_options.Host}:{_options.Port}...",
            lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Under the gate, an existing client counts as success, so a second connect attempt
            // does not open another socket.
            if (_client is not null)
                return true;

            try
            {
                var client = await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();

                    var instance = new ModbusClient(_options.Host, _options.Port);
                    ConfigureClientIfSupported(instance);
                    // A failed connect releases this attempt's socket before the retry.
                    try { instance.Connect(); }
                    catch { try { instance.Disconnect(); } catch { } throw; }
                    return instance;
                }, ct).ConfigureAwait(false);

                CleanupClient_NoThrow();
                // _client is replaced only while the gate is held, so no IO call sees it change.
                _client = client;
                _log.Info($"[{SourceName}] Connected.");
                await SetConnectionStateAsync(
                    SourceConnectionState.Connected,
                    $"Connected to Modbus TCP endpoint {_options.Host}:{_options.Port}.",
                    lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Connection failed");
                CleanupClient_NoThrow();

                await SetConnectionStateAsync(
                    SourceConnectionState.Faulted,
                    $"Connection failed. Will retry in {_options.ReconnectIntervalMs} ms.",
                    error: ex.Message,
                    lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

                return false;
            }
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Reads one value from the first readable point in catalog order. With no readable points
    /// there is nothing to read, and the check passes without IO. A failed read has already faulted
    /// the state and dropped the client inside ExecuteWithConnectedClientAsync, so this method only
    /// needs to return false.
    /// </summary>
    private async Task<bool> TryProbeAsync(CancellationToken ct)
    {
        var probePoint = _pointsById.Values
            .Where(x => x.Access.HasFlag(SourceItemAccess.Read))
            .OrderBy(x => x.Area)
            .ThenBy(x => x.Address)
            .FirstOrDefault();

        if (probePoint is null)
        {
            _lastHealthCheckUtc = DateTimeOffset.UtcNow;
            return true;
        }

        try
        {
            await ExecuteWithConnectedClientAsync(
                client =>
                {
                    // The value read is discarded; only whether the call succeeds matters.
                    switch (probePoint.Area)
                    {
                        case ModbusPointArea.Coils:
                            return client.ReadCoils(probePoint.Address, 1)[0] ? 1 : 0;

                        case ModbusPointArea.DiscreteInputs:
                            return client.ReadDiscreteInputs(probePoint.Address, 1)[0] ? 1 : 0;

                        case ModbusPointArea.HoldingRegisters:
                            return client.ReadHoldingRegisters(probePoint.Address, 1)[0];

                        case ModbusPointArea.InputRegisters:
                            return client.ReadInputRegisters(probePoint.Address, 1)[0];

                        default:
                            throw new NotSupportedException($"Unsupported Modbus area '{probePoint.Area}'.");
                    }
                },
                ct,
                $"Health probe failed for point '{probePoint.Name}' ({probePoint.Id}).").ConfigureAwait(false);

            // ExecuteWithConnectedClientAsync has already set both stamps to the time of this
            // read.
            _lastHealthCheckUtc = _lastIoUtc;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null or empty ids select every readable point in catalog order. Explicit ids keep the
    /// caller's order and any duplicates, and one unknown or unreadable id throws for the whole
    /// request.
    /// </summary>
    private List<ModbusPointDto> ResolvePointsForRefresh(IReadOnlyCollection<string>? itemIds)
    {
        if (itemIds is null || itemIds.Count == 0)
        {
            return _pointsById.Values
                .Where(x => x.Access.HasFlag(SourceItemAccess.Read))
                .OrderBy(x => x.Area)
                .ThenBy(x => x.Address)
                .ToList();
        }

        var resolved = new List<ModbusPointDto>(itemIds.Count);

        foreach (var itemId in itemIds)
        {
            if (!_pointsById.TryGetValue(itemId, out var point))
                throw new KeyNotFoundException($"Unknown Modbus point '{itemId}'.");
            if (!point.Access.HasFlag(SourceItemAccess.Read))
                throw new InvalidOperationException($"Point '{point.Name}' is not readable.");

            resolved.Add(point);
        }

        return resolved;
    }

    /// <summary>
    /// Path joins area and address, for example "HoldingRegisters/40", and Category falls back to
    /// the area name.
    /// </summary>
    private SourceItemDescriptor BuildDescriptor(ModbusPointDto point)
    {
        return new SourceItemDescriptor
        {
            Id = point.Id,
            DisplayName = point.Name,
            Path = $"{point.Area}/{point.Address}",
            Category = point.Category ?? point.Area.ToString(),
            Notes = point.Notes,
            Kind = SourceItemKind.Variable,
            Access = BuildAccess(point),
            // Coils and discrete inputs are read as Bool, registers as Int32.
            ValueType = point.ValueType ?? (point.Area is ModbusPointArea.Coils or ModbusPointArea.DiscreteInputs ? SourceValueType.Boolean : SourceValueType.Int32),
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true,
            Unit = point.Unit,
            Metadata = BuildMetadata(point)
        };
    }

    /// <summary>
    /// Keeps only the Read and Write bits. For example, ReadWrite | Execute (7) becomes ReadWrite
    /// (3).
    /// </summary>
    private static SourceItemAccess BuildAccess(ModbusPointDto point)
    {
        var access = SourceItemAccess.None;

        if (point.Access.HasFlag(SourceItemAccess.Read))
            access |= SourceItemAccess.Read;

        if (point.Access.HasFlag(SourceItemAccess.Write))
            access |= SourceItemAccess.Write;

        return access;
    }


    /// <summary>
    /// Area and address are written first, so a point's own Metadata entry with the same key, in
    /// any case, replaces them.
    /// </summary>
    private static Dictionary<string, string> BuildMetadata(ModbusPointDto point)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["modbus.area"] = point.Area.ToString(),
            ["modbus.address"] = point.Address.ToString(CultureInfo.InvariantCulture)
        };

        if (point.Metadata is not null)
        {
            foreach (var kvp in point.Metadata)
                metadata[kvp.Key] = kvp.Value;
        }

        return metadata;
    }

    /// <summary>
    /// Reads one coil or register per point. Register values go through ConvertRegisterValue, so a
    /// ValueType other than Int32 or Bool makes the read throw.
    /// </summary>
    private async Task<SourceItemValue> ReadPointValueAsync(ModbusPointDto point, CancellationToken ct)
    {
        var value = await ExecuteWithConnectedClientAsync(
            client => point.Area switch
            {
                ModbusPointArea.Coils =>
                    SourceValueData.FromBool(client.ReadCoils(point.Address, 1)[0]),

                ModbusPointArea.DiscreteInputs =>
                    SourceValueData.FromBool(client.ReadDiscreteInputs(point.Address, 1)[0]),

                ModbusPointArea.HoldingRegisters =>
                    ConvertRegisterValue(point, client.ReadHoldingRegisters(point.Address, 1)[0]),

                ModbusPointArea.InputRegisters =>
                    ConvertRegisterValue(point, client.ReadInputRegisters(point.Address, 1)[0]),

                _ =>
                    throw new NotSupportedException($"Unsupported Modbus area '{point.Area}'.")
            },
            ct,
            $"Read failed for point '{point.Name}' ({point.Id}).").ConfigureAwait(false);

        return new SourceItemValue
        {
            ItemId = point.Id,
            Value = value,
            Timestamp = DateTimeOffset.UtcNow,
            FromCache = false
        };
    }

    /// <summary>
    /// Only coils and holding registers can be written. Coercion runs inside the gated call, so an
    /// unconvertible value or a read-only area throws there and, like any IO failure, faults the
    /// connection and drops the client.
    /// </summary>
    private async Task WritePointValueAsync(ModbusPointDto point, SourceValueData value, CancellationToken ct)
    {
        await ExecuteWithConnectedClientAsync<object>(
            client =>
            {
                switch (point.Area)
                {
                    case ModbusPointArea.Coils:
                        var boolValue = CoerceToBool(value);
                        client.WriteSingleCoil(point.Address, boolValue);
                        return null!;

                    case ModbusPointArea.HoldingRegisters:
                        var intValue = CoerceToRegisterInt32(value);
                        client.WriteSingleRegister(point.Address, intValue);
                        return null!;

                    case ModbusPointArea.DiscreteInputs:
                    case ModbusPointArea.InputRegisters:
                        throw new InvalidOperationException($"Point '{point.Name}' is read-only.");

                    default:
                        throw new NotSupportedException($"Unsupported Modbus area '{point.Area}'.");
                }
            },
            ct,
            $"Write failed for point '{point.Name}' ({point.Id}).").ConfigureAwait(false);
    }

    /// <summary>
    /// The only route to the device. It checks start, takes the gate and runs the blocking call on
    /// the thread pool. A missing client throws inside the try, so it too is logged and reported as
    /// Faulted. Cancellation is rethrown untouched. Any other error drops the client, sets Faulted
    /// and is rethrown to the caller.
    /// </summary>
    private async Task<T> ExecuteWithConnectedClientAsync<T>(
        Func<ModbusClient, T> action,
        CancellationToken ct,
        string faultDetail)
    {
        EnsureStarted();

        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client is null)
                throw new InvalidOperationException($"[{SourceName}] is not currently connected.");

            var result = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return action(_client);
            }, ct).ConfigureAwait(false);

            // Both stamps move together, so any successful call also postpones the next health
            // probe.
            _lastIoUtc = DateTimeOffset.UtcNow;
            _lastHealthCheckUtc = _lastIoUtc;

            // Restores Connected after a Faulted or Connecting state once a call succeeds again.
            if (ConnectionState != SourceConnectionState.Connected)
            {
                await SetConnectionStateAsync(
                    SourceConnectionState.Connected,
                    "Communication restored.",
                    lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] IO failure: {faultDetail}");
            CleanupClient_NoThrow();
            await SetConnectionStateAsync(
                SourceConnectionState.Faulted,
                $"{faultDetail} Reconnect will be retried automatically.",
                error: ex.Message,
                lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

            throw;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Waits for the gate, so a call in progress completes before the client is disconnected.
    /// </summary>
    private async Task DropClientAsync(CancellationToken ct)
    {
        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CleanupClient_NoThrow();
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Callers hold _ioGate. The finally clears _client even if Disconnect throws, so a broken
    /// client is not kept for the next call.
    /// </summary>
    private void CleanupClient_NoThrow()
    {
        if (_client is null)
            return;

        try
        {
            try
            {
                _client.Disconnect();
            }
            catch
            {
                // Ignore disconnect failures during cleanup.
            }
        }
        finally
        {
            _client = null;
        }
    }

    /// <summary>
    /// Sets the timeout and unit id through reflection, so the code runs whether or not the
    /// ModbusClient in use exposes those properties.
    /// </summary>
    private void ConfigureClientIfSupported(ModbusClient client)
    {
        SetPropertyIfSupported(client, "ConnectionTimeout", _options.ConnectTimeoutMs);
        // Cast to byte, the size of a Modbus unit identifier.
        SetPropertyIfSupported(client, "UnitIdentifier", (byte)_options.UnitId);
    }

    /// <summary>
    /// Missing or read-only properties are skipped. A value of another type is first converted with
    /// Convert.ChangeType, for example the int timeout 3000 to the property's type. Any conversion
    /// or set error is swallowed.
    /// </summary>
    private static void SetPropertyIfSupported(object target, string propertyName, object value)
    {
        var prop = target.GetType().GetProperty(
            propertyName,
            BindingFlags.Instance | BindingFlags.Public);

        if (prop is null || !prop.CanWrite)
            return;

        try
        {
            var converted = value;

            if (value is not null && prop.PropertyType != value.GetType())
            {
                converted = Convert.ChangeType(value, prop.PropertyType, CultureInfo.InvariantCulture);
            }

            prop.SetValue(target, converted);
        }
        catch
        {
            // Ignore unsupported convert/set attempts for library-specific properties.
        }
    }

    /// <summary>
    /// A null ValueType means Int32. Bool maps any nonzero register to true, so 0 gives false and 7
    /// gives true. Any other type throws NotSupportedException.
    /// </summary>
    private static SourceValueData ConvertRegisterValue(ModbusPointDto point, int rawValue)
    {
        var targetType = point.ValueType ?? SourceValueType.Int32;

        return targetType switch
        {
            SourceValueType.Int32 => SourceValueData.FromInt32(rawValue),
            SourceValueType.Boolean => SourceValueData.FromBool(rawValue != 0),
            _ => throw new NotSupportedException(
                $"Point '{point.Name}' uses unsupported register value type '{targetType}'.")
        };
    }

    /// <summary>
    /// Int32 and Int64 values are true when nonzero, and non-blank strings go through
    /// ParseBoolString. A Double, or a value whose payload for its type is null, throws.
    /// </summary>
    private static bool CoerceToBool(SourceValueData value)
    {
        return value.ValueType switch
        {
            SourceValueType.Boolean when value.BoolValue is not null
                => value.BoolValue.Value,

            SourceValueType.Int32 when value.Int32Value is not null
                => value.Int32Value.Value != 0,

            SourceValueType.Int64 when value.Int64Value is not null
                => value.Int64Value.Value != 0,

            SourceValueType.String when !string.IsNullOrWhiteSpace(value.StringValue)
                => ParseBoolString(value.StringValue!),

            _ => throw new InvalidOperationException("Value cannot be converted to bool.")
        };
    }

    /// <summary>
    /// Int64 is accepted only within Int32 range, so 5000000000 throws. Booleans give 1 or 0, and
    /// strings must parse as invariant integers, so "12.5" throws.
    /// </summary>
    private static int CoerceToRegisterInt32(SourceValueData value)
    {
        return value.ValueType switch
        {
            SourceValueType.Int32 when value.Int32Value is not null
                => value.Int32Value.Value,

            SourceValueType.Int64 when value.Int64Value is not null
                && value.Int64Value.Value >= int.MinValue
                && value.Int64Value.Value <= int.MaxValue
                => (int)value.Int64Value.Value,

            SourceValueType.Boolean when value.BoolValue is not null
                => value.BoolValue.Value ? 1 : 0,

            SourceValueType.String when !string.IsNullOrWhiteSpace(value.StringValue)
                && int.TryParse(value.StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                => parsed,

            _ => throw new InvalidOperationException("Value cannot be converted to a Modbus register Int32.")
        };
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so " TRUE " is true. Otherwise only
    /// "1" and "0" are accepted, and "yes" throws.
    /// </summary>
    private static bool ParseBoolString(string input)
    {
        if (bool.TryParse(input, out var parsed))
            return parsed;

        if (string.Equals(input, "1", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(input, "0", StringComparison.OrdinalIgnoreCase))
            return false;

        throw new InvalidOperationException($"'{input}' cannot be converted to bool.");
    }

    /// <summary>
    /// Echoes the requested value unchanged, so a string "1" written to a coil comes back as the
    /// string "1" rather than a bool.
    /// </summary>
    private static SourceItemValue BuildAckValue(ModbusPointDto point, SourceValueData requestedValue)
    {
        return new SourceItemValue
        {
            ItemId = point.Id,
            Value = requestedValue,
            Timestamp = DateTimeOffset.UtcNow,
            FromCache = false
        };
    }
    /// <summary>
    /// Every Type value offered here is accepted by the parsing in OnWriteAsync. The item is not in
    /// _pointsById, so polls never include it and a read of "Direct Access" fails as an unknown
    /// point.
    /// </summary>
    private SourceItemDescriptor BuildDirectAccessDescriptor()
    {
        var descriptor = new SourceItemDescriptor
        {
            Id = "Direct Access",
            DisplayName = "Direct Access",
            Path = "DirectAccess",
            Category = "System",
            Notes = "Directly write to any Modbus address without predefined points.",
            Kind = SourceItemKind.Variable,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.String,
            IsBrowsable = true,
            IsCached = false,
            SupportsMonitoring = false,
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new()
                {
                    Name = "Type",
                    DisplayName = "Type",
                    ValueType = SourceValueType.String,
                    Required = true,
                    AllowedValues = new List<string>
                    {
                        "Coils",
                        "Discrete Input",
                        "Holding Register",
                        "Input registers"
                    }
                },
                new()
                {
                    Name = "Address",
                    DisplayName = "Address",
                    ValueType = SourceValueType.Int32,
                    Required = true
                },
                new()
                {
                    Name = "Value",
                    DisplayName = "Value",
                    ValueType = SourceValueType.String,
                    Required = true
                }
            }
        };

        return descriptor;
    }

    /// <summary>
    /// Reads every readable point through OnRefreshValuesAsync, then forces FullSnapshot and
    /// restamps the time after all reads. Nothing is published if any read fails; that read has
    /// already dropped the client, so returning false sends the loop into its reconnect delay. With
    /// no readable points, an empty full snapshot is still published.
    /// </summary>
    private async Task<bool> TryPollAndPublishAsync(CancellationToken ct)
    {
        try
        {
            var snapshot = await OnRefreshValuesAsync(null, ct).ConfigureAwait(false);
            snapshot.FullSnapshot = true;
            snapshot.Timestamp = DateTimeOffset.UtcNow;

            await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);

            // Only a successful poll moves the poll clock.
            _lastPollUtc = snapshot.Timestamp;
            return true;
        }
        catch
        {
            // Let the supervisor loop own reconnect/fault behavior.
            return false;
        }
    }
}
