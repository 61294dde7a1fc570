/*
 * Lets the user create or edit a SIA Agent source and send it to the service over IPC. The
 * constructor fills the bound fields in one of two ways. A new source gets fixed defaults, and an
 * existing SourceDto is read through SiaAgentSourceSettingsCodec.Decode. Save builds a SourceDto
 * from the fields, has the codec write the SIA settings into it, and sends an UpsertSource
 * request. The host learns the outcome through the Saved and Cancelled events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Sia;
using Norrelio.Services;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels;

/// <summary>
/// Dedicated editor for SIA Agent plugin.
/// </summary>
public partial class SiaAgentSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient _ipcClient;
    /// <summary>
    /// Null when creating a new source. Otherwise its Id is reused on save, so the upsert replaces
    /// that record instead of adding a new one.
    /// </summary>
    private readonly SourceDto? _originalSource;

    public string SourceType => "norrelio.plugin.siaagent";

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;
    [ObservableProperty] private SiaProtocol _protocol;
    [ObservableProperty] private SiaAgentConnectionMode _connectionMode;
    [ObservableProperty] private SiaEncryptionAlgorithm _encryptionAlgorithm;
    [ObservableProperty] private string _encryptionKey;
    [ObservableProperty] private int _queueLimit;
    [ObservableProperty] private int _retryInterval;
    [ObservableProperty] private int _messageTimeout;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// Each list enumerates every value of its enum, so pickers bound to them offer all members.
    /// </summary>
    public IEnumerable<SiaProtocol> Protocols => Enum.GetValues(typeof(SiaProtocol)).Cast<SiaProtocol>();
    public IEnumerable<SiaAgentConnectionMode> ConnectionModes => Enum.GetValues(typeof(SiaAgentConnectionMode)).Cast<SiaAgentConnectionMode>();
    public IEnumerable<SiaEncryptionAlgorithm> EncryptionAlgorithms => Enum.GetValues(typeof(SiaEncryptionAlgorithm)).Cast<SiaEncryptionAlgorithm>();

    /// <summary>
    /// Saved is raised only after the service answers Ok, and Cancelled only from the Cancel
    /// command.
    /// </summary>
    public event Action? Saved;
    public event Action? Cancelled;

    public SiaAgentSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        // These defaults match the SiaAgentSourceOptions initializers, so saving an untouched new
        // source stores the same values the codec falls back to.
        if (source == null)
        {
            _name = "New SIA Agent";
            _enabled = true;
            _host = "127.0.0.1";
            _port = 10002;
            _protocol = SiaProtocol.TCP;
            _connectionMode = SiaAgentConnectionMode.Persistent;
            _encryptionAlgorithm = SiaEncryptionAlgorithm.None;
            _encryptionKey = string.Empty;
            _queueLimit = 50;
            _retryInterval = 5000;
            _messageTimeout = 30000;
            _notes = string.Empty;
        }
        else
        {
            _name = source.Name;
            _enabled = source.Enabled;
            _host = source.HostOrUrl ?? "127.0.0.1";
            // A stored port of zero or below falls back to 10002, the same rule Decode applies.
            _port = source.Port > 0 ? source.Port : 10002;
            _notes = source.Notes ?? "";

            // Decode throws InvalidOperationException for any other source type, so the
            // constructor accepts only SIA Agent sources. It also clamps stored numbers, so a
            // saved queue limit of 0 is shown as 1.
            var s = SiaAgentSourceSettingsCodec.Decode(source);
            _protocol = s.Protocol;
            _connectionMode = s.ConnectionMode;
            _encryptionAlgorithm = s.EncryptionAlgorithm;
            // Decode leaves the key null when none was stored, so the field shows empty text.
            _encryptionKey = s.EncryptionKey ?? "";
            _queueLimit = s.QueueLimit;
            _retryInterval = s.RetryIntervalMs;
            _messageTimeout = s.MessageTimeoutMs;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        if (_ipcClient == null) return;
        // Set before any work and cleared in finally, so it is true only while the save runs,
        // including when it fails.
        IsSaving = true;

        try
        {
            var options = new SiaAgentSourceOptions
            {
                Host = Host,
                Port = Port,
                Protocol = Protocol,
                ConnectionMode = ConnectionMode,
                EncryptionAlgorithm = EncryptionAlgorithm,
                EncryptionKey = EncryptionKey,
                QueueLimit = QueueLimit,
                RetryIntervalMs = RetryInterval,
                MessageTimeoutMs = MessageTimeout
            };

            var dto = new SourceDto
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                SourceType = "norrelio.plugin.siaagent",
                Name = Name,
                Enabled = Enabled,
                HostOrUrl = Host,
                Port = Port,
                Notes = Notes
            };

            // Encode writes protocol, mode, algorithm and the numeric settings into Settings, and
            // removes the encryption key entry when the key is blank.
            SiaAgentSourceSettingsCodec.Encode(options, dto);

            var req = new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            };

            var resp = await _ipcClient.SendAsync(req);
            // Any other result code keeps the editor open and shows the service's error text, or a
            // generic message when none is given.
            if (resp.Code == IpcResultCode.Ok)
                Saved?.Invoke();
            else
                await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (Exception ex)
        {
            // Exceptions from building or sending the request are shown to the user instead of
            // escaping the command.
            await DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally { IsSaving = false; }
    }

    [RelayCommand] private void Cancel() => Cancelled?.Invoke();
}
