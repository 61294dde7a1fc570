/*
 * Holds the editable state of one SNMP agent source. The constructor unpacks an existing SourceDto
 * through SnmpAgentSettingsCodec into bindable properties, filling in defaults, or starts from an
 * empty editor model. Save packs the properties back into a model, encodes it and sends an
 * UpsertSource request over IPC, raising Saved only on an Ok reply. Points is the full list, and
 * PaginatedPoints is a sorted, one-page slice of it. RefreshPagination rebuilds that slice
 * whenever Points changes, CurrentPage changes or SortPoints is called. Points are added and
 * edited through a modal dialog with case-insensitive ID checks, while trap destinations are
 * edited in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.Views;
using ElviZo.Contracts.Ipc;
using Wpf.Ui.Controls;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;

namespace Norrelio.ViewModels
{
    public partial class SnmpSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// Null means a new source is being created; Save reuses this source's Id so an upsert
        /// updates it instead of adding a new one.
        /// </summary>
        private readonly SourceDto? _originalSource;

        public string SourceType => "norrelio.plugin.snmpagent";

        /// <summary>
        /// Sorting applies only when both SortColumn and SortDirection are set; setting them
        /// directly does not refresh the page, but SortPoints does.
        /// </summary>
        public string? SortColumn { get; set; } = null;
        public System.ComponentModel.ListSortDirection? SortDirection { get; set; } = null;

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private bool _enabled;
        [ObservableProperty] private int _port;
        [ObservableProperty] private SnmpVersion _version;
        [ObservableProperty] private string _readCommunity = string.Empty;
        [ObservableProperty] private string _writeCommunity = string.Empty;
        [ObservableProperty] private string _username = string.Empty;
        [ObservableProperty] private string _contextName = string.Empty;
        [ObservableProperty] private SnmpAuthProtocol _authProtocol;
        [ObservableProperty] private string _authPassword = string.Empty;
        [ObservableProperty] private SnmpPrivProtocol _privProtocol;
        [ObservableProperty] private string _privPassword = string.Empty;
        [ObservableProperty] private string _notes = string.Empty;
        [ObservableProperty] private bool _isSaving;

        // Pagination Properties
        [ObservableProperty] private int _currentPage = 1;
        /// <summary>
        /// RefreshPagination uses PageSize both to count pages and to slice the current page.
        /// </summary>
        [ObservableProperty] private int _pageSize = 10;
        [ObservableProperty] private int _totalPages = 1;
        [ObservableProperty] private int _totalItems = 0;
        [ObservableProperty] private bool _hasPreviousPage;
        [ObservableProperty] private bool _hasNextPage;

        /// <summary>
        /// Enum.GetValues returns every defined value of the enum, ordered by underlying value.
        /// </summary>
        public IEnumerable<SnmpVersion> Versions => Enum.GetValues<SnmpVersion>().Cast<SnmpVersion>();
        public IEnumerable<SnmpAuthProtocol> AuthProtocols => Enum.GetValues<SnmpAuthProtocol>().Cast<SnmpAuthProtocol>();
        public IEnumerable<SnmpPrivProtocol> PrivProtocols => Enum.GetValues<SnmpPrivProtocol>().Cast<SnmpPrivProtocol>();

        // Collections
        public ObservableCollection<SnmpPointDto> Points { get; } = new();
        /// <summary>
        /// This collection is cleared and refilled on every refresh, so any item added to it
        /// directly is lost at the next refresh.
        /// </summary>
        public ObservableCollection<SnmpPointDto> PaginatedPoints { get; } = new();
        public ObservableCollection<SnmpTrapDestinationDto> Traps { get; } = new();

        public event Action? Saved;
        public event Action? Cancelled;

        public SnmpSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            var model = source is not null ? SnmpAgentSettingsCodec.ToEditorModel(source) : new SnmpAgentEditorModel();
            
            Name = model.Name;
            Enabled = model.Enabled;
            // A port of zero or less falls back to 161, the standard SNMP agent port.
            Port = model.Port > 0 ? model.Port : 161;
            Version = model.Version;
            // Only null is replaced by the default here, so an empty community string loaded from
            // the source stays empty.
            ReadCommunity = model.ReadCommunity ?? "public";
            WriteCommunity = model.WriteCommunity ?? "private";
            Username = model.Username ?? "";
            ContextName = model.ContextName ?? "";
            AuthProtocol = model.AuthProtocol;
            AuthPassword = model.AuthPassword ?? "";
            PrivProtocol = model.PrivProtocol;
            PrivPassword = model.PrivPassword ?? "";
            Notes = model.Notes ?? "";

            foreach (var p in model.Points) Points.Add(p);
            foreach (var t in model.TrapDestinations) Traps.Add(t);

            // The handler is attached after the loops above, so filling the list does not trigger
            // one refresh per item; a single explicit refresh follows.
            Points.CollectionChanged += (s, e) => RefreshPagination();
            RefreshPagination();
        }

        /// <summary>
        /// RefreshPagination can itself set CurrentPage when clamping it, which re-enters this
        /// hook; the nested refresh completes and the outer one then rebuilds the same slice again.
        /// </summary>
        partial void OnCurrentPageChanged(int value) => RefreshPagination();

        [RelayCommand]
        private async Task Save()
        {
            if (_ipcClient is null) return;
            // IsSaving stays true for the whole round trip and is reset in finally, even when
            // encoding or sending throws.
            IsSaving = true;

            try
            {
                // ToList copies both collections, so edits made after this point do not change the
                // model being sent.
                var model = new SnmpAgentEditorModel
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    Name = Name,
                    Enabled = Enabled,
                    Port = Port,
                    Version = Version,
                    ReadCommunity = ReadCommunity,
                    WriteCommunity = WriteCommunity,
                    Username = Username,
                    ContextName = ContextName,
                    AuthProtocol = AuthProtocol,
                    AuthPassword = AuthPassword,
                    PrivProtocol = PrivProtocol,
                    PrivPassword = PrivPassword,
                    Notes = Notes,
                    Points = Points.ToList(),
                    TrapDestinations = Traps.ToList()
                };

                var dto = SnmpAgentSettingsCodec.ToSourceDto(model, null);
                 var response = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                // Any code other than Ok shows the server's message, or a generic one, and Saved
                // is not raised.
                if (response.Code == IpcResultCode.Ok)
                {
                    Saved?.Invoke();
                }
                else
                {
                    await DialogService.ShowAlertAsync("Save Failed", response.ErrorMessage ?? "Unknown error.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from encoding or from the IPC send are reported as an alert rather
                // than propagated out of the command.
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel() => Cancelled?.Invoke();

        [RelayCommand]
        private async Task AddPoint()
        {
            // Passing null gives the dialog an empty point to fill in.
            var vm = new SnmpPointEditViewModel(null);
            var view = new SnmpPointEditDialog(vm);

            var dialog = new ContentDialog
            {
                Title = "Add SNMP OID Point",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            
            if (result == ContentDialogResult.Primary)
            {
                // Validation runs after the dialog has closed, so a rejected entry is discarded
                // rather than reopened for correction.
                if (string.IsNullOrWhiteSpace(vm.Id))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                    return;
                }

                // IDs are compared ignoring case, as the adapter keys its points.
                if (Points.Any(p => string.Equals(p.Id, vm.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    await DialogService.ShowAlertAsync("Validation Error", $"A point with ID '{vm.Id}' already exists.");
                    return;
                }

                Points.Add(vm.GetPoint());
                // Points.Add has already refreshed the page count. For example, adding an 11th
                // point with a page size of 10 makes TotalPages 2, and this shows page 2, where an
                // unsorted list puts the new point.
                CurrentPage = TotalPages;
            }
        }

        [RelayCommand]
        private async Task RemovePoint(SnmpPointDto point)
        {
            var result = await DialogService.ShowConfirmationAsync("Confirm Delete", $"Are you sure you want to delete point '{point.Name}'?", "Yes", "No");
            if (result == ContentDialogResult.Primary)
            {
                // Removing a point refreshes through CollectionChanged. For example, with 11
                // points while on page 2, removing one leaves 1 page and clamps CurrentPage back
                // to 1.
                Points.Remove(point);
            }
        }

        [RelayCommand]
        private async Task EditPoint(SnmpPointDto point)
        {
            var vm = new SnmpPointEditViewModel(point);
            var view = new SnmpPointEditDialog(vm);

            var dialog = new ContentDialog
            {
                Title = "Edit SNMP OID Point",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            
            if (result == ContentDialogResult.Primary)
            {
                if (string.IsNullOrWhiteSpace(vm.Id))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                    return;
                }

                // Keeping the point's own ID, even with different casing, is allowed; only a
                // changed ID is checked against every existing point.
                if (!string.Equals(vm.Id, point.Id, StringComparison.OrdinalIgnoreCase) && Points.Any(p => string.Equals(p.Id, vm.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    await DialogService.ShowAlertAsync("Validation Error", $"A point with ID '{vm.Id}' already exists.");
                    return;
                }

                var updated = vm.GetPoint();
                // The point is replaced by position, which raises a Replace change and a refresh;
                // if the original is no longer in the list, the edit is dropped.
                var idx = Points.IndexOf(point);
                if (idx >= 0)
                {
                    Points[idx] = updated;
                }
            }
        }

        [RelayCommand]
        private void AddTrap() => Traps.Add(new SnmpTrapDestinationDto { IpAddress = "127.0.0.1", Port = 162, Community = "public" });

        [RelayCommand]
        private void RemoveTrap(SnmpTrapDestinationDto t) => Traps.Remove(t);

        private void RefreshPagination()
        {
            TotalItems = Points.Count;
            // For example, 25 points with a page size of 10 gives 2.5, which rounds up to 3 pages;
            // an empty list gives 0, which the next line raises to 1.
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            if (TotalPages < 1) TotalPages = 1;

            // Clamping keeps the page in range after removals, and because it sets CurrentPage it
            // triggers the change hook.
            if (CurrentPage > TotalPages)
            {
                CurrentPage = TotalPages;
            }
            else if (CurrentPage < 1)
            {
                CurrentPage = 1;
            }

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedPoints.Clear();
            // With no sort set, the page follows the insertion order of Points.
            IEnumerable<SnmpPointDto> sortedPoints = Points;

            // Keys from GetPropertyValue are all strings, so enum columns such as ValueType sort
            // by name text, not by numeric value.
            if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
            {
                if (SortDirection == System.ComponentModel.ListSortDirection.Ascending)
                {
                    sortedPoints = sortedPoints.OrderBy(p => GetPropertyValue(p, SortColumn));
                }
                else
                {
                    sortedPoints = sortedPoints.OrderByDescending(p => GetPropertyValue(p, SortColumn));
                }
            }
            
            // For example, page 3 with a page size of 10 skips 20 items and takes the 21st to 30th
            // of the sorted sequence.
            var display = sortedPoints.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
            foreach (var p in display)
            {
                PaginatedPoints.Add(p);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            // The guard keeps the page in range, and the change hook performs the refresh.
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
            // Setting CurrentPage to the value it already holds raises no change, so no refresh
            // happens then.
            CurrentPage = 1;
        }

        [RelayCommand]
        private void LastPage()
        {
            CurrentPage = TotalPages;
        }

        /// <summary>
        /// The current page is kept rather than reset, so after sorting the same page number shows
        /// the newly ordered items.
        /// </summary>
        public void SortPoints(string column, System.ComponentModel.ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// Column names match regardless of case; an unknown name gives every point an empty key,
        /// and because OrderBy is stable the original order is kept.
        /// </summary>
        private object GetPropertyValue(SnmpPointDto point, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;

            return propertyName.ToLowerInvariant() switch
            {
                "name" => point.Name ?? string.Empty,
                "oid" => point.Oid ?? string.Empty,
                "category" => point.Category ?? string.Empty,
                "valuetype" => point.ValueType.ToString(),
                "internalaccess" => point.InternalAccess.ToString(),
                "externalaccess" => point.ExternalAccess.ToString(),
                _ => string.Empty
            };
        }
    }
}
