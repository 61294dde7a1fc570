/*
 * Backs the TCP client source editor. The constructor copies an existing source into bindable
 * properties. Save checks the host, builds a new source record and sends it as an upsert over IPC.
 * Cancel only raises Cancelled. Saved fires only on a success reply, and any failure or exception
 * is shown in an alert instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;
using Norrelio.Services;

namespace Norrelio.ViewModels;

/// <summary>
/// ViewModel for the TCP Client source editor dialog.
/// </summary>
public partial class TcpClientSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    public string SourceType => "norrelio.plugin.tcpclient";

    [ObservableProperty]
    private string _name = "New TCP Client";

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _host = "127.0.0.1";

    [ObservableProperty]
    private int _port = 1234;

    [ObservableProperty]
    private int _timeoutMs = 3000;

    [ObservableProperty]
    private int _reconnectIntervalMs = 5000;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private bool _isSaving;

    private readonly IIpcClient? _ipcClient;
    /// <summary>
    /// Save reuses this record's Id, so editing overwrites the same source instead of creating
    /// another.
    /// </summary>
    private readonly SourceDto? _originalSource;

    public event System.Action? Saved;
    public event System.Action? Cancelled;

    public TcpClientSourceEditorViewModel(IIpcClient? ipc, SourceDto source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        if (source != null)
        {
            Name = source.Name;
            Enabled = source.Enabled;
            Host = source.HostOrUrl ?? "127.0.0.1";
            // A non-positive port, such as 0, falls back to 1234.
            Port = source.Port > 0 ? source.Port : 1234;
            Notes = source.Notes ?? string.Empty;
            
            // Settings hold strings, and the "ConnectTimeoutMs" key feeds TimeoutMs. A missing or
            // unparsable value keeps the default, so "abc" leaves 3000.
            if (source.Settings.TryGetValue("ConnectTimeoutMs", out var t) && int.TryParse(t, out int tVal))
                TimeoutMs = tVal;
            if (source.Settings.TryGetValue("ReconnectIntervalMs", out var rc) && int.TryParse(rc, out int rcVal))
                ReconnectIntervalMs = rcVal;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // Without an IPC client, Save returns quietly and raises no event.
        if (_ipcClient == null) return;
        if (string.IsNullOrWhiteSpace(Host))
        {
            await DialogService.ShowAlertAsync("Validation Error", "IP Address / Host is required.");
            return;
        }

        IsSaving = true;
        try
        {
            // Settings is built fresh, so only these two keys survive a save. The constructor
            // parses the numbers back from their string form.
            var dto = new SourceDto
            {
                Id = _originalSource?.Id ?? System.Guid.NewGuid(),
                SourceType = "norrelio.plugin.tcpclient",
                Name = Name.Trim(),
                Enabled = Enabled,
                HostOrUrl = Host.Trim(),
                Port = Port,
                Notes = Notes.Trim(),
                Settings = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["ConnectTimeoutMs"]     = TimeoutMs.ToString(),
                    ["ReconnectIntervalMs"]  = ReconnectIntervalMs.ToString()
                }
            };

            var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command  = IpcCommand.UpsertSource,
                Payload  = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            });

            // On a failed reply the dialog stays open, and the alert shows the server's message or
            // a generic one.
            if (resp.Code == IpcResultCode.Success)
                Saved?.Invoke();
            else
                await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
        }
        catch (System.Exception ex)
        {
            await DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally
        {
            // This sits in finally so the flag clears even after an exception or a failed reply.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke();
    }
}
