/*
 * Backs the ONVIF source editor. The constructor copies a SourceDto's name, enabled flag, notes,
 * and the camera address and credentials from its settings into bindable properties. SaveCommand
 * writes them back into that same DTO and sends it as an upsert over IPC. Saved or Cancelled is
 * raised for the host.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using ElviZo.Contracts.Ipc;

namespace Norrelio.Plugin.Onvif.Frontend;

public partial class OnvifSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    /// <summary>
    /// Held by reference and edited in place on save, so the caller's DTO has the new values even
    /// if the IPC request then fails.
    /// </summary>
    private readonly SourceDto _source;
    private readonly IIpcClient? _ipc;

    public string SourceType => "norrelio.plugin.onvif";

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _cameraAddress = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public event Action? Saved;
    public event Action? Cancelled;

    public OnvifSourceEditorViewModel(IIpcClient? ipc, SourceDto source)
    {
        _ipc = ipc;
        _source = source;

        // Only keys that exist are read; absent keys leave the camera fields as empty strings.
        if (source.Settings != null)
        {
            if (source.Settings.TryGetValue("CameraAddress", out var ip)) CameraAddress = ip;
            if (source.Settings.TryGetValue("Username", out var user)) Username = user;
            if (source.Settings.TryGetValue("Password", out var pass)) Password = pass;
        }

        Name = source.Name ?? string.Empty;
        Enabled = source.Enabled;
        Notes = source.Notes ?? string.Empty;

        SaveCommand = new AsyncRelayCommand(OnSaveAsync);
        CancelCommand = new RelayCommand(() => Cancelled?.Invoke());
    }

    private async Task OnSaveAsync()
    {
        IsSaving = true;

        try
        {
            // Creates the dictionary when the DTO has none, so the three keys can be written.
            _source.Settings ??= new System.Collections.Generic.Dictionary<string, string>();
            _source.Settings["CameraAddress"] = CameraAddress;
            _source.Settings["Username"] = Username;
            _source.Settings["Password"] = Password;
            // A blank or placeholder name is replaced by one built from the address: "New Source
            // 2" with address "cam.local" becomes "ONVIF (cam.local)".
            _source.Name = string.IsNullOrWhiteSpace(Name) || Name.StartsWith("New Source") 
                ? $"ONVIF ({CameraAddress})" 
                : Name;
            _source.Enabled = Enabled;
            _source.Notes = Notes;

            // Without an IPC client, saving only updates the in-memory DTO and reports success.
            if (_ipc != null)
            {
                var resp = await _ipc.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = _source },
                    ClientId = "Norrelio.GUI"
                });
                if (resp.Code == IpcResultCode.Ok)
                {
                    Saved?.Invoke();
                }
                else
                {
                    // The exception leaves through the command, so Saved is not raised; the
                    // finally block still clears IsSaving.
                    throw new Exception(resp.ErrorMessage ?? "IPC Save failure.");
                }
            }
            else
            {
                Saved?.Invoke();
            }
        }
        finally
        {
            IsSaving = false;
        }
    }
}
