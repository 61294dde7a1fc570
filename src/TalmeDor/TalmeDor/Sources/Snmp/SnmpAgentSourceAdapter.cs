/*
 * Runs an SNMP agent that serves the configured points as scalars over UDP and mirrors them into
 * the source value model. The constructor reads the points, trap destinations and version from the
 * settings, then fills an object store with one scalar per point plus three system objects.
 * OnStartAsync loads persisted values, builds the membership and handler pipeline, and starts
 * listening. Values live in _store keyed by point id; SNMP reads go through GetPointValue, while
 * SNMP sets and API writes both end in InternalWriteValue, which updates the store, publishes a
 * one-item snapshot, sends traps and schedules a disk save. A one-shot timer and a dirty flag
 * group saves together, and OnStopAsync flushes any save still pending.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Objects;
using Lextm.SharpSnmpLib.Pipeline;
using Lextm.SharpSnmpLib.Security;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;
using ElviZo.Logging;

namespace TalmeDor.Sources.Snmp;

public sealed class SnmpAgentSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger _log;
    /// <summary>
    /// Current values keyed by point id, ignoring case, so "Temp" and "temp" are one entry. A point
    /// with no entry reads as "not found" through the API and as its type's default through SNMP.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceValueData> _store = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SnmpPointDto> _points;
    private readonly List<SnmpTrapDestinationDto> _trapDests;
    private readonly SnmpVersion _snmpVersion;

    /// <summary>
    /// Set to 1 when a persistent value has changed since the last save. It is swapped atomically,
    /// so only the first change arms the timer and only one save runs for each time the flag is
    /// set.
    /// </summary>
    private int _isDirty = 0;
    private readonly string _storageFilePath;
    private readonly Timer _persistenceTimer;

    private SnmpEngine? _engine;
    private readonly ObjectStore _snmpStore = new ObjectStore();

    public SnmpAgentSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = false,
            CanNotifyValueChanges = true
        })
    {
        _log = log?.ForRegion("SnmpAgent") ?? NullAviLogger.Instance;
        
        _points = SnmpAgentSettingsCodec.ReadPoints(definition);
        _trapDests = SnmpAgentSettingsCodec.ReadTrapDestinations(definition);

        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The "N" format writes SourceId as 32 hex digits without hyphens, so each source gets its
        // own file under the common application data folder.
        _storageFilePath = Path.Combine(commonData, "TalmeDor", "Storage", $"snmp_{SourceId:N}.json");
        
        // Created disarmed; InternalWriteValue and a failed save arm it as a one-shot.
        _persistenceTimer = new Timer(OnPersistenceTimerTick, null, Timeout.Infinite, Timeout.Infinite);

        // The new key wins over the legacy key, and parsing ignores case. A missing setting, or a
        // value that does not parse as an SnmpVersion, leaves the agent on V2c.
        if (GetSetting("snmp.agent.version", "snmp.version", out var verStr) && Enum.TryParse<SnmpVersion>(verStr, true, out var parsedVer))
            _snmpVersion = parsedVer;
        else
            _snmpVersion = SnmpVersion.V2c;

        _log.Debug($"[{SourceName}] Initialized with version {_snmpVersion}");
        
        // Pre-populate store
        foreach (var p in _points)
            _snmpStore.Add(new NorrelioSnmpObject(p, this));

        // Base MIB-2 Objects
        _snmpStore.Add(new Lextm.SharpSnmpLib.Objects.SysDescr());
        // Points are added before these objects, and GetObject returns the first match, so a point
        // configured with a system group identifier hides that system object for GET and SET.
        _snmpStore.Add(new Lextm.SharpSnmpLib.Objects.SysObjectId());
        _snmpStore.Add(new Lextm.SharpSnmpLib.Objects.SysUpTime());
    }

    /// <summary>
    /// The timer callback starts the save without awaiting it. The dirty check at the top of
    /// SaveValuesToDiskAsync turns a tick with nothing pending into a no-op.
    /// </summary>
    private void OnPersistenceTimerTick(object? state) => SaveValuesToDiskAsync();

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // Runs before the listener starts, so the first SNMP requests and the startup snapshot
        // already see the restored values.
        await LoadValuesFromDiskAsync();

        try
        {
            // Build Pipeline
            var membership = BuildMembershipProvider();
            
            // GETBULK is mapped only for v2 and v3. A message that matches no mapping gets no
            // handler, and the application drops it without a reply.
            var handlerFactory = new MessageHandlerFactory(new[]
            {
                new HandlerMapping("v1", "GET", new GetMessageHandler()),
                new HandlerMapping("v2", "GET", new GetMessageHandler()),
                new HandlerMapping("v3", "GET", new GetMessageHandler()),
                new HandlerMapping("v1", "GETNEXT", new GetNextMessageHandler()),
                new HandlerMapping("v2", "GETNEXT", new GetNextMessageHandler()),
                new HandlerMapping("v3", "GETNEXT", new GetNextMessageHandler()),
                new HandlerMapping("v2", "GETBULK", new GetBulkMessageHandler()),
                new HandlerMapping("v3", "GETBULK", new GetBulkMessageHandler()),
                new HandlerMapping("v1", "SET", new SetMessageHandler()),
                new HandlerMapping("v2", "SET", new SetMessageHandler()),
                new HandlerMapping("v3", "SET", new SetMessageHandler())
            });

            var appFactory = new SnmpApplicationFactory(_snmpStore, membership, handlerFactory);
            var listener = new Listener();
            // Only a v3 agent gets users; other versions keep the listener's empty registry.
            if (_snmpVersion == SnmpVersion.V3)
                listener.Users = BuildUserRegistry();
            
            _engine = new SnmpEngine(appFactory, listener, new EngineGroup());
            // Exceptions thrown while processing one datagram are reported here, and the receive
            // loop goes on to the next datagram.
            _engine.Listener.ExceptionRaised += (sender, e) => _log.Error($"[{SourceName}] SNMP Listener error: {e.Exception.Message}");

            // A port of zero or less falls back to the standard SNMP port 161.
            int port = Definition.Port > 0 ? Definition.Port : 161;
            // IPAddress.Any binds all IPv4 interfaces.
            _engine.Listener.AddBinding(new IPEndPoint(IPAddress.Any, port));
            _engine.Start();

            // Publishes a full snapshot of the values restored from disk once the engine is
            // listening.
            PublishStartupValues();
            await SetConnectionStateAsync(SourceConnectionState.Connected, $"Listening on udp/{port} ({_snmpVersion})").ConfigureAwait(false);
            _log.Info($"[{SourceName}] SnmpAgent started on udp/{port} using {_snmpVersion}. Points: {_points.Count}, Traps: {_trapDests.Count}");
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Failed to start SNMP agent.");
            // Rethrown after logging, so the caller of start sees the failure, including a short
            // password rejected in BuildUserRegistry.
            throw;
        }
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping SNMP Agent");
        // Clearing _engine makes _AgentState read false and makes SendTrapsAsync skip all
        // destinations.
        if (_engine != null)
        {
            _engine.Stop();
            _engine.Dispose();
            _engine = null;
        }
        
        // Disarms the timer before flushing directly; the save still returns early when nothing is
        // dirty.
        _persistenceTimer.Change(Timeout.Infinite, Timeout.Infinite);
        await SaveValuesToDiskAsync();
        await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Agent stopped.").ConfigureAwait(false);
    }

    private IMembershipProvider BuildMembershipProvider()
    {
        // The return values are ignored: when neither key exists the out value is null, so a
        // missing read community becomes "public".
        GetSetting("snmp.agent.readCommunity", "snmp.readCommunity", out var roStr);
        GetSetting("snmp.agent.writeCommunity", "snmp.writeCommunity", out var rwStr);

        var roComm = new OctetString(roStr ?? "public");
        // Without a write community of its own the agent takes no SET.
        var rwComm = string.IsNullOrEmpty(rwStr) ? null : new OctetString(rwStr);

        var providers = new List<IMembershipProvider>();
        // The v3 provider accepts any v3 message that passed user security, and communities play
        // no part. A version other than these three leaves the list empty, and then the composed
        // provider rejects every request.
        if (_snmpVersion == SnmpVersion.V1)
            providers.Add(new Version1MembershipProvider(roComm, rwComm));
        else if (_snmpVersion == SnmpVersion.V2c)
            providers.Add(new Version2MembershipProvider(roComm, rwComm));
        else if (_snmpVersion == SnmpVersion.V3)
            providers.Add(new Version3MembershipProvider());

        return new ComposedMembershipProvider(providers.ToArray());
    }

    /// <summary>
    /// The new key takes precedence even when its value is empty. When neither key exists, value is
    /// null and the method returns false.
    /// </summary>
    private bool GetSetting(string newKey, string legacyKey, out string value)
    {
        if (Definition.Settings.TryGetValue(newKey, out value!)) return true;
        return Definition.Settings.TryGetValue(legacyKey, out value!);
    }

    private UserRegistry BuildUserRegistry()
    {
        var registry = new UserRegistry();
        GetSetting("snmp.agent.v3.username", "snmp.v3.username", out var user);
        
        // With no user name, the registry stays empty.
        if (string.IsNullOrWhiteSpace(user)) return registry;

        GetSetting("snmp.agent.v3.authProtocol", "snmp.v3.authProtocol", out var authStr);
        GetSetting("snmp.agent.v3.authPassword", "snmp.v3.authPassword", out var authPass);
        GetSetting("snmp.agent.v3.privProtocol", "snmp.v3.privProtocol", out var privStr);
        GetSetting("snmp.agent.v3.privPassword", "snmp.v3.privPassword", out var privPass);

        // A missing or unparsable protocol falls back to the enum's default value, and the length
        // checks below skip that value.
        var auth = Enum.TryParse<SnmpAuthProtocol>(authStr, true, out var a) ? a : default;
        var priv = Enum.TryParse<SnmpPrivProtocol>(privStr, true, out var p) ? p : default;

        // For example, SHA256 with the 8-character password "abcdefgh" passes, while a 6-character
        // one throws. The exception reaches OnStartAsync, which logs and rethrows it, so the agent
        // does not start.
        if (auth != default(SnmpAuthProtocol) && (authPass?.Length ?? 0) < 8)
            throw new ArgumentException("SNMP v3 Authentication password must be at least 8 characters long.");
        if (priv != default(SnmpPrivProtocol) && (privPass?.Length ?? 0) < 8)
            throw new ArgumentException("SNMP v3 Privacy password must be at least 8 characters long.");

        IAuthenticationProvider authProvider = auth switch
        {
            SnmpAuthProtocol.MD5 => new MD5AuthenticationProvider(new OctetString(authPass ?? "")),
            SnmpAuthProtocol.SHA1 => new SHA1AuthenticationProvider(new OctetString(authPass ?? "")),
            SnmpAuthProtocol.SHA256 => new SHA256AuthenticationProvider(new OctetString(authPass ?? "")),
            SnmpAuthProtocol.SHA384 => new SHA384AuthenticationProvider(new OctetString(authPass ?? "")),
            SnmpAuthProtocol.SHA512 => new SHA512AuthenticationProvider(new OctetString(authPass ?? "")),
            _ => DefaultAuthenticationProvider.Instance
        };

        // The privacy provider wraps the authentication provider, so registering it below gives
        // the user both.
        IPrivacyProvider privacyProvider = priv switch
        {
            SnmpPrivProtocol.DES => new DESPrivacyProvider(new OctetString(privPass ?? ""), authProvider),
            SnmpPrivProtocol.AES128 => new AESPrivacyProvider(new OctetString(privPass ?? ""), authProvider),
            SnmpPrivProtocol.AES192 => new AES192PrivacyProvider(new OctetString(privPass ?? ""), authProvider),
            SnmpPrivProtocol.AES256 => new AES256PrivacyProvider(new OctetString(privPass ?? ""), authProvider),
            _ => new DefaultPrivacyProvider(authProvider)
        };

        registry.Add(new OctetString(user), privacyProvider);
        return registry;
    }

    /// <summary>
    /// Reports success without any check, since the agent listens locally instead of connecting
    /// anywhere.
    /// </summary>
    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        return Task.FromResult(new SourceTestResult { Success = true });
    }

    /// <summary>
    /// Path carries each point's OID. The synthetic _AgentState item is appended because it is not
    /// a configured point.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var items = _points.Select(p => new SourceItemDescriptor
        {
            Id = p.Id,
            DisplayName = p.Name,
            Path = p.Oid,
            Category = p.Category,
            Notes = p.Notes,
            Kind = SourceItemKind.Tag,
            Access = p.InternalAccess,
            ValueType = p.ValueType,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true
        }).ToList();

        // Add an agent state item
        items.Add(new SourceItemDescriptor
        {
            Id = "_AgentState",
            DisplayName = "SNMP Agent State",
            Path = "System",
            Category = "System",
            Kind = SourceItemKind.Tag,
            Access = SourceItemAccess.Read,
            ValueType = SourceValueType.Bool,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true
        });

        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items
        });
    }

    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var snapshot = new SourceValuesSnapshot
        {
            SourceId = SourceId,
            FullSnapshot = itemIds == null,
            Timestamp = DateTimeOffset.UtcNow
        };

        // With no ids given, the targets are the store's keys, which means only points that
        // already have a value. Requested ids without a value are skipped silently.
        var targets = itemIds ?? _store.Keys.ToList();
        foreach (var id in targets)
        {
            if (_store.TryGetValue(id, out var val))
            {
                snapshot.Values.Add(new SourceItemValue
                {
                    ItemId = id,
                    Value = val,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }

        // _AgentState is never in _store, so it is added separately. Listener.Active is true
        // between Start and Stop.
        if (itemIds == null || itemIds.Contains("_AgentState"))
        {
            snapshot.Values.Add(new SourceItemValue
            {
                ItemId = "_AgentState",
                Value = SourceValueData.FromBool(_engine?.Listener.Active ?? false),
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        return Task.FromResult(snapshot);
    }

    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        // This comparison is ordinal and case-sensitive, unlike the store lookup below.
        if (request.ItemId == "_AgentState")
        {
            return Task.FromResult(new SourceReadResult
            {
                Success = true,
                ItemValue = new SourceItemValue
                {
                    ItemId = "_AgentState",
                    Value = SourceValueData.FromBool(_engine?.Listener.Active ?? false)
                }
            });
        }

        if (_store.TryGetValue(request.ItemId, out var data))
        {
            return Task.FromResult(new SourceReadResult
            {
                Success = true,
                ItemValue = new SourceItemValue
                {
                    ItemId = request.ItemId,
                    Value = data
                }
            });
        }

        return Task.FromResult(new SourceReadResult { Success = false, Error = "Point not found." });
    }

    protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // The id must match exactly, including case, so _AgentState and unknown ids fail here. The
        // read-back value echoes the request instead of reading the store.
        var point = _points.FirstOrDefault(p => p.Id == request.ItemId);
        if (point == null)
            return Task.FromResult(new SourceWriteResult { Success = false, Error = "Point not found" });

        InternalWriteValue(point, request.Value, request.TriggerDepth);
        return Task.FromResult(new SourceWriteResult
        {
            Success = true,
            ReadBackValue = new SourceItemValue { ItemId = point.Id, Value = request.Value, Timestamp = DateTimeOffset.UtcNow }
        });
    }

    /// <summary>
    /// Converts the stored value to an SNMP type chosen by the point's ValueType; Bool becomes
    /// Integer32 1 or 0. A missing value or a conversion exception falls through to the type
    /// defaults below, and any other ValueType becomes an empty OctetString.
    /// </summary>
    internal ISnmpData GetPointValue(SnmpPointDto point)
    {
        if (_store.TryGetValue(point.Id, out var data))
        {
            try
            {
                switch (point.ValueType)
                {
                    case SourceValueType.Int32:
                        return new Integer32(data.Int32Value ?? 0);
                    case SourceValueType.Double:
                        // The cast truncates the fraction, so 21.7 is served as 21.
                        return new Gauge32((long)(data.DoubleValue ?? 0)); // Hack map double to Gauge32
                    case SourceValueType.String:
                        return new OctetString(data.StringValue ?? "");
                    case SourceValueType.Bool:
                        return new Integer32(data.BoolValue == true ? 1 : 0);
                }
            }
            catch { }
        }

        // Fallback default
        if (point.ValueType == SourceValueType.Int32)
            return new Integer32(0);
        if (point.ValueType == SourceValueType.Double)
            return new Gauge32(0u);
        if (point.ValueType == SourceValueType.String)
            return new OctetString("");
        if (point.ValueType == SourceValueType.Bool)
            return new Integer32(0);

        return new OctetString("");
    }

    internal void SetPointValueFromSnmp(SnmpPointDto point, ISnmpData data)
    {
        // SNMP writes are governed by ExternalAccess, not InternalAccess. SetMessageHandler turns
        // this exception into a readOnly (v1) or notWritable (v2 and later) error for the whole
        // request.
        if ((point.ExternalAccess & SourceItemAccess.Write) == 0)
            throw new AccessFailureException();

        // Starts as Int32 zero, so any data type the branches below do not match, such as
        // TimeTicks, is stored as 0.
        var val = SourceValueData.FromInt32(0);

        if (data is Integer32 i32)
        {
            // Any non-zero value is true: a SET of 5 on a Bool point stores true.
            if (point.ValueType == SourceValueType.Bool)
                val = SourceValueData.FromBool(i32.ToInt32() != 0);
            else
                val = SourceValueData.FromInt32(i32.ToInt32());
        }
        else if (data is Gauge32 g32)
        {
             // A Gauge32 is always stored as Double, whatever the point's ValueType, which mirrors
             // how GetPointValue serves Double points.
             val = SourceValueData.FromDouble(g32.ToUInt32());
        }
        else if (data is Counter32 c32)
        {
             val = SourceValueData.FromInt32((int)c32.ToUInt32());
        }
        else if (data is OctetString str)
        {
            val = SourceValueData.FromString(str.ToString());
        }

        // SNMP sets start a trigger chain at depth 0, and InternalWriteValue adds one.
        InternalWriteValue(point, val, 0);
    }

    private void InternalWriteValue(SnmpPointDto point, SourceValueData data, int triggerDepth)
    {
        // The store is updated before the publish and the traps, so SendTrapsAsync reads the new
        // value through GetPointValue.
        _store[point.Id] = data;

        if (point.Persistent)
        {
            // Only the first change arms the 2-second timer; later changes within that window do
            // not push it back. Writes at 0 s, 0.5 s and 1.5 s therefore produce one save at about
            // 2 s.
            if (Interlocked.Exchange(ref _isDirty, 1) == 0)
                _persistenceTimer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
        }

        var valRecord = new SourceItemValue
        {
            ItemId = point.Id,
            Value = data,
            Timestamp = DateTimeOffset.UtcNow,
            TriggerDepth = triggerDepth + 1
        };

        PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            FullSnapshot = false,
            Timestamp = DateTimeOffset.UtcNow,
            Values = new List<SourceItemValue> { valRecord }
        });

        // TRAPS
        _ = SendTrapsAsync(point, data);
    }

    private async Task SendTrapsAsync(SnmpPointDto point, SourceValueData data)
    {
        // No traps are sent when there are no destinations or the agent is not running, including
        // for writes made before start.
        if (_trapDests.Count == 0 || _engine == null) return;

        foreach (var dest in _trapDests)
        {
            try
            {
                // The value is read again for each destination and converted exactly as it is for
                // a GET.
                var val = GetPointValue(point);
                var vbl = new List<Variable> { new Variable(new ObjectIdentifier(point.Oid), val) };

                if (_snmpVersion == SnmpVersion.V1)
                {
                    // An unparsable destination address throws here; the catch below logs it, and
                    // the remaining destinations are still tried.
                    Messenger.SendTrapV1(
                        new IPEndPoint(IPAddress.Parse(dest.IpAddress), dest.Port),
                        IPAddress.Parse("127.0.0.1"), // Agent IP
                        new OctetString(dest.Community),
                        new ObjectIdentifier("1.3.6.1.4.1.9999"), // Enterprise OID
                        GenericCode.EnterpriseSpecific,
                        0,
                        0, // Timestamp
                        vbl);
                }
                else
                {
                    // V2 & V3 uses SNMPv2-Trap
                    Messenger.SendTrapV2(
                        0,
                        VersionCode.V2,
                        new IPEndPoint(IPAddress.Parse(dest.IpAddress), dest.Port),
                        new OctetString(dest.Community),
                        new ObjectIdentifier("1.3.6.1.4.1.9999"),
                        0,
                        vbl);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] Failed to send trap to {dest.IpAddress}:{dest.Port} - {ex.Message}");
            }
        }
    }

    private void PublishStartupValues()
    {
        // Only points that already have a value are included, and nothing is published when none
        // do.
        var snap = new SourceValuesSnapshot { SourceId = SourceId, FullSnapshot = true, Timestamp = DateTimeOffset.UtcNow };
        foreach (var p in _points)
        {
            if (_store.TryGetValue(p.Id, out var val))
                snap.Values.Add(new SourceItemValue { ItemId = p.Id, Value = val });
        }
        if (snap.Values.Count > 0)
            PublishValuesSnapshotAsync(snap);
    }

    private async Task SaveValuesToDiskAsync()
    {
        // The flag is cleared before writing, so a change made during the write sets it again,
        // re-arms the timer and leads to another save.
        if (Interlocked.Exchange(ref _isDirty, 0) == 0) return;

        try
        {
            var dir = Path.GetDirectoryName(_storageFilePath);
            if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Only points that are persistent at save time are written; other ids in the store are
            // left out.
            var persistentIds = _points.Where(t => t.Persistent).Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var toSave = _store.Where(kv => persistentIds.Contains(kv.Key)).ToDictionary(k => k.Key, v => v.Value);
            
            // The whole file is rewritten each time, as a JSON object that maps point ids to
            // values.
            await File.WriteAllTextAsync(_storageFilePath, JsonSerializer.Serialize(toSave));
        }
        catch (Exception ex)
        {
            // The values stay dirty and the save is tried again after the same delay.
            Interlocked.Exchange(ref _isDirty, 1);
            _persistenceTimer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
            _log.Error($"[{SourceName}] Failed to save persistent values to {_storageFilePath}: {ex.Message}");
        }
    }

    private async Task LoadValuesFromDiskAsync()
    {
        // With no file there is nothing to restore. A file that cannot be read or parsed is
        // ignored, and the store keeps whatever it already held.
        if (!File.Exists(_storageFilePath)) return;
        try
        {
            var json = await File.ReadAllTextAsync(_storageFilePath);
            var data = JsonSerializer.Deserialize<Dictionary<string, SourceValueData>>(json);
            if (data != null)
            {
                foreach (var kvp in data)
                    _store[kvp.Key] = kvp.Value;
            }
        }
        catch
        {
            // Ignored
        }
    }

    protected override async Task OnDisposeAsync()
    {
        if (_engine != null)
        {
            // Disposing the engine disposes its listener, which closes the sockets. There is no
            // final save here, unlike in OnStopAsync.
            _engine.Dispose();
        }
        await _persistenceTimer.DisposeAsync();
    }
}
