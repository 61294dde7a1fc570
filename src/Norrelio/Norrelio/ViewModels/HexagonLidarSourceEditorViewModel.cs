/*
 * Edits a Hexagon lidar source definition for the GUI. The constructor copies an existing
 * SourceDto's fields and settings entries into observable properties, or keeps the defaults for a
 * new source. Save builds a new SourceDto from the properties, sends it as an UpsertSource IPC
 * request, and raises Saved on success or shows an alert otherwise. Cancel only raises Cancelled.
 * Save writes the same settings keys that the constructor reads, so a saved source loads back into
 * the editor unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels
{
    public partial class HexagonLidarSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// Null when the editor creates a new source. Save then generates a fresh Id; otherwise it
        /// reuses this Id, so the upsert targets the existing entry.
        /// </summary>
        private readonly SourceDto? _originalSource;

        /// <summary>
        /// Save writes this into the DTO, and the adapter factory's CanCreate accepts the same
        /// string, ignoring case.
        /// </summary>
        public string SourceType => "norrelio.plugin.hexagonlidar";

        [ObservableProperty]
        private string _name = "New Hexagon Lidar";

        [ObservableProperty]
        private bool _enabled = true;

        [ObservableProperty]
        private string _host = "127.0.0.1";
        [ObservableProperty]
        private int _port = 50051;
        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        private string _username = string.Empty;
        [ObservableProperty]
        private string _password = string.Empty;
        [ObservableProperty]
        private int _reconnectIntervalMs = 5000;

        [ObservableProperty]
        private bool _isSaving;

        public event Action? Saved;
        public event Action? Cancelled;

        public HexagonLidarSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            if (source != null)
            {
                Name = source.Name;
                Enabled = source.Enabled;
                Host = source.HostOrUrl ?? "127.0.0.1";
                // A stored port of 0 or below falls back to 50051, the same fallback the adapter
                // uses.
                Port = source.Port > 0 ? source.Port : 50051;
                Notes = source.Notes ?? string.Empty;
                if (source.Settings.TryGetValue("hexagon.username", out var user)) Username = user;
                if (source.Settings.TryGetValue("hexagon.password", out var pass)) Password = pass;
                // An interval that does not parse as an int, such as "5s", leaves the 5000 ms
                // default in place.
                if (source.Settings.TryGetValue("ReconnectIntervalMs", out var interval) && int.TryParse(interval, out var parsedInterval)) ReconnectIntervalMs = parsedInterval;
            }
        }

        [RelayCommand]
        private async Task Save()
        {
            if (_ipcClient == null) return;

            // IsSaving stays true across the IPC await and is reset in finally, even when sending
            // throws.
            IsSaving = true;
            try
            {
                // Name, host and notes are trimmed, while username and password are stored exactly
                // as typed.
                var dto = new SourceDto
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    SourceType = SourceType,
                    Name = (Name ?? string.Empty).Trim(),
                    Enabled = Enabled,
                    HostOrUrl = (Host ?? string.Empty).Trim(),
                    Port = Port,
                    Notes = (Notes ?? string.Empty).Trim(),
                    Settings = new Dictionary<string, string>
                    {
                        ["hexagon.username"] = Username ?? string.Empty,
                        ["hexagon.password"] = Password ?? string.Empty,
                        ["ReconnectIntervalMs"] = ReconnectIntervalMs.ToString()
                    }
                };

                var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                if (resp.Code == IpcResultCode.Success)
                {
                    Saved?.Invoke();
                }
                else
                {
                    // A failed result with a null error message shows "Unknown error." instead.
                    await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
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
    }
}
