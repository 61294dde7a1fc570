/*
 * Edits one HTTP client source. The constructor fills the fields from an existing SourceDto's
 * settings dictionary, or from defaults for a new source, and decodes that source's endpoint
 * points into Points. The add, edit and remove commands change Points through dialogs. Any change
 * to Points, to CurrentPage or to the sort rebuilds PaginatedPoints, the sorted one-page slice
 * that is shown. Save encodes the fields and the whole Points list, sends them as an UpsertSource
 * IPC request, and raises Saved only when the reply reports success.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Http;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.Views;
using Wpf.Ui.Controls;
using System.ComponentModel;

namespace Norrelio.ViewModels;

public partial class HttpSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient? _ipcClient;
    /// <summary>
    /// Null means a new source: defaults are used, no points are decoded, and Save generates an Id.
    /// </summary>
    private readonly SourceDto? _originalSource;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _baseUrl;

    [ObservableProperty]
    private HttpAuthMethod _authMode;

    [ObservableProperty]
    private string _authToken;

    [ObservableProperty]
    private string _username;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _apiKeyHeader;

    [ObservableProperty]
    private string _apiKeyValue;

    [ObservableProperty]
    private string _customHeaders;

    [ObservableProperty]
    private int _pollInterval;

    [ObservableProperty]
    private int _timeout;

    [ObservableProperty]
    private int _reconnectInterval;

    [ObservableProperty]
    private int _healthCheckInterval;

    [ObservableProperty]
    private string _notes;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _hasPreviousPage;

    [ObservableProperty]
    private bool _hasNextPage;

    public string SourceType => "norrelio.plugin.httpclient";

    public string? SortColumn { get; set; }
    public ListSortDirection? SortDirection { get; set; }

    public ObservableCollection<HttpPointDto> Points { get; } = new();

    /// <summary>
    /// Lists every HttpAuthMethod value and is rebuilt on each read.
    /// </summary>
    public IEnumerable<HttpAuthMethod> AuthModes => ((HttpAuthMethod[])Enum.GetValues(typeof(HttpAuthMethod))).Cast<HttpAuthMethod>();

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 10;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems = 0;

    public ObservableCollection<HttpPointDto> PaginatedPoints { get; } = new();

    public event Action? Saved;
    public event Action? Cancelled;

    public HttpSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        // With no source, an empty dictionary makes each lookup below fall through to its default.
        var dict = source?.Settings ?? new Dictionary<string, string>();

        _name = source?.Name ?? "New HTTP Source";
        _enabled = source?.Enabled ?? true;
        _baseUrl = source?.HostOrUrl ?? "http://";
        _notes = source?.Notes ?? "";

        // The auth method is stored as the enum's text; missing or unparsable text gives None.
        if (dict.TryGetValue("http.authMethod", out var authStr) && Enum.TryParse<HttpAuthMethod>(authStr, out var authMode))
            _authMode = authMode;
        else
            _authMode = HttpAuthMethod.None;

        _username = dict.TryGetValue("http.username", out var u) ? u : "";
        _password = dict.TryGetValue("http.password", out var p) ? p : "";
        _authToken = dict.TryGetValue("http.authToken", out var t) ? t : "";
        _apiKeyHeader = dict.TryGetValue("http.apiKeyHeader", out var ak) ? ak : "";
        _apiKeyValue = dict.TryGetValue("http.apiKeyValue", out var akv) ? akv : "";
        _customHeaders = dict.TryGetValue("http.customHeaders", out var ch) ? ch : "";
        // GetValueOrDefault yields null for a missing key, so int.TryParse fails and the 5000 ms
        // default applies, as it also does for non-numeric text.
        _timeout = int.TryParse(dict.GetValueOrDefault("http.connectTimeoutMs"), out var to) ? to : 5000;
        _pollInterval = 5000;
        _reconnectInterval = int.TryParse(dict.GetValueOrDefault("http.reconnectIntervalMs"), out var ri) ? ri : 5000;
        _healthCheckInterval = int.TryParse(dict.GetValueOrDefault("http.healthCheckIntervalMs"), out var hci) ? hci : 5000;

        if (source != null)
        {
            var decodedPoints = HttpClientSourceSettingsCodec.DecodePoints(source);
            foreach (var point in decodedPoints)
            {
                Points.Add(point);
            }
        }

        // Subscribing only after the decoded points are added avoids one refresh per loaded point;
        // the explicit call then builds the first page once.
        Points.CollectionChanged += (sender, args) => RefreshPagination();
        RefreshPagination();
    }

    [RelayCommand]
    private async Task Save()
    {
        // Without an IPC client the command returns silently, showing no dialog and leaving
        // IsSaving unchanged.
        if (_ipcClient == null) return;
        // The finally block resets IsSaving whether the save succeeds, fails or throws.
        IsSaving = true;
        try
        {
            // An existing source keeps its Id so the upsert overwrites it. All of Points is
            // encoded, not just the visible page.
            var dto = HttpClientSourceSettingsCodec.Encode(
                _originalSource?.Id ?? Guid.NewGuid(),
                Name,
                Enabled,
                BaseUrl,
                Notes,
                Timeout,
                ReconnectInterval,
                HealthCheckInterval,
                Points.ToList(),
                AuthMode,
                Username,
                Password,
                AuthToken,
                ApiKeyHeader,
                ApiKeyValue,
                CustomHeaders);

            var req = new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            };

            var resp = await _ipcClient.SendAsync(req);

            // On a failure code or an exception the user sees an alert and Saved is not raised.
            if (resp.Code == IpcResultCode.Success) Saved?.Invoke();
            else await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (Exception ex) { await DialogService.ShowAlertAsync("Error", ex.Message); }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    [RelayCommand]
    private async Task AddPoint()
    {
        var vm = new HttpPointEditViewModel();
        var view = new HttpPointEditDialog(vm);
        var dialog = new ContentDialog
        {
            Title = "Add HTTP Endpoint",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result is ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(vm.Name))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                return;
            }
            // The duplicate check is an exact, case-sensitive string comparison against every
            // point, not only those on the current page.
            if (Points.Any(p => p.Name == vm.Name))
            {
                await DialogService.ShowAlertAsync("Validation Error", $"An endpoint with name '{vm.Name}' already exists.");
                return;
            }

            Points.Add(vm.GetPoint());
            // Points.Add has already refreshed TotalPages through CollectionChanged. For example,
            // with 10 points and a page size of 10, the 11th point makes TotalPages 2, and this
            // shows page 2. When a sort is active, the new point may sit on another page.
            CurrentPage = TotalPages;
        }
    }

    [RelayCommand]
    private async Task EditPoint(HttpPointDto point)
    {
        var vm = new HttpPointEditViewModel(point);
        var view = new HttpPointEditDialog(vm);
        var dialog = new ContentDialog
        {
            Title = "Edit HTTP Endpoint",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 500,
            DialogMaxWidth = 600
        };

        var result = await DialogService.ShowCustomDialogAsync(dialog);
        if (result is ContentDialogResult.Primary)
        {
            if (string.IsNullOrWhiteSpace(vm.Name))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                return;
            }
            // Keeping the point's own name is allowed; only a rename that collides with another
            // point is rejected.
            if (vm.Name != point.Name && Points.Any(p => p.Name == vm.Name))
            {
                await DialogService.ShowAlertAsync("Validation Error", $"An endpoint with name '{vm.Name}' already exists.");
                return;
            }

            var updated = vm.GetPoint();
            // If the point is no longer in Points, idx is -1 and the edit is discarded. Otherwise
            // the indexer assignment raises a Replace change, which refreshes the page.
            var idx = Points.IndexOf(point);
            if (idx >= 0)
            {
                Points[idx] = updated;
            }
        }
    }

    [RelayCommand]
    private async Task RemovePoint(HttpPointDto point)
    {
        var result = await DialogService.ShowConfirmationAsync("Confirm Delete", $"Are you sure you want to delete endpoint '{point.Name}'?", "Yes", "No");
        if (result is ContentDialogResult.Primary)
        {
            // Removing the last point of the final page shrinks TotalPages, and RefreshPagination
            // pulls CurrentPage back onto a valid page.
            Points.Remove(point);
        }
    }

    /// <summary>
    /// RefreshPagination may itself set CurrentPage, which re-enters here. The nested call then
    /// sees a page in range and stops, and the outer call rebuilds the page again.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => RefreshPagination();

    private void RefreshPagination()
    {
        TotalItems = Points.Count;
        // For example, 23 points at 10 per page give 2.3, rounded up to 3 pages. With 0 points the
        // result is 0, which the next line raises to 1 so that page 1 always exists.
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages < 1) TotalPages = 1;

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
        IEnumerable<HttpPointDto> query = Points;

        // Sorting is applied to the full list before paging, so pages follow the sort order while
        // Points keeps its insertion order.
        if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
        {
            if (SortDirection == ListSortDirection.Ascending)
            {
                query = query.OrderBy(p => GetPropertyValue(p, SortColumn));
            }
            else
            {
                query = query.OrderByDescending(p => GetPropertyValue(p, SortColumn));
            }
        }

        // For example, page 3 at size 10 skips 20 items and takes items 21 to 23 of 23.
        var pageItems = query.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        foreach (var item in pageItems)
        {
            PaginatedPoints.Add(item);
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        // Changing CurrentPage runs OnCurrentPageChanged, so the guard only keeps the page within
        // 1 to TotalPages.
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

    /// <summary>
    /// The current page number is kept, so after a sort the same page position shows other rows.
    /// </summary>
    public void SortPoints(string column, ListSortDirection direction)
    {
        SortColumn = column;
        SortDirection = direction;
        RefreshPagination();
    }

    /// <summary>
    /// The column name is matched case-insensitively. An unknown name returns an empty string for
    /// every point, and because OrderBy is stable the original order is then kept. PollIntervalMs
    /// is compared as a number, and every other column as a string.
    /// </summary>
    private object GetPropertyValue(HttpPointDto point, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName)) return string.Empty;
        
        return propertyName.ToLowerInvariant() switch
        {
            "name" => point.Name ?? string.Empty,
            "category" => point.Category ?? string.Empty,
            "notes" => point.Notes ?? string.Empty,
            "relativepath" => point.RelativePath ?? string.Empty,
            "method" => point.Method ?? string.Empty,
            "pollintervalms" => point.PollIntervalMs,
            "valuetype" => point.ValueType?.ToString() ?? string.Empty,
            _ => string.Empty
        };
    }

}
