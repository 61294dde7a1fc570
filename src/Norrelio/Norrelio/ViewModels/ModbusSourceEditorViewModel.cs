/*
 * Edits one Modbus client source: its connection settings and its list of data points. An existing
 * SourceDto is loaded through ModbusSourceSettingsCodec; without one, the defaults are used.
 * Points holds the full list, and PaginatedPoints is a sorted, page-sized view of it.
 * RefreshPagination rebuilds that view whenever Points changes, CurrentPage changes or SortPoints
 * is called. Save packs the fields into a model, turns it into a DTO with the codec and sends an
 * UpsertSource request over IPC, raising Saved on success. Adding and editing points go through a
 * dialog that rejects empty or duplicate IDs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Modbus;
using Norrelio.Services;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels;

/// <summary>
/// Editor ViewModel for Modbus Client plugin source configuration.
/// Handles connection settings (Host, Port, UnitId) and data point management.
/// </summary>
public partial class ModbusSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient _ipcClient;
    /// <summary>
    /// Null means a new source. When set, Save reuses its Id and passes it to the codec with the
    /// edited model.
    /// </summary>
    private readonly SourceDto? _originalSource;

    /// <summary>
    /// Only SortPoints sets these two. Sorting applies only when the column is non-empty and a
    /// direction is set.
    /// </summary>
    public string SortColumn { get; set; }
    public ListSortDirection? SortDirection { get; set; }

    [ObservableProperty]
    private string _name = "New Modbus Source";

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _host = "127.0.0.1";

    [ObservableProperty]
    private int _port = 502;

    [ObservableProperty]
    private int _unitId = 1;

    [ObservableProperty]
    private int _pollInterval = 1000;

    [ObservableProperty]
    private int _connectTimeout = 3000;

    [ObservableProperty]
    private int _reconnectInterval = 5000;

    [ObservableProperty]
    private int _healthCheckInterval = 5000;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private bool _isSaving;

    public event Action? Saved;
    public event Action? Cancelled;

    public string SourceType => "norrelio.plugin.modbusclient";

    /// <summary>
    /// The full point list in insertion order. This is the list that is saved and that duplicate-ID
    /// checks run against.
    /// </summary>
    public ObservableCollection<ModbusPointDto> Points { get; } = [];

    // Pagination support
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
    /// Holds only the current page's points, in sort order. It is cleared and refilled on every
    /// refresh.
    /// </summary>
    public ObservableCollection<ModbusPointDto> PaginatedPoints { get; } = new();

    public ModbusSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        if (source is not null)
        {
            var model = ModbusSourceSettingsCodec.ToEditorModel(source);
            Name = model.Name;
            Enabled = model.Enabled;
            // A blank stored host falls back to the loopback default, so the host check in Save
            // does not fail straight away.
            Host = string.IsNullOrWhiteSpace(model.HostOrUrl) ? "127.0.0.1" : model.HostOrUrl;
            Port = model.Port;
            UnitId = model.UnitId;
            PollInterval = model.PollIntervalMs;
            ConnectTimeout = model.ConnectTimeoutMs;
            ReconnectInterval = model.ReconnectIntervalMs;
            HealthCheckInterval = model.HealthCheckIntervalMs;
            Notes = model.Notes;
            foreach (var point in model.Points)
            {
                Points.Add(point);
            }
        }
        else
        {
            Name = "New Modbus Source";
            Enabled = true;
            Host = "127.0.0.1";
            Port = 502;
            UnitId = 1;
            PollInterval = 1000;
            ConnectTimeout = 3000;
            ReconnectInterval = 5000;
            HealthCheckInterval = 5000;
            Notes = string.Empty;
        }

        // The handler is attached after the initial load, so loading points does not refresh once
        // per item. The single call below builds the first page.
        Points.CollectionChanged += (s, e) => RefreshPagination();
        RefreshPagination();
    }

    /// <summary>
    /// Runs on every change to CurrentPage, including the clamping inside RefreshPagination. That
    /// nested call finds the page in range and rebuilds the view before the outer call finishes.
    /// </summary>
    partial void OnCurrentPageChanged(int value)
    {
        RefreshPagination();
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_ipcClient is null) return;

        // Only the host is checked here. The numeric settings are sent exactly as entered.
        if (string.IsNullOrWhiteSpace(Host))
        {
            await DialogService.ShowAlertAsync("Validation Error", "IP Address / Host is required.");
            return;
        }

        // IsSaving is reset in finally, so it returns to false after success, a failed response or
        // an exception.
        IsSaving = true;
        try
        {
            // An edited source keeps its Id, so the upsert targets the same source. Points is a
            // copy of the full list, not just the visible page.
            var model = new ModbusSourceEditorModel
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                Name = Name,
                Enabled = Enabled,
                HostOrUrl = Host,
                Port = Port,
                UnitId = UnitId,
                PollIntervalMs = PollInterval,
                ConnectTimeoutMs = ConnectTimeout,
                ReconnectIntervalMs = ReconnectInterval,
                HealthCheckIntervalMs = HealthCheckInterval,
                Notes = Notes,
                Points = [.. Points]
            };

            var dto = ModbusSourceSettingsCodec.ToSourceDto(model, _originalSource);
            
            var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI",
                ProtocolVersion = 1
            });

            // Only Ok raises Saved. Any other code shows the returned message, or a generic one,
            // and leaves the editor open.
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
            // Exceptions from the codec or the IPC call are shown as an alert instead of escaping
            // the command.
            await DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke();
    }

    [RelayCommand]
    private async Task AddPoint()
    {
        var vm = new ModbusPointEditViewModel(null);
        var view = new Views.ModbusPointEditDialog(vm);
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Add Modbus Point",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            // The checks run after the dialog closes, so rejected input is discarded and the
            // dialog is not reopened.
            if (string.IsNullOrWhiteSpace(vm.Id))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                return;
            }

            // Point IDs are compared ignoring case, as the adapter keys its points.
            if (Points.Any(p => string.Equals(p.Id, vm.Id, StringComparison.OrdinalIgnoreCase)))
            {
                await DialogService.ShowAlertAsync("Validation Error", $"A point with ID '{vm.Id}' already exists.");
                return;
            }

            Points.Add(vm.GetPoint());
            // Points.Add has already refreshed TotalPages. For example, adding an 11th point with
            // page size 10 gives 2 pages, and this jumps to page 2, which holds the new point when
            // no sort is active.
            CurrentPage = TotalPages;
        }
    }

    [RelayCommand]
    private async Task RemovePoint(ModbusPointDto point)
    {
        var result = await DialogService.ShowConfirmationAsync("Confirm Delete", $"Are you sure you want to delete point '{point.Name}'?", "Yes", "No");
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            // Removal refreshes the pages, and the current page is pulled back if it no longer
            // exists. For example, deleting the 11th of 11 points while on page 2 leaves 1 page,
            // so CurrentPage becomes 1.
            Points.Remove(point);
        }
    }

    [RelayCommand]
    private async Task EditPoint(ModbusPointDto point)
    {
        var vm = new ModbusPointEditViewModel(point);
        var view = new Views.ModbusPointEditDialog(vm);
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Edit Modbus Point",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(vm.Id))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Point ID is required.");
                return;
            }

            // When the ID is unchanged, even in different case, the duplicate check is skipped, so
            // the point is not rejected for matching itself.
            if (!string.Equals(vm.Id, point.Id, StringComparison.OrdinalIgnoreCase) && Points.Any(p => string.Equals(p.Id, vm.Id, StringComparison.OrdinalIgnoreCase)))
            {
                await DialogService.ShowAlertAsync("Validation Error", $"A point with ID '{vm.Id}' already exists.");
                return;
            }

            var updated = vm.GetPoint();
            // The point is found by reference and replaced at the same position. The replace
            // notification then refreshes the page. If the point is no longer in the list, the
            // edit is dropped.
            var idx = Points.IndexOf(point);
            if (idx >= 0)
            {
                Points[idx] = updated;
            }
        }
    }

    private void RefreshPagination()
    {
        TotalItems = Points.Count;
        // For example, 25 points at size 10 gives Ceiling(2.5) = 3 pages. With 0 points the result
        // is 0, which is raised to 1, so there is always at least one (possibly empty) page.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages < 1) TotalPages = 1;

        // Clamps the page after points are removed or when paging would go out of range.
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
        // Sorting builds a fresh ordered view on each refresh and leaves the order of Points
        // untouched. OrderBy is stable, so equal keys keep their insertion order.
        IEnumerable<ModbusPointDto> sorted = Points;
        if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
        {
            if (SortDirection == ListSortDirection.Ascending)
                sorted = sorted.OrderBy(p => GetPropertyValue(p, SortColumn));
            else
                sorted = sorted.OrderByDescending(p => GetPropertyValue(p, SortColumn));
        }

        // For example, page 3 at size 10 skips 20 points and takes the rest, which is points 21 to
        // 25 of 25.
        var paginated = sorted.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        foreach (var item in paginated)
        {
            PaginatedPoints.Add(item);
        }
    }

    public void SortPoints(string column, ListSortDirection direction)
    {
        SortColumn = column;
        SortDirection = direction;
        RefreshPagination();
    }

    /// <summary>
    /// Column names match case-insensitively. Unknown or empty names give an empty string for every
    /// point, so all keys are equal and the order stays as it is.
    /// </summary>
    private object GetPropertyValue(ModbusPointDto point, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName)) return string.Empty;
        return propertyName.ToLowerInvariant() switch
        {
            "name" => point.Name ?? string.Empty,
            "category" => point.Category ?? string.Empty,
            "notes" => point.Notes ?? string.Empty,
            "area" => point.Area,
            "address" => point.Address,
            "valuetype" => point.ValueType?.ToString() ?? string.Empty,
            _ => string.Empty
        };
    }

    [RelayCommand]
    private void NextPage() { if (CurrentPage < TotalPages) CurrentPage++; }

    [RelayCommand]
    private void PreviousPage() { if (CurrentPage > 1) CurrentPage--; }

    [RelayCommand]
    private void FirstPage() { CurrentPage = 1; }

    /// <summary>
    /// TotalPages is always at least 1, so this never selects page 0.
    /// </summary>
    [RelayCommand]
    private void LastPage() { CurrentPage = TotalPages; }
}
