/*
 * Backs the editor for a signal generator source. It loads a SourceDto's name, flags, notes and
 * decoded generator settings into bindable properties, and lets the user add, edit, remove or
 * replace signal points through dialogs and presets. Points holds the full list. Any change to it,
 * to the current page or to the sort rebuilds PaginatedPoints, a sorted slice of at most PageSize
 * items. Selecting a point redraws a 100-sample preview curve from a SignalMathEngine, and a timer
 * keeps redrawing it until Saved or Cancelled fires. Save writes everything back into the source,
 * sends it over IPC and raises Saved on an Ok reply or when there is no IPC client.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Ipc;
using Wpf.Ui.Controls;
using Norrelio.Plugin.SignalGenerator.Contracts;
using Norrelio.Plugin.SignalGenerator.Backend;
using Norrelio.Plugin.SignalGenerator.Frontend.Views;

namespace Norrelio.Plugin.SignalGenerator.Frontend.ViewModels;

public partial class SignalGeneratorSourceEditorViewModel : ObservableObject,
    Norrelio.ViewModels.ISourceEditorViewModel
{
    private readonly Norrelio.Services.Ipc.IIpcClient _ipc;
    private readonly SourceDto _source;
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// One engine instance is reused for every preview redraw, so any state it keeps carries over
    /// between timer ticks and between selected points.
    /// </summary>
    private readonly SignalMathEngine _engine = new();

    public string SourceType => "norrelio.plugin.signalgenerator";

    /// <summary>
    /// Setting these two directly does not rebuild the page; SortPoints sets both and then
    /// refreshes.
    /// </summary>
    public string? SortColumn { get; set; }
    public System.ComponentModel.ListSortDirection? SortDirection { get; set; }

    public event Action? Saved;
    public event Action? Cancelled;

    [ObservableProperty]
    private string _name = "Signal Generator";

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private int _baseIntervalMs = 100;

    [ObservableProperty]
    private double _timeScale = 1.0;

    [ObservableProperty]
    private bool _autoStart = true;

    /// <summary>
    /// The full, unsorted list in the order it is saved; sorting only reorders the PaginatedPoints
    /// view.
    /// </summary>
    public ObservableCollection<SignalPointDto> Points { get; } = new();

    [ObservableProperty]
    private bool _isSaving;

    // Pagination properties
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 8;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalItems = 0;

    [ObservableProperty]
    private bool _hasPreviousPage;

    [ObservableProperty]
    private bool _hasNextPage;

    public ObservableCollection<SignalPointDto> PaginatedPoints { get; } = new();

    [ObservableProperty]
    private SignalPointDto? _selectedPoint;

    [ObservableProperty]
    private PointCollection _previewPoints = new();

    public SignalGeneratorSourceEditorViewModel(Norrelio.Services.Ipc.IIpcClient ipc, SourceDto source)
    {
        _ipc = ipc;
        _source = source;

        // A blank or whitespace name falls back to the default, and null notes become an empty
        // string.
        _name = string.IsNullOrWhiteSpace(source.Name) ? "Signal Generator" : source.Name;
        _enabled = source.Enabled;
        _notes = source.Notes ?? string.Empty;

        var settings = SignalSourceSettingsCodec.Extract(source);
        BaseIntervalMs = settings.BaseIntervalMs;
        TimeScale = settings.TimeScale;
        AutoStart = settings.AutoStart;

        // Points are copied in before the CollectionChanged handler is attached, so the single
        // RefreshPagination call below builds the first page.
        foreach (var p in settings.Points)
        {
            Points.Add(p);
        }

        // Setting this runs OnSelectedPointChanged, which draws the first preview before the timer
        // starts.
        SelectedPoint = Points.FirstOrDefault();

        // Initialize pagination
        Points.CollectionChanged += (s, e) => RefreshPagination();
        RefreshPagination();

        // Re-evaluates the preview every 50 ms, about 20 times a second, so generators that depend
        // on the engine's state keep animating. Saving or cancelling closes the editor and stops it.
        _previewTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _previewTimer.Tick += (s, e) => UpdatePreviewCurve();
        _previewTimer.Start();
        Saved += _previewTimer.Stop;
        Cancelled += _previewTimer.Stop;
    }

    /// <summary>
    /// With 17 points and PageSize 8, 17/8 = 2.125 rounds up to 3 pages, and a CurrentPage of 4 is
    /// clamped to 3. With no points, Ceiling gives 0, which is raised to 1. Clamping CurrentPage
    /// fires OnCurrentPageChanged and runs a nested refresh, but this call then clears and refills
    /// the page again, so the result is the same.
    /// </summary>
    private void RefreshPagination()
    {
        TotalItems = Points.Count;
        TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
        if (TotalPages < 1) TotalPages = 1;
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
        else if (CurrentPage < 1) CurrentPage = 1;

        HasPreviousPage = CurrentPage > 1;
        HasNextPage = CurrentPage < TotalPages;

        PaginatedPoints.Clear();

        // An unknown column gives every point an empty key, and OrderBy is stable, so the list
        // keeps its original order.
        IEnumerable<SignalPointDto> queryable = Points;
        if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
        {
            queryable = SortDirection.Value == System.ComponentModel.ListSortDirection.Ascending
                ? queryable.OrderBy(p => GetPropertyValue(p, SortColumn))
                : queryable.OrderByDescending(p => GetPropertyValue(p, SortColumn));
        }

        // On page 3 with PageSize 8, this skips 16 points and takes up to 8, which here is only
        // the 17th point.
        var paginated = queryable.Skip((CurrentPage - 1) * PageSize).Take(PageSize);
        foreach (var item in paginated)
        {
            PaginatedPoints.Add(item);
        }
    }

    /// <summary>
    /// Paging commands only change CurrentPage; OnCurrentPageChanged then rebuilds the page.
    /// </summary>
    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
            CurrentPage++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
            CurrentPage--;
    }

    [RelayCommand]
    private void FirstPage()
    {
        CurrentPage = 1;
    }

    [RelayCommand]
    private void LastPage()
    {
        CurrentPage = TotalPages;
    }

    public void SortPoints(string column, System.ComponentModel.ListSortDirection direction)
    {
        SortColumn = column;
        SortDirection = direction;
        RefreshPagination();
    }

    /// <summary>
    /// The name is matched case-insensitively. Enums are sorted by their name text, so the order is
    /// alphabetical, not numeric.
    /// </summary>
    private object GetPropertyValue(SignalPointDto point, string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            return string.Empty;

        return propertyName.ToLowerInvariant() switch
        {
            "displayname" => point.DisplayName ?? string.Empty,
            "path" => point.Path ?? string.Empty,
            "outputtype" => point.OutputType.ToString(),
            "generatortype" => point.GeneratorType.ToString(),
            _ => string.Empty
        };
    }

    [RelayCommand]
    private async Task AddPoint()
    {
        // A null point makes the edit dialog start a new point.
        var vm = new SignalPointEditViewModel(null);
        var view = new SignalPointEditDialog(vm);

        var dialog = new ContentDialog
        {
            Title = "Add Signal Point",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 520,
            DialogMaxWidth = 600
        };

        var result = await Norrelio.Services.DialogService.ShowCustomDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            var point = vm.GetPoint();
            // The check runs after the dialog has closed, so a point without a name is discarded
            // rather than kept open for correction.
            if (string.IsNullOrWhiteSpace(point.DisplayName))
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Validation Error", "Display Name is required.");
                return;
            }

            // Add refreshes pagination first, so TotalPages already counts the new point when the
            // next line jumps to the last page.
            Points.Add(point);
            SelectedPoint = point;
            CurrentPage = TotalPages; // Goto last page to show new item
        }
    }

    [RelayCommand]
    private async Task EditPoint(SignalPointDto? point)
    {
        if (point is null) return;

        var vm = new SignalPointEditViewModel(point);
        var view = new SignalPointEditDialog(vm);

        var dialog = new ContentDialog
        {
            Title = "Edit Signal Point",
            Content = view,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DialogWidth = 520,
            DialogMaxWidth = 600
        };

        var result = await Norrelio.Services.DialogService.ShowCustomDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            var updated = vm.GetPoint();
            // The point is found by the original instance and replaced with the new object from
            // GetPoint. If that instance is no longer in the list, the edit is dropped.
            var idx = Points.IndexOf(point);
            if (idx >= 0)
            {
                Points[idx] = updated;
                SelectedPoint = updated;
            }
        }
    }

    [RelayCommand]
    private async Task RemovePoint(SignalPointDto? point)
    {
        if (point is null) return;

        var result = await Norrelio.Services.DialogService.ShowConfirmationAsync(
            "Confirm Delete",
            $"Are you sure you want to delete signal point '{point.DisplayName}'?",
            "Yes",
            "No");

        if (result == ContentDialogResult.Primary)
        {
            Points.Remove(point);
            // When the removed point was selected, the first remaining point is selected instead;
            // an empty list selects null, which clears the preview.
            if (SelectedPoint == point)
            {
                SelectedPoint = Points.FirstOrDefault();
            }
        }
    }

    [RelayCommand]
    private void LoadHvacPreset()
    {
        // Each preset replaces every existing point. Clear and each Add trigger a pagination
        // refresh. Only the name, path, output type and generator type are set; other fields keep
        // SignalPointDto's defaults.
        Points.Clear();
        Points.Add(new SignalPointDto
        {
            DisplayName = "Ambient Temp",
            Path = "HVAC/AmbientTemp",
            OutputType = SourceValueType.Double,
            GeneratorType = GeneratorType.SineWave
        });
        Points.Add(new SignalPointDto
        {
            DisplayName = "Compressor State",
            Path = "HVAC/Compressor",
            OutputType = SourceValueType.Bool,
            GeneratorType = GeneratorType.SquareWave
        });
        SelectedPoint = Points.FirstOrDefault();
    }

    [RelayCommand]
    private void LoadConveyorPreset()
    {
        Points.Clear();
        Points.Add(new SignalPointDto
        {
            DisplayName = "Belt Speed",
            Path = "Line1/BeltSpeed",
            OutputType = SourceValueType.Double,
            GeneratorType = GeneratorType.TrapezoidalProfile
        });
        Points.Add(new SignalPointDto
        {
            DisplayName = "Item Count",
            Path = "Line1/ItemCount",
            OutputType = SourceValueType.Int,
            GeneratorType = GeneratorType.StepWave
        });
        SelectedPoint = Points.FirstOrDefault();
    }

    [RelayCommand]
    private void LoadVibrationPreset()
    {
        Points.Clear();
        Points.Add(new SignalPointDto
        {
            DisplayName = "Vibration Baseline",
            Path = "Motor/Vibration",
            OutputType = SourceValueType.Double,
            GeneratorType = GeneratorType.AnomalySpike
        });
        SelectedPoint = Points.FirstOrDefault();
    }

    [RelayCommand]
    private void LoadStatePreset()
    {
        Points.Clear();
        Points.Add(new SignalPointDto
        {
            DisplayName = "Machine Mode",
            Path = "Cell/State",
            OutputType = SourceValueType.String,
            GeneratorType = GeneratorType.StateMachine
        });
        SelectedPoint = Points.FirstOrDefault();
    }

    [RelayCommand]
    private void LoadIotPreset()
    {
        Points.Clear();
        Points.Add(new SignalPointDto
        {
            DisplayName = "Telemetry Payload",
            Path = "Device/Telemetry",
            OutputType = SourceValueType.Json,
            GeneratorType = GeneratorType.JsonTemplate
        });
        SelectedPoint = Points.FirstOrDefault();
    }

    [RelayCommand]
    private async Task Save()
    {
        // The passed-in SourceDto is changed before the request is sent, so it keeps the edits
        // even if the save then fails.
        _source.Name = Name;
        _source.Enabled = Enabled;
        _source.Notes = Notes;

        var options = new SignalSourceOptions
        {
            BaseIntervalMs = BaseIntervalMs,
            TimeScale = TimeScale,
            AutoStart = AutoStart,
            Points = Points.ToList()
        };
        SignalSourceSettingsCodec.ApplyTo(_source, options);

        IsSaving = true;
        try
        {
            // Without an IPC client, nothing is sent and Saved is raised directly.
            if (_ipc is not null)
            {
                var resp = await _ipc.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = _source },
                    ClientId = "Norrelio.GUI",
                    ProtocolVersion = 1
                });

                if (resp.Code == IpcResultCode.Ok)
                {
                    Saved?.Invoke();
                }
                else
                {
                    // On any other result code, Saved is not raised and the editor stays open,
                    // showing the server's message or a fallback.
                    await Norrelio.Services.DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
            }
            else
            {
                Saved?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Send failures are shown as an alert instead of being thrown. The finally block
            // clears IsSaving in every case.
            await Norrelio.Services.DialogService.ShowAlertAsync("Error", ex.Message);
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

    partial void OnCurrentPageChanged(int value)
    {
        RefreshPagination();
    }

    partial void OnSelectedPointChanged(SignalPointDto? value)
    {
        UpdatePreviewCurve();
    }

    /// <summary>
    /// Samples the selected point 100 times across a 10-second window and scales the results to a
    /// 500-wide plot. A double result is used as is, a bool becomes 1 or 0, and anything with
    /// neither plots as 0.
    /// </summary>
    private void UpdatePreviewCurve()
    {
        if (SelectedPoint is null)
        {
            PreviewPoints = new PointCollection();
            return;
        }

        var pc = new PointCollection();
        var values = new double[100];
        double minVal = double.MaxValue;
        double maxVal = double.MinValue;

        for (int i = 0; i < 100; i++)
        {
            // Dividing by 99 makes the first sample t = 0 and the last exactly t = 10. The sample
            // index i is passed along with the time.
            double time = (i / 99.0) * 10.0; // 10 seconds window
            var data = _engine.EvaluatePoint(SelectedPoint, time, i, null);

            double val = 0;
            if (data.DoubleValue.HasValue) val = data.DoubleValue.Value;
            else if (data.BoolValue.HasValue) val = data.BoolValue.Value ? 1.0 : 0.0;

            values[i] = val;
            if (val < minVal) minVal = val;
            if (val > maxVal) maxVal = val;
        }

        // A flat signal would divide by zero below. A constant 5 becomes the range 4 to 6, so it
        // plots at the middle height, y = 110 - (0.5 * 90 + 10) = 55.
        if (Math.Abs(maxVal - minVal) < 0.0001)
        {
            minVal -= 1.0;
            maxVal += 1.0;
        }

        for (int i = 0; i < 100; i++)
        {
            double x = (i / 99.0) * 500.0;
            double normalizedY = (values[i] - minVal) / (maxVal - minVal);
            // Screen y grows downward, so the minimum (normalized 0) lands at y = 100 and the
            // maximum (normalized 1) at y = 10.
            double y = 110.0 - (normalizedY * 90.0 + 10.0); // keep inside 10..100 vertically
            pc.Add(new System.Windows.Point(x, y));
        }

        // A new collection is assigned, not the old one modified, so the property change
        // notification fires and the bound view redraws.
        PreviewPoints = pc;
    }
}
