/*
 * Edits an image processor source in the GUI. The constructor reads every redaction setting from
 * the source's settings, falling back to a default-constructed options object for keys that are
 * missing or do not parse. Save writes the same keys back as strings, numbers in the invariant
 * culture, and sends the whole source as an upsert over IPC. Saved is raised only on success;
 * failures and exceptions are shown as alerts. IsSaving stays true for the length of the request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.ImageProcessors.Backend.Models;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;

namespace Norrelio.Plugin.ImageProcessors.Frontend
{
    /// <summary>
    /// Edits the redaction defaults the adapter reads from the source's settings (same keys) and
    /// saves the source through the service.
    /// </summary>
    public partial class ImageProcessorsSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient? _ipcClient;
        private readonly SourceDto _source;
        private readonly string _sourceTypeId;
        /// <summary>
        /// One shared default instance supplies the fallback value for each setting that is absent
        /// or unparseable.
        /// </summary>
        private static readonly ImageProcessOptions Defaults = new();

        [ObservableProperty] private string _name;
        [ObservableProperty] private bool _enabled;
        [ObservableProperty] private string _notes;
        [ObservableProperty] private RedactionStyle _redactionStyle;
        [ObservableProperty] private int _blurRadius;
        [ObservableProperty] private int _pixelSize;
        [ObservableProperty] private float _confidenceThreshold;
        [ObservableProperty] private float _ioUThreshold;
        [ObservableProperty] private bool _multiScaleInference;
        [ObservableProperty] private float _paddingPercent;
        [ObservableProperty] private float _minBoxAreaPercent;
        [ObservableProperty] private float _maxBoxAreaPercent;
        [ObservableProperty] private float _minAspectRatio;
        [ObservableProperty] private float _maxAspectRatio;
        [ObservableProperty] private bool _useZeroToOneNormalization;
        [ObservableProperty] private bool _swapBgr;
        [ObservableProperty] private bool _enableLetterboxing;
        [ObservableProperty] private string _customModelFolder;
        [ObservableProperty] private bool _isSaving;

        /// <summary>
        /// Lists every RedactionStyle value for the style picker.
        /// </summary>
        public IEnumerable<RedactionStyle> RedactionStyles => Enum.GetValues<RedactionStyle>();

        public string SourceType => _sourceTypeId;
        public event Action? Saved;
        public event Action? Cancelled;

        public ImageProcessorsSourceEditorViewModel(IIpcClient? ipc, SourceDto source, string sourceTypeId)
        {
            _ipcClient = ipc;
            _source = source;
            _sourceTypeId = sourceTypeId;
            // Copied with a case-insensitive comparer, so a stored "blurradius" still matches
            // "BlurRadius"; null settings act as an empty dictionary.
            var s = new Dictionary<string, string>(source.Settings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            string? Get(string key) => s.TryGetValue(key, out var v) ? v : null;
            int Int(string key, int fallback) => int.TryParse(Get(key), out var v) ? v : fallback;
            // Parsed in the invariant culture, matching how Save writes floats, so "0.5" reads
            // back as 0.5 whatever the UI culture.
            float Float(string key, float fallback) => float.TryParse(Get(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            // bool.TryParse ignores case, so the "True" and "False" that Save writes read back
            // correctly; any other text takes the default.
            bool Bool(string key, bool fallback) => bool.TryParse(Get(key), out var v) ? v : fallback;

            // A blank name is shown as "Image Processors".
            _name = string.IsNullOrWhiteSpace(source.Name) ? "Image Processors" : source.Name;
            _enabled = source.Enabled;
            _notes = source.Notes ?? "";
            // The style name is matched ignoring case; an unknown name takes the default style.
            _redactionStyle = Enum.TryParse<RedactionStyle>(Get("RedactionStyle"), true, out var style) ? style : Defaults.RedactionStyle;
            _blurRadius = Int("BlurRadius", Defaults.BlurRadius);
            _pixelSize = Int("PixelSize", Defaults.PixelSize);
            _confidenceThreshold = Float("ConfidenceThreshold", Defaults.ConfidenceThreshold);
            _ioUThreshold = Float("IoUThreshold", Defaults.IoUThreshold);
            _multiScaleInference = Bool("MultiScaleInference", Defaults.MultiScaleInference);
            _paddingPercent = Float("PaddingPercent", Defaults.PaddingPercent);
            _minBoxAreaPercent = Float("MinBoxAreaPercent", Defaults.MinBoxAreaPercent);
            _maxBoxAreaPercent = Float("MaxBoxAreaPercent", Defaults.MaxBoxAreaPercent);
            _minAspectRatio = Float("MinAspectRatio", Defaults.MinAspectRatio);
            _maxAspectRatio = Float("MaxAspectRatio", Defaults.MaxAspectRatio);
            _useZeroToOneNormalization = Bool("UseZeroToOneNormalization", Defaults.UseZeroToOneNormalization);
            _swapBgr = Bool("SwapBgr", Defaults.SwapBgr);
            _enableLetterboxing = Bool("EnableLetterboxing", Defaults.EnableLetterboxing);
            // A missing folder is shown as an empty string, and Save writes it back as empty.
            _customModelFolder = Get("CustomModelFolder") ?? "";
        }

        [RelayCommand]
        private async Task Save()
        {
            // With no IPC client, Save does nothing and raises no event, so the editor stays open.
            if (_ipcClient == null) return;

            IsSaving = true;
            try
            {
                var inv = CultureInfo.InvariantCulture;
                // The settings dictionary is built from scratch with the keys the constructor
                // reads; a new setting must be added in both places to survive a save and reload.
                var dto = new SourceDto
                {
                    Id = _source.Id,
                    SourceType = _sourceTypeId,
                    Name = Name,
                    Enabled = Enabled,
                    Notes = Notes,
                    Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["RedactionStyle"] = RedactionStyle.ToString(),
                        ["BlurRadius"] = BlurRadius.ToString(inv),
                        ["PixelSize"] = PixelSize.ToString(inv),
                        ["ConfidenceThreshold"] = ConfidenceThreshold.ToString(inv),
                        ["IoUThreshold"] = IoUThreshold.ToString(inv),
                        ["MultiScaleInference"] = MultiScaleInference.ToString(),
                        ["PaddingPercent"] = PaddingPercent.ToString(inv),
                        ["MinBoxAreaPercent"] = MinBoxAreaPercent.ToString(inv),
                        ["MaxBoxAreaPercent"] = MaxBoxAreaPercent.ToString(inv),
                        ["MinAspectRatio"] = MinAspectRatio.ToString(inv),
                        ["MaxAspectRatio"] = MaxAspectRatio.ToString(inv),
                        ["UseZeroToOneNormalization"] = UseZeroToOneNormalization.ToString(),
                        ["SwapBgr"] = SwapBgr.ToString(),
                        ["EnableLetterboxing"] = EnableLetterboxing.ToString(),
                        ["CustomModelFolder"] = CustomModelFolder ?? "",
                    },
                };
                var response = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });
                // Only a successful upsert raises Saved. A failure code shows the service's
                // message, or a fixed text when there is none, and leaves the editor open.
                if (response.Code == IpcResultCode.Success) Saved?.Invoke();
                else await DialogService.ShowAlertAsync("Save Failed", response.ErrorMessage ?? "Unknown error.");
            }
            catch (Exception ex)
            {
                // Exceptions thrown while sending are shown as an alert rather than leaving the
                // command.
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel() => Cancelled?.Invoke();
    }
}
