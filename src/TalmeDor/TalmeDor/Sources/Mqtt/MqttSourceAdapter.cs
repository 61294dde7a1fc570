/*
 * Connects a source to an MQTT broker through MQTTnet and exposes the configured topics as catalog
 * items. Items are read from a local cache and written by publishing. Starting the source launches
 * a background supervisor loop that creates, connects and subscribes a client under a single-entry
 * gate, checks it periodically, and reconnects after a fixed delay once it is gone. Stopping
 * cancels that loop, waits for it and drops the client. Inbound messages are matched against
 * subscribe filters, stored per topic id in a shared cache and pushed out as partial value
 * snapshots, while reads and refreshes only consult that cache. Writes either publish a typed
 * value to a configured publish topic or, through the Direct Access item, publish a JSON-described
 * message to any topic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Mqtt;
using ElviZo.Logging;
using MQTTnet;
using MQTTnet.Protocol;

namespace TalmeDor.Sources.Mqtt;

/// <summary>
/// MQTT adapter built on top of MQTTnet (>= 5.0).
///
/// Lifecycle
/// ---------
/// * <see cref="OnStartAsync"/> spawns a supervisor task that connects to the
///   configured broker, subscribes to every subscribe topic, and keeps the
///   connection alive with a fixed-interval reconnect loop.
/// * <see cref="OnStopAsync"/> cancels the supervisor, disconnects and releases
///   the MQTTnet client.
///
/// Catalog & value cache
/// ---------------------
/// * <see cref="OnBrowseCatalogAsync"/> returns every configured topic (both inputs
///   and outputs), annotated with its access flags and MQTT topic, plus a
///   "Direct Access" item for publishing to arbitrary topics.
/// * Inbound payloads are cached per topic; <see cref="OnRefreshValuesAsync"/>
///   and <see cref="OnReadAsync"/> serve values straight from this cache -
///   subscribe topics only.  MQTT outputs are write-only at the adapter level
///   (there is no broker-side "read" for a publish topic).
/// * Every inbound message is also republished as a
///   <see cref="SourceValuesSnapshot"/> so the runtime's monitoring layer can
///   consume values without polling.
///
/// Write
/// -----
/// * <see cref="OnWriteAsync"/> publishes the value's string representation to
///   the configured topic (QoS + Retain from the topic DTO).  The adapter is
///   write-through surface only: there is no readback from the broker.
/// </summary>
public sealed class MqttSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Settings parsed once from the source definition in the constructor. Topics, broker address,
    /// timeouts and security all come from here and are not reloaded while the adapter lives.
    /// </summary>
    private readonly MqttSourceOptions _options;
    /// <summary>
    /// Configured topics keyed by id, case-insensitively, so "Temp1" and "temp1" address the same
    /// item in reads and writes. ToDictionary throws if two topics share an id under that
    /// comparison.
    /// </summary>
    private readonly Dictionary<string, MqttTopicDto> _topicsById;
    /// <summary>
    /// Last payload seen per topic id, not per broker topic string. The receive handler writes it
    /// while read, refresh and write read it concurrently, hence the concurrent dictionary. An id
    /// absent here means no message has arrived for it yet.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _payloadCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-entry gate that serializes every change to _client: connecting, dropping on stop or
    /// dispose, and dropping after a broker disconnect. Callers of DropClientInternalAsync must
    /// already hold it.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly MqttClientFactory _factory = new();
    private readonly IAviLogger _log;

    /// <summary>
    /// Cancels the supervisor loop. A non-null value means the adapter is started, which is what
    /// turns a second OnStartAsync into a no-op.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _supervisorTask;
    /// <summary>
    /// The live client, or null. It is only assigned inside TryConnectOnceAsync after the broker
    /// accepts the connection, and it is cleared by DropClientInternalAsync. Readers copy it into a
    /// local before checking IsConnected and publishing.
    /// </summary>
    private IMqttClient? _client;
    /// <summary>
    /// Time of the last successful connect, received message or publish. It drives the supervisor's
    /// idle check and is reported with every connection-state change.
    /// </summary>
    private DateTimeOffset? _lastIoUtc;
    /// <summary>
    /// When the supervisor last ran an idle check. It is only consulted as the idle reference while
    /// _lastIoUtc has no value.
    /// </summary>
    private DateTimeOffset? _lastHealthCheckUtc;

    public MqttSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = false,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true,
        })
    {
        // A null logger falls back to a no-op logger, so _log is never null afterwards.
        _log = log?.ForRegion("MQTT") ?? NullAviLogger.Instance;
        _options = MqttSourceOptions.From(definition);
        _topicsById = _options.Topics.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    //  Test connection
    // ------------------------------------------------------------------
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // Start time for RoundTripMs, which covers client creation, connect and disconnect, or the
        // time until the failure.
        var started = DateTimeOffset.UtcNow;
        IMqttClient? testClient = null;
        try
        {
            _log.Info($"[{SourceName}] [TestConnection] Initiating test connection to {_options.BrokerHost}:{_options.Port} (TLS: {_options.UseTls || _options.Port == 8883}, AuthMode: {_options.AuthMode})");
            // A throwaway client with no event handlers wired. Messages or disconnects on it never
            // touch the payload cache or the source's connection state.
            testClient = _factory.CreateMqttClient();
            var opts = BuildConnectOptions(testClient);
            // The test client takes its own id, so the broker does not hand it the running
            // client's session (which would disconnect the live source).
            opts.ClientId += "-test";
            // The linked source ends the attempt when the caller cancels or after
            // ConnectTimeoutMs. With 5000, for example, the connect is abandoned after five
            // seconds, and the catch below reports the resulting cancellation as a failed test.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_options.ConnectTimeoutMs);

            // The client returns the broker's refusal (bad credentials, say) as a result code.
            var connected = await testClient.ConnectAsync(opts, cts.Token).ConfigureAwait(false);
            if (connected.ResultCode != MqttClientConnectResultCode.Success)
                throw new InvalidOperationException($"The broker refused the connection: {connected.ResultCode}.");
            // An accepted connection is closed straight away; the test only proves that the broker
            // accepts these options.
            await testClient.DisconnectAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);

            _log.Info($"[{SourceName}] [TestConnection] Test connection succeeded.");
            return new SourceTestResult
            {
                Success = true,
                Detail = $"Connected to MQTT broker {_options.BrokerHost}:{_options.Port}.",
                Timestamp = DateTimeOffset.UtcNow,
                RoundTripMs = (int)(DateTimeOffset.UtcNow - started).TotalMilliseconds,
                Capabilities = Capabilities,
            };
        }
        catch (Exception ex)
        {
            // Every failure becomes a result with Success false instead of an exception: timeout,
            // refusal, TLS rejection and caller cancellation alike.
            _log.Error(ex, $"[{SourceName}] [TestConnection] Test connection failed to {_options.BrokerHost}:{_options.Port}. Reason: {ex.Message}");
            return new SourceTestResult
            {
                Success = false,
                Error = ex.Message,
                Detail = $"Failed to connect to MQTT broker {_options.BrokerHost}:{_options.Port}. Details: {ex.InnerException?.Message ?? ex.Message}",
                Timestamp = DateTimeOffset.UtcNow,
                RoundTripMs = (int)(DateTimeOffset.UtcNow - started).TotalMilliseconds,
                Capabilities = Capabilities,
            };
        }
        finally
        {
            // Disposal runs on success and failure alike. A dispose error is ignored so it cannot
            // replace the test result.
            if (testClient != null)
            {
                try { testClient.Dispose(); } catch { }
            }
        }
    }

    // ------------------------------------------------------------------
    //  Start / Stop
    // ------------------------------------------------------------------
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting MQTT supervisor ({_options.BrokerHost}:{_options.Port})");
        // Checked before the started test, so a cancelled start creates no run token and no
        // supervisor.
        ct.ThrowIfCancellationRequested();

        // Idempotent: if already running, do nothing.
        if (_runCts is not null) return;

        // Linked to the start token, so cancelling either the token passed here or _runCts ends
        // the supervisor loop.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // State becomes Connecting before the loop runs; the loop then moves it to Connected or
        // Failed.
        await SetConnectionStateAsync(
            SourceConnectionState.Connecting,
            $"Starting MQTT supervisor for {_options.BrokerHost}:{_options.Port}.",
            lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

        // The supervisor loop is long-running; we do not await it here - the
        // base class returns as soon as OnStartAsync returns, and the loop
        // drives connection state transitions from the background task.
        _supervisorTask = Task.Run(() => RunSupervisorLoopAsync(_runCts.Token), CancellationToken.None);
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping.");
        // The fields are taken and cleared first, so a later OnStartAsync sees _runCts as null and
        // can start a fresh supervisor.
        var runCts = _runCts;
        _runCts = null;
        var supervisorTask = _supervisorTask;
        _supervisorTask = null;

        if (runCts != null)
        {
            try { runCts.Cancel(); } catch { }
        }
        // Waiting for the loop before dropping the client means no connect attempt still in flight
        // can assign a new _client after the drop below.
        if (supervisorTask != null)
        {
            try { await supervisorTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
            catch { /* swallow: supervisor handles its own teardown */ }
        }

        // Disposed only after the loop has finished, because the loop observes its token until
        // then.
        runCts?.Dispose();

        // Takes the gate, so it waits for a disconnect handler or connect attempt that currently
        // holds it.
        await DropClientAsync(CancellationToken.None).ConfigureAwait(false);
        // Reported last, after the client is gone.
        await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Stopped.", lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
    }

    /// <summary>
    /// Same shutdown order as OnStopAsync, but with no logging or state change, and every
    /// supervisor exception is ignored.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        var runCts = _runCts;
        _runCts = null;
        var supervisorTask = _supervisorTask;
        _supervisorTask = null;

        if (runCts != null)
        {
            try { runCts.Cancel(); } catch { }
        }
        if (supervisorTask != null)
        {
            try { await supervisorTask.ConfigureAwait(false); }
            catch { }
        }

        runCts?.Dispose();

        await DropClientAsync(CancellationToken.None).ConfigureAwait(false);
        // The gate is disposed last because DropClientAsync just above still waits on it.
        _connectGate.Dispose();
    }

    // ------------------------------------------------------------------
    //  Catalog
    // ------------------------------------------------------------------
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Built from configuration only, without contacting the broker. Every configured topic
        // appears whatever its subscribe or publish flags. Items sort by category, where a null
        // category sorts as an empty string ahead of named ones, and then by broker topic.
        var items = _topicsById.Values
            .OrderBy(t => t.Category ?? "")
            .ThenBy(t => t.Topic)
            .Select(BuildDescriptor)
            .ToList();

        // Appended after the sorted topics, so it is always the last item. Its id contains a space
        // while its Path does not, and OnWriteAsync accepts either spelling. The parameters
        // describe the JSON object that OnWriteAsync parses.
        items.Add(new SourceItemDescriptor
        {
            Id = "Direct Access",
            DisplayName = "Direct Access",
            Path = "DirectAccess",
            Category = "System",
            Notes = "Directly publish a message to any MQTT topic without predefined points.",
            Kind = SourceItemKind.Input,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.String,
            IsBrowsable = true,
            IsCached = false,
            SupportsMonitoring = false,
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Topic", DisplayName = "Topic", ValueType = SourceValueType.String, Required = true, Notes = "MQTT topic to publish to." },
                new() { Name = "Payload", DisplayName = "Payload", ValueType = SourceValueType.String, Required = true, Notes = "Message payload." },
                new() { Name = "QoS", DisplayName = "QoS", ValueType = SourceValueType.Int32, Required = false, Notes = "QoS level (0, 1, 2)." },
                new() { Name = "Retain", DisplayName = "Retain", ValueType = SourceValueType.Bool, Required = false, Notes = "Retain flag (true/false)." },
            }
        });

        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items,
        });
    }

    // ------------------------------------------------------------------
    //  Values (cached, subscribe topics only)
    // ------------------------------------------------------------------
    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(
        IReadOnlyCollection<string> itemIds,
        CancellationToken ct)
    {
        // Only subscribe topics can yield values. Requested ids that are unknown or publish-only
        // are dropped without an error.
        var points = ResolveReadablePoints(itemIds);
        var values = points.Select(p =>
        {
            // A topic with no cached payload yields a typed value with no data rather than being
            // left out.
            _payloadCache.TryGetValue(p.Id, out var raw);
            return BuildItemValue(p, raw);
        }).ToList();

        var subscribeTopicCount = _topicsById.Values.Count(t => t.Subscribe);
        // Full when no ids were requested or when the filtered list covers every subscribe topic.
        // With three subscribe topics, asking for all three ids gives FullSnapshot true, and
        // asking for two gives false.
        var isFullSnapshot = (itemIds is null || itemIds.Count == 0)
                             || points.Count == subscribeTopicCount;

        return Task.FromResult(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = isFullSnapshot,
            Values = values,
        });
    }

    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        EnsureStarted();

        // Validation failures return results with Success false rather than throwing.
        if (string.IsNullOrWhiteSpace(request.ItemId))
            return Task.FromResult(new SourceReadResult { Success = false, Error = "ItemId is required." });

        if (!_topicsById.TryGetValue(request.ItemId, out var topic))
            return Task.FromResult(new SourceReadResult { Success = false, Error = $"Unknown MQTT topic id '{request.ItemId}'." });

        // Publish-only topics are refused because nothing is cached for them.
        if (!topic.Subscribe)
            return Task.FromResult(new SourceReadResult
            {
                Success = false,
                Error = $"Topic '{topic.Name}' is not a subscribe (input) topic.",
            });

        // Cache lookup only; the broker is not asked. A subscribe topic with no message yet still
        // returns Success true with an empty typed value.
        _payloadCache.TryGetValue(topic.Id, out var raw);
        _log.Debug($"[{SourceName}] Read: ItemId '{request.ItemId}' (Topic: '{topic.Topic}') value from cache: '{raw}'");
        var value = BuildItemValue(topic, raw);
        return Task.FromResult(new SourceReadResult { Success = true, ItemValue = value });
    }

    // ------------------------------------------------------------------
    //  Write (publish)
    // ------------------------------------------------------------------
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        EnsureStarted();

        if (string.IsNullOrWhiteSpace(request.ItemId))
            return new SourceWriteResult { Success = false, Error = "ItemId is required." };

        // Direct Access is recognised by its item id or its path, case-insensitively, before the
        // configured-topic lookup.
        if (string.Equals(request.ItemId, "Direct Access", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(request.ItemId, "DirectAccess", StringComparison.OrdinalIgnoreCase))
        {
            // The request value must carry JSON object text, taken from JsonValue or else
            // StringValue, such as {"Topic":"a/b","Payload":"on","QoS":1,"Retain":false}.
            var jsonText = request.Value.JsonValue ?? request.Value.StringValue;
            if (string.IsNullOrWhiteSpace(jsonText))
                return new SourceWriteResult { Success = false, Error = "Invalid Direct Access payload." };

            // Copied to a local so a concurrent drop of _client cannot swap the instance between
            // the connected check and the publish.
            var client = _client;
            if (client == null || !client.IsConnected)
                return new SourceWriteResult { Success = false, Error = "MQTT client is not connected." };

            // Defaults for missing properties: empty payload, QoS 0, Retain false.
            string targetTopic = "";
            string payload = "";
            int qos = 0;
            bool retain = false;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(jsonText);
                var root = doc.RootElement;
                // Property names match case-insensitively and unknown properties are ignored; when
                // a name repeats, the last one wins. Invalid JSON, or a root that is not an
                // object, throws and is reported by the catch.
                foreach (var prop in root.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "Topic", StringComparison.OrdinalIgnoreCase))
                        targetTopic = prop.Value.GetString() ?? "";
                    else if (string.Equals(prop.Name, "Payload", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-string payload is sent as its raw JSON text. "Payload": {"a":1}
                        // publishes {"a":1}, and "Payload": 42 publishes 42.
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                            payload = prop.Value.GetString() ?? "";
                        else
                            payload = prop.Value.ToString();
                    }
                    else if (string.Equals(prop.Name, "QoS", StringComparison.OrdinalIgnoreCase))
                    {
                        // Numbers and numeric strings are clamped to 0..2, so 5 becomes 2 and "-1"
                        // becomes 0. A non-integral number such as 1.5 makes GetInt32 throw, and
                        // the write fails as a parse error. An unparsable string leaves QoS
                        // unchanged.
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number)
                            qos = Math.Clamp(prop.Value.GetInt32(), 0, 2);
                        else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String &&
                                 int.TryParse(prop.Value.GetString(), out var qosParsed))
                            qos = Math.Clamp(qosParsed, 0, 2);
                    }
                    else if (string.Equals(prop.Name, "Retain", StringComparison.OrdinalIgnoreCase))
                    {
                        // Accepts JSON true or false, or a string that bool.TryParse understands,
                        // such as "True". Any other value keeps the earlier setting.
                        if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.True)
                            retain = true;
                        else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.False)
                            retain = false;
                        else if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String &&
                                 bool.TryParse(prop.Value.GetString(), out var retainParsed))
                            retain = retainParsed;
                    }
                }
            }
            catch (Exception ex)
            {
                return new SourceWriteResult { Success = false, Error = "Failed to parse Direct Access arguments: " + ex.Message };
            }

            // Checked after the whole object has been read, so a Topic given anywhere in it
            // counts; a blank one is rejected.
            if (string.IsNullOrWhiteSpace(targetTopic))
                return new SourceWriteResult { Success = false, Error = "Direct Access 'Topic' is required." };

            try
            {
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(targetTopic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                    .WithRetainFlag(retain)
                    .Build();

                _log.Debug($"[{SourceName}] Direct Access: Publishing to topic '{targetTopic}' (QoS: {qos}, Retain: {retain}): '{payload}'");
                await client.PublishAsync(msg, ct).ConfigureAwait(false);
                // Counts as I/O for the supervisor's idle check.
                _lastIoUtc = DateTimeOffset.UtcNow;
                
                // The read-back echoes the request's own value under the requested item id; Direct
                // Access has no cache entry to compare against.
                var ackVal = new SourceItemValue
                {
                    ItemId = request.ItemId,
                    Value = request.Value,
                    Timestamp = DateTimeOffset.UtcNow,
                    FromCache = false,
                };
                return new SourceWriteResult { Success = true, ReadBackValue = ackVal };
            }
            catch (Exception ex)
            {
                return new SourceWriteResult { Success = false, Error = ex.Message };
            }
        }

        // Any id other than Direct Access must name a configured topic whose Publish flag is set.
        if (!_topicsById.TryGetValue(request.ItemId, out var topic))
            return new SourceWriteResult { Success = false, Error = $"Unknown MQTT topic id '{request.ItemId}'." };

        if (!topic.Publish)
            return new SourceWriteResult
            {
                Success = false,
                Error = $"Topic '{topic.Name}' is not configured for publishing.",
            };

        // Same local-copy pattern as the Direct Access branch. A disconnected client fails the
        // write at once; nothing is queued.
        var currentClient = _client;
        if (currentClient == null || !currentClient.IsConnected)
            return new SourceWriteResult { Success = false, Error = "MQTT client is not connected." };

        try
        {
            // The payload text follows the request value's own type, not the topic's. A Double 1.5
            // becomes "1.5" and a Bool true becomes "true".
            var payload = ValueToPayloadString(request.Value);
            // QoS is clamped to 0..2 as for subscriptions, so a configured 3 publishes at QoS 2.
            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(topic.Topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(topic.QoS, 0, 2))
                .WithRetainFlag(topic.Retain)
                .Build();

            _log.Debug($"[{SourceName}] Write: Publishing to topic '{topic.Topic}' (QoS: {topic.QoS}, Retain: {topic.Retain}): '{payload}'");
            await currentClient.PublishAsync(msg, ct).ConfigureAwait(false);

            _lastIoUtc = DateTimeOffset.UtcNow;

            // Publish acknowledges publish success, but we have no broker-side
            // readback for QoS 0/1 publish, and even QoS 2 is stateful rather
            // than value-returning. Read-back therefore uses the cached value
            // for the topic, or what we wrote if nothing is cached.
            _payloadCache.TryGetValue(topic.Id, out var echo);
            // The read-back is parsed with the topic's value type. A published "1.5" on an Int32
            // topic with nothing cached therefore comes back as a string value.
            var readBack = BuildItemValue(topic, echo ?? payload);
            return new SourceWriteResult { Success = true, ReadBackValue = readBack };
        }
        catch (Exception ex)
        {
            // Publish failures, including cancellation through ct, come back as Success false.
            return new SourceWriteResult { Success = false, Error = ex.Message };
        }
    }

    // ------------------------------------------------------------------
    //  Connection supervisor
    // ------------------------------------------------------------------
    private async Task RunSupervisorLoopAsync(CancellationToken ct)
    {
        // Both delays have a 500 ms floor. A ReconnectIntervalMs of 5000 gives 5000 for both; 100
        // gives 500 for both; 60000 keeps 60000 for reconnects but loops every 30000, so idle
        // checks still happen.
        var reconnectMs = Math.Max(500, _options.ReconnectIntervalMs);
        const int healthCheckMs = 30_000;
        var loopDelayMs = Math.Max(500, Math.Min(reconnectMs, healthCheckMs));

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A null or disconnected client triggers a connect attempt; TryConnectOnceAsync
                // takes the gate and checks again itself.
                if (_client is null || !_client.IsConnected)
                {
                    var connected = await TryConnectOnceAsync(ct).ConfigureAwait(false);
                    if (!connected)
                    {
                        // Back off before retrying. The back-off duration is
                        // controlled by ReconnectIntervalMs so operators can
                        // tune reconnection behaviour per source.
                        await Task.Delay(reconnectMs, ct).ConfigureAwait(false);
                        continue;
                    }
                }
                else
                {
                    var now = DateTimeOffset.UtcNow;
                    // Idle time is measured from the last I/O. Every successful connect sets
                    // _lastIoUtc, so the fallback to _lastHealthCheckUtc, or to now (idle zero),
                    // only applies before any I/O.
                    var idleFor = _lastIoUtc.HasValue ? now - _lastIoUtc.Value : now - (_lastHealthCheckUtc ?? now);
                    // The client's state is only re-read after 30 s without a connect, message or
                    // publish; a busy connection skips the check.
                    if (idleFor >= TimeSpan.FromMilliseconds(healthCheckMs))
                    {
                        _lastHealthCheckUtc = now;
                        // _client is read again because OnDisconnectedAsync can clear it from
                        // another thread after this branch was chosen.
                        if (_client is null || !_client.IsConnected)
                        {
                            _log.Info($"[{SourceName}] Health check: client disconnected, dropping.");
                            await DropClientAsync(CancellationToken.None).ConfigureAwait(false);
                            await SetConnectionStateAsync(
                                SourceConnectionState.Failed,
                                $"Health check failed. Reconnect will be retried automatically.",
                                error: "Client disconnected unexpectedly.",
                                lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
                            await Task.Delay(reconnectMs, ct).ConfigureAwait(false);
                            continue;
                        }
                    }
                }

                // Normal pacing between passes; the token lets Stop interrupt the wait.
                await Task.Delay(loopDelayMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop's own token ends the loop. Any other cancellation
                // falls to the general handler below and is retried.
                break;
            }
            catch (Exception ex)
            {
                // Any other fault reports Failed and waits reconnectMs before the loop continues;
                // the next pass reconnects if the client is gone.
                _log.Error(ex, $"[{SourceName}] Supervisor loop fault.");
                await SetConnectionStateAsync(
                    SourceConnectionState.Failed,
                    "Supervisor loop failed. Reconnect will be retried automatically.",
                    error: ex.Message,
                    lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
                // A cancellation during this delay is thrown out of the method. OnStopAsync and
                // OnDisposeAsync expect this and ignore it.
                await Task.Delay(reconnectMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns true when connected, including when another path already connected, and false after
    /// a reported failure. Only cancellation of ct escapes as an exception.
    /// </summary>
    private async Task<bool> TryConnectOnceAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Connecting to {_options.BrokerHost}:{_options.Port}");
        // Connecting is reported before waiting on the gate, so it shows even while a drop holds
        // the gate.
        await SetConnectionStateAsync(
            SourceConnectionState.Connecting,
            $"Connecting to MQTT broker {_options.BrokerHost}:{_options.Port}...",
            lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        IMqttClient? client = null;
        var published = false;
        try
        {
            // Another path may have connected while this call waited on the gate.
            if (_client?.IsConnected ?? false)
                return true;

            // Clears any stale, disconnected client before making a new one.
            await DropClientInternalAsync().ConfigureAwait(false);

            client = _factory.CreateMqttClient();
            // Handlers are attached before ConnectAsync, so messages delivered after the subscribe
            // below, retained ones included, reach OnMessageReceivedAsync.
            WireClientEvents(client);

            var connOptions = BuildConnectOptions(client);
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ConnectTimeoutMs bounds only the connect; the subscribe below uses ct alone.
            connectCts.CancelAfter(_options.ConnectTimeoutMs);

            try
            {
                // The client returns the broker's refusal (bad credentials, say) as a result code.
                var connected = await client.ConnectAsync(connOptions, connectCts.Token).ConfigureAwait(false);
                if (connected.ResultCode != MqttClientConnectResultCode.Success)
                    throw new InvalidOperationException($"The broker refused the connection: {connected.ResultCode}.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation that did not come from ct must be the timeout. It becomes a
                // TimeoutException, which the general catch turns into a Failed state and a false
                // return.
                throw new TimeoutException($"Connect timed out after {_options.ConnectTimeoutMs} ms.");
            }

            // Stored only after the broker accepts the connection. From here on the finally block
            // no longer disposes the client; a later exception, such as one from SubscribeAsync,
            // is cleaned up by DropClientInternalAsync in the catch.
            _client = client;
            published = true;

            // All subscribe topics go into one subscribe request, each at its own clamped QoS.
            // With no subscribe topics, no request is sent.
            var subscribeFilters = _options.Topics
                .Where(t => t.Subscribe)
                .ToList();

            if (subscribeFilters.Count > 0)
            {
                var builder = _factory.CreateSubscribeOptionsBuilder();
                foreach (var t in subscribeFilters)
                {
                    builder.WithTopicFilter(f => f.WithTopic(t.Topic).WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(t.QoS, 0, 2)));
                }
                await client.SubscribeAsync(builder.Build(), ct).ConfigureAwait(false);
            }

            // The successful connect counts as I/O, which restarts the supervisor's idle clock.
            _lastIoUtc = DateTimeOffset.UtcNow;
            _log.Info($"[{SourceName}] Connected.");
            await SetConnectionStateAsync(
                SourceConnectionState.Connected,
                $"Connected to MQTT broker {_options.BrokerHost}:{_options.Port}.",
                lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);

            // Prime the catalog / value cache so UI sees topics immediately.
            await BrowseCatalogAsync(forceRefresh: true, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the supervisor, which stops. The finally below still
            // releases the gate and disposes an unstored client.
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Connection failed.");
            // Drops a client that was already stored in _client; one never stored is handled by
            // the finally.
            await DropClientInternalAsync().ConfigureAwait(false);
            await SetConnectionStateAsync(
                SourceConnectionState.Failed,
                $"Connection failed. Will retry in {_options.ReconnectIntervalMs} ms.",
                error: ex.Message,
                lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
            return false;
        }
        finally
        {
            // A client this attempt made but never published to _client is unwired and disposed
            // here, so failed attempts leave no client behind.
            if (client is not null && !published)
            {
                UnwireClientEvents(client);
                client.Dispose();
            }
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Both handlers are methods of this instance, so UnwireClientEvents detaches exactly what was
    /// added here.
    /// </summary>
    private void WireClientEvents(IMqttClient client)
    {
        client.ApplicationMessageReceivedAsync += OnMessageReceivedAsync;
        client.DisconnectedAsync += OnDisconnectedAsync;
    }

    private void UnwireClientEvents(IMqttClient client)
    {
        client.ApplicationMessageReceivedAsync -= OnMessageReceivedAsync;
        client.DisconnectedAsync -= OnDisconnectedAsync;
    }

    private async Task OnMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        try
        {
            var topic = e.ApplicationMessage.Topic;
            // A missing payload is stored as an empty string, which ParsePayload turns into a
            // typed value with no data.
            var payload = e.ApplicationMessage.ConvertPayloadToString() ?? "";
            _log.Debug($"[{SourceName}] Received MQTT message on topic '{topic}': '{payload}'");
            // Any message counts as I/O, even one that matches no configured topic.
            _lastIoUtc = DateTimeOffset.UtcNow;

            // Find every subscribe topic whose filter (wildcards included)
            // matches this topic.
            var matched = _topicsById.Values
                .Where(t => t.Subscribe && MqttTopicMatchesFilter(topic, t.Topic))
                .ToList();

            if (matched.Count == 0) return;

            var values = new List<SourceItemValue>(matched.Count);
            foreach (var t in matched)
            {
                // Each topic id keeps only the latest payload. Under a wildcard filter, messages
                // from different matching topics overwrite one another under the same id.
                _payloadCache[t.Id] = payload;
                values.Add(BuildItemValue(t, payload));
            }

            var snapshot = new SourceValuesSnapshot
            {
                SourceId = SourceId,
                Timestamp = DateTimeOffset.UtcNow,
                FullSnapshot = false,
                Values = values,
            };

            // Pushed as a partial snapshot holding only the matched items.
            await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so they never propagate into the MQTT client's
            // handler.
            _log.Error(ex, $"[{SourceName}] Error processing received message.");
        }
    }

    private async Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        // A client that never connected is cleaned up by its connect attempt, which may still hold
        // the gate; only a lost connection is handled here.
        if (!e.ClientWasConnected) return;
        var errDetail = e.Exception != null ? e.Exception.GetType().Name + ": " + e.Exception.Message : "None";
        _log.Info($"[{SourceName}] Disconnected from broker. Reason: '{e.Reason}', Exception: '{errDetail}'");
        // Waits without a token so the drop always happens. A connect attempt or stop that already
        // holds the gate can delay it.
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clears whatever _client is at this moment and unwires its handlers.
            await DropClientInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }

        // The supervisor loop will notice the client is gone on the next
        // pass and attempt to reconnect. We flip the state here so UI can
        // show the disconnect without waiting for the next polling tick.
        if (_runCts is not null && !_runCts.IsCancellationRequested)
        {
            // Skipped once a stop has begun, because OnStopAsync clears _runCts first; a
            // deliberate stop therefore does not report Failed.
            await SetConnectionStateAsync(
                SourceConnectionState.Failed,
                $"Broker disconnected (Reason: {e.Reason}). Reconnect will be retried automatically.",
                error: e.Exception?.Message ?? e.Reason.ToString(),
                lastSuccessfulIoUtc: _lastIoUtc).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called on every connect attempt and every test, so the client certificate file is loaded
    /// again each time.
    /// </summary>
    private MqttClientOptions BuildConnectOptions(IMqttClient client)
    {
        // TLS is on when UseTls is set or the port is 8883; UseTls false on port 8883 still
        // connects with TLS.
        var useTls = _options.UseTls || _options.Port == 8883;
        var hasFallbackCredentialsSet = !string.IsNullOrWhiteSpace(_options.Username);
        var hasPasswordSet = !string.IsNullOrWhiteSpace(_options.Password);

        // The mode text only feeds the log line below and does not affect the options.
        var activeAuthMode = _options.AuthMode switch
        {
            MqttAuthMode.UsernamePassword =>
                $"UsernamePassword (Username: '{_options.Username}', PasswordProvided: {hasPasswordSet})",
            MqttAuthMode.ClientCertificate =>
                $"ClientCertificate (Path: '{_options.ClientCertPath}', Exists: {File.Exists(_options.ClientCertPath)})",
            _ when hasFallbackCredentialsSet =>
                $"Anonymous with fallback credentials (Username: '{_options.Username}', PasswordProvided: {hasPasswordSet})",
            _ =>
                "Anonymous",
        };

        // With no ClientId configured, the id is derived from SourceId, so it stays the same
        // across reconnects of one source.
        var derivedClientId = string.IsNullOrWhiteSpace(_options.ClientId) ? $"norrelio-{SourceId:N}" : _options.ClientId;

        _log.Info($"[{SourceName}] Security Configuration -> Host: '{_options.BrokerHost}', Port: {_options.Port}, TLS: {useTls} (UseTls: {_options.UseTls}), AuthMode: {activeAuthMode}, ClientId: '{derivedClientId}', CleanSession: {_options.CleanSession}, KeepAlive: {_options.KeepAliveSeconds}s");

        // Only logs a warning; the connection is still attempted with TLS on 1883.
        if (useTls && _options.Port == 1883)
        {
            _log.Warn($"[{SourceName}] Security Warning: TLS is enabled (UseTls: true), but Port is set to 1883 (standard unencrypted MQTT port). MQTT brokers typically expect TLS on port 8883. If connection times out, verify whether the broker TLS listener is on port 8883.");
        }

        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(_options.BrokerHost, _options.Port)
            .WithCleanSession(_options.CleanSession)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(_options.KeepAliveSeconds))
            .WithClientId(derivedClientId);

        if (useTls)
        {
            _log.Debug($"[{SourceName}] Security (TLS): Configuring TLS options -> TargetHost: '{_options.BrokerHost}', IgnoreCertChainErrors: false, CustomValidationHandler: strict.");
            builder.WithTlsOptions(tls =>
            {
                // The broker host is the name the server certificate is checked against.
                tls.WithTargetHost(_options.BrokerHost);
                tls.WithIgnoreCertificateChainErrors(false);
                // Accepts the server certificate only when the platform reports no SSL policy
                // errors, so a missing, name-mismatched or chain-invalid certificate fails the
                // connect.
                tls.WithCertificateValidationHandler(ctx =>
                {
                    var subject = ctx.Certificate?.Subject ?? "Unknown";
                    var issuer = ctx.Certificate?.Issuer ?? "Unknown";
                    var isValid = ctx.SslPolicyErrors == SslPolicyErrors.None;
                    _log.Debug($"[{SourceName}] Security (TLS): Certificate validation callback invoked for host '{_options.BrokerHost}'. Subject: '{subject}', Issuer: '{issuer}', SslPolicyErrors: {ctx.SslPolicyErrors}. Accepted: {isValid}.");
                    return isValid;
                });

                // A client certificate is attached only in ClientCertificate mode, with TLS active
                // and an existing file. Otherwise the connection proceeds without one, and no
                // error is raised here.
                if (_options.AuthMode == MqttAuthMode.ClientCertificate &&
                    !string.IsNullOrWhiteSpace(_options.ClientCertPath) &&
                    File.Exists(_options.ClientCertPath))
                {
                    _log.Info($"[{SourceName}] Security (TLS): Loading client certificate from '{_options.ClientCertPath}'.");
                    // A wrong password or an unreadable file throws here, and the caller reports
                    // it as a failed connect or test.
                    var cert = string.IsNullOrWhiteSpace(_options.ClientCertPassword)
                        ? new X509Certificate2(_options.ClientCertPath)
                        : new X509Certificate2(_options.ClientCertPath, _options.ClientCertPassword);
                    tls.WithClientCertificates(new[] { cert });
                }
            });
        }

        // Credentials are sent in UsernamePassword mode, and in any other mode except
        // ClientCertificate when a username is set. Anonymous mode with username "svc" still
        // authenticates as "svc", while a password with no username sends nothing.
        if (_options.AuthMode is MqttAuthMode.UsernamePassword ||
            (hasFallbackCredentialsSet && _options.AuthMode != MqttAuthMode.ClientCertificate))
        {
            _log.Debug($"[{SourceName}] Security (Auth): Supplying username/password credentials for user '{_options.Username}' (Password set: {hasPasswordSet}).");
            builder.WithCredentials(_options.Username, _options.Password);
        }

        return builder.Build();
    }

    // ------------------------------------------------------------------
    //  Descriptor / value helpers
    // ------------------------------------------------------------------
    private List<MqttTopicDto> ResolveReadablePoints(IReadOnlyCollection<string>? itemIds)
    {
        // Results keep the order of the configured topics, not the order of itemIds, and a
        // repeated id does not repeat a result.
        var subscribeTopics = _topicsById.Values.Where(t => t.Subscribe).ToList();
        if (itemIds == null || itemIds.Count == 0)
            return subscribeTopics;
        return subscribeTopics
            .Where(t => itemIds.Contains(t.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    private static SourceItemDescriptor BuildDescriptor(MqttTopicDto topic)
    {
        // Access combines the flags: subscribe gives Read, publish adds Write, and a topic with
        // neither flag stays None.
        var access = SourceItemAccess.None;
        if (topic.Subscribe) access |= SourceItemAccess.Read;
        if (topic.Publish) access |= SourceItemAccess.Write;

        return new SourceItemDescriptor
        {
            Id = topic.Id,
            DisplayName = topic.Name,
            // Expose MQTT topic as the addressable path so UI consumers can
            // see the underlying broker-level address.
            Path = $"mqtt/{topic.Topic}",
            Category = topic.Category ?? "Topics",
            Notes = topic.Notes,
            Kind = SourceItemKind.Input,   // MQTT topics surface as read/write "inputs" at this layer
            Access = access,
            ValueType = topic.ValueType,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true,
            Unit = topic.Unit,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["mqtt.topic"] = topic.Topic,
                ["mqtt.subscribe"] = topic.Subscribe.ToString(),
                ["mqtt.publish"] = topic.Publish.ToString(),
                ["mqtt.qos"] = topic.QoS.ToString(),
            },
        };
    }

    /// <summary>
    /// Every value is stamped with the current time and marked FromCache, including the read-back
    /// after a write; the time a message arrived is not kept.
    /// </summary>
    private static SourceItemValue BuildItemValue(MqttTopicDto topic, string? payload)
    {
        return new SourceItemValue
        {
            ItemId = topic.Id,
            Timestamp = DateTimeOffset.UtcNow,
            FromCache = true,
            Value = ParsePayload(payload, topic.ValueType),
        };
    }

    private static SourceValueData ParsePayload(string? payload, SourceValueType targetType)
    {
        // A null or empty payload gives a value of the target type with no data set.
        if (string.IsNullOrEmpty(payload))
            return new SourceValueData { ValueType = targetType };

        // Bool parses "true" or "False" normally, treats "1" as true and anything else, such as
        // "on", as false. Numeric types parse with invariant culture and fall back to a string
        // value when unparsable, so "12,5" for Double stays the string "12,5". Json keeps the text
        // as is.
        return targetType switch
        {
            SourceValueType.Bool => bool.TryParse(payload, out var b) ? SourceValueData.FromBool(b) : SourceValueData.FromBool(payload == "1"),
            SourceValueType.Int32 => int.TryParse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? SourceValueData.FromInt32(i) : SourceValueData.FromString(payload),
            SourceValueType.Int64 => long.TryParse(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? SourceValueData.FromInt64(l) : SourceValueData.FromString(payload),
            SourceValueType.Double => double.TryParse(payload, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? SourceValueData.FromDouble(d) : SourceValueData.FromString(payload),
            SourceValueType.Json => new SourceValueData { ValueType = SourceValueType.Json, JsonValue = payload },
            _ => SourceValueData.FromString(payload),
        };
    }

    /// <summary>
    /// Formats with invariant culture, so a Double 1.5 gives "1.5" under every locale. A typed
    /// value with no data falls back to StringValue, then to an empty payload.
    /// </summary>
    private static string ValueToPayloadString(SourceValueData v) => v.ValueType switch
    {
        SourceValueType.Bool when v.BoolValue.HasValue => v.BoolValue.Value ? "true" : "false",
        SourceValueType.Int32 when v.Int32Value.HasValue => v.Int32Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        SourceValueType.Int64 when v.Int64Value.HasValue => v.Int64Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        SourceValueType.Double when v.DoubleValue.HasValue => v.DoubleValue.Value.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
        SourceValueType.Json when v.JsonValue is not null => v.JsonValue,
        _ => v.StringValue ?? "",
    };

    /// <summary>
    /// MQTT filter matching, with "+" for exactly one level and "#" for all remaining levels.
    /// "a/+/c" matches "a/b/c", and "a/#" matches both "a/b/c" and "a". "a/+" does not match
    /// "a/b/c" because the level counts differ.
    /// </summary>
    private static bool MqttTopicMatchesFilter(string topic, string filter)
    {
        // Exact equality is ordinal, so matching is case-sensitive.
        if (string.Equals(topic, filter, StringComparison.Ordinal))
            return true;

        // A filter without wildcards can only match through the exact comparison above.
        if (!filter.Contains('#') && !filter.Contains('+'))
            return false;

        var topicParts = topic.Split('/');
        var filterParts = filter.Split('/');

        for (int i = 0; i < filterParts.Length; i++)
        {
            if (filterParts[i] == "#")
                return true;

            if (i >= topicParts.Length)
                return false;

            if (filterParts[i] != "+" && filterParts[i] != topicParts[i])
                return false;
        }

        // Every filter level matched, but the level counts must still be equal, since "+" stands
        // for exactly one level.
        return filterParts.Length == topicParts.Length;
    }

    // ------------------------------------------------------------------
    //  Client disposal
    // ------------------------------------------------------------------
    private async Task DropClientAsync(CancellationToken ct)
    {
        // Takes the gate itself. Callers already holding it must use DropClientInternalAsync
        // instead, because SemaphoreSlim is not reentrant and a second wait would block.
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await DropClientInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private async Task DropClientInternalAsync()
    {
        // _client is cleared before the disconnect, so concurrent readers see null rather than a
        // client being torn down.
        var client = _client;
        _client = null;
        if (client is null) return;

        // Unwired before disconnecting, so this deliberate disconnect does not run
        // OnDisconnectedAsync. That handler would wait on the gate the caller holds and then
        // report Failed.
        UnwireClientEvents(client);

        try
        {
            if (client.IsConnected)
            {
                await client.DisconnectAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch { /* swallow: best-effort cleanup */ }

        // Disposed whether or not the disconnect succeeded; errors from both steps are ignored.
        try { client.Dispose(); }
        catch { }
    }
}
