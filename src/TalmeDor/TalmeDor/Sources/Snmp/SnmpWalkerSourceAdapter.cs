/*
 * Polls a configured list of SNMP OIDs from one device on a background loop, caches the latest
 * value per point, and serves reads, refreshes, writes, catalog browsing and connection tests for
 * the host framework. Start launches the loop. The loop first checks that the device answers with
 * a single GET. It then fetches all selected points in one GET per cycle and publishes the points
 * that come back as a partial snapshot. A failure moves the state to Degraded and switches the
 * loop to the retry interval. Reads and refreshes use only the cache the loop fills, while writes,
 * walks and tests each run their own SNMP exchange, with endpoint, version and security rebuilt
 * from the editor model and V3 engine discovery before each request. Stop cancels the loop and
 * awaits it before reporting Idle.
 */
using System.Net;
using System.Collections.Concurrent;
using ElviZo.Contracts.Sources.Snmp;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace TalmeDor.Sources.Snmp;

/// <summary>A robust SNMP source adapter for the Norrelio.Plugin.SnmpWalker plugin.</summary>
public sealed class SnmpWalkerSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger _log;
    /// <summary>
    /// Settings decoded once from the definition at construction; all endpoint, credential,
    /// interval and point data used later comes from here, so edits to the definition take effect
    /// only in a new adapter.
    /// </summary>
    private readonly SnmpWalkerEditorModel _model;
    /// <summary>
    /// Owned by the adapter rather than taken from the start token, so the loop keeps running after
    /// OnStartAsync returns and ends only when OnStopAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;
    /// <summary>
    /// Latest value per point id, keyed case-insensitively. The polling loop writes it and
    /// read/refresh calls read it from other threads. An id absent here means that point has not
    /// yet come back from a poll.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceItemValue> _values = new(StringComparer.OrdinalIgnoreCase);

    public SnmpWalkerSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        })
    {
        _log = log?.ForRegion("SnmpWalker") ?? NullAviLogger.Instance;
        _model = SnmpWalkerSettingsCodec.ToEditorModel(definition);
        // Result is discarded, so construction does not wait for the Idle state to be set.
        _ = SetConnectionStateAsync(SourceConnectionState.Idle, "Initializing...");
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _pollCts = new CancellationTokenSource();
        // The loop is started before the Connecting state is set and is not awaited. The returned
        // task is kept so OnStopAsync can wait for it to finish.
        _pollTask = RunPollingLoopAsync(_pollCts.Token);
        await SetConnectionStateAsync(SourceConnectionState.Connecting, $"Initializing adapter for {Definition.HostOrUrl}:{Definition.Port}");
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        if (_pollCts != null)
        {
            // Cancel comes before awaiting the task so a pending Task.Delay or cancellation check
            // in the loop exits promptly.
            await _pollCts.CancelAsync();
            _pollCts.Dispose();
            _pollCts = null;
        }
        if (_pollTask != null)
        {
            // Any exception left on the loop task is swallowed here, so stopping never fails
            // because of the loop's final state.
            try { await _pollTask; } catch { }
            _pollTask = null;
        }
        await SetConnectionStateAsync(SourceConnectionState.Idle, "Stopped.");
    }

    private async Task RunPollingLoopAsync(CancellationToken ct)
    {
        // Local to one loop run, so every Start begins with a fresh verification request before
        // polling.
        bool isConnected = false;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!isConnected)
                {
                    _log.Info($"[{SourceName}] Connecting to {Definition.HostOrUrl}:{Definition.Port} ({_model.Version})...");
                    await SetConnectionStateAsync(SourceConnectionState.Connecting, $"Connecting to {Definition.HostOrUrl} ({_model.Version})...");

                    try
                    {
                        // Perform an actual connection verification request
                        await VerifyConnectionAsync(ct);
                        isConnected = true;
                        _log.Info($"[{SourceName}] Connection established with {Definition.HostOrUrl}.");
                        await SetConnectionStateAsync(SourceConnectionState.Connected, "Connected");
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[{SourceName}] Failed to establish connection with {Definition.HostOrUrl}: {ex.Message}");
                        // This catch also receives an OperationCanceledException from the
                        // verification. The following Task.Delay then throws on the cancelled
                        // token, and the outer filtered catch ends the loop.
                        await SetConnectionStateAsync(SourceConnectionState.Degraded, "Connection error.", ex.Message);

                        // RetryIntervalMs of 0 or less falls back to 10000 ms. The continue skips
                        // the delay at the bottom of the loop, so a failed verification waits only
                        // once per attempt.
                        await Task.Delay(_model.RetryIntervalMs > 0 ? _model.RetryIntervalMs : 10000, ct);
                        continue;
                    }
                }

                // Execute polling request
                await PollValuesAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop's own token ends the loop; a timeout-style
                // cancellation from elsewhere falls to the general catch and is retried.
                break;
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] Polling error: {ex.Message}");
                // Clearing the flag makes the next pass re-run verification and use the retry
                // interval instead of the poll interval.
                isConnected = false;
                await SetConnectionStateAsync(SourceConnectionState.Degraded, $"Communication error: {ex.Message}");
            }

            try
            {
                // Example: PollIntervalMs = 0 gives 5000 ms while connected, and RetryIntervalMs =
                // -1 gives 10000 ms after a polling error.
                int delayMs = isConnected ? (_model.PollIntervalMs > 0 ? _model.PollIntervalMs : 5000) : (_model.RetryIntervalMs > 0 ? _model.RetryIntervalMs : 10000);
                await Task.Delay(delayMs, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task VerifyConnectionAsync(CancellationToken ct)
    {
        var endpoint = GetEndPoint();
        var version = GetVersion();
        // Built before the background work, so a too-short V3 password surfaces as an
        // ArgumentException from this method and is handled by the loop's verification catch.
        var security = BuildPrivacyProvider();

        // Perform a quick GET on the first point (or sysObjectID OID) to verify connectivity
        var testOid = _model.SelectedPoints.Count > 0 
            ? new ObjectIdentifier(_model.SelectedPoints[0].Oid)
            : new ObjectIdentifier("1.3.6.1.2.1.1.2.0"); // System Object ID

        // Success is judged by the absence of an exception; the returned values are not inspected.
        var vbl = new List<Variable> { new Variable(testOid) };

        await Task.Run(() =>
        {
            if (version == VersionCode.V3)
            {
                var registry = new UserRegistry();
                // The registry lets the library match the response to this user's security
                // settings when decoding it.
                registry.Add(new OctetString(_model.Username), security);

                var discovery = new Discovery(Messenger.NextMessageId, Messenger.NextRequestId, Messenger.MaxMessageSize);
                // The discovery report supplies the engine parameters the V3 request needs; it is
                // fetched anew for every verification.
                var report = discovery.GetResponse(_model.TimeoutMs, endpoint);

                var getRequest = new GetRequestMessage(
                    version,
                    Messenger.NextMessageId,
                    Messenger.NextRequestId,
                    new OctetString(_model.Username),
                    vbl,
                    security,
                    Messenger.MaxMessageSize,
                    report);

                var response = getRequest.GetResponse(_model.TimeoutMs, endpoint, registry);
                ValidateResponse(response);
            }
            else
            {
                Messenger.Get(
                    version,
                    endpoint,
                    new OctetString(_model.ReadCommunity),
                    vbl,
                    _model.TimeoutMs);
            }
        });
    }

    private async Task PollValuesAsync(CancellationToken ct)
    {
        // With no selected points nothing is sent, the cache stays as it is, and the state is left
        // unchanged.
        if (_model.SelectedPoints.Count == 0) return;

        _log.Debug($"[{SourceName}] Starting data polling cycle ({_model.SelectedPoints.Count} points)...");
        var endpoint = GetEndPoint();
        var security = BuildPrivacyProvider();
        var version = GetVersion();

        // All points go in one request, so the device answers them together or the whole cycle
        // fails and the loop marks the source Degraded.
        var vbl = _model.SelectedPoints.Select(p => new Variable(new ObjectIdentifier(p.Oid))).ToList();

        IList<Variable> result = await Task.Run(() =>
        {
            if (version == VersionCode.V3)
            {
                var registry = new UserRegistry();
                registry.Add(new OctetString(_model.Username), security);

                var discovery = new Discovery(Messenger.NextMessageId, Messenger.NextRequestId, Messenger.MaxMessageSize);
                var report = discovery.GetResponse(_model.TimeoutMs, endpoint);

                var getRequest = new GetRequestMessage(
                    version,
                    Messenger.NextMessageId,
                    Messenger.NextRequestId,
                    new OctetString(_model.Username),
                    vbl,
                    security,
                    Messenger.MaxMessageSize,
                    report);

                var response = getRequest.GetResponse(_model.TimeoutMs, endpoint, registry);
                ValidateResponse(response);
                // ValidateResponse has already thrown for Report PDUs and non-zero error status,
                // so only successful variable lists reach here.
                return response.Pdu().Variables;
            }
            else
            {
                return Messenger.Get(
                    version,
                    endpoint,
                    new OctetString(_model.ReadCommunity),
                    vbl,
                    _model.TimeoutMs);
            }
        });

        if (result != null && result.Count > 0)
        {
            // FullSnapshot is false because only points that came back in this response are
            // included.
            var snapshot = new SourceValuesSnapshot { SourceId = SourceId, Timestamp = DateTimeOffset.UtcNow, FullSnapshot = false };
            foreach (var variable in result)
            {
                // Leading and trailing dots are ignored on both sides, so a configured
                // ".1.3.6.1.4.1.9" matches a returned "1.3.6.1.4.1.9". If two points share an OID,
                // only the first gets the value.
                var point = _model.SelectedPoints.FirstOrDefault(p => p.Oid.Trim('.') == variable.Id.ToString().Trim('.'));
                if (point == null) continue;

                var svData = MapSnmpData(variable.Data, point.ValueType);
                var resolvedName = SnmpOidDictionary.GetName(variable.Id.ToString());
                _log.Debug($"[{SourceName}] Point {point.Name} ({variable.Id}) [{resolvedName}] = {svData.ToObject()}");

                var itemValue = new SourceItemValue
                {
                    ItemId = point.Id,
                    Value = svData,
                    Timestamp = DateTimeOffset.UtcNow
                };
                // Cached before publishing, so a read made during publication already sees the new
                // value.
                _values[point.Id] = itemValue;
                snapshot.Values.Add(itemValue);
            }
            if (snapshot.Values.Count > 0)
            {
                await PublishValuesSnapshotAsync(snapshot);
            }
            // Resets the state to Connected whenever a cycle returns values and the state is
            // anything else. A cycle that returns nothing leaves the state unchanged.
            if (ConnectionState != SourceConnectionState.Connected)
            {
                await SetConnectionStateAsync(SourceConnectionState.Connected, $"Polling {Definition.HostOrUrl}:{Definition.Port}");
            }
        }
    }

    /// <summary>
    /// Without forceRefresh, the result comes only from the model. With forceRefresh, the device is
    /// walked from ".1.3" and every returned OID becomes an item.
    /// </summary>
    protected override async Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // Without a forced refresh, no network traffic happens; the configured points are reported
        // with their own (internal) access.
        if (!forceRefresh)
        {
            // Return already configured points
            var pItems = _model.SelectedPoints.Select(p => new SourceItemDescriptor
            {
                Id = p.Id,
                DisplayName = p.Name,
                Path = p.Oid,
                Kind = SourceItemKind.Tag,
                Access = p.InternalAccess,
                ValueType = p.ValueType,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true
            }).ToList();

            return new SourceCatalogSnapshot { SourceId = SourceId, RefreshedAt = DateTimeOffset.UtcNow, Items = pItems };
        }

        // Perform a standard SNMP Walk
        var endpoint = GetEndPoint();
        var security = BuildPrivacyProvider();
        var version = GetVersion();
        var result = new List<Variable>();
        var items = new List<SourceItemDescriptor>();

        try
        {
            _log.Info($"[{SourceName}] Starting full SNMP walk for discovery...");
            await Task.Run(() =>
            {
                if (version == VersionCode.V3)
                {
                    var discovery = new Discovery(Messenger.NextMessageId, Messenger.NextRequestId, Messenger.MaxMessageSize);
                    var report = discovery.GetResponse(_model.TimeoutMs, endpoint);

                    // V3 uses a bulk walk with 10 as the repetition argument and the security
                    // provider directly; no user registry is built on this path.
                    Messenger.BulkWalk(
                        VersionCode.V3,
                        endpoint,
                        new OctetString(_model.Username),
                        OctetString.Empty,
                        new ObjectIdentifier(".1.3"),
                        result,
                        _model.TimeoutMs,
                        10,
                        WalkMode.WithinSubtree,
                        security,
                        report);
                }
                else
                {
                    Messenger.Walk(
                        version,
                        endpoint,
                        new OctetString(_model.ReadCommunity),
                        new ObjectIdentifier(".1.3"),
                        result,
                        _model.TimeoutMs,
                        WalkMode.WithinSubtree);
                }
            }, ct);

            _log.Info($"[{SourceName}] Walk completed. Discovered {result.Count} OIDs.");
            foreach (var v in result)
            {
                var oid = v.Id.ToString();
                var name = SnmpOidDictionary.GetName(oid);
                items.Add(new SourceItemDescriptor
                {
                    Id = Guid.NewGuid().ToString("N"),
                    DisplayName = name,
                    Path = oid,
                    Kind = SourceItemKind.Tag,
                    Access = SourceItemAccess.ReadWrite,
                    ValueType = MapSnmpTypeToSourceType(v.Data),
                    IsBrowsable = true,
                    IsCached = false
                });
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Walk failed: {ex.Message}");
            // Logged and rethrown, so the caller sees the original exception rather than an empty
            // catalog.
            throw;
        }

        return new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items,
            Detail = $"Discovered {items.Count} nodes."
        };
    }

    protected override Task<SourceValuesSnapshot?> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        // A null id list means every cached point is returned and the snapshot is marked full. Ids
        // that have not been polled are skipped without error.
        var res = new SourceValuesSnapshot { SourceId = SourceId, Timestamp = DateTimeOffset.UtcNow, FullSnapshot = itemIds == null };
        var keys = itemIds ?? _values.Keys.ToList();
        foreach (var k in keys)
        {
            if (_values.TryGetValue(k, out var v)) res.Values.Add(v);
        }
        return Task.FromResult<SourceValuesSnapshot?>(res);
    }

    /// <summary>
    /// Never contacts the device; it answers only from values the polling loop has cached.
    /// </summary>
    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        if (_values.TryGetValue(request.ItemId, out var v))
            return Task.FromResult(new SourceReadResult { Success = true, ItemValue = v });
        return Task.FromResult(new SourceReadResult { Success = false, Error = "Value not yet polled." });
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // Only configured points can be written; ids from a forced walk that are not in
        // SelectedPoints return "Point not found.".
        var point = _model.SelectedPoints.FirstOrDefault(p => p.Id == request.ItemId);
        if (point == null) return new SourceWriteResult { Success = false, Error = "Point not found." };

        try
        {
            var endpoint = GetEndPoint();
            var security = BuildPrivacyProvider();
            var version = GetVersion();

            var data = MapSourceValueToSnmp(request.Value, point.ValueType);
            var vbl = new List<Variable> { new Variable(new ObjectIdentifier(point.Oid), data) };

            await Task.Run(() =>
            {
                if (version == VersionCode.V3)
                {
                    var registry = new UserRegistry();
                    registry.Add(new OctetString(_model.Username), security);

                    var discovery = new Discovery(Messenger.NextMessageId, Messenger.NextRequestId, Messenger.MaxMessageSize);
                    var report = discovery.GetResponse(_model.TimeoutMs, endpoint);

                    var setRequest = new SetRequestMessage(
                        version,
                        Messenger.NextMessageId,
                        Messenger.NextRequestId,
                        new OctetString(_model.Username),
                        vbl,
                        security,
                        Messenger.MaxMessageSize,
                        report);

                    var response = setRequest.GetResponse(_model.TimeoutMs, endpoint, registry);
                    ValidateResponse(response);
                }
                else
                {
                    Messenger.Set(
                        version,
                        endpoint,
                        new OctetString(_model.WriteCommunity),
                        vbl,
                        _model.TimeoutMs);
                }
            });

            // The read-back echoes the requested value instead of reading the device. The cache is
            // not updated here and changes only on the next poll.
            return new SourceWriteResult
            {
                Success = true,
                ReadBackValue = new SourceItemValue { ItemId = point.Id, Value = request.Value, Timestamp = DateTimeOffset.UtcNow }
            };
        }
        catch (Exception ex)
        {
            return new SourceWriteResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Runs its own GET, independent of the polling loop, and does not change the connection state.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        try
        {
            var endpoint = GetEndPoint();
            var security = BuildPrivacyProvider();
            var version = GetVersion();
            var vbl = new List<Variable> { new Variable(new ObjectIdentifier(".1.3.6.1.2.1.1.1.0")) };

            var result = await Task.Run(() =>
            {
                if (version == VersionCode.V3)
                {
                    var registry = new UserRegistry();
                    registry.Add(new OctetString(_model.Username), security);

                    var discovery = new Discovery(Messenger.NextMessageId, Messenger.NextRequestId, Messenger.MaxMessageSize);
                    var report = discovery.GetResponse(_model.TimeoutMs, endpoint);

                    var getRequest = new GetRequestMessage(
                        version,
                        Messenger.NextMessageId,
                        Messenger.NextRequestId,
                        new OctetString(_model.Username),
                        vbl,
                        security,
                        Messenger.MaxMessageSize,
                        report);

                    var response = getRequest.GetResponse(_model.TimeoutMs, endpoint, registry);
                    ValidateResponse(response);
                    return response.Pdu().Variables;
                }
                else
                {
                    return Messenger.Get(
                        version,
                        endpoint,
                        new OctetString(_model.ReadCommunity),
                        vbl,
                        _model.TimeoutMs);
                }
            });

            // Any returned variable counts as success; an empty or null list is reported as no
            // response.
            if (result != null && result.Count > 0)
                return new SourceTestResult { Success = true };
            return new SourceTestResult { Success = false, Error = "No response from device." };
        }
        catch (Exception ex)
        {
            return new SourceTestResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Turns failure PDUs into exceptions so every caller can treat a thrown exception as the
    /// single failure signal.
    /// </summary>
    private void ValidateResponse(ISnmpMessage response)
    {
        // Check for SNMP v3 Report security/authentication/timeline errors
        if (response.Pdu().TypeCode == SnmpType.ReportPdu)
        {
            var v = response.Pdu().Variables.FirstOrDefault();
            // A Report with no variables gives an empty OID, so the message then carries an empty
            // reason.
            var oid = v?.Id.ToString() ?? "";
            var reason = oid switch
            {
                "1.3.6.1.6.3.15.1.1.1.0" => "Unsupported Security Level",
                "1.3.6.1.6.3.15.1.1.2.0" => "Not In Time Window (Clock Sync Error)",
                "1.3.6.1.6.3.15.1.1.3.0" => "Unknown User Name",
                "1.3.6.1.6.3.15.1.1.4.0" => "Unknown Engine ID",
                "1.3.6.1.6.3.15.1.1.5.0" => "Wrong Digest (Authentication Failed)",
                "1.3.6.1.6.3.15.1.1.6.0" => "Decryption Error (Privacy Mismatch)",
                _ => oid
            };
            throw new Exception($"SNMP v3 Report error: {reason} ({v?.Data})");
        }

        // Check for standard SNMP error status
        if (response.Pdu().ErrorStatus.ToInt32() != 0)
        {
            // Checked after the Report case, so a Report PDU never reaches this test.
            throw new Exception($"SNMP Error: {response.Pdu().ErrorStatus} at index {response.Pdu().ErrorIndex}");
        }
    }

    /// <summary>
    /// Resolved on every exchange, so a DNS change for the host takes effect on the next poll
    /// cycle.
    /// </summary>
    private IPEndPoint GetEndPoint()
    {
        // An IP literal is used directly with no DNS lookup.
        if (IPAddress.TryParse(_model.HostOrUrl, out var ip))
            return new IPEndPoint(ip, _model.Port);

        var hosts = Dns.GetHostAddresses(_model.HostOrUrl);
        if (hosts.Length > 0)
            return new IPEndPoint(hosts[0], _model.Port);

        throw new InvalidOperationException("Could not resolve host: " + _model.HostOrUrl);
    }

    private VersionCode GetVersion()
    {
        // Any unrecognised version falls back to V2c.
        return _model.Version switch
        {
            SnmpVersion.V1 => VersionCode.V1,
            SnmpVersion.V2c => VersionCode.V2,
            SnmpVersion.V3 => VersionCode.V3,
            _ => VersionCode.V2
        };
    }

    private IPrivacyProvider BuildPrivacyProvider()
    {
        // V1 and V2c get a no-op provider, so callers can build one on every path without checking
        // the version.
        if (_model.Version != SnmpVersion.V3)
            return new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);

        // The length check applies only when a protocol is chosen; a null password counts as
        // length 0. Example: AuthProtocol SHA256 with a 6-character password throws before any
        // packet is sent.
        if (_model.AuthProtocol != SnmpAuthProtocol.None && (_model.AuthPassword?.Length ?? 0) < 8)
            throw new ArgumentException("SNMP v3 Authentication password must be at least 8 characters long.");

        if (_model.PrivProtocol != SnmpPrivProtocol.None && (_model.PrivPassword?.Length ?? 0) < 8)
            throw new ArgumentException("SNMP v3 Privacy password must be at least 8 characters long.");

        IAuthenticationProvider auth = _model.AuthProtocol switch
        {
            SnmpAuthProtocol.MD5 => new MD5AuthenticationProvider(new OctetString(_model.AuthPassword)),
            SnmpAuthProtocol.SHA1 => new SHA1AuthenticationProvider(new OctetString(_model.AuthPassword)),
            SnmpAuthProtocol.SHA256 => new SHA256AuthenticationProvider(new OctetString(_model.AuthPassword)),
            SnmpAuthProtocol.SHA384 => new SHA384AuthenticationProvider(new OctetString(_model.AuthPassword)),
            SnmpAuthProtocol.SHA512 => new SHA512AuthenticationProvider(new OctetString(_model.AuthPassword)),
            _ => DefaultAuthenticationProvider.Instance
        };

        // Privacy wraps the authentication provider, so a privacy protocol with AuthProtocol None
        // still gets the default authenticator.
        return _model.PrivProtocol switch
        {
            SnmpPrivProtocol.DES => new DESPrivacyProvider(new OctetString(_model.PrivPassword), auth),
            SnmpPrivProtocol.AES128 => new AESPrivacyProvider(new OctetString(_model.PrivPassword), auth),
            SnmpPrivProtocol.AES192 => new AES192PrivacyProvider(new OctetString(_model.PrivPassword), auth),
            SnmpPrivProtocol.AES256 => new AES256PrivacyProvider(new OctetString(_model.PrivPassword), auth),
            _ => new DefaultPrivacyProvider(auth)
        };
    }

    private SourceValueData MapSnmpData(ISnmpData data, SourceValueType targetType)
    {
        if (data is Integer32 i32)
        {
            // With a Bool target, any non-zero integer maps to true; otherwise the Int32 value is
            // kept as is.
            if (targetType == SourceValueType.Bool) return SourceValueData.FromBool(i32.ToInt32() != 0);
            return SourceValueData.FromInt32(i32.ToInt32());
        }
        if (data is Gauge32 g32)
            return SourceValueData.FromDouble(g32.ToUInt32());
        if (data is Counter32 c32)
            return SourceValueData.FromDouble(c32.ToUInt32());
        if (data is Counter64 c64)
            return SourceValueData.FromDouble(c64.ToUInt64());
        if (data is OctetString os)
        {
            var s = os.ToString();
            if (targetType == SourceValueType.Bool)
            {
                if (bool.TryParse(s, out var b)) return SourceValueData.FromBool(b);
                if (int.TryParse(s, out var it)) return SourceValueData.FromBool(it != 0);
                // Bool parsing order: "true"/"false" text, then integer text ("0" gives false),
                // then any non-blank text gives true and empty or blank gives false.
                return SourceValueData.FromBool(!string.IsNullOrWhiteSpace(s));
            }
            if (targetType == SourceValueType.Int32 && int.TryParse(s, out var i)) return SourceValueData.FromInt32(i);
            if (targetType == SourceValueType.Double && double.TryParse(s, out var d)) return SourceValueData.FromDouble(d);
            // When the text does not parse to the requested numeric type, the raw string is
            // returned instead of an error.
            return SourceValueData.FromString(s);
        }
        if (data is TimeTicks t)
            return SourceValueData.FromInt64(t.ToUInt32());
        // Every other SNMP type, such as IP addresses or OIDs, falls back to its string form.
        return SourceValueData.FromString(data.ToString()!);
    }

    private SourceValueType MapSnmpTypeToSourceType(ISnmpData data)
    {
        if (data is Integer32) return SourceValueType.Int32;
        // The unsigned counters are reported as Double, as they are read; TimeTicks as Int64, so
        // values of 2^31 or more stay positive.
        if (data is Gauge32 || data is Counter32 || data is Counter64) return SourceValueType.Double;
        if (data is TimeTicks) return SourceValueType.Int64;
        if (data is OctetString) return SourceValueType.String;
        // Every type not matched above is also reported as String, matching the string fallback in
        // MapSnmpData.
        return SourceValueType.String;
    }

    private ISnmpData MapSourceValueToSnmp(SourceValueData val, SourceValueType type)
    {
        return type switch
        {
            SourceValueType.Int32 => new Integer32(val.Int32Value ?? 0),
            SourceValueType.Double => new Gauge32((long)(val.DoubleValue ?? 0)),
            SourceValueType.Bool => new Integer32((val.BoolValue ?? false) ? 1 : 0),
            _ => new OctetString(val.StringValue ?? "")
        };
    }
}
