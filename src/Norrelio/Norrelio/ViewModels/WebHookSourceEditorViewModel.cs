/*
 * Backs an editor form for a webhook listener source. The constructor fills the form fields from
 * an existing source's settings dictionary, or uses defaults when there is none, and loads its
 * endpoint points into Points. Save encodes the fields and points into a source record and sends
 * it as an upsert request over IPC. Points is the full list, and PaginatedPoints is a sorted page
 * of it that RefreshPagination rebuilds whenever Points changes, the page changes or the sort
 * changes. The Saved and Cancelled events tell the host when the editor is done.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.WebHook;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using System.Threading.Tasks;

namespace Norrelio.ViewModels;

/// <summary>
/// The ViewModel for the WebHook source editor.
/// </summary>
public partial class WebHookSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient? _ipcClient;
    /// <summary>
    /// Null for a new source, and Save then generates a fresh Id. When it is set, its Id is reused,
    /// so the upsert replaces that source.
    /// </summary>
    private readonly SourceDto? _originalSource;

    public string SourceType => "norrelio.plugin.webhook";

    /// <summary>
    /// Setting these two directly does not rebuild the page. SortPoints sets them and then
    /// refreshes.
    /// </summary>
    public string? SortColumn { get; set; }
    public ListSortDirection? SortDirection { get; set; }

    // Form fields
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private string _apiKey;

    [ObservableProperty]
    private bool _enableSsl;

    [ObservableProperty]
    private string _certPath;

    [ObservableProperty]
    private string _certPassword;

    [ObservableProperty]
    private string _allowedIps;

    [ObservableProperty]
    private string _notes;

    [ObservableProperty]
    private bool _isSaving;

    public ObservableCollection<WebHookPointDto> Points { get; } = new();
    public ObservableCollection<WebHookPointDto> PaginatedPoints { get; } = new();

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

    /// <summary>
    /// Setting the backing fields directly does not raise change notifications, which is enough
    /// while the view is not yet bound.
    /// </summary>
    public WebHookSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        var s = source?.Settings ?? new Dictionary<string, string>();

        _name = source?.Name ?? "New WebHook Listener";
        _enabled = source?.Enabled ?? true;
        _notes = source?.Notes ?? "";

        // Parse port
        _port = int.TryParse(s.GetValueOrDefault("webhook.port"), out int p) ? p : 8080;

        // A missing or unparsable port falls back to 8080. SSL is on only when the stored text
        // parses as true.
        _apiKey = s.GetValueOrDefault("webhook.apiKey") ?? "";
        _enableSsl = bool.TryParse(s.GetValueOrDefault("webhook.enableSsl"), out bool ssl) && ssl;
        _certPath = s.GetValueOrDefault("webhook.certPath") ?? "";
        _certPassword = s.GetValueOrDefault("webhook.certPassword") ?? "";
        _allowedIps = s.GetValueOrDefault("webhook.allowedIps") ?? "";

        // Points are decoded only for an existing source, so a new listener starts with an empty
        // list.
        if (source != null)
        {
            var decodedPoints = WebHookSourceSettingsCodec.DecodePoints(source);
            foreach (var point in decodedPoints)
            {
                Points.Add(point);
            }
        }

        // Subscribe to collection changes to refresh pagination
        Points.CollectionChanged += (sender, args) => RefreshPagination();

        // The loop above runs before the CollectionChanged handler is attached, so it triggers no
        // refresh per item. This one call builds the first page.
        RefreshPagination();
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_ipcClient is null) return;
        // The finally block resets IsSaving whether the request succeeds, returns an error code or
        // throws.
        IsSaving = true;
        try
        {
            var id = _originalSource?.Id ?? Guid.NewGuid();
            var dto = WebHookSourceSettingsCodec.Encode(
                id, Name, Enabled, Port, Notes, Points.ToList(), ApiKey, EnableSsl, AllowedIps, CertPath, CertPassword);

            var req = new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            };

            var resp = await _ipcClient.SendAsync(req);
            // Saved fires only on an Ok result. Any other code, or an exception, shows an alert
            // and keeps the editor open.
            if (resp.Code == IpcResultCode.Ok)
                Saved?.Invoke();
            else
                await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (Exception ex)
        {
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
        var vm = new WebHookPointEditViewModel(null);
        var view = new Norrelio.Views.WebHookPointEditDialog(vm);

        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Add WebHook Endpoint",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await Norrelio.Services.DialogService.ShowCustomDialogAsync(dialog);
        // The dialog result is checked first, so Cancel leaves Points unchanged even if fields in
        // the dialog were edited.
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(vm.Name))
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                return;
            }
            // Endpoint names must be unique within this source, compared case-sensitively with ==.
            if (Points.Any(p => p.Name == vm.Name))
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Validation Error", $"An endpoint with name '{vm.Name}' already exists.");
                return;
            }

            Points.Add(vm.GetPoint());
            // Points.Add has already run RefreshPagination through CollectionChanged, so
            // TotalPages counts the new item. With 10 items and a page size of 10, the count
            // becomes 11, TotalPages becomes 2, and this jumps to page 2, where the new point
            // shows when no sort is set.
            CurrentPage = TotalPages;
        }
    }

    [RelayCommand]
    private async Task EditPoint(WebHookPointDto point)
    {
        var vm = new WebHookPointEditViewModel(point);
        var view = new Norrelio.Views.WebHookPointEditDialog(vm);

        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Edit WebHook Endpoint",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await Norrelio.Services.DialogService.ShowCustomDialogAsync(dialog);
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(vm.Name))
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                return;
            }
            // The duplicate check is skipped when the name is unchanged, so a point does not clash
            // with itself.
            if (vm.Name != point.Name && Points.Any(p => p.Name == vm.Name))
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Validation Error", $"An endpoint with name '{vm.Name}' already exists.");
                return;
            }

            var updated = vm.GetPoint();
            var idx = Points.IndexOf(point);
            if (idx >= 0)
            {
                // Replacing by index raises CollectionChanged, which refreshes the visible page.
                // If the point is no longer in the list, the edit is dropped.
                Points[idx] = updated;
            }
        }
    }

    [RelayCommand]
    private async Task RemovePoint(WebHookPointDto point)
    {
        var result = await Norrelio.Services.DialogService.ShowConfirmationAsync("Confirm Delete", $"Are you sure you want to delete endpoint '{point.Name}'?", "Yes", "No");
        if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
        {
            Points.Remove(point);
        }
    }

    private void RefreshPagination()
    {
        TotalItems = Points.Count;
        // For example, 23 points with a page size of 10 gives ceil(2.3) = 3 pages. An empty list
        // gives 0, which is raised to 1 so page 1 stays valid.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages < 1) TotalPages = 1;

        // Changing CurrentPage here re-enters this method through OnCurrentPageChanged. The outer
        // call then carries on and rebuilds the page again, so the final contents match the
        // clamped page.
        if (CurrentPage > TotalPages)
            CurrentPage = TotalPages;
        else if (CurrentPage < 1)
            CurrentPage = 1;

        HasPreviousPage = CurrentPage > 1;
        HasNextPage = CurrentPage < TotalPages;

        PaginatedPoints.Clear();

        IEnumerable<WebHookPointDto> sortedList = Points;

        // Sorting applies only when both a column and a direction are set. Otherwise points keep
        // their insertion order.
        if (!string.IsNullOrEmpty(SortColumn) && SortDirection is not null)
        {
            sortedList = SortDirection == ListSortDirection.Ascending
                ? sortedList.OrderBy(p => GetPropertyValue(p, SortColumn))
                : sortedList.OrderByDescending(p => GetPropertyValue(p, SortColumn));
        }

        // On page 3 of 23 points, this skips 20 and takes the remaining 3.
        var pageItems = sortedList.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        foreach (var p in pageItems) PaginatedPoints.Add(p);
    }

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so setting the current page
    /// again does not refresh.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => RefreshPagination();

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages) CurrentPage++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1) CurrentPage--;
    }

    [RelayCommand]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand]
    private void LastPage() => CurrentPage = TotalPages;

    public void SortPoints(string column, ListSortDirection direction)
    {
        SortColumn = column;
        SortDirection = direction;
        RefreshPagination();
    }

    /// <summary>
    /// Column names match case-insensitively. Each value is returned as a string, with null mapped
    /// to empty, so the sort compares strings. An unknown column maps every point to an empty
    /// string, and because OrderBy is stable, the current order is kept.
    /// </summary>
    private object GetPropertyValue(WebHookPointDto point, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            return string.Empty;

        return propertyName.ToLowerInvariant() switch
        {
            "name" => point.Name ?? string.Empty,
            "category" => point.Category ?? string.Empty,
            "notes" => point.Notes ?? string.Empty,
            "relativepath" => point.RelativePath ?? string.Empty,
            "method" => point.Method ?? string.Empty,
            "valuetype" => point.ValueType?.ToString() ?? string.Empty,
            _ => string.Empty
        };
    }
}
