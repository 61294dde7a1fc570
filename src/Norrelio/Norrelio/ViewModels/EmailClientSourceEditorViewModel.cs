/*
 * Edits one email source definition. The constructor fills the bindable fields either from an
 * existing SourceDto, decoded by EmailSourceSettingsCodec, or from fixed defaults for a new
 * source. The Save command packs the fields back into an editor model, encodes it against the
 * original DTO, and sends an UpsertSourceDefinition request over IPC. It raises Saved on success
 * and shows an alert otherwise. _originalSource and _extraSettings are captured once in the
 * constructor and read again on every save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Email;

namespace Norrelio.ViewModels;

public partial class EmailClientSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    /// <summary>
    /// When null, Save returns at once without sending anything or raising any event.
    /// </summary>
    private readonly IIpcClient? _ipcClient;
    /// <summary>
    /// Null for a new source. Save uses it for the Id and passes it to the codec when encoding.
    /// </summary>
    private readonly SourceDto? _originalSource;
    // Settings of the stored source that the editor does not show; they are saved back unchanged.
    private readonly Dictionary<string, string>? _extraSettings;

    public string SourceType => "norrelio.plugin.emailclient";
    public event Action? Saved;
    public event Action? Cancelled;

    /// <summary>
    /// The generated public properties wrap these fields. The constructor assigns the fields
    /// directly, so no change notifications fire during construction.
    /// </summary>
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string _protocol;
    [ObservableProperty] private string _encryption;
    [ObservableProperty] private string _smtpHost;
    [ObservableProperty] private int _smtpPort;
    [ObservableProperty] private string _smtpEncryption;
    [ObservableProperty] private bool _skipCertificateValidation;
    [ObservableProperty] private bool _deleteAfterRead;
    [ObservableProperty] private int _pollInterval;
    [ObservableProperty] private bool _pollEnabled;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// The selected string is copied unchanged into the model's Protocol on save.
    /// </summary>
    public List<string> Protocols { get; } = new() { "Imap", "Pop3", "Smtp" };

    public List<string> EncryptionModes { get; } = new()
    {
        "None",
        "SslTls",
        "StartTls"
    };

    public EmailClientSourceEditorViewModel(IIpcClient? ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;
        if (source is not null)
        {
            // ExtraSettings from the decoded model carries the stored settings the editor has no
            // field for.
            var m = EmailSourceSettingsCodec.ToEditorModel(source);
            _name = m.Name;
            _enabled = m.Enabled;
            _host = m.HostOrUrl;
            _port = m.Port;
            _username = m.Username;
            _password = m.Password;
            _protocol = m.Protocol;
            _encryption = m.Encryption;
            _smtpHost = m.SmtpHost;
            _smtpPort = m.SmtpPort;
            _smtpEncryption = m.SmtpEncryption;
            _skipCertificateValidation = m.SkipCertificateValidation;
            _deleteAfterRead = m.DeleteAfterRead;
            _pollInterval = m.PollIntervalMs;
            _pollEnabled = m.PollEnabled;
            _notes = m.Notes;
            _extraSettings = m.ExtraSettings;
        }
        else
        {
            // Defaults for a new source. _extraSettings stays null on this path.
            _name = "New Email Source";
            _enabled = true;
            _host = "imap.gmail.com";
            _port = 993;
            _username = "";
            _password = "";
            _protocol = "Imap";
            _encryption = "SslTls";
            _smtpHost = "smtp.gmail.com";
            _smtpPort = 587;
            _smtpEncryption = "StartTls";
            _skipCertificateValidation = false;
            _deleteAfterRead = false;
            // The value is in milliseconds, as PollIntervalMs shows: 30000 is 30 seconds.
            _pollInterval = 30000;
            _pollEnabled = true;
            _notes = string.Empty;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // Without a client, IsSaving never changes and neither Saved nor an alert happens.
        if (_ipcClient is null) return;
        // Stays true for the whole request. The finally block resets it even when an exception is
        // thrown.
        IsSaving = true;
        try
        {
            // An edited source keeps its Id. A new source gets a fresh Guid on every save attempt,
            // so a failed save followed by a retry sends a different Id.
            var model = new EmailSourceEditorModel
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                Name = Name, Enabled = Enabled,
                HostOrUrl = Host, Port = Port,
                Username = Username, Password = Password,
                Protocol = Protocol, Encryption = Encryption,
                SmtpHost = SmtpHost, SmtpPort = SmtpPort, SmtpEncryption = SmtpEncryption,
                SkipCertificateValidation = SkipCertificateValidation,
                DeleteAfterRead = DeleteAfterRead,
                PollIntervalMs = PollInterval, PollEnabled = PollEnabled, Notes = Notes,
                ExtraSettings = _extraSettings
            };
            // The original DTO is handed to the codec together with the model, not only the edited
            // values.
            var dto = EmailSourceSettingsCodec.ToSourceDto(model, _originalSource);
            var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSourceDefinition,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI", ProtocolVersion = 1
            });
            // Only Success raises Saved. Any other code shows the response's ErrorMessage, or
            // "Unknown error." when it is null.
            if (resp.Code == IpcResultCode.Success) Saved?.Invoke();
            else await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (Exception ex)
        {
            // Exceptions from building, encoding or sending are shown as an alert instead of
            // escaping the command.
            await DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally { IsSaving = false; }
    }

    /// <summary>
    /// Only raises Cancelled. Fields are not reset and nothing is sent.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
