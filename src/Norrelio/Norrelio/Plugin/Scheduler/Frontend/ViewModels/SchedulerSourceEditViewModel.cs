/*
 * Backs the editor for a scheduler source. The constructor unpacks a SourceDto's name, flags,
 * notes and string Settings into bindable properties and a Points collection, and BuildSourceDto
 * packs them back for the UpsertSource and TestSourceConnection IPC calls. Trigger points are
 * added, edited and removed through modal dialogs that all work on the shared Points collection.
 * Later changes to Points, a new sort, and page changes all lead to RefreshPagination, which
 * rebuilds PaginatedPoints as the single visible page. The host learns the outcome only through
 * the Saved and Cancelled events.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Plugin.Scheduler.Contracts;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using System.Text.Json;

namespace Norrelio.Plugin.Scheduler.Frontend.ViewModels
{
    public partial class SchedulerSourceEditViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// Kept so BuildSourceDto can reuse its Id, which makes saving an existing source update it
        /// rather than create a second one.
        /// </summary>
        private readonly SourceDto? _originalSource;

        [ObservableProperty]
        private string _name = "Scheduler Source";

        [ObservableProperty]
        private bool _enabled = true;

        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        private string _selectedTimeZoneId = "Local";

        [ObservableProperty]
        private int _evaluationIntervalSeconds = 1;

        [ObservableProperty]
        private bool _isSaving;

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

        /// <summary>
        /// Full, unsorted list of trigger points and the only collection that gets serialized; the
        /// grid binds to PaginatedPoints instead.
        /// </summary>
        public ObservableCollection<SchedulerPointDto> Points { get; } = 
            new ObservableCollection<SchedulerPointDto>();

        public ObservableCollection<SchedulerPointDto> PaginatedPoints { get; } = 
            new ObservableCollection<SchedulerPointDto>();

        /// <summary>
        /// Seeded with "Local" and "UTC" so both remain selectable even if reading the system zones
        /// fails.
        /// </summary>
        public ObservableCollection<string> TimeZones { get; } = 
            new ObservableCollection<string> { "Local", "UTC" };

        public string SourceType => "norrelio.plugin.scheduler";
        /// <summary>
        /// Starts out null, which RefreshPagination treats as "no sort".
        /// </summary>
        public string SortColumn { get; set; }
        public ListSortDirection? SortDirection { get; set; }

        public event Action? Saved;
        public event Action? Cancelled;

        /// <summary>
        /// The constructor writes backing fields directly, so no PropertyChanged notifications or
        /// generated change hooks fire while the initial state is loaded.
        /// </summary>
        public SchedulerSourceEditViewModel(IIpcClient ipcClient, SourceDto? source)
        {
            _ipcClient = ipcClient;
            _originalSource = source;

            // Runs before the settings are read, so the membership check on the stored time zone
            // sees the full list.
            PopulateTimeZones();

            if (source != null)
            {
                _name = source.Name ?? "Scheduler Source";
                _enabled = source.Enabled;
                _notes = source.Notes ?? string.Empty;
                if (source.Settings != null)
                {
                    var timeZoneId = source.Settings.GetValueOrDefault("TimeZoneId", "Local");
                    
                    // A missing or non-numeric value keeps the default of 1; parsed values below 1
                    // are raised to 1, e.g. "0" or "-5" give 1 and "30" stays 30.
                    var intervalStr = source.Settings.GetValueOrDefault("EvaluationIntervalSeconds");
                    if (int.TryParse(intervalStr, out var interval))
                    {
                        _evaluationIntervalSeconds = interval < 1 ? 1 : interval;
                    }

                    // Deserialize job points JSON
                    if (source.Settings.TryGetValue("scheduler.pointsJson", out var pointsJson) && 
                        !string.IsNullOrWhiteSpace(pointsJson))
                    {
                        try
                        {
                            // Deserialization yields the whole list or throws, so malformed JSON
                            // leaves Points empty rather than partly filled.
                            var points = JsonSerializer.Deserialize<List<SchedulerPointDto>>(pointsJson);
                            if (points != null)
                            {
                                foreach (var point in points)
                                {
                                    Points.Add(point);
                                }
                            }
                        }
                        catch
                        {
                            // Malformed JSON fallback
                        }
                    }

                    // A stored zone id that is not offered in TimeZones falls back to "Local", so
                    // the selection always matches a list entry.
                    _selectedTimeZoneId = TimeZones.Contains(timeZoneId) 
                        ? timeZoneId 
                        : "Local";
                }
            }
            else
            {
                _name = "New Scheduler Source";
                _enabled = true;
                _notes = string.Empty;
                _selectedTimeZoneId = "Local";
                _evaluationIntervalSeconds = 1;
            }

            // Attached only after loading, so the constructor's Add calls do not refresh once per
            // point; the next line does a single refresh instead.
            Points.CollectionChanged += (s, e) => RefreshPagination();
            RefreshPagination();
        }

        private void PopulateTimeZones()
        {
            try
            {
                // System ids are sorted and appended after the two seeded entries, and duplicates
                // are skipped; any exception leaves just "Local" and "UTC".
                var zones = TimeZoneInfo.GetSystemTimeZones().Select(t => t.Id).OrderBy(t => t);
                foreach (var zone in zones)
                {
                    if (!TimeZones.Contains(zone))
                        TimeZones.Add(zone);
                }
            }
            catch {}
        }

        [RelayCommand]
        private async Task Save()
        {
            if (_ipcClient == null) return;
            // Validation happens before IsSaving is set, so a rejected name never shows the saving
            // state.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                return;
            }

            IsSaving = true;
            try
            {
                var dto = BuildSourceDto();
                var request = new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI",
                    ProtocolVersion = 1
                };

                var resp = await _ipcClient.SendAsync(request);
                // Saved is raised only for an Ok result; error codes and exceptions are reported
                // in a dialog and leave the editor open.
                if (resp.Code == IpcResultCode.Ok)
                {
                    Saved?.Invoke();
                }
                else
                {
                    await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
            }
            catch (Exception ex)
            {
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                // Resets in finally so the saving state clears after success, failure and
                // exceptions alike.
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            Cancelled?.Invoke();
        }

        /// <summary>
        /// Writes the same three Settings keys that the constructor reads, so any key name change
        /// must be made in both places. Only these keys are written; other entries in the original
        /// Settings are not copied. A new source gets a fresh Guid on each call.
        /// </summary>
        private SourceDto BuildSourceDto()
        {
            return new SourceDto
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                SourceType = SourceType,
                Name = Name.Trim(),
                Enabled = Enabled,
                Notes = Notes,
                Settings = new Dictionary<string, string>
                {
                    ["TimeZoneId"] = SelectedTimeZoneId,
                    ["EvaluationIntervalSeconds"] = EvaluationIntervalSeconds < 1 ? "1" : EvaluationIntervalSeconds.ToString(),
                    ["scheduler.pointsJson"] = JsonSerializer.Serialize(Points.ToList())
                }
            };
        }

        [RelayCommand]
        private async Task AddPoint()
        {
            var vm = new SchedulerPointEditViewModel(null);
            var view = new Views.SchedulerPointEditDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Add Scheduled Trigger",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 660,
                DialogMaxWidth = 750
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                if (string.IsNullOrWhiteSpace(vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Trigger Name is required.");
                    return;
                }

                var dto = vm.GetDto();
                // Ids are compared case-insensitively, so "Daily" and "daily" count as the same
                // point.
                if (Points.Any(p => string.Equals(p.Id, dto.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    await DialogService.ShowAlertAsync("Validation Error", $"A point with ID '{dto.Id}' already exists.");
                    return;
                }

                Points.Add(dto);
                // Points.Add has already fired CollectionChanged and refreshed the page count, so
                // TotalPages is current here.
                CurrentPage = TotalPages; // Show last page where new point landed
            }
        }

        [RelayCommand]
        private async Task EditPoint(SchedulerPointDto? point)
        {
            var vm = new SchedulerPointEditViewModel(point);
            var view = new Views.SchedulerPointEditDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Edit Scheduled Trigger",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 660,
                DialogMaxWidth = 750
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                if (string.IsNullOrWhiteSpace(vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Trigger Name is required.");
                    return;
                }

                var updated = vm.GetDto();
                // Replacing through the indexer raises a Replace change, which refreshes the
                // visible page; if no matching entry is found, the edited values are discarded.
                var idx = Points.IndexOf(point);
                if (idx >= 0)
                {
                    Points[idx] = updated;
                }
            }
        }

        [RelayCommand]
        private async Task RemovePoint(SchedulerPointDto? point)
        {
            var result = await DialogService.ShowConfirmationAsync(
                "Confirm Delete", 
                $"Are you sure you want to delete trigger point '{point.Name}'?",
                "Yes",
                "No");

            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                Points.Remove(point);
            }
        }

        [RelayCommand]
        private async Task TestConnectionAsync()
        {
            if (_ipcClient == null) return;
            try
            {
                // Sends the unsaved editor state, so the test covers settings the user has not
                // saved yet.
                var dto = BuildSourceDto();
                var resp = await _ipcClient.SendForPayloadAsync<TestSourceConnectionRequest, TestSourceConnectionResponse>(
                    IpcCommand.TestSourceConnection,
                    new TestSourceConnectionRequest { Source = dto });

                if (resp != null && resp.Success)
                {
                    await DialogService.ShowAlertAsync("Test Connection", $"Success: {resp.Detail}");
                }
                else
                {
                    // A null response is shown as "Not connected".
                    await DialogService.ShowAlertAsync("Test Connection", $"Failed: {resp?.Detail ?? "Not connected"}");
                }
            }
            catch (Exception ex)
            {
                await DialogService.ShowAlertAsync("Test Connection Error", ex.Message);
            }
        }

        /// <summary>
        /// Sorting changes only the order of PaginatedPoints; Points keeps its insertion order,
        /// which is the order that gets saved.
        /// </summary>
        public void SortPoints(string column, ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// Returns a comparable key for a column name matched case-insensitively: strings for text
        /// and enum columns, a boxed bool for "enabled". Unknown or empty names give an empty
        /// string for every point, and because OrderBy is stable the order is then left unchanged.
        /// </summary>
        private object GetPropertyValue(SchedulerPointDto point, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;
            return propertyName.ToLowerInvariant() switch
            {
                "name" => point.Name ?? string.Empty,
                "scheduletype" => point.ScheduleType.ToString(),
                "payloadtype" => point.PayloadType.ToString(),
                "enabled" => point.Enabled,
                _ => string.Empty
            };
        }

        private void RefreshPagination()
        {
            TotalItems = Points.Count;
            // Example: 23 points at page size 10 gives ceil(2.3) = 3 pages; with 0 points the
            // result is 0, which the next line raises to 1 so the current page is never 0.
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            if (TotalPages < 1) TotalPages = 1;
            
            // Clamping sets CurrentPage, and the generated setter then calls OnCurrentPageChanged,
            // which runs this method again with the in-range page. Afterwards this call goes on
            // and rebuilds the page itself, so the final contents match the clamped page.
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
            var enumerable = Points.AsEnumerable();

            // The sort is applied to all points before Skip and Take, so page 2 shows items 11 to
            // 20 of the sorted order, not a sort within the page.
            if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
            {
                enumerable = SortDirection == ListSortDirection.Ascending
                    ? enumerable.OrderBy(p => GetPropertyValue(p, SortColumn))
                    : enumerable.OrderByDescending(p => GetPropertyValue(p, SortColumn));
            }

            // Example: page 3 at size 10 skips 20 items and takes up to 10, so with 23 points it
            // shows the last 3.
            var paginatedItems = enumerable
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize);

            foreach (var item in paginatedItems)
            {
                PaginatedPoints.Add(item);
            }
        }

        /// <summary>
        /// Runs only when the value actually changes, so setting the current page again does not
        /// trigger a refresh.
        /// </summary>
        partial void OnCurrentPageChanged(int value)
        {
            RefreshPagination();
        }

        [RelayCommand]
        private void NextPage()
        {
            // The bounds checks keep the page in range, so HasPreviousPage and HasNextPage stay
            // consistent with it.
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
            // TotalPages is at least 1, so this never selects page 0, even when there are no
            // points.
            CurrentPage = TotalPages;
        }
    }
}
