/*
 * Adapts a remote video system's REST API and optional WebSocket event feed to the host's generic
 * source model of catalog items, values and writes. OnStartAsync launches SupervisorLoopAsync in
 * the background; each pass of roughly one second re-authenticates, keeps the WebSocket up, and on
 * countdowns runs discovery and system-configuration polling. Those paths fill lock-guarded lists
 * and id-to-name lookup caches. BuildSingleValueItem serializes the lists for reads and refreshes,
 * and HandleMilestoneEvent uses the caches to name pushed events. OnStopAsync must cancel the loop
 * and wait for it before the API client is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Milestone;
using ElviZo.Logging;
using ElviZo.Milestone.Models;

namespace TalmeDor.Sources.Milestone;

public sealed class MilestoneSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Decoded once in the constructor by ManualDecode and read-only afterwards; every interval,
    /// flag and credential used below comes from here.
    /// </summary>
    private readonly MilestoneWebEndpointSourceEditorModel _options;
    private readonly IAviLogger _log;
    /// <summary>
    /// Created lazily by the Api property; set back to null by OnStopAsync so the next access after
    /// a restart builds a fresh client.
    /// </summary>
    private IMilestoneWebEndpointServiceManager? _api;
    /// <summary>
    /// Assigned only after ConnectAsync succeeds, so null means there is no live WebSocket and the
    /// supervisor will try to connect on its next pass.
    /// </summary>
    private MilestoneWebSocketClient? _ws;
    /// <summary>
    /// Null means the list has not been fetched yet. RunDiscoveryAsync fetches only while it is
    /// null, and RunSystemConfigPollAsync replaces it whenever a fetch returns a list.
    /// </summary>
    private List<MilestoneEventType>? _cachedSystemEvents;
    private List<MilestoneEventType>? _cachedAnalyticsEvents;
    /// <summary>
    /// The alarm caches follow the same null-means-not-fetched rule, while the matching _alarm*
    /// lists below always hold a non-null copy for serialization.
    /// </summary>
    private List<MilestoneAlarmPriority>? _cachedAlarmPriorities;
    private List<MilestoneAlarmState>? _cachedAlarmStates;
    private List<MilestoneAlarmCategory>? _cachedAlarmCategories;
    /// <summary>
    /// Linked to the host's start token, so either the host or OnStopAsync can end the supervisor
    /// loop.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _supervisorTask;

    private IMilestoneWebEndpointServiceManager Api
    {
        // The ??= creates the client on first access only, from the decoded options and this
        // adapter's logger; every later access returns the same instance until OnStopAsync nulls
        // the field.
        get
        {
            return _api ??= new MilestoneWebEndpointServiceManager(
                new MilestoneConnectionOptions
                {
                    BaseUrl = _options.BaseUrl,
                    Username = _options.Username,
                    Password = _options.Password,
                    UseSsl = _options.UseSsl,
                    IgnoreSslErrors = _options.IgnoreSslErrors,
                    ConnectTimeoutMs = _options.ConnectTimeoutMs,
                    ReconnectIntervalMs = _options.ReconnectIntervalMs
                },
                _log);
        }
    }

    /// <summary>
    /// Lets a test swap in a substitute client through the setter; the getter goes through Api and
    /// creates the real client if none is set.
    /// </summary>
    public IMilestoneWebEndpointServiceManager ApiForTesting
    {
        get => Api;
        set => _api = value;
    }
    private readonly Dictionary<string, SourceItemDescriptor> _catalogCache = new();
    private readonly ConcurrentDictionary<string, SourceItemValue> _valueCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps event type ids to names. It is filled by discovery and system-config polling and is
    /// only added to or overwritten, never cleared. HandleMilestoneEvent reads it without a lock,
    /// so it uses a concurrent, case-insensitive dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _eventTypeCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps camera ids to names. It is rebuilt on each discovery and used to name an event's source
    /// when the event carries no name.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _deviceNameCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers whether the last pass was authenticated, so connect, lost and reconnected messages
    /// are logged and published once per change rather than on every pass.
    /// </summary>
    private bool _wasAuthenticated = false;

    /// <summary>
    /// Guards the list fields below. Writers swap in whole lists under it, and readers copy under
    /// it and serialize outside it.
    /// </summary>
    private readonly object _lock = new();
    private List<MilestoneCamera> _cameras = new();
    private List<MilestoneAlarm> _alarms = new();
    private List<MilestoneAlarmPriority> _alarmPriorities = new();
    private List<MilestoneAlarmState> _alarmStates = new();
    private List<MilestoneAlarmCategory> _alarmCategories = new();

    public MilestoneSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, CreateCapabilities())
    {
        // A null logger falls back to the shared null logger, so later _log calls need no null
        // checks.
        _log = log?.ForRegion("Plugin.Milestone") ?? NullAviLogger.Instance;
        // Any value ManualDecode cannot handle makes the constructor throw before the adapter
        // exists.
        _options = ManualDecode(definition);
    }

    private static SourceCapabilities CreateCapabilities()
    {
        // Declares browse, read, write, command, background refresh and change notification
        // support to the base class.
        return new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        };
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // The linked source is cancelled when either the host token or OnStopAsync cancels it.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Task.Run returns at once, so start completes without waiting for the first
        // authentication; connection progress is reported later through SetConnectionStateAsync.
        _supervisorTask = Task.Run(() => SupervisorLoopAsync(_runCts.Token), _runCts.Token);
        await Task.CompletedTask;
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        // Cancels before disconnecting so the supervisor does not see the dropped socket and
        // reconnect it.
        _runCts?.Cancel();
        if (_ws != null) await _ws.DisconnectAsync();
        if (_supervisorTask != null)
        {
            // The supervisor can end by cancellation or with an exception; either is swallowed
            // here because the only purpose is to wait for the loop to finish before its resources
            // go.
            try { await _supervisorTask; } catch { }
        }
        // The API client is disposed only after the loop has stopped, so the loop is never left
        // holding a disposed client; nulling it lets the Api property build a new one on restart.
        if (_api != null)
        {
            _api.Dispose();
            _api = null;
        }
        _ws?.Dispose();

        // Only the event-type caches are cleared, so the next discovery refetches them. The alarm
        // priority, state and category caches keep their lists, and discovery after a restart does
        // not fetch those again.
        _cachedSystemEvents = null;
        _cachedAnalyticsEvents = null;
    }

    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        try
        {
            // Uses the shared client, creating it if needed, so a test run before start leaves
            // that client in place for the loop.
            var success = await Api.AuthenticateAsync(ct).ConfigureAwait(false);
            return success 
                ? new SourceTestResult { Success = true, Detail = "Authenticated" }
                : new SourceTestResult { Success = false, Detail = "Authentication failed" };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is reported as a failed test whose detail is
            // the exception message, not rethrown.
            return new SourceTestResult { Success = false, Detail = ex.Message };
        }
    }

    protected override async Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // A forced refresh runs discovery first. If that leaves the cache empty, discovery runs a
        // second time below.
        if (forceRefresh)
        {
            await RunDiscoveryAsync(ct).ConfigureAwait(false);
        }

        // Returns the base class's stored catalog when it has at least one item; a null or empty
        // catalog falls through to a fresh discovery.
        var cached = await base.GetCachedCatalogAsync(ct).ConfigureAwait(false);
        if (cached != null && cached.Items.Any())
        {
            return cached;
        }

        // Exceptions from discovery, such as a failed camera or alarm fetch, reach the caller
        // here; if nothing was stored, an empty snapshot is returned instead of null.
        await RunDiscoveryAsync(ct).ConfigureAwait(false);
        return await base.GetCachedCatalogAsync(ct).ConfigureAwait(false) ?? base.BuildEmptyCatalogSnapshot();
    }

    /// <summary>
    /// Runs once per pass of about one second, counting three countdowns down in whole passes.
    /// Discovery starts at 0 so it runs on the first pass, while the getState countdown starts full
    /// so the first resync waits a full interval.
    /// </summary>
    private async Task SupervisorLoopAsync(CancellationToken ct)
    {
        int discoveryCounter = 0;
        int systemConfigCounter = 0;
        int getStateCounter = _options.GetStatePollIntervalSec;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only chooses the log message: a warning after a lost session, an info line for a
                // first connect.
                if (!Api.IsAuthenticated)
                {
                    if (_wasAuthenticated) _log.Warn("Milestone", "Connection lost. Re-authenticating...");
                    else _log.Info("Milestone", $"Connecting to Milestone at {_options.BaseUrl}...");
                    _wasAuthenticated = false;
                }

                // Called on every pass whether or not the client already reports itself
                // authenticated.
                await Api.AuthenticateAsync(ct);
                // Fires only on the change from unauthenticated to authenticated, so Connected is
                // published once per session.
                if (Api.IsAuthenticated && !_wasAuthenticated)
                {
                    _log.Info("Milestone", "Successfully connected and authenticated.");
                    _wasAuthenticated = true;
                    await base.SetConnectionStateAsync(SourceConnectionState.Connected, "Successfully connected and authenticated.").ConfigureAwait(false);
                }

                // On failure the pass ends early, skipping WebSocket, discovery and polling work,
                // and retries after ReconnectIntervalMs. Cancellation during that delay lands in
                // the OperationCanceledException handler and ends the loop.
                if (!Api.IsAuthenticated)
                {
                    _log.Error("Milestone", "Authentication failed. Please check credentials and Management Server Address.");
                    await base.SetConnectionStateAsync(SourceConnectionState.Disconnected, "Authentication failed. Retrying...").ConfigureAwait(false);
                    await Task.Delay(_options.ReconnectIntervalMs, ct);
                    continue;
                }

                // WebSocket events push
                if (_options.UseWebSockets)
                {
                    // Reconnects when there is no socket or the existing one reports it is
                    // disconnected. A dead socket is disconnected, with errors ignored, and
                    // dropped first.
                    if (_ws == null || !_ws.IsConnected)
                    {
                        if (_ws != null)
                        {
                            _log.Warn("Milestone", "WebSocket connection lost. Reconnecting...");
                            try { await _ws.DisconnectAsync(); } catch { }
                            _ws = null;
                        }

                        try
                        {
                            // The socket uses the gateway address built from BaseUrl and UseSsl
                            // and the client's current access token. The handler is attached
                            // before ConnectAsync, so events arriving right after connecting are
                            // handled.
                            var ws = new MilestoneWebSocketClient(MilestoneConnectionOptions.GatewayUri(_options.BaseUrl, _options.UseSsl).ToString(), Api.AccessToken!, _log);
                            ws.OnEventReceived += HandleMilestoneEvent;
                            await ws.ConnectAsync(ct);
                            _ws = ws;
                            // A new connection restarts the resync countdown, so the first
                            // getState comes one full interval after connecting.
                            getStateCounter = _options.GetStatePollIntervalSec;
                        }
                        catch (Exception ex)
                        {
                            // A failed connect leaves _ws null, so the next pass tries again
                            // without waiting for the reconnect interval.
                            _log.Error("Milestone", $"WebSocket connection failed: {ex.Message}");
                        }
                    }
                    else
                    {
                        // Periodically resynchronize WebSocket state using getState command
                        if (getStateCounter <= 0)
                        {
                            _log.Info("Milestone.WS", "Executing periodic getState command to resynchronize states...");
                            try
                            {
                                await _ws.SendGetStateAsync(ct);
                                getStateCounter = _options.GetStatePollIntervalSec;
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Milestone.WS", $"Periodic state resynchronization failed: {ex.Message}");
                            }
                        }
                    }
                }
                else if (_ws != null)
                {
                    // Turning WebSockets off in the options closes any socket left from before.
                    try { await _ws.DisconnectAsync(); } catch { }
                    _ws = null;
                }

                if (discoveryCounter <= 0)
                {
                    await RunDiscoveryAsync(ct);
                    // The interval is turned into a pass count by integer division. For example,
                    // 30000 ms gives 30, and after this pass's decrement discovery runs again
                    // about 30 passes later. Values under 1000 ms give 0, so discovery runs on
                    // every pass.
                    discoveryCounter = (_options.CamerasPollIntervalMs / 1000);
                }

                if (_options.EnableSystemConfigPolling && systemConfigCounter <= 0)
                {
                    // A failed fetch inside this poll is logged and skipped rather than thrown,
                    // but the values publish at its end can still throw into the catch below.
                    await RunSystemConfigPollAsync(ct);
                    systemConfigCounter = (_options.SystemConfigPollIntervalMs / 1000);
                }

                // The countdowns move once per pass, and each pass is the 1000 ms delay plus the
                // time its work takes, so real intervals run somewhat longer than configured.
                discoveryCounter--;
                if (_options.EnableSystemConfigPolling) systemConfigCounter--;
                // The resync countdown only runs while a socket is connected; a fresh connection
                // resets it anyway.
                if (_options.UseWebSockets && _ws != null && _ws.IsConnected) getStateCounter--;

                await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException)
            {
                // Ends the loop quietly when the linked token is cancelled, whether inside a delay
                // or inside an API call.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure counts as a lost session, so the next successful
                // authentication logs and publishes Connected again.
                _wasAuthenticated = false;
                // The inner exception's message is preferred because it usually carries the
                // underlying transport error; the full outer message still goes into the published
                // detail.
                var msg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                _log.Error("Milestone", ex, $"Connection error: {msg}. Retrying in {_options.ReconnectIntervalMs / 1000}s.");
                await base.SetConnectionStateAsync(SourceConnectionState.Error, $"Connection error: {msg}", ex.Message).ConfigureAwait(false);
                // This delay sits in the catch block, so cancellation here leaves the loop as an
                // exception instead of a break; OnStopAsync swallows it when it awaits the task.
                await Task.Delay(_options.ReconnectIntervalMs, ct);
            }
        }
    }

    /// <summary>
    /// An async void event handler: its exceptions are not seen by the WebSocket client that raised
    /// the event, so a failed publish is caught and logged here. Each pushed event is flattened into
    /// item values keyed "notif:EVENT:{type name}:{field}".
    /// </summary>
    private async void HandleMilestoneEvent(MilestoneEvent evt)
    {
        var values = new List<SourceItemValue>();
        var now = DateTimeOffset.UtcNow;

        // Type ids are shown by name once discovery or config polling has filled the cache; before
        // that the raw id forms the prefix. Example: type "t1" mapped to "Door" gives items such
        // as "notif:EVENT:Door:id".
        var eventTypeName = _eventTypeCache.TryGetValue(evt.Type, out var resolvedName) ? resolvedName : evt.Type;
        var prefix = $"notif:EVENT:{eventTypeName}";

        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:id",
            Value = SourceValueData.FromString(evt.Id),
            Timestamp = now
        });

        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:type",
            Value = SourceValueData.FromString(eventTypeName),
            Timestamp = now
        });

        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:sourceId",
            Value = SourceValueData.FromString(evt.SourceId),
            Timestamp = now
        });

        // Source name fallback: the event's own name if not blank, else the camera name cached for
        // its SourceId, else the SourceId itself, else an empty string.
        string resolvedSourceName;
        if (string.IsNullOrWhiteSpace(evt.SourceName))
        {
            if (!string.IsNullOrWhiteSpace(evt.SourceId) && _deviceNameCache.TryGetValue(evt.SourceId, out var cachedName))
            {
                resolvedSourceName = cachedName;
            }
            else
            {
                resolvedSourceName = evt.SourceId ?? "";
            }
        }
        else
        {
            resolvedSourceName = evt.SourceName;
        }

        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:sourceName",
            Value = SourceValueData.FromString(resolvedSourceName),
            Timestamp = now
        });

        // The event's own time goes into the value as an ISO 8601 round-trip string, while each
        // value's Timestamp is the time of receipt.
        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:timestamp",
            Value = SourceValueData.FromString(evt.Timestamp.ToString("O")),
            Timestamp = now
        });

        values.Add(new SourceItemValue
        {
            ItemId = $"{prefix}:message",
            Value = SourceValueData.FromString(evt.Message ?? ""),
            Timestamp = now
        });

        // Each metadata entry becomes its own item under the same prefix, keyed by the metadata
        // key.
        if (evt.Metadata != null)
        {
            foreach (var kvp in evt.Metadata)
            {
                values.Add(new SourceItemValue
                {
                    ItemId = $"{prefix}:{kvp.Key}",
                    Value = SourceValueData.FromString(kvp.Value),
                    Timestamp = now
                });
            }
        }

        // These two meta items carry no type prefix, so each event overwrites them with its own
        // type name and family.
        values.Add(new SourceItemValue
        {
            ItemId = "notif:_meta:subscriptionType",
            Value = SourceValueData.FromString(eventTypeName),
            Timestamp = now
        });

        values.Add(new SourceItemValue
        {
            ItemId = "notif:_meta:family",
            Value = SourceValueData.FromString("EVENT"),
            Timestamp = now
        });

        try
        {
            // Published as a partial snapshot holding only this event's items.
            await base.PublishValuesSnapshotAsync(new SourceValuesSnapshot
            {
                SourceId = base.SourceId,
                Timestamp = now,
                FullSnapshot = false,
                Values = values
            });
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, $"Failed to publish event {evt.Id}.");
        }
    }

    private async Task RunDiscoveryAsync(CancellationToken ct)
    {
        // Camera and alarm fetches are not wrapped in try, so their failures end discovery and
        // reach the caller, which for the supervisor means the Error state and a reconnect delay.
        var cameras = await Api.GetCamerasAsync(ct);
        var alarms = await Api.GetAlarmsAsync(ct);

        // Whole lists are swapped under the lock so concurrent readers see either the old or the
        // new list, never a mix; a null result becomes an empty list.
        lock (_lock)
        {
            _cameras = cameras ?? new List<MilestoneCamera>();
            _alarms = alarms ?? new List<MilestoneAlarm>();
        }

        // Each lookup list is fetched only while its cache is null. A failure is logged and leaves
        // it null, so the next discovery tries again, while a success is kept until system-config
        // polling replaces it.
        if (_cachedSystemEvents == null)
        {
            try
            {
                _cachedSystemEvents = await Api.GetEventTypesAsync(ct);
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to retrieve standard system event types.");
            }
        }

        if (_cachedAnalyticsEvents == null)
        {
            try
            {
                _cachedAnalyticsEvents = await Api.GetAnalyticsEventsAsync(ct);
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to retrieve analytics event types.");
            }
        }

        if (_cachedAlarmPriorities == null)
        {
            try
            {
                _cachedAlarmPriorities = await Api.GetAlarmPrioritiesAsync(ct);
                lock (_lock)
                {
                    // Copied into the lock-guarded list that BuildSingleValueItem serializes; a
                    // null from the API becomes an empty list.
                    _alarmPriorities = _cachedAlarmPriorities ?? new List<MilestoneAlarmPriority>();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to retrieve alarm priorities.");
            }
        }

        if (_cachedAlarmStates == null)
        {
            try
            {
                _cachedAlarmStates = await Api.GetAlarmStatesAsync(ct);
                lock (_lock)
                {
                    _alarmStates = _cachedAlarmStates ?? new List<MilestoneAlarmState>();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to retrieve alarm states.");
            }
        }

        if (_cachedAlarmCategories == null)
        {
            try
            {
                _cachedAlarmCategories = await Api.GetAlarmCategoriesAsync(ct);
                lock (_lock)
                {
                    _alarmCategories = _cachedAlarmCategories ?? new List<MilestoneAlarmCategory>();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to retrieve alarm categories.");
            }
        }

        // If a fetch failed and nothing was cached, empty lists are used so discovery still
        // publishes its fixed items.
        var systemEvents = _cachedSystemEvents ?? new List<MilestoneEventType>();
        var analyticsEvents = _cachedAnalyticsEvents ?? new List<MilestoneEventType>();

        // Entries with a blank id or name are skipped. Analytics types run second, so they
        // overwrite a system type with the same id.
        foreach (var e in systemEvents)
        {
            if (e == null) continue;
            if (!string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name))
            {
                _eventTypeCache[e.Id] = e.Name;
            }
        }
        foreach (var e in analyticsEvents)
        {
            if (e == null) continue;
            if (!string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name))
            {
                _eventTypeCache[e.Id] = e.Name;
            }
        }

        var items = new List<SourceItemDescriptor>();

        // A writable item handled by the event branch of OnWriteAsync; its Parameters describe the
        // JSON fields the write value should carry.
        items.Add(new SourceItemDescriptor
        {
            Id = "milestone:event:trigger",
            DisplayName = "Milestone Trigger Event",
            Kind = SourceItemKind.Property,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.String,
            Notes = "Accepts JSON: { \"type\": \"EventGuid\", \"source\": \"cameras/{id}\", \"tag\": \"...\" }",
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Type", DisplayName = "EventGuid", ValueType = SourceValueType.String, Required = true, Notes = "The unique identifier of the system or analytic event." },
                new() { Name = "Source", DisplayName = "EventSourceGuid", ValueType = SourceValueType.String, Required = false, Notes = "The unique identifier of the source device (e.g., camera GUID)." },
                new() { Name = "Datatype", DisplayName = "DataType", ValueType = SourceValueType.String, Required = false, AllowedValues = new List<string> { "none", "analytics", "free-form" }, Notes = "The classification of event payload data (none, analytics, free-form)." },
                new() { Name = "Tag", DisplayName = "Tag", ValueType = SourceValueType.String, Required = false, Notes = "Optional user tag for classification." }
            }
        });

        // A writable item handled by the alarm branch of OnWriteAsync, which also accepts a
        // fallback JSON shape.
        items.Add(new SourceItemDescriptor
        {
            Id = "milestone:action",
            DisplayName = "Milestone Trigger Alarm",
            Kind = SourceItemKind.Property,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.String,
            Notes = "Accepts JSON: { \"name\": \"...\", \"message\": \"...\", \"source\": \"cameras/{id}\", \"priority\": \"Guid\", \"state\": \"Guid\" }",
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Name", DisplayName = "Name", ValueType = SourceValueType.String, Required = true, Notes = "The name of the alarm to trigger." },
                new() { Name = "Message", DisplayName = "Message", ValueType = SourceValueType.String, Required = true, Notes = "The diagnostic or alert message." },
                new() { Name = "Source", DisplayName = "Source", ValueType = SourceValueType.String, Required = true, Notes = "The camera/device GUID where the alarm triggered." },
                new() { Name = "Priority", DisplayName = "Priority", ValueType = SourceValueType.String, Required = false, Notes = "Optional alarm priority GUID." },
                new() { Name = "Category", DisplayName = "Category", ValueType = SourceValueType.String, Required = false, Notes = "Optional alarm category GUID." },
                new() { Name = "State", DisplayName = "State", ValueType = SourceValueType.String, Required = false, Notes = "Optional alarm state GUID." },
                new() { Name = "Tag", DisplayName = "Tag", ValueType = SourceValueType.String, Required = false, Notes = "Optional user-defined classification tag." }
            }
        });

        // Rebuilt from scratch each discovery, so cameras that are gone lose their cached names.
        _deviceNameCache.Clear();
        foreach (var cam in cameras)
        {
            if (cam == null) continue;
            if (!string.IsNullOrWhiteSpace(cam.Id) && !string.IsNullOrWhiteSpace(cam.Name))
            {
                _deviceNameCache[cam.Id] = cam.Name;
            }
        }

        // One collection item per list. Their ids match the cases in BuildSingleValueItem, which
        // produce their JSON values.
        items.Add(BuildCollectionDescriptor("milestone:cameras", "Cameras", "Collections/Cameras", "MilestoneCamera", BuildCamerasCollectionMetadata()));
        items.Add(BuildCollectionDescriptor("milestone:alarms", "Alarms", "Collections/Alarms", "MilestoneAlarm", BuildAlarmsCollectionMetadata()));
        items.Add(BuildCollectionDescriptor("milestone:eventTypes", "Event Types", "Collections/EventTypes", "MilestoneEventType", BuildEventTypesCollectionMetadata()));
        items.Add(BuildCollectionDescriptor("milestone:alarmPriorities", "Alarm Priorities", "Collections/AlarmPriorities", "MilestoneAlarmPriority", BuildAlarmPrioritiesCollectionMetadata()));
        items.Add(BuildCollectionDescriptor("milestone:alarmStates", "Alarm States", "Collections/AlarmStates", "MilestoneAlarmState", BuildAlarmStatesCollectionMetadata()));
        items.Add(BuildCollectionDescriptor("milestone:alarmCategories", "Alarm Categories", "Collections/AlarmCategories", "MilestoneAlarmCategory", BuildAlarmCategoriesCollectionMetadata()));

        // Event items use the type name as their id. The set is case-insensitive and system types
        // are added first, so an analytics type whose name matches a system type name in any case
        // is left out.
        var addedEventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in systemEvents)
        {
            if (e == null) continue;
            if (string.IsNullOrWhiteSpace(e.Name)) continue;
            if (!addedEventIds.Add(e.Name)) continue;

            items.Add(new SourceItemDescriptor
            {
                Id = e.Name,
                DisplayName = string.IsNullOrWhiteSpace(e.DisplayName) ? e.Name : e.DisplayName,
                Kind = SourceItemKind.Event,
                Access = SourceItemAccess.Read,
                ValueType = SourceValueType.String,
                IsBrowsable = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.fields"] = "id:string;type:string;timestamp:string;sourceId:string;sourceName:string",
                    ["event.family"] = "EVENT"
                }
            });
        }

        foreach (var e in analyticsEvents)
        {
            if (e == null) continue;
            if (string.IsNullOrWhiteSpace(e.Name)) continue;
            if (!addedEventIds.Add(e.Name)) continue;

            items.Add(new SourceItemDescriptor
            {
                Id = e.Name,
                DisplayName = string.IsNullOrWhiteSpace(e.DisplayName) ? e.Name : e.DisplayName,
                Kind = SourceItemKind.Event,
                Access = SourceItemAccess.Read,
                ValueType = SourceValueType.String,
                IsBrowsable = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.fields"] = "id:string;type:string;timestamp:string;sourceId:string;sourceName:string;message:string;metadataJson:string",
                    ["event.family"] = "EVENT"
                }
            });
        }

        await base.PublishCatalogSnapshotAsync(new SourceCatalogSnapshot
        {
            SourceId = base.SourceId,
            Items = items
        });

        // The null item list asks for every collection; OnRefreshValuesAsync, given null or an
        // empty list, builds all six collections as a full snapshot.
        await base.RefreshValuesAsync(null!, ct).ConfigureAwait(false);
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // Item ids are matched exactly and case-sensitively here, unlike reads, which ignore case.
        if (request.ItemId == "milestone:action")
        {
            try
            {
                var json = request.Value.StringValue;
                _log.Info($"Milestone: Incoming trigger request: {json}");

                if (string.IsNullOrEmpty(json))
                    return new SourceWriteResult { Success = false, Error = "Empty payload" };

                MilestoneAlarmTriggerRequest? trigger = null;
                try
                {
                    // A first try at the typed shape with case-insensitive names. Any parse error
                    // is swallowed so the fallback shape below gets a chance.
                    trigger = JsonSerializer.Deserialize<MilestoneAlarmTriggerRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch { }

                // Falls back when typed parsing failed or produced neither Name nor Message.
                // Example: {"EntityId":"c1","Notes":"x"} becomes source "c1", name "Manual Alarm",
                // message "x", stamped with the current UTC time.
                if (trigger == null || (string.IsNullOrEmpty(trigger.Name) && string.IsNullOrEmpty(trigger.Message)))
                {
                    using JsonDocument doc = JsonDocument.Parse(json);
                    // Malformed JSON, or a matched property that is not a string, throws here and
                    // is reported by the outer catch as a failed write.
                    JsonElement root = doc.RootElement;
                    trigger = new MilestoneAlarmTriggerRequest
                    {
                        Source = root.TryGetProperty("EntityId", out var eid) ? (eid.GetString() ?? "") : "",
                        Name = root.TryGetProperty("Action", out var act) ? (act.GetString() ?? "Manual Alarm") : "Manual Alarm",
                        Message = root.TryGetProperty("Notes", out var n) ? (n.GetString() ?? "") : "",
                        Time = DateTime.UtcNow
                    };
                }

                // The result only reflects the client's success flag; no error text is set when it
                // returns false.
                var ok = await Api.TriggerAlarmAsync(trigger, ct);
                return new SourceWriteResult { Success = ok };
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to parse Milestone alarm trigger JSON");
                return new SourceWriteResult { Success = false, Error = ex.Message };
            }
        }
        else if (request.ItemId == "milestone:event:trigger")
        {
            try
            {
                var json = request.Value.StringValue;
                _log.Info($"Milestone: Incoming event trigger request: {json}");

                if (string.IsNullOrEmpty(json))
                    return new SourceWriteResult { Success = false, Error = "Empty payload" };

                // Unlike the alarm path there is no fallback shape; a parse error goes to the
                // catch, and a payload without Type is rejected.
                var trigger = JsonSerializer.Deserialize<MilestoneEventTriggerRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (trigger == null || string.IsNullOrEmpty(trigger.Type))
                    return new SourceWriteResult { Success = false, Error = "Invalid event trigger payload" };

                var ok = await Api.TriggerEventAsync(trigger, ct);
                return new SourceWriteResult { Success = ok };
            }
            catch (Exception ex)
            {
                _log.Error("Milestone", ex, "Failed to parse Milestone event trigger JSON");
                return new SourceWriteResult { Success = false, Error = ex.Message };
            }
        }

        return new SourceWriteResult { Success = false, Error = "Unknown point" };
    }

    private MilestoneWebEndpointSourceEditorModel ManualDecode(SourceDto source)
    {
        // Starts from the source's own fields. A missing host becomes an empty BaseUrl and missing
        // notes an empty string, and every other option keeps the model's default unless a setting
        // overrides it.
        var options = new MilestoneWebEndpointSourceEditorModel
        {
            Id = source.Id,
            Name = source.Name,
            Enabled = source.Enabled,
            BaseUrl = source.HostOrUrl ?? "",
            Notes = source.Notes ?? ""
        };

        if (source.Settings != null)
        {
            // Setting keys are matched as the Settings dictionary compares them.
            if (source.Settings.TryGetValue("milestone.username", out var un)) options.Username = un;
            if (source.Settings.TryGetValue("milestone.password", out var pw)) options.Password = pw;
            // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace;
            // any other text throws FormatException and fails construction.
            if (source.Settings.TryGetValue("milestone.useSsl", out var useSsl)) options.UseSsl = bool.Parse(useSsl);
            if (source.Settings.TryGetValue("milestone.ignoreSslErrors", out var ignoreSsl)) options.IgnoreSslErrors = bool.Parse(ignoreSsl);
            
            // Where two keys exist, the first is checked first and the second is used only when
            // the first is missing or not an integer. An unparsable integer is ignored and leaves
            // the default.
            if (source.Settings.TryGetValue("milestone.timeout", out var timeout) && int.TryParse(timeout, out var tm))
                options.ConnectTimeoutMs = tm;
            else if (source.Settings.TryGetValue("milestone.connectTimeoutMs", out var ctm) && int.TryParse(ctm, out var ctmParsed))
                options.ConnectTimeoutMs = ctmParsed;

            if (source.Settings.TryGetValue("milestone.reconnect", out var reconnect) && int.TryParse(reconnect, out var ri))
                options.ReconnectIntervalMs = ri;
            else if (source.Settings.TryGetValue("milestone.reconnectIntervalMs", out var rim) && int.TryParse(rim, out var rimParsed))
                options.ReconnectIntervalMs = rimParsed;

            // For these flags the second key is read only when the first is absent; a present but
            // invalid first key throws rather than falling back.
            if (source.Settings.TryGetValue("milestone.poll.cameras.enabled", out var cEnabled)) options.EnableCamerasPolling = bool.Parse(cEnabled);
            else if (source.Settings.TryGetValue("milestone.enableCameras", out var cEnabledOld)) options.EnableCamerasPolling = bool.Parse(cEnabledOld);
            
            if (source.Settings.TryGetValue("milestone.poll.alarms.enabled", out var aEnabled)) options.EnableAlarmsPolling = bool.Parse(aEnabled);
            else if (source.Settings.TryGetValue("milestone.enableAlarms", out var aEnabledOld)) options.EnableAlarmsPolling = bool.Parse(aEnabledOld);
            
            if (source.Settings.TryGetValue("milestone.poll.systemConfig.enabled", out var sEnabled)) options.EnableSystemConfigPolling = bool.Parse(sEnabled);
            else if (source.Settings.TryGetValue("milestone.enableSystemConfig", out var sEnabledOld)) options.EnableSystemConfigPolling = bool.Parse(sEnabledOld);

            if (source.Settings.TryGetValue("milestone.poll.cameras.interval", out var ci) && int.TryParse(ci, out var cii)) options.CamerasPollIntervalMs = cii;
            else if (source.Settings.TryGetValue("milestone.camerasIntervalMs", out var cim) && int.TryParse(cim, out var cimParsed)) options.CamerasPollIntervalMs = cimParsed;
            
            if (source.Settings.TryGetValue("milestone.poll.alarms.interval", out var ai) && int.TryParse(ai, out var aii)) options.AlarmsPollIntervalMs = aii;
            else if (source.Settings.TryGetValue("milestone.alarmsIntervalMs", out var aim) && int.TryParse(aim, out var aimParsed)) options.AlarmsPollIntervalMs = aimParsed;
            
            if (source.Settings.TryGetValue("milestone.poll.systemConfig.interval", out var si) && int.TryParse(si, out var sii)) options.SystemConfigPollIntervalMs = sii;
            else if (source.Settings.TryGetValue("milestone.systemConfigIntervalMs", out var sim) && int.TryParse(sim, out var simParsed)) options.SystemConfigPollIntervalMs = simParsed;

            // Read in seconds and used directly as a pass count by the supervisor.
            if (source.Settings.TryGetValue("milestone.getStatePollIntervalSec", out var gsi) && int.TryParse(gsi, out var gsii)) options.GetStatePollIntervalSec = gsii;

            // "milestone.useWebSockets" wins over "milestone.ws.enabled" when both are present.
            if (source.Settings.TryGetValue("milestone.useWebSockets", out var uws)) options.UseWebSockets = bool.Parse(uws);
            else if (source.Settings.TryGetValue("milestone.ws.enabled", out var ws)) options.UseWebSockets = bool.Parse(ws);
        }

        return options;
    }

    private static SourceItemDescriptor BuildCollectionDescriptor(
        string id,
        string displayName,
        string path,
        string elementType,
        Dictionary<string, string> metadata)
    {
        // Adds shape and element-type entries to the caller's dictionary itself, so each call
        // needs its own dictionary, which the Build*Metadata helpers supply.
        if (metadata == null) metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        metadata["graph.shape"] = "collection";
        metadata["graph.elementType"] = elementType;

        return new SourceItemDescriptor
        {
            Id = id,
            DisplayName = displayName,
            Path = path,
            Category = "Collections",
            Kind = SourceItemKind.Property,
            Access = SourceItemAccess.Read,
            ValueType = SourceValueType.Collection,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true,
            Metadata = metadata
        };
    }

    private static Dictionary<string, string> BuildCamerasCollectionMetadata()
    {
        // The "graph.fields" value lists field name and type pairs, each written name:type and
        // separated by semicolons.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;Name:string;IsEnabled:bool;ConnectionState:string;Description:string"
        };
    }

    private static Dictionary<string, string> BuildAlarmsCollectionMetadata()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;LocalId:int;Source:string;Time:string;LastUpdatedTime:string;Name:string;Message:string;Tag:string;LegacyType:string;CameraId:string"
        };
    }

    private static Dictionary<string, string> BuildEventTypesCollectionMetadata()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;Name:string;DisplayName:string;GeneratorType:string"
        };
    }

    private static Dictionary<string, string> BuildAlarmPrioritiesCollectionMetadata()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;Level:int;Name:string"
        };
    }

    private static Dictionary<string, string> BuildAlarmStatesCollectionMetadata()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;Level:int;Name:string"
        };
    }

    private static Dictionary<string, string> BuildAlarmCategoriesCollectionMetadata()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["graph.fields"] = "Id:string;Level:int;Name:string"
        };
    }

    private SourceItemValue? BuildSingleValueItem(string itemId)
    {
        var now = DateTimeOffset.UtcNow;

        // Item ids match case-insensitively here, and any id not listed returns null, which
        // callers treat as unknown or skip.
        if (string.Equals(itemId, "milestone:cameras", StringComparison.OrdinalIgnoreCase))
        {
            List<MilestoneCamera> cams;
            // The list is copied under the lock and serialized outside it, so serialization time
            // does not block writers.
            lock (_lock) { cams = _cameras.ToList(); }
            var json = JsonSerializer.Serialize(cams);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }
        else if (string.Equals(itemId, "milestone:alarms", StringComparison.OrdinalIgnoreCase))
        {
            List<MilestoneAlarm> alms;
            lock (_lock) { alms = _alarms.ToList(); }
            var json = JsonSerializer.Serialize(alms);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }
        else if (string.Equals(itemId, "milestone:eventTypes", StringComparison.OrdinalIgnoreCase))
        {
            // Combines system types then analytics types without removing duplicates; either part
            // is left out while its cache is still null.
            var evts = new List<MilestoneEventType>();
            lock (_lock)
            {
                if (_cachedSystemEvents != null) evts.AddRange(_cachedSystemEvents);
                if (_cachedAnalyticsEvents != null) evts.AddRange(_cachedAnalyticsEvents);
            }
            var json = JsonSerializer.Serialize(evts);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }
        else if (string.Equals(itemId, "milestone:alarmPriorities", StringComparison.OrdinalIgnoreCase))
        {
            List<MilestoneAlarmPriority> priorities;
            lock (_lock) { priorities = _alarmPriorities.ToList(); }
            var json = JsonSerializer.Serialize(priorities);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }
        else if (string.Equals(itemId, "milestone:alarmStates", StringComparison.OrdinalIgnoreCase))
        {
            List<MilestoneAlarmState> states;
            lock (_lock) { states = _alarmStates.ToList(); }
            var json = JsonSerializer.Serialize(states);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }
        else if (string.Equals(itemId, "milestone:alarmCategories", StringComparison.OrdinalIgnoreCase))
        {
            List<MilestoneAlarmCategory> categories;
            lock (_lock) { categories = _alarmCategories.ToList(); }
            var json = JsonSerializer.Serialize(categories);
            return new SourceItemValue
            {
                ItemId = itemId,
                Timestamp = now,
                Value = SourceValueData.FromJson(json)
            };
        }

        // Event items and the two writable trigger items are not readable through this method and
        // also return null.
        return null;
    }

    private async Task RunSystemConfigPollAsync(CancellationToken ct)
    {
        _log.Info("Milestone", "Polling Milestone system configuration...");

        // Each of the five lookup fetches is tried separately, so one failure does not stop the
        // others.
        List<MilestoneEventType>? systemEvents = null;
        try
        {
            systemEvents = await Api.GetEventTypesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, "Failed to retrieve standard system event types.");
        }

        List<MilestoneEventType>? analyticsEvents = null;
        try
        {
            analyticsEvents = await Api.GetAnalyticsEventsAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, "Failed to retrieve analytics event types.");
        }

        List<MilestoneAlarmPriority>? priorities = null;
        try
        {
            priorities = await Api.GetAlarmPrioritiesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, "Failed to retrieve alarm priorities.");
        }

        List<MilestoneAlarmState>? states = null;
        try
        {
            states = await Api.GetAlarmStatesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, "Failed to retrieve alarm states.");
        }

        List<MilestoneAlarmCategory>? categories = null;
        try
        {
            categories = await Api.GetAlarmCategoriesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.Error("Milestone", ex, "Failed to retrieve alarm categories.");
        }

        // Only fetched lists replace cached ones. A null from a failure or from the API keeps the
        // previous list, so a temporary outage does not empty the collections.
        lock (_lock)
        {
            // Unlike discovery's one-time fetch, this poll replaces the caches on every run, which
            // is how lookup lists are refreshed after the first discovery.
            if (systemEvents != null) _cachedSystemEvents = systemEvents;
            if (analyticsEvents != null) _cachedAnalyticsEvents = analyticsEvents;
            if (priorities != null)
            {
                _cachedAlarmPriorities = priorities;
                _alarmPriorities = priorities;
            }
            if (states != null)
            {
                _cachedAlarmStates = states;
                _alarmStates = states;
            }
            if (categories != null)
            {
                _cachedAlarmCategories = categories;
                _alarmCategories = categories;
            }
        }

        // Falls back to the cached list when this poll's fetch failed; the cache is only added to
        // or overwritten, so names from earlier polls stay.
        var sysEvents = systemEvents ?? _cachedSystemEvents ?? new List<MilestoneEventType>();
        var anyEvents = analyticsEvents ?? _cachedAnalyticsEvents ?? new List<MilestoneEventType>();
        foreach (var e in sysEvents)
        {
            if (e == null) continue;
            if (!string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name))
            {
                _eventTypeCache[e.Id] = e.Name;
            }
        }
        foreach (var e in anyEvents)
        {
            if (e == null) continue;
            if (!string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name))
            {
                _eventTypeCache[e.Id] = e.Name;
            }
        }

        // Only the four lookup collections are republished here; cameras and alarms are refreshed
        // by discovery.
        var values = new List<SourceItemValue>();
        var valTypes = new List<string>
        {
            "milestone:eventTypes",
            "milestone:alarmPriorities",
            "milestone:alarmStates",
            "milestone:alarmCategories"
        };

        foreach (var id in valTypes)
        {
            var val = BuildSingleValueItem(id);
            if (val is not null)
            {
                values.Add(val);
            }
        }

        // Sent as a partial snapshot because it covers only these four items.
        await base.PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = base.SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = false,
            Values = values
        });
    }

    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Reads are synchronous and build values from in-memory lists without calling the server,
        // so data is only as fresh as the last discovery or config poll.
        EnsureStarted();
        
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Task.FromResult(new SourceReadResult { Success = false, Error = "ItemId is required." });
        }

        // The id is matched case-insensitively; an unknown id yields a failed result with a
        // message rather than an exception.
        var value = BuildSingleValueItem(request.ItemId);
        if (value is null)
        {
            return Task.FromResult(new SourceReadResult { Success = false, Error = $"Unknown Milestone item '{request.ItemId}'." });
        }

        return Task.FromResult(new SourceReadResult { Success = true, ItemValue = value });
    }

    protected override Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string> itemIds, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureStarted();

        // Blank ids are dropped and duplicates removed ignoring case. For example,
        // ["milestone:cameras", "MILESTONE:CAMERAS", " ", "x"] yields one cameras value, because
        // "x" has no builder and is skipped silently.
        var itemIdsList = itemIds != null && itemIds.Count > 0 
            ? itemIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string> { "milestone:cameras", "milestone:alarms", "milestone:eventTypes", "milestone:alarmPriorities", "milestone:alarmStates", "milestone:alarmCategories" };

        var values = new List<SourceItemValue>();
        foreach (var id in itemIdsList)
        {
            var val = BuildSingleValueItem(id);
            if (val is not null)
            {
                values.Add(val);
            }
        }

        var snapshot = new SourceValuesSnapshot
        {
            SourceId = base.SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = itemIds == null || itemIds.Count == 0,
            Values = values
        };

        return Task.FromResult<SourceValuesSnapshot?>(snapshot);
    }
}
