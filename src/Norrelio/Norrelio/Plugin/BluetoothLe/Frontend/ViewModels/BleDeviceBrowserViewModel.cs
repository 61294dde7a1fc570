/*
 * Backs a view that finds BLE devices through an IPC service, lists their GATT services and
 * characteristics, and hands the chosen characteristics to listeners. Scanning and exploring both
 * send a BrowseSourceCatalog request for the same source type. Without device settings, the reply
 * items are read as devices. With DeviceAddress and DeviceName settings, they are read as
 * characteristics grouped by service. SelectedDevice and the GattServices collection together
 * decide whether connect or disconnect is offered. SetExistingPoints must run before exploring for
 * existing points to come up ticked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.BluetoothLe.Frontend.ViewModels
{
    public partial class BleDeviceBrowserViewModel : ObservableObject
    {
        /// <summary>
        /// May be null; each command that needs it then only sets StatusMessage and returns.
        /// </summary>
        private readonly IIpcClient? _ipcClient;
        public BleDeviceBrowserViewModel(IIpcClient? ipcClient = null)
        {
            _ipcClient = ipcClient;
        }

        [ObservableProperty]
        private bool _isScanning;

        [ObservableProperty]
        private bool _isConnecting;

        [ObservableProperty]
        private bool _canConnectToSelected;

        [ObservableProperty]
        private bool _canDisconnectSelected;

        [ObservableProperty]
        private string _statusMessage = "Ready to scan.";

        [ObservableProperty]
        private string _filterText = "";

        [ObservableProperty]
        private DiscoveredBleDeviceViewModel? _selectedDevice;

        /// <summary>
        /// Set by SetPreconfiguredDevice. Scans keep the configured device in the list through its
        /// IsConfigured flag, not through this field.
        /// </summary>
        private DiscoveredBleDeviceViewModel? _preconfiguredDevice;

        public ObservableCollection<DiscoveredBleDeviceViewModel> DiscoveredDevices { get; } = new();
        public ObservableCollection<GattServiceNodeViewModel> GattServices { get; } = new();
        /// <summary>
        /// Compared ignoring case against the raw characteristic UUID strings from catalog metadata
        /// during exploration, to pre-tick characteristics that are already points.
        /// </summary>
        public List<string> ExistingPointCharacteristicUuids { get; } = new();

        /// <summary>
        /// Raised by ImportSelectedCharacteristics with the selected device and a non-empty list of
        /// points.
        /// </summary>
        public event Action<DiscoveredBleDeviceViewModel, List<ImportedBlePoint>>? PointsImported;
        /// <summary>
        /// Raised last in DisconnectDevice, after the list, selection and flags have been reset.
        /// </summary>
        public event Action? DeviceDisconnected;

        public void SetExistingPoints(IEnumerable<string> characteristicUuids)
        {
            // Replaces any earlier list; null input leaves it empty. A parsable GUID, braced or
            // upper-case, is stored in lowercase hyphenated form, and any other text is only
            // trimmed.
            ExistingPointCharacteristicUuids.Clear();
            if (characteristicUuids != null)
            {
                foreach (var u in characteristicUuids)
                {
                    if (Guid.TryParse(u, out var g))
                    {
                        ExistingPointCharacteristicUuids.Add(g.ToString("D"));
                    }
                    else
                    {
                        ExistingPointCharacteristicUuids.Add(u.Trim());
                    }
                }
            }
        }

        /// <summary>
        /// A blank MAC does nothing. The name falls back to the MAC text, which is upper-cased for
        /// display while RawAddress is parsed from it as given.
        /// </summary>
        public void SetPreconfiguredDevice(string macAddress, string name)
        {
            if (string.IsNullOrWhiteSpace(macAddress)) return;

            var rawAddr = ParseMacAddress(macAddress);
            var formattedName = string.IsNullOrWhiteSpace(name) ? macAddress : name;
            _preconfiguredDevice = new DiscoveredBleDeviceViewModel
            {
                Name = formattedName,
                MacAddress = macAddress.ToUpperInvariant(),
                RawAddress = rawAddr,
                Rssi = 0,
                IsConfigured = true,
                // Marked connected only once its exploration succeeds, so a failed one can be retried.
                IsConnected = false
            };
            DiscoveredDevices.Add(_preconfiguredDevice);
            // Must come before exploring, because ConnectAndExploreAsync works on SelectedDevice
            // and returns early when it is null.
            SelectedDevice = _preconfiguredDevice;
            StatusMessage = $"Pre-loaded configured device '{formattedName}'. Exploring GATT services...";
            // Not awaited; ConnectAndExploreAsync catches its own exceptions and reports them
            // through StatusMessage.
            _ = ConnectAndExploreAsync();
        }

        partial void OnSelectedDeviceChanged(DiscoveredBleDeviceViewModel? value)
        {
            UpdateCanConnectToSelected();
        }

        private void UpdateCanConnectToSelected()
        {
            if (SelectedDevice == null)
            {
                CanConnectToSelected = false;
                CanDisconnectSelected = false;
                return;
            }

            // Any loaded service also counts as a session. A failed exploration leaves
            // GattServices empty and IsConnected unchanged, so a preconfigured device is offered
            // Connect again.
            var isSessionConnected = SelectedDevice.IsConnected || GattServices.Count > 0;
            CanConnectToSelected = !isSessionConnected;
            CanDisconnectSelected = isSessionConnected;
        }

        /// <summary>
        /// Sends nothing to the service. It drops the selected device from the list and clears its
        /// IsConfigured flag, so a later scan no longer keeps it.
        /// </summary>
        [RelayCommand]
        public void DisconnectDevice()
        {
            // Clear active GATT session and reset config flags
            GattServices.Clear();
            if (SelectedDevice != null)
            {
                SelectedDevice.IsConnected = false;
                SelectedDevice.IsConfigured = false;
                DiscoveredDevices.Remove(SelectedDevice);
                SelectedDevice = null;
            }

            foreach (var d in DiscoveredDevices)
            {
                d.IsConnected = false;
            }

            StatusMessage = "Disconnected from device. Configuration cleared.";
            UpdateCanConnectToSelected();
            DeviceDisconnected?.Invoke();
        }

        [RelayCommand]
        public async Task StartScanAsync()
        {
            // Guards against a second scan while one is running.
            if (IsScanning) return;
            if (_ipcClient == null)
            {
                StatusMessage = "IPC connection is not available.";
                return;
            }

            // Only the first configured device survives the clear; scan results are then merged
            // into the list by MAC.
            var pre = DiscoveredDevices.FirstOrDefault(d => d.IsConfigured);
            DiscoveredDevices.Clear();
            if (pre != null)
            {
                DiscoveredDevices.Add(pre);
            }
            StatusMessage = "Scanning for nearby BLE devices via service...";
            IsScanning = true;

            try
            {
                var reqEnv = new IpcRequestEnvelope
                {
                    Command = IpcCommand.BrowseSourceCatalog,
                    Payload = new BrowseSourceCatalogRequest
                    {
                        Source = new SourceDto
                        {
                            SourceType = "norrelio.plugin.bluetoothble"
                        },
                        ForceRefresh = true
                    },
                    ClientId = "Norrelio.GUI"
                };

                // Resumes on the captured context so the observable collections below are changed
                // where the command started.
                var respEnv = await _ipcClient.SendAsync(reqEnv).ConfigureAwait(true);
                if (respEnv.Code == IpcResultCode.Success)
                {
                    var resp = IpcPayload.As<BrowseSourceCatalogResponse>(respEnv.Payload);
                    if (resp?.Success == true && resp.Catalog?.Items != null)
                    {
                        foreach (var item in resp.Catalog.Items)
                        {
                            // The MAC falls back to the item Id when the metadata has none.
                            var mac = GetMeta(item.Metadata, "MacAddress", item.Id);
                            var name = item.DisplayName;
                            // A missing or out-of-range value, such as "-200" or "40000", gives an
                            // RSSI of 0.
                            var rssi = short.TryParse(GetMeta(item.Metadata, "Rssi", "0"), out var r) ? r : (short)0;
                            // A missing RawAddress, or one that is not a decimal ulong, is derived
                            // from the MAC address.
                            var rawAddr = ulong.TryParse(GetMeta(item.Metadata, "RawAddress", ""), out var raw) ? raw : ParseMacAddress(mac);

                            // Matched ignoring case. An existing entry keeps its MAC and
                            // RawAddress and only gets a fresh RSSI and any non-blank name.
                            // Duplicate items in one reply therefore collapse into one row.
                            var existing = DiscoveredDevices.FirstOrDefault(d => string.Equals(d.MacAddress, mac, StringComparison.OrdinalIgnoreCase));
                            if (existing != null)
                            {
                                existing.Rssi = rssi;
                                if (!string.IsNullOrWhiteSpace(name)) existing.Name = name;
                            }
                            else
                            {
                                DiscoveredDevices.Add(new DiscoveredBleDeviceViewModel
                                {
                                    MacAddress = mac,
                                    RawAddress = rawAddr,
                                    Name = name,
                                    Rssi = rssi
                                });
                            }
                        }
                        // The count includes the kept configured device.
                        StatusMessage = $"Scan complete. Discovered {DiscoveredDevices.Count} BLE device(s).";
                    }
                    else
                    {
                        StatusMessage = "Scan failed: " + (resp?.Error ?? "Unknown error");
                    }
                }
                else
                {
                    StatusMessage = "Scan IPC request failed: " + (respEnv.ErrorMessage ?? "Transport error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Scan error: " + ex.Message;
            }
            finally
            {
                // Cleared on every path, including errors, so scanning can start again.
                IsScanning = false;
            }
        }

        [RelayCommand]
        public void StopScan()
        {
            IsScanning = false;
            StatusMessage = "Scanning stopped.";
        }

        [RelayCommand]
        public async Task ConnectAndExploreAsync()
        {
            if (SelectedDevice == null)
            {
                StatusMessage = "Please select a device from the scan list first.";
                return;
            }
            if (_ipcClient == null)
            {
                StatusMessage = "IPC connection is not available.";
                return;
            }

            IsConnecting = true;
            StatusMessage = $"Connecting to '{SelectedDevice.Name}' ({SelectedDevice.MacAddress}) via service...";
            // Cleared before the request, so any failure leaves the tree empty.
            GattServices.Clear();

            try
            {
                // The device settings make this a request for the device's GATT characteristics
                // instead of a device scan.
                var reqEnv = new IpcRequestEnvelope
                {
                    Command = IpcCommand.BrowseSourceCatalog,
                    Payload = new BrowseSourceCatalogRequest
                    {
                        Source = new SourceDto
                        {
                            SourceType = "norrelio.plugin.bluetoothble",
                            Settings = new Dictionary<string, string>
                            {
                                { "DeviceAddress", SelectedDevice.MacAddress },
                                { "DeviceName", SelectedDevice.Name }
                            }
                        },
                        ForceRefresh = true
                    },
                    ClientId = "Norrelio.GUI"
                };

                var respEnv = await _ipcClient.SendAsync(reqEnv).ConfigureAwait(true);
                if (respEnv.Code == IpcResultCode.Success)
                {
                    var resp = IpcPayload.As<BrowseSourceCatalogResponse>(respEnv.Payload);
                    if (resp?.Success == true && resp.Catalog?.Items != null)
                    {
                        // Keyed by the raw service UUID string ignoring case. Items for one
                        // service share a node, and nodes appear in the order their first item
                        // arrives.
                        var servicesMap = new Dictionary<string, GattServiceNodeViewModel>(StringComparer.OrdinalIgnoreCase);

                        foreach (var item in resp.Catalog.Items)
                        {
                            // The service UUID falls back to the item Path. The name falls back to
                            // Category, then to "Service (uuid)".
                            var serviceUuidStr = GetMeta(item.Metadata, "ServiceUuid", item.Path ?? "");
                            var serviceName = GetMeta(item.Metadata, "ServiceName", item.Category ?? "");
                            if (string.IsNullOrWhiteSpace(serviceName)) serviceName = "Service (" + serviceUuidStr + ")";

                            if (!servicesMap.TryGetValue(serviceUuidStr, out var serviceNode))
                            {
                                // An unparsable UUID still gets its own node, because the map key
                                // is the raw string.
                                var sUuid = Guid.TryParse(serviceUuidStr, out var gS) ? gS : Guid.Empty;
                                serviceNode = new GattServiceNodeViewModel(sUuid, serviceName);
                                servicesMap[serviceUuidStr] = serviceNode;
                                GattServices.Add(serviceNode);
                            }

                            var charUuidStr = GetMeta(item.Metadata, "CharacteristicUuid", item.Id);
                            var charName = GetMeta(item.Metadata, "CharacteristicName", item.DisplayName);
                            // A missing flag, or any text other than "true" or "false" in any
                            // case, counts as false.
                            var canRead = bool.TryParse(GetMeta(item.Metadata, "CanRead", "false"), out var cR) && cR;
                            var canWrite = bool.TryParse(GetMeta(item.Metadata, "CanWrite", "false"), out var cW) && cW;
                            var canNotify = bool.TryParse(GetMeta(item.Metadata, "CanNotify", "false"), out var cN) && cN;
                            var canIndicate = bool.TryParse(GetMeta(item.Metadata, "CanIndicate", "false"), out var cI) && cI;

                            var cUuid = Guid.TryParse(charUuidStr, out var gC) ? gC : Guid.Empty;
                            var charNode = new GattCharacteristicNodeViewModel(cUuid, charName, canRead, canWrite, canNotify, canIndicate);

                            // Pre-ticks characteristics already recorded through
                            // SetExistingPoints.
                            if (ExistingPointCharacteristicUuids.Any(u => string.Equals(u, charUuidStr, StringComparison.OrdinalIgnoreCase)))
                            {
                                charNode.IsSelected = true;
                            }

                            serviceNode.Characteristics.Add(charNode);
                        }

                        // Only the selected device is marked connected; every other row is
                        // cleared.
                        foreach (var dev in DiscoveredDevices)
                        {
                            dev.IsConnected = (dev == SelectedDevice);
                        }

                        // SelectedDevice may have changed or become null while awaiting, hence the
                        // fallback name.
                        var devName = SelectedDevice?.Name ?? "BLE Device";
                        StatusMessage = $"Connected to '{devName}'. Discovered {GattServices.Count} GATT service(s).";
                    }
                    else
                    {
                        // Reached when the service answered but the payload is missing or reports
                        // failure.
                        StatusMessage = "Exploration failed: " + (resp?.Error ?? "No GATT services found");
                    }
                }
                else
                {
                    StatusMessage = "Exploration IPC request failed: " + (respEnv.ErrorMessage ?? "Transport error");
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Exploration error: " + ex.Message;
            }
            finally
            {
                IsConnecting = false;
                // Recomputed after success and failure alike, because GattServices and IsConnected
                // may both have changed.
                UpdateCanConnectToSelected();
            }
        }

        [RelayCommand]
        public void ImportSelectedCharacteristics()
        {
            if (SelectedDevice == null) return;

            var imported = new List<ImportedBlePoint>();
            foreach (var service in GattServices)
            {
                foreach (var ch in service.Characteristics)
                {
                    if (ch.IsSelected)
                    {
                        imported.Add(new ImportedBlePoint
                        {
                            Name = ch.Name,
                            ServiceUuid = service.Uuid.ToString(),
                            CharacteristicUuid = ch.Uuid.ToString(),
                            AccessMode = ch.CanNotify ? "Notify" : (ch.CanIndicate ? "Indicate" : "ReadPolling"),
                            DataType = "Int16"
                        });
                    }
                }
            }

            // Nothing selected raises no event.
            if (imported.Count == 0)
            {
                StatusMessage = "No characteristics were selected for import.";
                return;
            }

            PointsImported?.Invoke(SelectedDevice, imported);
            StatusMessage = $"Imported {imported.Count} points.";
        }

        private static string GetMeta(Dictionary<string, string> meta, string key, string fallback)
        {
            // A null dictionary, a missing key or a blank value all give the fallback; for
            // example, an Rssi of " " yields "0".
            if (meta != null && meta.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val)) return val;
            return fallback;
        }

        /// <summary>
        /// Strips colons and dashes and reads the rest as hex, so "AA:BB:CC:DD:EE:FF" becomes
        /// 0xAABBCCDDEEFF. Null, non-hex text or more than 16 digits all return 0.
        /// </summary>
        private static ulong ParseMacAddress(string mac)
        {
            try
            {
                var raw = mac.Replace(":", "").Replace("-", "").Trim();
                return ulong.Parse(raw, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return 0UL;
            }
        }
    }
}
