/*
 * Edits one FTP or SFTP source. The constructor copies the SourceDto's fields and the options from
 * FtpClientOptions.From into bindable properties and a Folders list. Saving writes them back into
 * the same DTO: scalar values go into its Settings dictionary as strings and the folders as one
 * JSON string, then an UpsertSource IPC request is sent. Saved is raised when the request
 * succeeds; any other result code throws. PaginatedFolders is a page of Folders that
 * RefreshPagination rebuilds after every folder change, sort change or CurrentPage change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;

namespace Norrelio.Plugin.FtpClient
{
    public partial class FtpClientSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipc;
        /// <summary>
        /// This is the caller's DTO itself. OnSaveAsync mutates it in place, and cancelling leaves
        /// it untouched.
        /// </summary>
        private readonly SourceDto _source;

        [ObservableProperty] private string _sourceName = "";
        [ObservableProperty] private string _sourceDescription = "";
        [ObservableProperty] private bool _enabled = true;

        // Connection
        [ObservableProperty] private string _host = "";
        /// <summary>
        /// The numeric settings are kept as text so the bound boxes accept any input. They are
        /// stored back unparsed on save.
        /// </summary>
        [ObservableProperty] private string _port = "21";
        [ObservableProperty] private string _selectedProtocol = "FTP";
        /// <summary>
        /// IsSftp and IsPrivateKeyMode are computed, so their change notifications come from
        /// OnSelectedProtocolChanged and OnSelectedAuthModeChanged.
        /// </summary>
        public bool IsSftp => string.Equals(SelectedProtocol, "SFTP", StringComparison.OrdinalIgnoreCase);
        [ObservableProperty] private string _username = "";
        /// <summary>
        /// Password and PrivateKeyPassphrase are plain properties, so setting them raises no
        /// PropertyChanged.
        /// </summary>
        public string Password { get; set; } = "";
        [ObservableProperty] private bool _useTls = false;
        [ObservableProperty] private bool _passiveMode = true;
        [ObservableProperty] private string _selectedAuthMode = "Password";
        public bool IsPrivateKeyMode => string.Equals(SelectedAuthMode, "PrivateKey", StringComparison.OrdinalIgnoreCase);
        [ObservableProperty] private string _privateKeyPath = "";
        public string PrivateKeyPassphrase { get; set; } = "";

        // Reconnect / Timeouts
        [ObservableProperty] private string _maxRetries = "3";
        [ObservableProperty] private string _connectTimeoutMs = "10000";
        [ObservableProperty] private string _reconnectIntervalMs = "5000";

        // Folders
        public ObservableCollection<RemoteFolderViewModel> Folders { get; } = new();

        // Paginated Folders
        public ObservableCollection<RemoteFolderViewModel> PaginatedFolders { get; } = new();
        [ObservableProperty] private int _currentPage = 1;
        /// <summary>
        /// With 5 per page, 12 folders give ceil(12/5) = 3 pages.
        /// </summary>
        [ObservableProperty] private int _pageSize = 5;
        [ObservableProperty] private int _totalPages = 1;
        [ObservableProperty] private int _totalItems = 0;
        [ObservableProperty] private bool _hasPreviousPage = false;
        [ObservableProperty] private bool _hasNextPage = false;

        /// <summary>
        /// Setting these directly does not refresh the page. SortFolders sets both and then
        /// refreshes.
        /// </summary>
        public string? SortColumn { get; set; }
        public ListSortDirection? SortDirection { get; set; }

        public List<string> Protocols { get; } = new() { "FTP", "SFTP" };
        public List<string> AuthModes { get; } = new() { "Password", "PrivateKey" };
        public string SourceType { get; }

        public event Action? Saved;
        public event Action? Cancelled;

        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IAsyncRelayCommand AddFolderCommand { get; }
        public IAsyncRelayCommand<RemoteFolderViewModel> EditFolderCommand { get; }
        public IAsyncRelayCommand<RemoteFolderViewModel> RemoveFolderCommand { get; }

        public FtpClientSourceEditorViewModel(IIpcClient ipc, SourceDto source, string sourceType)
        {
            _ipc = ipc;
            _source = source;
            SourceType = sourceType;

            // The backing fields are assigned instead of the properties, so change handlers such
            // as the port auto-adjust in OnSelectedProtocolChanged do not run while loading.
            _sourceName = source.Name ?? "";
            _sourceDescription = source.Notes ?? "";
            _enabled = source.Enabled;

            var opts = FtpClientOptions.From(source);

            _host = opts.Host;
            _port = opts.Port.ToString();
            _selectedProtocol = opts.Protocol.ToString();
            _username = opts.Username;
            Password = opts.Password;
            _useTls = opts.UseTls;
            _passiveMode = opts.PassiveMode;
            _selectedAuthMode = opts.AuthMode.ToString();
            _privateKeyPath = opts.PrivateKeyPath;
            PrivateKeyPassphrase = opts.PrivateKeyPassphrase;

            _maxRetries = opts.MaxRetries.ToString();
            _connectTimeoutMs = opts.ConnectTimeoutMs.ToString();
            _reconnectIntervalMs = opts.ReconnectIntervalMs.ToString();

            // Each stored folder becomes a new RemoteFolderViewModel, so edits touch only these
            // copies until save.
            foreach (var f in opts.Folders)
            {
                Folders.Add(new RemoteFolderViewModel
                {
                    Id = f.Id,
                    Path = f.Path,
                    Filter = f.Filter,
                    Label = f.Label,
                    PollIntervalSeconds = f.PollIntervalSeconds
                });
            }

            SaveCommand = new AsyncRelayCommand(OnSaveAsync);
            CancelCommand = new RelayCommand(() => Cancelled?.Invoke());
            AddFolderCommand = new AsyncRelayCommand(AddFolderAsync);
            EditFolderCommand = new AsyncRelayCommand<RemoteFolderViewModel>(EditFolderAsync);
            RemoveFolderCommand = new AsyncRelayCommand<RemoteFolderViewModel>(RemoveFolderAsync);

            // The first page is filled later on the UI dispatcher. No CurrentPage change fires
            // during construction, so without this PaginatedFolders would stay empty until the
            // first folder or page change.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RefreshPagination());
        }

        private async Task AddFolderAsync()
        {
            var vm = new FtpFolderEditViewModel();
            var view = new FtpFolderEditDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Add Remote Folder",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                Folders.Add(vm.GetFolder());
                // The refresh recounts the pages with the new folder included, so the last page is
                // the one that holds it; setting CurrentPage then shows that page.
                RefreshPagination();
                // With 5 folders and page size 5, adding one gives 2 pages, and setting
                // CurrentPage to 2 triggers another refresh. If CurrentPage already equals
                // TotalPages, no change event fires, and the refresh above has already filled that
                // page.
                CurrentPage = TotalPages;
            }
        }

        private async Task EditFolderAsync(RemoteFolderViewModel? folder)
        {
            if (folder == null) return;

            var vm = new FtpFolderEditViewModel(folder);
            var view = new FtpFolderEditDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Edit Remote Folder",
                Content = view,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DialogWidth = 500,
                DialogMaxWidth = 600
            };

            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                var updated = vm.GetFolder();
                // The edited copy replaces the original at the same index, so its position in
                // Folders is kept.
                var index = Folders.IndexOf(folder);
                // If the folder is no longer in Folders, the dialog result is discarded.
                if (index >= 0)
                {
                    Folders[index] = updated;
                    RefreshPagination();
                }
            }
        }

        private async Task RemoveFolderAsync(RemoteFolderViewModel? folder)
        {
            // A null folder, or one not in the list, returns without asking.
            if (folder != null && Folders.Contains(folder))
            {
                var result = await DialogService.ShowConfirmationAsync(
                    "Confirm Delete",
                    $"Are you sure you want to delete the folder '{folder.Path}'?",
                    "Yes",
                    "No");

                if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
                {
                    Folders.Remove(folder);
                    RefreshPagination();
                }
            }
        }

        private async Task OnSaveAsync()
        {
            _source.Name = SourceName;
            _source.Notes = SourceDescription;
            _source.Enabled = Enabled;

            // Only the keys below are overwritten. Any other existing settings stay in the
            // dictionary.
            _source.Settings ??= new Dictionary<string, string>();

            _source.Settings["Host"] = Host;
            _source.Settings["Port"] = Port;
            _source.Settings["Protocol"] = SelectedProtocol;
            _source.Settings["Username"] = Username;
            _source.Settings["Password"] = Password;
            // bool.ToString writes "True" or "False".
            _source.Settings["UseTls"] = UseTls.ToString();
            _source.Settings["PassiveMode"] = PassiveMode.ToString();
            _source.Settings["AuthMode"] = SelectedAuthMode;
            _source.Settings["PrivateKeyPath"] = PrivateKeyPath;
            _source.Settings["PrivateKeyPassphrase"] = PrivateKeyPassphrase;
            _source.Settings["MaxRetries"] = MaxRetries;
            _source.Settings["ConnectTimeoutMs"] = ConnectTimeoutMs;
            _source.Settings["ReconnectIntervalMs"] = ReconnectIntervalMs;

            // Each folder becomes a dictionary with these five keys, so the JSON is an array of
            // objects with exactly these key names.
            var modelFolders = new List<Dictionary<string, object?>>();
            foreach (var f in Folders)
            {
                var m = f.ToModel();
                modelFolders.Add(new Dictionary<string, object?>
                {
                    ["Id"] = m.Id,
                    ["Path"] = m.Path,
                    ["Filter"] = m.Filter,
                    ["Label"] = m.Label,
                    ["PollIntervalSeconds"] = m.PollIntervalSeconds
                });
            }
            // The whole folder list is stored under one key because Settings maps strings to
            // strings.
            _source.Settings["FoldersJson"] = System.Text.Json.JsonSerializer.Serialize(modelFolders);

            var resp = await _ipc.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = _source },
                ClientId = "Norrelio.GUI"
            });

            // By this point _source already holds the edited values, whether or not the request
            // succeeds. A failure throws with the server's message or a fixed fallback text.
            if (resp.Code == IpcResultCode.Success) Saved?.Invoke(); else throw new Exception(resp.ErrorMessage ?? "IPC Save failure.");
        }

        /// <summary>
        /// Clamping CurrentPage raises OnCurrentPageChanged, which runs a nested refresh with the
        /// clamped page; the outer call then finishes the same rebuild. Example: 11 folders on page
        /// 3, remove one, giving 10 folders and 2 pages, so CurrentPage becomes 2 and items 6 to 10
        /// are shown.
        /// </summary>
        private void RefreshPagination()
        {
            TotalItems = Folders.Count;
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            // An empty list gives ceil(0/5) = 0 pages, so this keeps at least one page.
            if (TotalPages < 1) TotalPages = 1;
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            else if (CurrentPage < 1) CurrentPage = 1;

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedFolders.Clear();
            IEnumerable<RemoteFolderViewModel> query = Folders;

            // Sorting applies only when both a column and a direction are set. The whole list is
            // ordered before paging, and Folders itself keeps its order. LINQ ordering is stable,
            // so ties keep list order.
            if (!string.IsNullOrEmpty(SortColumn) && SortDirection != null)
            {
                if (SortDirection == ListSortDirection.Ascending)
                    query = query.OrderBy(p => GetPropertyValue(p, SortColumn!));
                else
                    query = query.OrderByDescending(p => GetPropertyValue(p, SortColumn!));
            }

            // Page 3 with size 5 skips 10 folders and takes the next 5.
            var items = query
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize);

            foreach (var item in items)
            {
                PaginatedFolders.Add(item);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            // Each change of CurrentPage rebuilds the page through OnCurrentPageChanged.
            if (CurrentPage < TotalPages) CurrentPage++;
        }

        [RelayCommand]
        private void PreviousPage()
        {
            if (CurrentPage > 1) CurrentPage--;
        }

        [RelayCommand]
        private void FirstPage()
        {
            // If the page is already 1, nothing fires and nothing is rebuilt.
            CurrentPage = 1;
        }

        [RelayCommand]
        private void LastPage()
        {
            CurrentPage = TotalPages;
        }

        public void SortFolders(string column, ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// Column names match case-insensitively. Unknown names map every folder to the same empty
        /// string, so a sort on them keeps the list order. Poll intervals compare as numbers, and
        /// text columns compare as strings.
        /// </summary>
        private object GetPropertyValue(RemoteFolderViewModel folder, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;
            return propertyName.ToLowerInvariant() switch
            {
                "path" => folder.Path ?? string.Empty,
                "filter" => folder.Filter ?? string.Empty,
                "label" => folder.Label ?? string.Empty,
                "pollintervalseconds" => folder.PollIntervalSeconds,
                _ => string.Empty
            };
        }

        partial void OnSelectedProtocolChanged(string value)
        {
            // Only the default port is swapped, so a custom port is kept. For example, FTP on 21
            // becomes SFTP on 22, but FTP on 2121 stays 2121.
            OnPropertyChanged(nameof(IsSftp));
            // Auto-adjust port
            if (string.Equals(value, "SFTP", StringComparison.OrdinalIgnoreCase) && Port == "21") Port = "22";
            else if (string.Equals(value, "FTP", StringComparison.OrdinalIgnoreCase) && Port == "22") Port = "21";
        }

        partial void OnSelectedAuthModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsPrivateKeyMode));
        }

        /// <summary>
        /// Every page change, including those from the navigation commands and from clamping,
        /// rebuilds PaginatedFolders.
        /// </summary>
        partial void OnCurrentPageChanged(int value)
        {
            RefreshPagination();
        }
    }
}
