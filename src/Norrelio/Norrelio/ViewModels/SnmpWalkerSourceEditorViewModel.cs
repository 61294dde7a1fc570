/*
 * Edits an SNMP walker source in the GUI. The settings codec turns the stored source into an
 * editor model whose fields seed the bound properties and the point list. BuildSource reverses
 * this from the current property values, for both the save and the OID walk. Save sends that
 * source as an upsert over IPC and raises Saved on success. SelectOids rebuilds the point list
 * from the OIDs ticked in the selection dialog and keeps the existing points whose OIDs stay
 * ticked.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.Views;

namespace Norrelio.ViewModels;

/// <summary>
/// Edits an SNMP walker source: the device, the SNMP version and its credentials, and the OIDs to
/// poll, picked from a walk of the device in the OID selection dialog.
/// </summary>
public partial class SnmpWalkerSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient? _ipcClient;
    private readonly SourceDto _source;

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;
    [ObservableProperty] private SnmpVersion _version;
    [ObservableProperty] private string _readCommunity;
    [ObservableProperty] private string _writeCommunity;
    [ObservableProperty] private int _pollIntervalMs;
    [ObservableProperty] private int _retryIntervalMs;
    [ObservableProperty] private int _timeoutMs;
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _contextName;
    [ObservableProperty] private SnmpAuthProtocol _authProtocol;
    [ObservableProperty] private string _authPassword;
    [ObservableProperty] private SnmpPrivProtocol _privProtocol;
    [ObservableProperty] private string _privPassword;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// Matches the type id that the SNMP walker plug-in definition registers.
    /// </summary>
    public string SourceType => "norrelio.plugin.snmpwalker";
    public SnmpVersion[] Versions { get; } = Enum.GetValues<SnmpVersion>();
    public SnmpAuthProtocol[] AuthProtocols { get; } = Enum.GetValues<SnmpAuthProtocol>();
    public SnmpPrivProtocol[] PrivProtocols { get; } = Enum.GetValues<SnmpPrivProtocol>();
    public ObservableCollection<SnmpPointDto> Points { get; } = new();

    public event Action? Saved;
    public event Action? Cancelled;

    public SnmpWalkerSourceEditorViewModel(IIpcClient? ipc, SourceDto source)
    {
        _ipcClient = ipc;
        _source = source;
        // Every edited field comes from the codec's editor model, not straight from the source's
        // settings.
        var m = SnmpWalkerSettingsCodec.ToEditorModel(source);
        (_name, _enabled, _host, _port, _notes) = (m.Name, m.Enabled, m.HostOrUrl, m.Port, m.Notes);
        (_version, _readCommunity, _writeCommunity) = (m.Version, m.ReadCommunity, m.WriteCommunity);
        (_pollIntervalMs, _retryIntervalMs, _timeoutMs) = (m.PollIntervalMs, m.RetryIntervalMs, m.TimeoutMs);
        (_username, _contextName, _authProtocol, _authPassword, _privProtocol, _privPassword) = (m.Username, m.ContextName, m.AuthProtocol, m.AuthPassword, m.PrivProtocol, m.PrivPassword);
        // The points are copied into the observable list the view binds to.
        foreach (var p in m.SelectedPoints) Points.Add(p);
    }

    /// <summary>The source as the editor holds it now, for the save and for the OID selection's walk.</summary>
    private SourceDto BuildSource() => SnmpWalkerSettingsCodec.ToSourceDto(new SnmpWalkerEditorModel
    {
        Id = _source.Id, Name = Name, Enabled = Enabled, HostOrUrl = Host, Port = Port, Notes = Notes,
        Version = Version, ReadCommunity = ReadCommunity, WriteCommunity = WriteCommunity,
        PollIntervalMs = PollIntervalMs, RetryIntervalMs = RetryIntervalMs, TimeoutMs = TimeoutMs,
        Username = Username, ContextName = ContextName, AuthProtocol = AuthProtocol, AuthPassword = AuthPassword,
        PrivProtocol = PrivProtocol, PrivPassword = PrivPassword, SelectedPoints = Points.ToList(),
    });

    [RelayCommand]
    private async Task Save()
    {
        // With no IPC client, Save does nothing and raises no event.
        if (_ipcClient is null) return;
        IsSaving = true;
        try
        {
            // The source is rebuilt from the current fields at send time, keeping the original Id
            // so the upsert targets the same source.
            var response = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = BuildSource() },
                ClientId = "Norrelio.GUI",
            });
            // Only success raises Saved; a failure code shows the service's message, or a fixed
            // text, and leaves the editor open.
            if (response.Code == IpcResultCode.Success) Saved?.Invoke();
            else await DialogService.ShowAlertAsync("Save Failed", response.ErrorMessage ?? "Unknown error.");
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

    /// <summary>Walks the device in the OID selection dialog; the OIDs ticked there become the points.</summary>
    [RelayCommand]
    private async Task SelectOids()
    {
        // The walk uses the unsaved settings as they stand, and the current OIDs become the
        // preselection.
        var selection = new SnmpOidSelectionViewModel(_ipcClient, BuildSource(), Points.Select(p => p.Oid));
        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "Select OIDs",
            Content = new SnmpOidSelectionDialog(selection),
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DialogWidth = 700,
        };
        // Cancel or any other close leaves the points as they were.
        if (await DialogService.ShowCustomDialogAsync(dialog) != Wpf.Ui.Controls.ContentDialogResult.Primary) return;
        // OIDs are matched without the leading dot: the walk returns "1.3.6…" for a stored ".1.3.6…".
        var kept = Points.DistinctBy(p => p.Oid.TrimStart('.')).ToDictionary(p => p.Oid.TrimStart('.'));
        Points.Clear();
        // The new list follows the dialog's order; points whose OIDs were unticked are dropped.
        foreach (var item in selection.SelectedItems)
            Points.Add(kept.GetValueOrDefault((item.Oid ?? "").TrimStart('.')) ?? new SnmpPointDto { Name = item.DisplayName, Oid = item.Oid ?? "", ValueType = item.Descriptor.ValueType });
    }

    [RelayCommand]
    private void RemovePoint(SnmpPointDto point) => Points.Remove(point);
}
