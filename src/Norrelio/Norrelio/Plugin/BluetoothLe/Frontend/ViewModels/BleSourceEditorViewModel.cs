/*
 * Edits one Bluetooth LE source. The constructor reads name, flags, connection settings and a JSON
 * list of characteristic points from a SourceDto's Settings dictionary. The points live in Points,
 * and a page of them is copied into PaginatedPoints. The commands add, edit, remove or import
 * points through dialogs, and every change to Points or CurrentPage rebuilds that page. Save
 * writes everything back into a new SourceDto under the same Settings keys, sends it as an
 * UpsertSource IPC request, and raises Saved only on success; Cancel just raises Cancelled for the
 * host to react to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.BluetoothLe.Contracts;
using Norrelio.Services;
using Norrelio.ViewModels;
using Norrelio.Plugin.BluetoothLe.Frontend.Views;
using Wpf.Ui.Controls;
using System.Text.Json;

namespace Norrelio.Plugin.BluetoothLe.Frontend.ViewModels
{
    public partial class BleSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        /// <summary>
        /// May be null: Save then returns at once without sending anything, and the device browser
        /// gets the same possibly-null client.
        /// </summary>
        private readonly global::Norrelio.Services.Ipc.IIpcClient? _ipcClient;
        /// <summary>
        /// Never null after the constructor, because a missing source is replaced by a new DTO;
        /// Save reads its Id so the upsert targets the same source.
        /// </summary>
        private readonly SourceDto _originalSource;

        /// <summary>
        /// Stamped on both the fallback DTO in the constructor and the DTO sent by Save.
        /// </summary>
        public string SourceType => "norrelio.plugin.bluetoothble";

        [ObservableProperty]
        private string _name = "Bluetooth BLE Source";

        [ObservableProperty]
        private bool _enabled = true;

        /// <summary>
        /// True only while Save is waiting on the IPC reply; the finally block resets it even if
        /// sending throws.
        /// </summary>
        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private string _deviceAddress = "";

        [ObservableProperty]
        private string _deviceName = "";

        [ObservableProperty]
        private bool _autoReconnect = true;

        /// <summary>
        /// Falls back to 5 when the stored setting is missing or not an integer.
        /// </summary>
        [ObservableProperty]
        private int _reconnectIntervalSeconds = 5;

        [ObservableProperty]
        private int _connectionTimeoutSeconds = 10;

        [ObservableProperty]
        private string _notes = "";

        /// <summary>
        /// Full list of points, serialized into the "ble.pointsJson" setting on save; any add,
        /// remove, replace or clear refreshes pagination through the handler attached in the
        /// constructor.
        /// </summary>
        public ObservableCollection<BlePointDto> Points { get; } = new ObservableCollection<BlePointDto>();

        /// <summary>
        /// Rebuilt from Points by RefreshPagination; edits made here directly would be overwritten
        /// on the next refresh.
        /// </summary>
        public ObservableCollection<BlePointDto> PaginatedPoints { get; } = new ObservableCollection<BlePointDto>();

        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _pageSize = 10;

        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems = 0;

        [ObservableProperty]
        private bool _hasPreviousPage;

        [ObservableProperty]
        private bool _hasNextPage;

        public event Action? Saved;
        public event Action? Cancelled;

        public BleSourceEditorViewModel(global::Norrelio.Services.Ipc.IIpcClient? ipcClient, SourceDto? source)
        {
            _ipcClient = ipcClient;
            // A null source yields an empty DTO of this source type, so the rest of the
            // constructor can read it without null checks.
            _originalSource = source ?? new SourceDto { SourceType = SourceType };

            // Backing fields are assigned directly, so no property-changed notifications fire
            // during construction.
            _name = string.IsNullOrWhiteSpace(_originalSource.Name) ? "Bluetooth BLE Device" : _originalSource.Name;
            _enabled = _originalSource.Enabled;
            _notes = _originalSource.Notes ?? "";

            if (_originalSource.Settings != null)
            {
                _deviceAddress = _originalSource.Settings.GetValueOrDefault("DeviceAddress", "");
                _deviceName = _originalSource.Settings.GetValueOrDefault("DeviceName", "");

                // True unless the stored value parses as false: a missing value or "yes" gives
                // true, and "False" gives false.
                _autoReconnect = !bool.TryParse(_originalSource.Settings.GetValueOrDefault("AutoReconnect"), out var ar) || ar;
                _reconnectIntervalSeconds = int.TryParse(_originalSource.Settings.GetValueOrDefault("ReconnectIntervalSeconds"), out var ri) ? ri : 5;
                _connectionTimeoutSeconds = int.TryParse(_originalSource.Settings.GetValueOrDefault("ConnectionTimeoutSeconds"), out var ct) ? ct : 10;

                if (_originalSource.Settings.TryGetValue("ble.pointsJson", out var pointsJson) && !string.IsNullOrWhiteSpace(pointsJson))
                {
                    try
                    {
                        var loadedPoints = JsonSerializer.Deserialize<List<BlePointDto>>(pointsJson);
                        if (loadedPoints != null)
                        {
                            foreach (var p in loadedPoints)
                            {
                                // Points saved without an Id get a new GUID in hyphenated "D"
                                // form.
                                if (string.IsNullOrWhiteSpace(p.Id))
                                    p.Id = Guid.NewGuid().ToString("D");
                                Points.Add(p);
                            }
                        }
                    }
                    catch
                    {
                        // Ignore JSON parse errors
                    }
                }
            }

            // Subscribed after loading, so the loaded points don't trigger one refresh each; the
            // explicit call below builds the first page.
            Points.CollectionChanged += (s, e) => RefreshPagination();
            RefreshPagination();
        }

        [RelayCommand]
        public async Task OpenBleBrowser()
        {
            try
            {
                var browserVm = new BleDeviceBrowserViewModel(_ipcClient);

                // Passes the characteristic UUIDs already configured to the browser.
                browserVm.SetExistingPoints(Points.Select(p => p.CharacteristicUuid));

                // Sync connected device address/name
                if (!string.IsNullOrWhiteSpace(DeviceAddress))
                {
                    browserVm.SetPreconfiguredDevice(DeviceAddress, DeviceName);
                }

                // Disconnecting in the browser drops the device and every configured point.
                browserVm.DeviceDisconnected += () =>
                {
                    DeviceAddress = "";
                    DeviceName = "";
                    Points.Clear();
                };

                browserVm.PointsImported += (device, importedPoints) =>
                {
                    // If the user selected a different device, update the source address/name and clear old points
                    if (!string.IsNullOrWhiteSpace(DeviceAddress) &&
                        !string.Equals(DeviceAddress, device.MacAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        Points.Clear();
                    }

                    DeviceAddress = device.MacAddress;
                    DeviceName = device.Name;

                    foreach (var p in importedPoints)
                    {
                        // Imported points get a fresh Id and start with byte offset and length 0.
                        var point = new BlePointDto
                        {
                            Id = Guid.NewGuid().ToString("D"),
                            Name = p.Name,
                            DataType = p.DataType,
                            ServiceUuid = p.ServiceUuid,
                            CharacteristicUuid = p.CharacteristicUuid,
                            AccessMode = p.AccessMode,
                            ByteOffset = 0,
                            ByteLength = 0
                        };

                        // Avoid duplicates by UUID
                        if (!Points.Any(existing => string.Equals(existing.CharacteristicUuid, point.CharacteristicUuid, StringComparison.OrdinalIgnoreCase)))
                        {
                            Points.Add(point);
                        }
                    }
                };

                var view = new BleDeviceBrowserDialog(browserVm);
                var dialog = new ContentDialog
                {
                    Title = "Bluetooth LE Device & GATT Browser",
                    Content = view,
                    CloseButtonText = "Close",
                    DialogWidth = 980,
                    DialogMaxWidth = 1080
                };

                await DialogService.ShowCustomDialogAsync(dialog);
            }
            catch (Exception ex)
            {
                // Any exception from building or showing the browser is shown to the user, not
                // rethrown.
                await DialogService.ShowAlertAsync("BLE Scanner Error", "Failed to open BLE Device Browser: " + ex.Message);
            }
        }

        [RelayCommand]
        public async Task AddPointAsync()
        {
            // Null gives the editor a blank point to fill in.
            var vm = new BlePointEditViewModel(null);
            var view = new BlePointEditDialog(vm);
            var dialog = new ContentDialog
            {
                Title = "Add BLE Characteristic Point",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 520,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == ContentDialogResult.Primary)
            {
                var newPoint = vm.GetPoint();
                // Validation runs after the dialog has closed, so a missing name discards
                // everything the user entered.
                if (string.IsNullOrWhiteSpace(newPoint.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Point Name is required.");
                    return;
                }
                Points.Add(newPoint);
                // Adding has already refreshed TotalPages, so this jumps to the page holding the
                // new point: with 10 points and a page size of 10, the 11th point moves the view
                // to page 2.
                CurrentPage = TotalPages;
            }
        }

        [RelayCommand]
        public async Task EditPointAsync(BlePointDto? point)
        {
            if (point == null) return;

            var vm = new BlePointEditViewModel(point);
            var view = new BlePointEditDialog(vm);
            var dialog = new ContentDialog
            {
                Title = "Edit BLE Characteristic Point",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 520,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == ContentDialogResult.Primary)
            {
                var updated = vm.GetPoint();
                if (string.IsNullOrWhiteSpace(updated.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Point Name is required.");
                    return;
                }
                // If the point is no longer in Points, the edited copy is dropped silently.
                var idx = Points.IndexOf(point);
                if (idx >= 0)
                {
                    // Replacing the item raises CollectionChanged, which refreshes the visible
                    // page.
                    Points[idx] = updated;
                }
            }
        }

        [RelayCommand]
        public async Task RemovePointAsync(BlePointDto? point)
        {
            if (point == null) return;

            var result = await DialogService.ShowConfirmationAsync(
                "Confirm Delete Point",
                "Are you sure you want to remove characteristic point '" + point.Name + "'?",
                "Yes",
                "No");

            if (result == ContentDialogResult.Primary)
            {
                // Removal refreshes pagination, which clamps the page: with 11 points on page 2,
                // removing the 11th leaves 1 page, so CurrentPage becomes 1.
                Points.Remove(point);
            }
        }

        /// <summary>
        /// Called by the generated CurrentPage setter, so every page command and every clamp
        /// rebuilds the visible page.
        /// </summary>
        partial void OnCurrentPageChanged(int value)
        {
            RefreshPagination();
        }

        private void RefreshPagination()
        {
            TotalItems = Points.Count;
            // 25 items at page size 10 gives Ceiling(2.5) = 3 pages; 0 items gives 0, which the
            // next line raises to 1.
            TotalPages = (int)Math.Ceiling(TotalItems / (double)PageSize);
            if (TotalPages < 1) TotalPages = 1;
            if (CurrentPage > TotalPages)
            {
                // Setting CurrentPage here re-enters this method through OnCurrentPageChanged; the
                // nested call builds the page, and the outer call then rebuilds it with the same
                // values.
                CurrentPage = TotalPages;
            }
            else if (CurrentPage < 1)
            {
                CurrentPage = 1;
            }

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedPoints.Clear();
            // Page 3 with size 10 skips 20 items and takes up to 10, which gives items 21–25 of
            // 25.
            var pageItems = Points.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
            foreach (var item in pageItems)
            {
                PaginatedPoints.Add(item);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            // These bounds keep the page index inside 1..TotalPages.
            if (CurrentPage < TotalPages) CurrentPage++;
        }

        [RelayCommand]
        private void PreviousPage()
        {
            if (CurrentPage > 1) CurrentPage--;
        }

        [RelayCommand]
        private void FirstPage()
        {
            CurrentPage = 1;
        }

        [RelayCommand]
        private void LastPage()
        {
            // TotalPages is at least 1, so this never sets page 0.
            CurrentPage = TotalPages;
        }

        [RelayCommand]
        private async Task Save()
        {
            if (_ipcClient is null)
                return;

            IsSaving = true;
            try
            {
                // HostOrUrl carries the same device address that is also stored in Settings.
                var dto = new SourceDto
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    SourceType = SourceType,
                    Name = Name,
                    Enabled = Enabled,
                    HostOrUrl = DeviceAddress,
                    Notes = Notes,
                    Settings = new Dictionary<string, string>
                    {
                        { "DeviceAddress", DeviceAddress },
                        { "DeviceName", DeviceName },
                        { "AutoReconnect", AutoReconnect.ToString() },
                        { "ReconnectIntervalSeconds", ReconnectIntervalSeconds.ToString() },
                        { "ConnectionTimeoutSeconds", ConnectionTimeoutSeconds.ToString() },
                        { "ble.pointsJson", JsonSerializer.Serialize(Points.ToList()) }
                    }
                };

                // The same upsert command handles both new and existing sources.
                var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                // Other result codes show the error, and the editor stays open.
                if (resp.Code == IpcResultCode.Success)
                {
                    Saved?.Invoke();
                }
                else await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        public void Cancel()
        {
            // Nothing is reverted here; the edited values stay in this view model and are simply
            // not sent.
            Cancelled?.Invoke();
        }
    }
}
