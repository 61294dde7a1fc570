/*
 * Lets the user edit one MQTT source. The constructor decodes the given source into observable
 * fields and the Topics list. Save rebuilds a settings model from those fields, encodes it into a
 * SourceDto and sends an UpsertSource request over IPC. It raises Saved only when the reply is Ok.
 * Topic add, edit and remove each go through a dialog and change Topics. Each change to Topics,
 * the current page or the sort rebuilds PaginatedTopics, which is the visible slice of Topics.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Windows.Controls;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Ipc;
using Wpf.Ui.Controls;
using Norrelio.Views;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Mqtt;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Norrelio.ViewModels
{
    public partial class MqttSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// May be null for a new source; Save takes its Id from it and passes it to the codec.
        /// </summary>
        private readonly SourceDto _originalSource;

        /// <summary>
        /// The constructor compares the incoming source against this same string to decide whether
        /// to decode its settings.
        /// </summary>
        public string SourceType => "norrelio.plugin.mqtt";

        /// <summary>
        /// Sorting only applies when both SortColumn and SortDirection are set; setting them alone
        /// does not refresh the page, which is why SortTopics sets both and then refreshes.
        /// </summary>
        public string? SortColumn { get; set; }
        public ListSortDirection? SortDirection { get; set; }

        /// <summary>
        /// Lists every MqttAuthMode value in declaration order, so the choices follow the enum
        /// without a hand-kept list.
        /// </summary>
        public IEnumerable<MqttAuthMode> AuthModes => Enum.GetValues(typeof(MqttAuthMode)).Cast<MqttAuthMode>();

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private bool _enabled;

        [ObservableProperty]
        private string _host;

        [ObservableProperty]
        private int _port;

        [ObservableProperty]
        private bool _useTls;

        [ObservableProperty]
        private MqttAuthMode _authMode;

        [ObservableProperty]
        private string _username;

        [ObservableProperty]
        private string _password;

        [ObservableProperty]
        private string _certPath;

        [ObservableProperty]
        private string _certPassword;

        [ObservableProperty]
        private string _clientId;

        [ObservableProperty]
        private bool _cleanSession;

        [ObservableProperty]
        private int _keepAlive;

        [ObservableProperty]
        private int _connectTimeout;

        [ObservableProperty]
        private int _reconnectInterval;

        [ObservableProperty]
        private string _notes;

        /// <summary>
        /// True while Save is running; the finally block clears it even when sending fails.
        /// </summary>
        [ObservableProperty]
        private bool _isSaving;

        // Pagination properties for Topics
        [ObservableProperty]
        private int _currentPage = 1;

        /// <summary>
        /// No change handler is defined for PageSize, so a new value only takes effect at the next
        /// refresh.
        /// </summary>
        [ObservableProperty]
        private int _pageSize = 10;

        /// <summary>
        /// Kept at 1 or more, even when there are no topics.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems = 0;

        [ObservableProperty]
        private bool _hasPreviousPage;

        [ObservableProperty]
        private bool _hasNextPage;

        /// <summary>
        /// Saved fires only after the IPC reply is Ok; Cancelled fires only from the Cancel
        /// command.
        /// </summary>
        public event Action? Saved;
        public event Action? Cancelled;

        /// <summary>
        /// Topics holds the full list that Save writes back; PaginatedTopics is rebuilt from it and
        /// should not be edited directly.
        /// </summary>
        public ObservableCollection<MqttTopicDto> Topics { get; } = new();
        public ObservableCollection<MqttTopicDto> PaginatedTopics { get; } = new();

        public MqttSourceEditorViewModel(IIpcClient ipc, SourceDto source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            // A null source, or one of another type, starts from a default model.
            var model = source?.SourceType == "norrelio.plugin.mqtt"
                ? MqttSourceSettingsCodec.ToEditorModel(source)
                : new MqttSourceEditorModel();

            // Writing the backing fields directly raises no change notifications and skips
            // OnUseTlsChanged, so loading a saved TLS source keeps its stored port.
            _name = model.Name;
            _enabled = model.Enabled;
            _host = model.BrokerHost;
            _port = model.Port;
            _useTls = model.UseTls;
            _authMode = model.AuthMode;
            _username = model.Username;
            _password = model.Password;
            _certPath = model.ClientCertPath;
            _certPassword = model.ClientCertPassword;
            _clientId = model.ClientId;
            _cleanSession = model.CleanSession;
            _keepAlive = model.KeepAliveSeconds;
            _connectTimeout = model.ConnectTimeoutMs;
            _reconnectInterval = model.ReconnectIntervalMs;
            _notes = model.Notes;

            foreach (var topic in model.Topics)
                Topics.Add(topic);

            // Subscribing after the initial fill avoids one refresh per loaded topic; the explicit
            // call then builds the first page.
            Topics.CollectionChanged += (sender, args) => RefreshPagination();
            RefreshPagination();
        }

        partial void OnUseTlsChanged(bool value)
        {
            // The port only changes when it is at the other standard default. Turning TLS on moves
            // 1883 to 8883, while a custom port such as 1884 is left alone.
            if (value && Port == 1883)
            {
                Port = 8883;
            }
            else if (!value && Port == 8883)
            {
                Port = 1883;
            }
        }

        partial void OnCurrentPageChanged(int value)
        {
            // When RefreshPagination clamps CurrentPage, this runs a nested refresh before the
            // outer call finishes; both build the same slice.
            RefreshPagination();
        }

        [RelayCommand]
        private async Task Save()
        {
            // Without a client, Save does nothing and raises no event.
            if (_ipcClient == null)
                return;

            IsSaving = true;

            try
            {
                // Reusing the original Id makes the upsert update the existing source; a new Guid
                // makes it create one.
                var model = new MqttSourceEditorModel
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    Name = Name,
                    Enabled = Enabled,
                    BrokerHost = Host,
                    Port = Port,
                    UseTls = UseTls,
                    AuthMode = AuthMode,
                    Username = Username,
                    Password = Password,
                    ClientCertPath = CertPath,
                    ClientCertPassword = CertPassword,
                    ClientId = ClientId,
                    CleanSession = CleanSession,
                    KeepAliveSeconds = KeepAlive,
                    ConnectTimeoutMs = ConnectTimeout,
                    ReconnectIntervalMs = ReconnectInterval,
                    Notes = Notes,
                    Topics = Topics.ToList()
                };

                var dto = MqttSourceSettingsCodec.ToSourceDto(model, _originalSource);

                // This ClientId names the GUI as the caller to the IPC service and is unrelated to
                // the MQTT ClientId field.
                var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                // On any other code the editor stays open and shows the service's message, or a
                // fallback text.
                if (resp.Code == IpcResultCode.Ok)
                    Saved?.Invoke();
                else
                    await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
            }
            catch (Exception ex)
            {
                // Errors from encoding or sending are shown to the user, and Saved is not raised.
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel() => Cancelled?.Invoke();

        [RelayCommand]
        private async Task AddTopic()
        {
            // A null topic makes the dialog start empty, for a new entry.
            var vm = new MqttTopicEditViewModel(null);
            var view = new MqttTopicEditDialog(vm);

            var dialog = new ContentDialog
            {
                Title = "Add MQTT Topic",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);

            if (result == ContentDialogResult.Primary)
            {
                // Validation runs after the dialog has closed, so a rejected entry is discarded
                // and the user must open the dialog again.
                if (string.IsNullOrWhiteSpace(vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                    return;
                }

                // Names are compared exactly and case-sensitively, so "Temp" and "temp" can both
                // exist.
                if (Topics.Any(t => t.Name == vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", $"A topic with name '{vm.Name}' already exists.");
                    return;
                }

                // Adding triggers a refresh first, so TotalPages already counts the new topic.
                // With 10 topics, the 11th makes 2 pages and the view jumps to page 2, where it
                // appears when no sort is active.
                Topics.Add(vm.GetTopic());
                CurrentPage = TotalPages;
            }
        }

        [RelayCommand]
        private async Task EditTopic(MqttTopicDto topic)
        {
            var vm = new MqttTopicEditViewModel(topic);
            var view = new MqttTopicEditDialog(vm);

            var dialog = new ContentDialog
            {
                Title = "Edit MQTT Topic",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);

            if (result == ContentDialogResult.Primary)
            {
                if (string.IsNullOrWhiteSpace(vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", "Friendly Name is required.");
                    return;
                }

                // Keeping the same name skips the duplicate check, so a topic does not clash with
                // itself.
                if (vm.Name != topic.Name && Topics.Any(t => t.Name == vm.Name))
                {
                    await DialogService.ShowAlertAsync("Validation Error", $"A topic with name '{vm.Name}' already exists.");
                    return;
                }

                var updated = vm.GetTopic();
                // If IndexOf finds no match in Topics, the edited values are dropped without a
                // message.
                var idx = Topics.IndexOf(topic);
                if (idx >= 0)
                {
                    // Replacing by index raises CollectionChanged, which refreshes the visible
                    // page.
                    Topics[idx] = updated;
                }
            }
        }

        [RelayCommand]
        private async Task RemoveTopic(MqttTopicDto topic)
        {
            var result = await DialogService.ShowConfirmationAsync("Confirm Delete", $"Are you sure you want to delete topic '{topic.Name}'?", "Yes", "No");

            if (result == ContentDialogResult.Primary)
            {
                // Removing the last topic on the final page lowers TotalPages, and the refresh
                // moves CurrentPage back to it.
                Topics.Remove(topic);
            }
        }

        /// <summary>
        /// Recomputes the page counts, clamps CurrentPage, and refills PaginatedTopics. For
        /// example, 23 topics with PageSize 10 give 3 pages, and page 3 skips 20 and takes the
        /// remaining 3.
        /// </summary>
        private void RefreshPagination()
        {
            TotalItems = Topics.Count;
            TotalPages = (int)Math.Ceiling(TotalItems / (double)PageSize);
            // An empty list computes 0 pages; forcing 1 keeps page 1 valid.
            if (TotalPages < 1) TotalPages = 1;

            if (CurrentPage > TotalPages)
            {
                CurrentPage = TotalPages;
            }
            else if (CurrentPage < 1)
            {
                CurrentPage = 1;
            }

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedTopics.Clear();
            // Sorting works over all topics, so the order runs across pages. Topics itself keeps
            // its insertion order, which is what Save stores.
            IEnumerable<MqttTopicDto> sortedTopics = Topics;

            if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
            {
                if (SortDirection.Value == ListSortDirection.Ascending)
                {
                    // Every key is a string, so OrderBy compares them with the default string
                    // comparer.
                    sortedTopics = sortedTopics.OrderBy(t => GetPropertyValue(t, SortColumn));
                }
                else
                {
                    sortedTopics = sortedTopics.OrderByDescending(t => GetPropertyValue(t, SortColumn));
                }
            }

            var paginated = sortedTopics
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize);

            foreach (var t in paginated)
            {
                PaginatedTopics.Add(t);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            // The guards keep the page inside 1..TotalPages, so the commands never trigger a
            // clamp.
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

        /// <summary>
        /// Stores the sort and refreshes at once; the current page number is kept.
        /// </summary>
        public void SortTopics(string column, ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// Unknown column names return an empty key, so every topic compares equal and the stable
        /// sort keeps the list order. ValueType sorts by the enum's name text, not its number.
        /// </summary>
        private object GetPropertyValue(MqttTopicDto topic, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return string.Empty;

            var normalized = propertyName.ToLowerInvariant();
            return normalized switch
            {
                "name" => topic.Name ?? string.Empty,
                "category" => topic.Category ?? string.Empty,
                "notes" => topic.Notes ?? string.Empty,
                "topic" => topic.Topic ?? string.Empty,
                "valuetype" => topic.ValueType.ToString(),
                _ => string.Empty
            };
        }
    }
}
