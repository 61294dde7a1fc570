/*
 * Backs the SIA source editor. It loads an existing SourceDto, or defaults for a new one, into
 * bindable properties. On save it packs them into SiaSourceOptions, encodes them into a fresh
 * SourceDto through SiaSourceSettingsCodec, and sends an UpsertSource request over IPC. The
 * generated SaveCommand and CancelCommand end in the Saved or Cancelled event. Saved fires only on
 * a successful reply, and IsSaving is set for the whole round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources.Sia;

namespace Norrelio.ViewModels
{
    /// <summary>
    /// ViewModel for configuring SIA source.
    /// </summary>
    public partial class SiaSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient? _ipcClient;
        private readonly SourceDto? _originalSource;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private bool _enabled;

        [ObservableProperty]
        private int _port;

        [ObservableProperty]
        private SiaProtocol _protocol;

        [ObservableProperty]
        private SiaEncryptionAlgorithm _encryptionAlgorithm;

        [ObservableProperty]
        private string _encryptionKey = string.Empty;

        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        public string SourceType => "norrelio.plugin.siareceiver";

        public IEnumerable<SiaProtocol> Protocols => Enum.GetValues(typeof(SiaProtocol)).Cast<SiaProtocol>();
        public IEnumerable<SiaEncryptionAlgorithm> EncryptionAlgorithms => Enum.GetValues(typeof(SiaEncryptionAlgorithm)).Cast<SiaEncryptionAlgorithm>();

        public event Action? Saved;
        public event Action? Cancelled;

        /// <summary>
        /// Assigns the backing fields directly, so no change notifications fire while loading.
        /// Decode throws InvalidOperationException for a source whose type is not the SIA receiver,
        /// and that exception propagates out of the constructor.
        /// </summary>
        public SiaSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;
            
            if (source != null)
            {
                _name = source.Name;
                _enabled = source.Enabled;
                // A stored port of 0 or less is shown as the default, so a stored Port of 0 loads
                // as 10002.
                _port = source.Port > 0 ? source.Port : 10002;
                _notes = source.Notes;

                var opts = SiaSourceSettingsCodec.Decode(source);
                _protocol = opts.Protocol;
                _encryptionAlgorithm = opts.EncryptionAlgorithm;
                _encryptionKey = opts.EncryptionKey ?? string.Empty;
            }
            else
            {
                _name = "New SIA Receiver";
                _enabled = true;
                _port = 10002;
                _protocol = SiaProtocol.TCP;
                _encryptionAlgorithm = SiaEncryptionAlgorithm.None;
                _encryptionKey = string.Empty;
                _notes = string.Empty;
            }
        }

        [RelayCommand]
        private async Task Save()
        {
            // Without an IPC client nothing is sent and neither event fires.
            if (_ipcClient == null) return;

            IsSaving = true;
            try
            {
                // The key is trimmed here, and a key that is empty after trimming is then dropped
                // from Settings by Encode, so a later Decode yields no key and UseEncryption is
                // false.
                var options = new SiaSourceOptions
                {
                    Port = Port,
                    Protocol = Protocol,
                    EncryptionAlgorithm = EncryptionAlgorithm,
                    EncryptionKey = EncryptionKey?.Trim()
                };

                // Reusing the original Id makes the upsert carry the edited record's identity;
                // only a new source gets a fresh Guid. Port and SourceType are set here and again
                // by Encode.
                var dto = new SourceDto
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    SourceType = "norrelio.plugin.siareceiver",
                    Name = Name,
                    Enabled = Enabled,
                    Port = options.Port,
                    Notes = Notes
                };

                SiaSourceSettingsCodec.Encode(options, dto);

                var req = new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                };

                var resp = await _ipcClient.SendAsync(req);
                // Any non-success code, or an exception while building or sending the request, is
                // shown to the user and the editor stays open.
                if (resp.Code == IpcResultCode.Success)
                {
                    Saved?.Invoke();
                }
                else
                {
                    await Norrelio.Services.DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
            }
            catch (Exception ex)
            {
                await Norrelio.Services.DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                // Runs on every path, so the saving flag is cleared even after a failed send.
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            Cancelled?.Invoke();
        }
    }
}
