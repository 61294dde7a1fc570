/*
 * Connects one configured Bluetooth LE device through the Windows Bluetooth APIs, keeps it
 * connected, and exposes its GATT characteristics as source items that can be read, written and
 * pushed as changes. Starting the source launches a background supervisor. On each tick it calls
 * ConnectAndSubscribeAsync whenever the device is missing, disconnected or not subscribed. That
 * method rebuilds the device, the service list and the per-point subscription list. The
 * status-change handler can start the same method on an OS-level reconnect, and a semaphore lets
 * only one such call run at a time. Manual refresh and writes use the subscription list built
 * there. Catalog browsing either scans advertisements or opens its own short-lived device.
 * CleanupDeviceAsync is the shared teardown that clears all device state and the connected flag.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Norrelio.Plugin.BluetoothLe.Contracts;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Norrelio.Plugin.BluetoothLe.Backend;

/// <summary>
/// Norrelio Bluetooth LE Source Adapter — full-version async BLE connection and GATT service discovery.
/// Runs a persistent background supervisor loop to automatically discover, connect, subscribe to specified GATT Characteristics,
/// and automatically reconnect at configurable intervals if disconnected.
/// </summary>
public sealed class BleSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger _log;
    /// <summary>
    /// Linked to the start token and cancelled by OnStopAsync to end the supervisor. Its token is
    /// also passed to reconnects started by the status handler, so a stop cancels those as well.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// The supervisor loop's task. OnStopAsync awaits it before teardown, so cleanup does not run
    /// while the loop is still mid-connect.
    /// </summary>
    private Task? _supervisorTask;
    /// <summary>
    /// The live device. Only ConnectAndSubscribeAsync sets it, and CleanupDeviceAsync disposes it
    /// and sets it back to null; null means no connection has been built or the last attempt was
    /// torn down.
    /// </summary>
    private BluetoothLEDevice? _bluetoothDevice;
    /// <summary>
    /// One entry per configured point that matched a characteristic, write-only points included.
    /// Refresh and write look points up only here, so a point missing from this list can be neither
    /// read nor written.
    /// </summary>
    private readonly List<SubscribedCharacteristicInfo> _activeSubscriptions = new();
    /// <summary>
    /// Every service from the last successful discovery, kept only so cleanup can dispose them.
    /// </summary>
    private readonly List<GattDeviceService> _discoveredServices = new();
    /// <summary>
    /// Set true only when a connect pass reaches its end. Cleanup, failures and the disconnect
    /// handler clear it. The supervisor, refresh, write and test all check it.
    /// </summary>
    private bool _isConnectedAndSubscribed = false;

    /// <summary>
    /// Single-slot semaphore that admits one ConnectAndSubscribeAsync at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    /// <summary>
    /// The declared capabilities cover browse, read, write, background refresh and change
    /// notification, but not command execution.
    /// </summary>
    public BleSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,   // GATT Characteristic Write Request & Write Command
            CanExecuteCommands = false,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true // GATT Characteristic Value Change Notification Stream (persistent subscription)
        })
    {
        // A null log falls back to the null logger, so _log is never null afterwards.
        _log = log?.ForRegion("BluetoothBLE") ?? NullAviLogger.Instance;
    }

    #region Settings & Properties

    /// <summary>
    /// Uses the DeviceAddress setting, then HostOrUrl, then empty. An empty result switches
    /// browsing to scan mode and makes connects and tests fail early.
    /// </summary>
    private string DeviceAddressStr
    {
        get
        {
            var addrStr = Definition.Settings.GetValueOrDefault("DeviceAddress", "");
            return string.IsNullOrWhiteSpace(addrStr) ? (Definition.HostOrUrl ?? "") : addrStr;
        }
    }

    /// <summary>
    /// Used only in log messages; connecting goes by address alone.
    /// </summary>
    private string DeviceName => Definition.Settings.GetValueOrDefault("DeviceName", "");

    /// <summary>
    /// Read fresh on every use, so a changed setting applies from the next supervisor tick.
    /// </summary>
    private int ReconnectIntervalSeconds
    {
        get
        {
            var str = Definition.Settings.GetValueOrDefault("ReconnectIntervalSeconds");
            // Values below 1 are raised to 1, and a missing or non-numeric setting gives 5.
            // Example: "0" gives 1, "abc" gives 5, "30" gives 30.
            return int.TryParse(str, out var val) ? Math.Max(1, val) : 5;
        }
    }

    #endregion

    #region Background Supervisor Loop & Lifecycle

    /// <summary>
    /// Returns at once, with the supervisor running on the thread pool. Because its token is linked
    /// to ct, cancelling either ct or _runCts ends the loop.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _supervisorTask = Task.Run(() => RunSupervisorAsync(_runCts.Token), _runCts.Token);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The order matters. Cancel first, wait for the supervisor to leave, then clean up, so the
    /// loop cannot reconnect after cleanup. The token source is disposed only at the end. Any
    /// exception from the supervisor task, cancellation included, is swallowed.
    /// </summary>
    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _runCts?.Cancel();
        if (_supervisorTask != null)
        {
            try { await _supervisorTask.ConfigureAwait(false); } catch { /* Ignore cancel */ }
            _supervisorTask = null;
        }

        await CleanupDeviceAsync();

        _log.Info($"[{SourceName}] BLE Source Stopped");
        await SetConnectionStateAsync(SourceConnectionState.Disabled, "Stopped.");

        _runCts?.Dispose();
        _runCts = null;
    }

    /// <summary>
    /// Releases device state and the connect semaphore. A failure while disposing the semaphore is
    /// ignored.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        await CleanupDeviceAsync();
        try { _connectLock.Dispose(); } catch { }
    }

    /// <summary>
    /// A connected, subscribed device only waits; there is no polling here. A failed attempt or an
    /// exception tears everything down and reports Disabled, so the next tick starts from nothing.
    /// Every tick, whatever its outcome, waits ReconnectIntervalSeconds before checking again.
    /// Example: with the default 5, a device that is out of range is retried about every 5 seconds
    /// plus the time each attempt takes.
    /// </summary>
    private async Task RunSupervisorAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting BLE supervisor loop (retry interval: {ReconnectIntervalSeconds}s)...");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The flag alone is not enough. The ConnectionStatus check catches a drop the flag
                // does not show yet, and the null check covers the state after cleanup.
                if (!_isConnectedAndSubscribed || _bluetoothDevice == null || _bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    // Starting is reported before every attempt, so the state moves Starting to
                    // Running or Starting to Disabled on each reconnect.
                    await SetConnectionStateAsync(SourceConnectionState.Starting, "Connecting to BLE device...");
                    var success = await ConnectAndSubscribeAsync(ct);
                    if (!success)
                    {
                        _isConnectedAndSubscribed = false;
                        await CleanupDeviceAsync();
                        _log.Warn($"[{SourceName}] Connection/GATT discovery attempt failed. Will retry in {ReconnectIntervalSeconds} seconds...");
                        await SetConnectionStateAsync(SourceConnectionState.Disabled, $"Connection failed. Retrying in {ReconnectIntervalSeconds}s...");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] Error in BLE supervisor loop: {ex.Message}", ex);
                _isConnectedAndSubscribed = false;
                await CleanupDeviceAsync();
                await SetConnectionStateAsync(SourceConnectionState.Disabled, ex.Message);
            }

            try
            {
                // Cancellation during this wait is the normal way out of the loop.
                await Task.Delay(TimeSpan.FromSeconds(ReconnectIntervalSeconds), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        _log.Info($"[{SourceName}] BLE supervisor loop exited.");
    }

    /// <summary>
    /// Builds the whole connection in one pass: cleanup, address parse, device lookup, service
    /// discovery, then a characteristic lookup and subscription for each configured point. A
    /// missing or invalid address, an unknown device or a failed discovery returns false after
    /// cleanup. A point that fails on its own is only logged. The connection still counts as
    /// successful and reports Running even with zero active points.
    /// </summary>
    private async Task<bool> ConnectAndSubscribeAsync(CancellationToken ct)
    {
        // A request that is already cancelled returns before touching the lock.
        if (ct.IsCancellationRequested) return false;

        bool lockAcquired = false;
        try
        {
            // Connects can start from both the supervisor loop and the status-change handler; the
            // lock keeps them from rebuilding device state at the same time. If the wait is
            // cancelled, the caller gets the current connection flag instead of a fresh result. If
            // the lock cannot be taken within 5 seconds, another connect is still running and owns
            // the device: the caller gets true and leaves it alone, and the supervisor looks again
            // on its next tick.
            lockAcquired = await _connectLock.WaitAsync(TimeSpan.FromSeconds(5), ct);
        }
        catch
        {
            return _isConnectedAndSubscribed;
        }
        if (!lockAcquired) return true;
        try
        {
            // A connect that finished while this one waited for the lock is kept, not rebuilt.
            if (_isConnectedAndSubscribed && _bluetoothDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected)
                return true;

            // Drops any earlier device, handlers and subscriptions first, so repeated connects do
            // not stack ValueChanged handlers or leak services.
            await CleanupDeviceAsync();

            if (string.IsNullOrWhiteSpace(DeviceAddressStr))
            {
                _log.Warn($"[{SourceName}] No BLE Device Address specified.");
                return false;
            }

            // ParseBluetoothAddress returns zero to mean it could not parse the text.
            var deviceAddr = ParseBluetoothAddress(DeviceAddressStr);
            if (deviceAddr == 0)
            {
                _log.Warn($"[{SourceName}] Invalid BLE Device Address: '{DeviceAddressStr}'");
                return false;
            }

            _log.Info($"[{SourceName}] Initiating connection and service discovery to BLE device '{DeviceName}' ({DeviceAddressStr})...");

            // Initiate connection by Bluetooth Address
            _bluetoothDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(deviceAddr);
            // Null means Windows found no device for this address.
            if (_bluetoothDevice == null)
            {
                _log.Warn($"[{SourceName}] Unable to locate BLE device with MAC address '{DeviceAddressStr}'");
                await CleanupDeviceAsync();
                return false;
            }

            // Register connection status change event to monitor connection/disconnection in real time
            _bluetoothDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

            // Uncached discovery queries the device itself, so this step fails when the device is
            // unreachable rather than returning a stale list.
            _log.Info($"[{SourceName}] Requesting GATT services (Uncached)...");
            // Request GATT Services (use BluetoothCacheMode.Uncached to force reading from connected device, discarding cache)
            var servicesResult = await _bluetoothDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            // The device is kept only when discovery succeeds. Any other status tears it down and
            // returns false.
            if (servicesResult.Status != GattCommunicationStatus.Success)
            {
                _log.Warn($"[{SourceName}] Failed to discover GATT services: {servicesResult.Status}. Device might be out of range or unreachable.");
                await CleanupDeviceAsync();
                return false;
            }

            // Held only so cleanup can dispose each service.
            foreach (var service in servicesResult.Services)
            {
                _discoveredServices.Add(service);
            }

            _log.Info($"[{SourceName}] Discovered {servicesResult.Services.Count} GATT service(s). Subscribing to configured characteristic points...");

            // Points come from the settings JSON and are read again on every connect.
            var configuredPoints = GetConfiguredPoints();
            int activeCount = 0;
            // Holds the UUIDs of characteristics whose CCCD write succeeded in this pass. Several
            // points reading different byte ranges of one characteristic then share one
            // subscription.
            var discoveredCharUuids = new HashSet<Guid>();

            foreach (var pt in configuredPoints)
            {
                // A point whose characteristic UUID does not parse is skipped without a log entry
                // and is not counted.
                if (!GattUuidRegistry.TryParseBleUuid(pt.CharacteristicUuid, out var charUuid)) continue;

                // Find matching Service (if specified) or match by Characteristic UUID
                GattDeviceService? matchedService = null;
                // A service UUID that does not parse, or that no discovered service has, leaves
                // matchedService null. The lookup then falls back to the search across all
                // services.
                if (GattUuidRegistry.TryParseBleUuid(pt.ServiceUuid, out var serviceUuid))
                {
                    matchedService = servicesResult.Services.FirstOrDefault(s => s.Uuid == serviceUuid);
                }

                GattCharacteristic? characteristic = null;
                if (matchedService != null)
                {
                    var charsResult = await matchedService.GetCharacteristicsForUuidAsync(charUuid, BluetoothCacheMode.Uncached);
                    if (charsResult.Status == GattCommunicationStatus.Success && charsResult.Characteristics.Count > 0)
                    {
                        // Only the first characteristic with this UUID in the chosen service is
                        // used.
                        characteristic = charsResult.Characteristics[0];
                    }
                }

                // If not matching or Service filter empty, search for Characteristic matching UUID across all Services
                if (characteristic == null)
                {
                    // Services are tried in discovery order and the first hit wins. This also runs
                    // when the named service exists but lacks the characteristic; matchedService
                    // is then replaced by the service that has it.
                    foreach (var service in servicesResult.Services)
                    {
                        var charsResult = await service.GetCharacteristicsForUuidAsync(charUuid, BluetoothCacheMode.Uncached);
                        if (charsResult.Status == GattCommunicationStatus.Success && charsResult.Characteristics.Count > 0)
                        {
                            matchedService = service;
                            characteristic = charsResult.Characteristics[0];
                            break;
                        }
                    }
                }

                if (matchedService != null && characteristic != null)
                {
                    // An unset AccessMode means Notify, and an unset DataType means Int16.
                    var accessMode = pt.AccessMode ?? "Notify";
                    var dataType = pt.DataType ?? "Int16";
                    int offset = pt.ByteOffset;
                    int length = pt.ByteLength;

                    // The info object is built for every access mode. A mode other than Notify,
                    // Indicate, Write or WriteWithoutResponse still adds it to the list, so the
                    // point can be read on refresh, but it gets no subscription and is not counted
                    // as active.
                    var subInfo = new SubscribedCharacteristicInfo(pt.Id, pt.Name, matchedService, characteristic, dataType, offset, length, accessMode);

                    if (accessMode.Equals("Notify", StringComparison.OrdinalIgnoreCase) || accessMode.Equals("Indicate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Indicate requests acknowledged delivery. Any other value that reaches
                        // this branch means Notify.
                        var cccdValue = accessMode.Equals("Indicate", StringComparison.OrdinalIgnoreCase)
                            ? GattClientCharacteristicConfigurationDescriptorValue.Indicate
                            : GattClientCharacteristicConfigurationDescriptorValue.Notify;

                        // The handler is attached before the CCCD write, and stays attached even
                        // when that write fails.
                        characteristic.ValueChanged += subInfo.OnValueChanged;

                        // A later point on the same characteristic skips the descriptor write and
                        // relies on the first one. When a first write fails, its UUID is not
                        // recorded, so the next point on that characteristic tries the write
                        // again.
                        bool isFirstForThisChar = !discoveredCharUuids.Contains(characteristic.Uuid);
                        if (isFirstForThisChar)
                        {
                            _log.Info($"[{SourceName}] Writing CCCD descriptor ({cccdValue}) to subscribe to '{pt.Name}' ({pt.CharacteristicUuid})...");
                            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                            if (status == GattCommunicationStatus.Success)
                            {
                                discoveredCharUuids.Add(characteristic.Uuid);
                                activeCount++;
                                _log.Info($"[{SourceName}] Successfully subscribed to characteristic '{pt.Name}' ({pt.CharacteristicUuid}). Notifications active.");
                            }
                            else
                            {
                                _log.Warn($"[{SourceName}] Failed to write CCCD descriptor for '{pt.Name}': {status}");
                            }
                        }
                        else
                        {
                            // Counted as active because the characteristic is already subscribed
                            // in this pass.
                            activeCount++;
                            _log.Info($"[{SourceName}] Point '{pt.Name}' attached to already subscribed characteristic ({pt.CharacteristicUuid}) at ByteOffset {offset}.");
                        }
                    }
                    else if (accessMode.Equals("Write", StringComparison.OrdinalIgnoreCase) || accessMode.Equals("WriteWithoutResponse", StringComparison.OrdinalIgnoreCase))
                    {
                        // Point to be written from UI/API side (Write)
                        activeCount++;
                        // Nothing is sent to the device for write points here. OnWriteAsync does
                        // the writing later and finds the point in _activeSubscriptions.
                        _log.Info($"[{SourceName}] Point '{pt.Name}' configured for BLE Write ({accessMode}) on characteristic ({pt.CharacteristicUuid}).");
                    }

                    // Values parsed from notifications go to OnCharacteristicValueParsed, which
                    // publishes each one as its own snapshot.
                    subInfo.ValueParsed += OnCharacteristicValueParsed;
                    _activeSubscriptions.Add(subInfo);
                }
                else
                {
                    _log.Warn($"[{SourceName}] Characteristic '{pt.Name}' ({pt.CharacteristicUuid}) not found on BLE device.");
                }
            }

            // Running is reported before the flag turns true, so a concurrent refresh or write can
            // still see the source as not connected for a moment.
            await SetConnectionStateAsync(SourceConnectionState.Running, "Connected to BLE Device");
            _log.Info($"[{SourceName}] Successfully connected to BLE device '{DeviceName}' ({DeviceAddressStr}). Active subscriptions: {activeCount}/{configuredPoints.Count}");
            _isConnectedAndSubscribed = true;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception mid-pass discards whatever was partly built, including subscriptions
            // already written.
            _log.Error($"[{SourceName}] Exception connecting to BLE device: {ex.Message}", ex);
            _isConnectedAndSubscribed = false;
            await CleanupDeviceAsync();
            return false;
        }
        finally
        {
            // Only reached once the lock is held, since the earlier returns happen before this try
            // block. Release errors are ignored.
            try { _connectLock.Release(); } catch { }
        }
    }

    /// <summary>
    /// Runs on a Windows callback thread. A drop clears the flag and reports Disabled without
    /// cleaning up, and the supervisor rebuilds the connection on its next tick. A return to
    /// Connected while not subscribed starts a connect that competes with the supervisor for the
    /// same lock.
    /// </summary>
    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        var isConnected = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;
        _log.Info($"[{SourceName}] BLE Hardware/OS connection status changed: {sender.ConnectionStatus}");

        if (!isConnected)
        {
            _log.Warn($"[{SourceName}] BLE device disconnected. Resetting characteristic subscriptions and preparing for auto-reconnect...");
            _isConnectedAndSubscribed = false;
            // Not awaited, so the handler returns before the state update completes.
            _ = SetConnectionStateAsync(SourceConnectionState.Disabled, "Disconnected from BLE device.");
        }
        else
        {
            if (!_isConnectedAndSubscribed)
            {
                _log.Info($"[{SourceName}] BLE device re-connected at OS level. Triggering GATT characteristic subscription renewal...");
                // Fire-and-forget, with the result discarded. That connect first runs cleanup,
                // which disposes this sender and removes this handler, and then builds a new
                // device object from the address.
                _ = ConnectAndSubscribeAsync(_runCts?.Token ?? CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Tears down what a connect built: subscriptions first (handler removed, info disposed, CCCD
    /// set back to None), then services, then the device and its status handler. Each step has its
    /// own empty catch, so a failure on a dropped link or a disposed object does not stop the rest.
    /// With nothing to clean, it only resets the flag.
    /// </summary>
    private async Task CleanupDeviceAsync()
    {
        foreach (var sub in _activeSubscriptions)
        {
            try
            {
                sub.Characteristic.ValueChanged -= sub.OnValueChanged;
            }
            catch { }
            try { sub.Dispose(); } catch { }

            // Clear CCCD descriptor (Notify/Indicate) config if still connected
            try
            {
                // Attempted even when the device is already gone, in which case the failure is
                // ignored.
                await sub.Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None).AsTask();
            }
            catch { }
        }
        _activeSubscriptions.Clear();

        foreach (var service in _discoveredServices)
        {
            try { service.Dispose(); } catch { }
        }
        _discoveredServices.Clear();

        if (_bluetoothDevice != null)
        {
            try
            {
                _bluetoothDevice.ConnectionStatusChanged -= OnConnectionStatusChanged;
            }
            catch { }
            try { _bluetoothDevice.Dispose(); } catch { }
            _bluetoothDevice = null;
        }

        // Every path through cleanup ends with the flag false, so any caller that cleans up also
        // marks the source as not connected.
        _isConnectedAndSubscribed = false;
    }

    /// <summary>
    /// Reads the "ble.pointsJson" setting on each call. A missing or blank value, JSON null, or
    /// JSON that fails to parse all give an empty list, and only the parse failure is logged.
    /// </summary>
    private List<BlePointDto> GetConfiguredPoints()
    {
        if (Definition.Settings.TryGetValue("ble.pointsJson", out var json) && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<List<BlePointDto>>(json) ?? new List<BlePointDto>();
            }
            catch (Exception ex)
            {
                _log.Warn($"[{SourceName}] Failed to parse ble.pointsJson setting: {ex.Message}");
            }
        }
        return new List<BlePointDto>();
    }

    /// <summary>
    /// Removes colons and hyphens and reads what is left as one hex number, most significant byte
    /// first. Example: "AA:BB:CC:DD:EE:FF" becomes 0xAABBCCDDEEFF. Any parse failure, such as empty
    /// text, inner spaces or more than 16 hex digits, returns 0, which callers treat as invalid.
    /// </summary>
    private static ulong ParseBluetoothAddress(string mac)
    {
        try
        {
            var parsed = mac.Replace(":", "").Replace("-", "").Trim();
            // Windows BLE Address Hex string parsing (MSB to LSB format, so parse directly as hex string)
            return ulong.Parse(parsed, System.Globalization.NumberStyles.HexNumber);
        }
        catch { return 0; }
    }

    #endregion

    #region Manual Refresh & Catalog

    /// <summary>
    /// Reads each matching subscription directly from the device with an uncached read instead of
    /// waiting for notifications. A null itemIds means every point. A source that is not connected
    /// returns an empty snapshot, not an error. A non-success status or a null parse leaves the
    /// point out, and an exception is logged for that point only.
    /// </summary>
    protected override async Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var snapshot = new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            Values = new List<SourceItemValue>()
        };

        if (_bluetoothDevice == null || !_isConnectedAndSubscribed)
        {
            return snapshot;
        }

        // Execution filtering: point notification subscriptions with matching ItemId
        var itemIdSet = itemIds == null ? null : new HashSet<string>(itemIds);

        foreach (var sub in _activeSubscriptions)
        {
            if (itemIdSet != null && !itemIdSet.Contains(sub.PointId)) continue;

            try
            {
                // Execute manual immediate ReadValueAsync for polling execution
                var readResult = await sub.Characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask();
                if (readResult.Status == GattCommunicationStatus.Success && readResult.Value != null)
                {
                    var bytes = readResult.Value.ToArray();
                    // Turning the bytes into a value is left to the subscription object, which was
                    // built from the point's DataType, ByteOffset and ByteLength.
                    var parsedVal = sub.ParseValue(bytes);
                    if (parsedVal != null)
                    {
                        // Each value is stamped with its own read time, not with the snapshot's
                        // time.
                        snapshot.Values.Add(new SourceItemValue
                        {
                            ItemId = sub.PointId,
                            Value = SourceValueData.FromObject(parsedVal),
                            Timestamp = DateTimeOffset.UtcNow
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"[{SourceName}] Failed to read characteristic '{sub.PointName}': {ex.Message}");
            }
        }

        return snapshot;
    }

    /// <summary>
    /// The mode depends on whether a device address is configured. Without one, a 5-second
    /// advertisement scan lists nearby devices. With one, this method opens its own device object
    /// and lists every characteristic of every service. Neither mode touches the supervisor's
    /// connection. A scan error is thrown out of this method. GATT failures are logged and return
    /// the items gathered so far.
    /// </summary>
    protected override async Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var snapshot = new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            Items = new List<SourceItemDescriptor>()
        };

        var deviceAddrStr = DeviceAddressStr;
        if (string.IsNullOrWhiteSpace(deviceAddrStr))
        {
            // [Scan Mode] When MAC address is not specified, scan for nearby BLE advertisements and enlist discovered devices
            _log.Info($"[{SourceName}] Performing BLE device advertisement scan...");
            var discoveredDevices = await ScanBleDevicesAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            foreach (var dev in discoveredDevices)
            {
                // Each device becomes a read-only item keyed by its colon-separated MAC address,
                // the same form ParseBluetoothAddress accepts.
                snapshot.Items.Add(new SourceItemDescriptor
                {
                    Id = dev.MacAddress,
                    DisplayName = string.IsNullOrWhiteSpace(dev.Name) ? $"Unnamed BLE ({dev.MacAddress})" : dev.Name,
                    Path = dev.MacAddress,
                    Category = "DiscoveredDevice",
                    Kind = SourceItemKind.Measurement,
                    Access = SourceItemAccess.ReadOnly,
                    ValueType = SourceValueType.Text,
                    IsBrowsable = true,
                    Metadata = new Dictionary<string, string>
                    {
                        ["MacAddress"] = dev.MacAddress,
                        ["Rssi"] = dev.Rssi.ToString(),
                        ["RawAddress"] = dev.RawAddress.ToString()
                    }
                });
            }

            _log.Info($"[{SourceName}] BLE scan complete. Found {discoveredDevices.Count} device(s).");
            return snapshot;
        }

        // Performs GATT scan and returns Services and Characteristics discovered on the actual connected BLE device
        _log.Info($"[{SourceName}] Exploring GATT services for device '{DeviceName}' ({deviceAddrStr})...");
        // Same zero-means-invalid rule as in ConnectAndSubscribeAsync.
        var address = ParseBluetoothAddress(deviceAddrStr);
        if (address == 0)
        {
            _log.Warn($"[{SourceName}] Invalid MAC address for GATT explore: '{deviceAddrStr}'");
            return snapshot;
        }

        try
        {
            // Disposed when the method leaves and independent of _bluetoothDevice, so browsing
            // works whether or not the source is running.
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct).ConfigureAwait(false);
            if (device == null)
            {
                _log.Warn($"[{SourceName}] Unable to connect to BLE device ({deviceAddrStr}) for GATT exploration.");
                return snapshot;
            }

            var servicesResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
            if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services == null)
            {
                _log.Warn($"[{SourceName}] GATT service discovery failed for device ({deviceAddrStr}): {servicesResult.Status}");
                return snapshot;
            }

            foreach (var service in servicesResult.Services)
            {
                // The "D" format gives the hyphenated 36-character GUID, which serves as each
                // item's Path and as metadata.
                var serviceUuidStr = service.Uuid.ToString("D");
                var serviceName = GattUuidRegistry.GetServiceName(service.Uuid);

                // Lists all characteristics, configured or not. A service whose characteristic
                // query fails adds no items and no log entry.
                var charsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                if (charsResult.Status == GattCommunicationStatus.Success && charsResult.Characteristics != null)
                {
                    foreach (var ch in charsResult.Characteristics)
                    {
                        var charUuidStr = ch.Uuid.ToString("D");
                        var charName = GattUuidRegistry.GetCharacteristicName(ch.Uuid);

                        var props = ch.CharacteristicProperties;
                        bool canRead = props.HasFlag(GattCharacteristicProperties.Read);
                        // Either write property counts as writable, matching the two write modes
                        // OnWriteAsync supports.
                        bool canWrite = props.HasFlag(GattCharacteristicProperties.Write) || props.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
                        bool canNotify = props.HasFlag(GattCharacteristicProperties.Notify);
                        bool canIndicate = props.HasFlag(GattCharacteristicProperties.Indicate);

                        // Access is WriteOnly when writable but not readable, and ReadOnly
                        // whenever not writable. A notify-only characteristic therefore shows as
                        // ReadOnly. The Id is the characteristic UUID, so the same UUID in two
                        // services gives two items with the same Id.
                        snapshot.Items.Add(new SourceItemDescriptor
                        {
                            Id = charUuidStr,
                            DisplayName = charName,
                            Path = serviceUuidStr,
                            Category = serviceName,
                            Kind = SourceItemKind.Tag, // Characteristic materialization point
                            Access = canWrite ? (canRead ? SourceItemAccess.ReadWrite : SourceItemAccess.WriteOnly) : SourceItemAccess.ReadOnly,
                            ValueType = SourceValueType.Text,
                            IsBrowsable = true,
                            SupportsMonitoring = canNotify || canIndicate,
                            Metadata = new Dictionary<string, string>
                            {
                                ["ServiceUuid"] = serviceUuidStr,
                                ["ServiceName"] = serviceName,
                                ["CharacteristicUuid"] = charUuidStr,
                                ["CharacteristicName"] = charName,
                                ["CanRead"] = canRead.ToString(),
                                ["CanWrite"] = canWrite.ToString(),
                                ["CanNotify"] = canNotify.ToString(),
                                ["CanIndicate"] = canIndicate.ToString()
                            }
                        });
                    }
                }
            }

            // In this mode the snapshot holds only characteristics, so its item count is the
            // characteristic count.
            _log.Info($"[{SourceName}] Discovered {snapshot.Items.Count} characteristic(s) across {servicesResult.Services.Count} service(s).");
        }
        catch (Exception ex)
        {
            _log.Error($"[{SourceName}] Exception during GATT exploration of device ({deviceAddrStr}): {ex.Message}", ex);
        }

        return snapshot;
    }

    /// <summary>
    /// Detailed advertisement scan model for BLE devices.
    /// </summary>
    private class DiscoveredBleDevice
    {
        /// <summary>
        /// The address as the advertisement reports it, with the MAC in the low 48 bits.
        /// </summary>
        public ulong RawAddress { get; set; }
        public string MacAddress { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// RSSI in dBm of the most recent advertisement from this device.
        /// </summary>
        public short Rssi { get; set; }
    }

    /// <summary>
    /// Performs Bluetooth LE Advertisement scan nearby for the specified duration asynchronously and returns discovered device list.
    /// </summary>
    private static async Task<List<DiscoveredBleDevice>> ScanBleDevicesAsync(TimeSpan duration, CancellationToken ct)
    {
        // Keyed by the formatted MAC, case-insensitively, so repeated advertisements from one
        // device update a single entry. Received fires on other threads while this method awaits,
        // hence the locks on this map.
        var devicesMap = new Dictionary<string, DiscoveredBleDevice>(StringComparer.OrdinalIgnoreCase);
        // Created and dropped within this call, so concurrent browse calls each get their own
        // watcher.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active // Request both Scan Response packets for Complete Device Names
        };

        // Written by the Stopped handler and read after the wait ends. Only a non-success error is
        // recorded.
        var scanError = BluetoothError.Success;

        TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> onReceived = (sender, args) =>
        {
            var mac = FormatMacAddressStatic(args.BluetoothAddress);
            var name = args.Advertisement.LocalName?.Trim() ?? "";
            var rssi = args.RawSignalStrengthInDBm;

            lock (devicesMap)
            {
                if (devicesMap.TryGetValue(mac, out var existing))
                {
                    existing.Rssi = rssi;
                    // A later advertisement replaces the name only when it carries a name and the
                    // stored one is blank or a placeholder starting with "Unnamed". A scan
                    // response with the complete name therefore overrides an earlier nameless
                    // advertisement, but a real name is never replaced. RSSI always takes the
                    // latest reading.
                    if (!string.IsNullOrWhiteSpace(name) && (string.IsNullOrWhiteSpace(existing.Name) || existing.Name.StartsWith("Unnamed")))
                    {
                        existing.Name = name;
                    }
                }
                else
                {
                    devicesMap[mac] = new DiscoveredBleDevice
                    {
                        MacAddress = mac,
                        RawAddress = args.BluetoothAddress,
                        Name = !string.IsNullOrWhiteSpace(name) ? name : $"Unnamed BLE Device ({mac})",
                        Rssi = rssi
                    };
                }
            }
        };

        TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> onStopped = (sender, args) =>
        {
            if (args.Error != BluetoothError.Success)
            {
                scanError = args.Error;
            }
        };

        watcher.Received += onReceived;
        watcher.Stopped += onStopped;

        try
        {
            // The scan lasts the full duration. Cancellation only ends the wait early, and the
            // devices seen so far are still returned.
            watcher.Start();
            await Task.Delay(duration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Stopping and unsubscribing happen in finally, so the watcher is detached even when
            // the wait is cancelled.
            try { watcher.Stop(); } catch { }
            watcher.Received -= onReceived;
            watcher.Stopped -= onStopped;
        }

        // An error reported through Stopped turns the whole scan into an exception, and any
        // devices already found are dropped.
        if (scanError != BluetoothError.Success)
        {
            throw new InvalidOperationException($"BLE Advertisement scan failed: {scanError}. Please ensure Bluetooth radio is turned ON in Windows settings.");
        }

        // Copied under the lock so a callback that is still running cannot change the map during
        // the copy.
        lock (devicesMap)
        {
            return devicesMap.Values.ToList();
        }
    }

    /// <summary>
    /// Converts a BLE MAC address UInt64 to its standard string format (Big-Endian) (static method).
    /// </summary>
    private static string FormatMacAddressStatic(ulong address)
    {
        // Takes the low six bytes and reverses them into most-significant-first order. On a
        // little-endian machine, 0x0000AABBCCDDEEFF gives bytes FF EE DD CC BB AA 00 00, so the
        // first six reversed read "AA:BB:CC:DD:EE:FF".
        var bytes = BitConverter.GetBytes(address);
        return string.Join(":", bytes.Take(6).Reverse().Select(b => b.ToString("X2")));
    }

    #endregion

    #region Zero-Code Write Support (BLE GATT)

    /// <summary>
    /// Only points in _activeSubscriptions can be written, which means the point matched a
    /// characteristic on the last connect. The point's AccessMode is not checked, so a Notify point
    /// is written too, with a response. The point's DataType picks the byte encoding. GATT failure
    /// statuses come back as results, and exceptions are logged and returned as errors.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        if (_bluetoothDevice == null || !_isConnectedAndSubscribed)
        {
            return new SourceWriteResult { Success = false, Error = $"[{SourceName}] BLE Device is not connected." };
        }

        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return new SourceWriteResult { Success = false, Error = $"[{SourceName}] ItemId is required for write operation." };
        }

        // Find corresponding Characteristic among active subscriptions/Point definitions
        var targetPoint = _activeSubscriptions.FirstOrDefault(s => string.Equals(s.PointId, request.ItemId, StringComparison.OrdinalIgnoreCase));
        // A point that is configured but unmatched, or a source that has not connected yet, ends
        // here.
        if (targetPoint == null || targetPoint.Characteristic == null)
        {
            return new SourceWriteResult { Success = false, Error = $"[{SourceName}] Point '{request.ItemId}' not found among active BLE characteristics." };
        }

        try
        {
            var bytes = ConvertToByteArray(request.Value, targetPoint.DataType);
            // Only WriteWithoutResponse skips the acknowledgement. Every other mode, including
            // Notify, waits for the device to confirm.
            var writeOption = targetPoint.AccessMode.Equals("WriteWithoutResponse", StringComparison.OrdinalIgnoreCase)
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;

            // The GATT write takes a WinRT IBuffer rather than an array, so the bytes go through a
            // DataWriter.
            using var writer = new DataWriter();
            writer.WriteBytes(bytes);
            var buffer = writer.DetachBuffer();

            var writeResult = await targetPoint.Characteristic.WriteValueWithResultAsync(buffer, writeOption);
            if (writeResult.Status == GattCommunicationStatus.Success)
            {
                _log.Info($"[{SourceName}] Successfully wrote {bytes.Length} bytes [{BitConverter.ToString(bytes)}] to '{targetPoint.PointName}' ({targetPoint.Characteristic.Uuid}).");
                return new SourceWriteResult { Success = true };
            }
            else
            {
                return new SourceWriteResult { Success = false, Error = $"[{SourceName}] GATT Write failed with status: {writeResult.Status}" };
            }
        }
        catch (Exception ex)
        {
            _log.Error($"[{SourceName}] Exception during BLE write for '{targetPoint.PointName}': {ex.Message}");
            return new SourceWriteResult { Success = false, Error = $"BLE Write Error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Converts values received from UI (SourceValueData) into a byte array conforming to GATT Characteristic bit/byte specifications.
    /// </summary>
    private static byte[] ConvertToByteArray(SourceValueData? valData, string dataType)
    {
        // A null value writes zero bytes.
        if (valData == null) return Array.Empty<byte>();

        // 1. Explicit byte array value
        var rawBytes = valData.ByteArrayValue;
        // An explicit byte array wins over every other form. An empty one falls through.
        if (rawBytes != null && rawBytes.Length > 0) return rawBytes;

        var obj = valData.ToObject();
        if (obj is byte[] objBytes) return objBytes;

        // StringValue comes first, then the object's text, then empty. The numeric parsing below
        // uses this untrimmed text, not the cleaned copy.
        var strVal = valData.StringValue ?? obj?.ToString() ?? "";
        // Strips surrounding spaces, quotes and line breaks, so a quoted "0A1B" still decodes as
        // hex.
        var cleaned = strVal.Trim(' ', '"', '\'', '\r', '\n', '\t');

        // 2. Hex string detection: Explicitly check if 'Hex' or 'Byte[]' format is selected, or is a hexadecimal string with a length multiple of 2
        if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned.Substring(2);
        }
        // Separators are removed, so "0x01-02", "01 02" and "01:02" all become "0102".
        cleaned = cleaned.Replace("-", "").Replace(" ", "").Replace(":", "").Replace(",", "");

        bool isHexFormat =
            dataType.Equals("Hex", StringComparison.OrdinalIgnoreCase) ||
            dataType.Equals("Byte[]", StringComparison.OrdinalIgnoreCase);

        // Example: "0A1B" qualifies. "ABC" does not, because its length is odd, and neither does
        // "0G".
        bool isHexString = cleaned.Length > 0 &&
                           (cleaned.Length % 2 == 0) &&
                           cleaned.All(c => Uri.IsHexDigit(c));

        // Hex decoding applies when DataType is Hex or Byte[]; with no DataType it is guessed for
        // a value made of an even number of hex digits. Any other DataType converts the text by
        // its type. With Hex or Byte[], an empty string gives zero bytes, and a non-hex character
        // falls through to the numeric mapping.
        if (isHexFormat || (isHexString && string.IsNullOrWhiteSpace(dataType)))
        {
            try
            {
                // Example: "0A1B" becomes {0x0A, 0x1B}. With Hex or Byte[], an odd length drops
                // the last digit, so "ABC" gives {0xAB}.
                var outBytes = new byte[cleaned.Length / 2];
                for (int i = 0; i < outBytes.Length; i++)
                {
                    outBytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
                }
                return outBytes;
            }
            catch
            {
                // Proceed with standard conversion below if failed
            }
        }

        // 3. Numerical/Type mapping based on DataType
        var t = dataType.ToLowerInvariant();

        // Parse HEX prefix string if explicit numeric value is unavailable
        int finalInt32Value = valData.Int32Value
            ?? (int?)valData.Int64Value ?? 0;

        // Text is parsed only when the value carries no integer. "0x" text is read as 32-bit two's
        // complement, so "0xFFFFFFFF" gives -1, whose int32be bytes are FF FF FF FF. A long that
        // is too large for int wraps in the cast: 4294967297 gives 1. An Int64Value alone wraps
        // the same way in the line above.
        if (valData.Int32Value == null && valData.Int64Value == null)
        {
            if (strVal.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                var stripped = strVal.Substring(2);
                if (int.TryParse(stripped, System.Globalization.NumberStyles.HexNumber, null, out int hexVal))
                    finalInt32Value = hexVal;
            }
            else if (int.TryParse(strVal, out int decVal))
            {
                finalInt32Value = decVal;
            }
            else if (long.TryParse(strVal, out long longVal))
            {
                finalInt32Value = (int)longVal;
            }
        }

        // Keeps the low 16 bits: 70000 gives 4464.
        short s16 = (short)finalInt32Value;
        // Prefers the 64-bit value, so uint32 can carry the full 0 to 4294967295 range through
        // Int64Value.
        long i64 = valData.Int64Value ?? finalInt32Value;
        // DoubleValue first, then the text as a double, then the integer.
        double dVal = valData.DoubleValue ?? (double.TryParse(strVal, out var dv) ? dv : finalInt32Value);
        // BoolValue first, then "true"/"false" text, then any nonzero integer as true.
        bool bVal = valData.BoolValue ?? (bool.TryParse(strVal, out var bv) ? bv : (finalInt32Value != 0));

        // Big-endian types reverse BitConverter's order on little-endian hosts, and signed and
        // unsigned variants share the same bytes. Example: 258 as int32be gives 00 00 01 02, and
        // as int16be gives 01 02.
        if (t == "int32be" || t == "uint32be")
        {
            var outBytes = BitConverter.GetBytes(finalInt32Value);
            if (BitConverter.IsLittleEndian) Array.Reverse(outBytes);
            return outBytes;
        }
        else if (t == "int16be" || t == "uint16be")
        {
            var outBytes = BitConverter.GetBytes(s16);
            if (BitConverter.IsLittleEndian) Array.Reverse(outBytes);
            return outBytes;
        }

        // Types without a suffix keep the machine byte order, so int16 258 gives 02 01 on a
        // little-endian host. Any other DataType, such as "string", "int64", an empty one, or Hex
        // text whose decoding failed above, writes strVal as UTF-8.
        return t switch
        {
            "int16" => BitConverter.GetBytes(s16),
            "uint16" => BitConverter.GetBytes((ushort)finalInt32Value),
            "int32" => BitConverter.GetBytes(finalInt32Value),
            "uint32" => BitConverter.GetBytes((uint)i64),
            "float" => BitConverter.GetBytes((float)dVal),
            "double" => BitConverter.GetBytes(dVal),
            "bool" or "boolean" => new byte[] { (byte)(bVal ? 1 : 0) },
            "byte" => new byte[] { (byte)finalInt32Value },
            _ => Encoding.UTF8.GetBytes(strVal) // Default: UTF-8 String
        };
    }

    #endregion

    #region Connection Harness & Value Mapping

    /// <summary>
    /// A lighter check than a real connect: no GATT discovery happens. Finding the device object
    /// for the address counts as success.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // A connected source reports the supervisor's state; otherwise the device is looked up by
        // its address, as the connection does.
        if (string.IsNullOrWhiteSpace(DeviceAddressStr))
            return new SourceTestResult { Success = false, Error = "No BLE Device Address configured" };
        if (_isConnectedAndSubscribed)
            return new SourceTestResult { Success = true, Detail = "Connected and subscribed" };

        var address = ParseBluetoothAddress(DeviceAddressStr);
        // Lookups are skipped for an address that does not parse, which then reports not found.
        // The found device is disposed when the method returns, and ct cancels the lookup.
        using var device = address == 0 ? null : await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct).ConfigureAwait(false);
        return device == null
            ? new SourceTestResult { Success = false, Error = $"BLE device '{DeviceAddressStr}' not found." }
            : new SourceTestResult { Success = true, Detail = $"Found BLE device '{device.Name}' ({DeviceAddressStr})." };
    }

    /// <summary>
    /// Every integer type, 64-bit ones included, maps to Int32. Null or unknown types map to Text.
    /// </summary>
    private static SourceValueType MapPointDataTypeToSourceValueType(string? dataType)
    {
        return dataType?.ToLowerInvariant() switch
        {
            "int16" or "int32" or "uint16" or "uint32" or "int64" or "uint64" or "byte" or "sbyte" or "int16be" or "uint16be" or "int32be" or "uint32be" => SourceValueType.Int32,
            "float" or "double" => SourceValueType.Double,
            "bool" or "boolean" => SourceValueType.Bool,
            _ => SourceValueType.Text
        };
    }

    /// <summary>
    /// Publishes each parsed notification as its own single-value snapshot with the current time.
    /// Since this is async void, whoever raises ValueParsed does not wait for the publish to
    /// finish.
    /// </summary>
    private async void OnCharacteristicValueParsed(string itemId, object parsedVal)
    {
        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            Values = new List<SourceItemValue>
            {
                new SourceItemValue
                {
                    // The item id is the point id the subscription was built with, the same id
                    // refresh and write use.
                    ItemId = itemId,
                    Value = SourceValueData.FromObject(parsedVal),
                    Timestamp = DateTimeOffset.UtcNow
                }
            }
        });
    }

    #endregion
}
