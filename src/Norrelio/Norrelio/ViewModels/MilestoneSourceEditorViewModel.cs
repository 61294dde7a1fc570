/*
 * Backs an editor form for a source of type "norrelio.plugin.milestone". The constructor unpacks a
 * SourceDto's string Settings into typed observable properties, filling in defaults. Save packs
 * those properties back into strings, builds a SourceDto and sends it as an UpsertSource IPC
 * request. An Ok result raises Saved and any other result shows an alert. Cancel only raises
 * Cancelled, so the host decides what each event does, and IsSaving stays true while a save is
 * running.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using System.Threading.Tasks;

namespace Norrelio.ViewModels
{
    public partial class MilestoneSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient? _ipcClient;
        /// <summary>
        /// Supplies the Id on save so an existing source is updated; when it is null, each save
        /// sends a fresh Guid.
        /// </summary>
        private readonly SourceDto? _originalSource;

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private bool _enabled;

        public string SourceType => "norrelio.plugin.milestone";

        [ObservableProperty]
        private string _baseUrl;

        [ObservableProperty]
        private string _username;

        [ObservableProperty]
        private string _password;

        [ObservableProperty]
        private bool _useSsl;

        [ObservableProperty]
        private bool _ignoreSslErrors;

        [ObservableProperty]
        private int _connectTimeout;

        [ObservableProperty]
        private int _reconnectInterval;

        [ObservableProperty]
        private bool _enableCamerasPolling;

        [ObservableProperty]
        private int _camerasPollInterval;

        [ObservableProperty]
        private bool _enableAlarmsPolling;

        [ObservableProperty]
        private int _alarmsPollInterval;

        [ObservableProperty]
        private bool _enableSystemConfigPolling;

        [ObservableProperty]
        private int _systemConfigPollInterval;

        [ObservableProperty]
        private int _getStatePollIntervalSec;

        [ObservableProperty]
        private bool _useWebSockets;

        [ObservableProperty]
        private string _notes;

        [ObservableProperty]
        private bool _isSaving;

        public event Action? Saved;
        public event Action? Cancelled;

        public MilestoneSourceEditorViewModel(IIpcClient ipc, SourceDto source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            // A null source gives an empty dictionary, so every setting below takes its default
            // value.
            var s = source?.Settings ?? new Dictionary<string, string>();

            _name = source?.Name ?? "New Milestone Source";
            _enabled = source?.Enabled ?? true;
            _baseUrl = source?.HostOrUrl ?? "https://";
            _notes = source?.Notes ?? "";

            _username = s.GetValueOrDefault("milestone.username", "");
            _password = s.GetValueOrDefault("milestone.password", "");
            // A missing key means true, but a key that is present and not parsable means false, so
            // "yes" gives false; the same rule is used for cameras, alarms and WebSockets.
            _useSsl = !s.TryGetValue("milestone.useSsl", out var ssl) || (bool.TryParse(ssl, out var b1) && b1);
            // Unlike useSsl, this one defaults to false when the key is missing or not parsable.
            _ignoreSslErrors = s.TryGetValue("milestone.ignoreSslErrors", out var isl) && bool.TryParse(isl, out var b2) && b2;
            // GetValueOrDefault returns null for a missing key, and int.TryParse fails on null, so
            // a missing or non-numeric value falls back to 15000.
            _connectTimeout = int.TryParse(s.GetValueOrDefault("milestone.connectTimeoutMs"), out var ct) ? ct : 15000;
            _reconnectInterval = int.TryParse(s.GetValueOrDefault("milestone.reconnectIntervalMs"), out var ri) ? ri : 15000;
            _enableCamerasPolling = !s.TryGetValue("milestone.enableCameras", out var ec) || (bool.TryParse(ec, out var b3) && b3);
            _camerasPollInterval = int.TryParse(s.GetValueOrDefault("milestone.camerasIntervalMs"), out var cp) ? cp : 30000;
            _enableAlarmsPolling = !s.TryGetValue("milestone.enableAlarms", out var ea) || (bool.TryParse(ea, out var b4) && b4);
            _alarmsPollInterval = int.TryParse(s.GetValueOrDefault("milestone.alarmsIntervalMs"), out var ap) ? ap : 30000;
            // The enableSystemConfig key wins only if it parses. Otherwise
            // poll.systemConfig.enabled decides, and a missing or unparsable value there means
            // true. For example, enableSystemConfig="maybe" with poll.systemConfig.enabled="false"
            // gives false.
            _enableSystemConfigPolling = (s.TryGetValue("milestone.enableSystemConfig", out var esc) && bool.TryParse(esc, out var b5)) ? b5 :
                                        (!s.TryGetValue("milestone.poll.systemConfig.enabled", out var pesc) || !bool.TryParse(pesc, out var bpesc) || bpesc);
            // Tries systemConfigIntervalMs first, then poll.systemConfig.interval, then falls back
            // to 600000.
            _systemConfigPollInterval = int.TryParse(s.GetValueOrDefault("milestone.systemConfigIntervalMs"), out var sc) ? sc :
                                       (int.TryParse(s.GetValueOrDefault("milestone.poll.systemConfig.interval"), out var pc) ? pc : 600000);
            // This interval is in seconds, while the others are in milliseconds.
            _getStatePollIntervalSec = int.TryParse(s.GetValueOrDefault("milestone.getStatePollIntervalSec"), out var st) ? st : 60;
            _useWebSockets = !s.TryGetValue("milestone.useWebSockets", out var ws) || (bool.TryParse(ws, out var b6) && b6);
        }

        [RelayCommand]
        private async Task Save()
        {
            // Without a client the method returns without setting IsSaving or raising any event.
            if (_ipcClient == null) return;
            IsSaving = true;

            try
            {
                // Settings are rebuilt from scratch, so a key from the original source that is not
                // listed here is not sent back. bool.ToString writes "True"/"False", which
                // bool.TryParse in the constructor reads without regard to case. Both
                // system-config key pairs are written with the same values so that either reading
                // path in the constructor agrees.
                var settings = new Dictionary<string, string>
                {
                    ["milestone.username"] = Username ?? "",
                    ["milestone.password"] = Password ?? "",
                    ["milestone.useSsl"] = UseSsl.ToString(),
                    ["milestone.ignoreSslErrors"] = IgnoreSslErrors.ToString(),
                    ["milestone.connectTimeoutMs"] = ConnectTimeout.ToString(),
                    ["milestone.reconnectIntervalMs"] = ReconnectInterval.ToString(),
                    ["milestone.enableCameras"] = EnableCamerasPolling.ToString(),
                    ["milestone.camerasIntervalMs"] = CamerasPollInterval.ToString(),
                    ["milestone.enableAlarms"] = EnableAlarmsPolling.ToString(),
                    ["milestone.alarmsIntervalMs"] = AlarmsPollInterval.ToString(),
                    ["milestone.enableSystemConfig"] = EnableSystemConfigPolling.ToString(),
                    ["milestone.systemConfigIntervalMs"] = SystemConfigPollInterval.ToString(),
                    ["milestone.poll.systemConfig.enabled"] = EnableSystemConfigPolling.ToString().ToLowerInvariant(),
                    ["milestone.poll.systemConfig.interval"] = SystemConfigPollInterval.ToString(),
                    ["milestone.getStatePollIntervalSec"] = GetStatePollIntervalSec.ToString(),
                    ["milestone.useWebSockets"] = UseWebSockets.ToString(),
                };

                // The source type is written here as a literal rather than taken from the
                // SourceType property, so the two must match.
                var dto = new SourceDto
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    SourceType = "norrelio.plugin.milestone",
                    Name = Name,
                    Enabled = Enabled,
                    HostOrUrl = BaseUrl,
                    Notes = Notes,
                    Settings = settings
                };

                // Any exception thrown while sending is caught below and shown as an "Error"
                // alert. The finally block still clears IsSaving.
                var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                // Saved is raised only on Ok. A failure message falls back to "Unknown error."
                // when the response carries none.
                if (resp.Code == IpcResultCode.Ok) Saved?.Invoke();
                else await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
            }
            catch (Exception ex) { await DialogService.ShowAlertAsync("Error", ex.Message); }
            finally { IsSaving = false; }
        }

        /// <summary>
        /// Cancel sends nothing over IPC and leaves every property as edited.
        /// </summary>
        [RelayCommand] private void Cancel() => Cancelled?.Invoke();
    }
}
