/*
 * Edits the settings of one OPC UA source. The constructor decodes an existing SourceDto, or
 * starts from a default model, into observable properties and the SelectedNodes list. Save builds
 * a model from those properties, encodes it, sends an upsert over IPC and raises Saved on success.
 * BrowseNodes encodes the unsaved form values as a draft and opens a node picker whose result
 * replaces SelectedNodes. Within this class, each change to SelectedNodes, the page or the sort
 * calls RefreshPagination, which recomputes the page counts and refills PaginatedNodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using ElviZo.Contracts;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.OpcUa;

namespace Norrelio.ViewModels
{
    public partial class OpcUaSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// Null means a new source is being created; when set, its Id is reused by Save so the
        /// upsert targets the same source instead of adding one.
        /// </summary>
        private readonly SourceDto? _originalSource;

        public string SourceType => "norrelio.plugin.opcuaclient";
        /// <summary>
        /// Stays null until SortNodes is called; while it is null or SortColumn is empty, pages
        /// follow the insertion order of SelectedNodes.
        /// </summary>
        public ListSortDirection? SortDirection { get; private set; }

        /// <summary>
        /// Each read of these option properties returns a new array of the same fixed strings.
        /// </summary>
        public IEnumerable<string> SecurityModes => new[]
        {
            "None",
            "Sign",
            "SignAndEncrypt"
        };

        public IEnumerable<string> SecurityPolicies => new[]
        {
            "None",
            "Basic128Rsa15",
            "Basic256",
            "Basic256Sha256",
            "Aes128_Sha256_RsaOaep",
            "Aes256_Sha256_RsaPss"
        };

        public IEnumerable<string> AuthModes => new[]
        {
            "Anonymous",
            "Username"
        };

        /// <summary>
        /// The toolkit generates a public property with change notification for each of these
        /// fields (Name, Enabled and so on); the constructor fills them from the decoded model.
        /// </summary>
        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private bool _enabled;

        [ObservableProperty]
        private string _endpointUrl;

        [ObservableProperty]
        private string _securityMode;

        [ObservableProperty]
        private string _securityPolicy;

        [ObservableProperty]
        private string _authMode;

        [ObservableProperty]
        private string _username;

        [ObservableProperty]
        private string _password;

        [ObservableProperty]
        private int _timeout;

        [ObservableProperty]
        private int _pollInterval;

        [ObservableProperty]
        private int _reconnectInterval;

        [ObservableProperty]
        private int _healthCheckInterval;

        /// <summary>
        /// A blank value is replaced by "i=84" whenever Save or BrowseNodes builds a model.
        /// </summary>
        [ObservableProperty]
        private string _rootNodeId;

        [ObservableProperty]
        private string _namespaceIndexes;

        [ObservableProperty]
        private bool _autoBrowse;

        [ObservableProperty]
        private bool _autoAcceptCertificate;

        [ObservableProperty]
        private string _notes;

        /// <summary>
        /// True only while Save is running, from just after the client check until the finally
        /// block.
        /// </summary>
        [ObservableProperty]
        private bool _isSaving;

        /// <summary>
        /// 1-based; any change runs OnCurrentPageChanged, and RefreshPagination clamps it into
        /// 1..TotalPages.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _totalPages = 1;

        [ObservableProperty]
        private int _totalItems;

        [ObservableProperty]
        private int _pageSize = 10;

        /// <summary>
        /// Matched case-insensitively by GetPropertyValue; unknown names give every node the same
        /// empty key.
        /// </summary>
        public string SortColumn { get; private set; } = string.Empty;

        [ObservableProperty]
        private bool _hasPreviousPage;

        [ObservableProperty]
        private bool _hasNextPage;

        /// <summary>
        /// SelectedNodes is the full list that Save stores; PaginatedNodes holds only the current
        /// page and is rebuilt from scratch by RefreshPagination.
        /// </summary>
        public ObservableCollection<SourceItemDescriptor> SelectedNodes { get; } = new();
        public ObservableCollection<SourceItemDescriptor> PaginatedNodes { get; } = new();

        /// <summary>
        /// Saved is raised only after the server reports Success; Cancelled only by the Cancel
        /// command.
        /// </summary>
        public event Action? Saved;
        public event Action? Cancelled;

        public OpcUaSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            var model = source is not null ? OpcUaSourceSettingsCodec.Decode(source) : new OpcUaSourceEditorModel();
            
            Name = model.Name;
            Enabled = model.Enabled;
            EndpointUrl = model.EndpointUrl;
            SecurityMode = model.SecurityMode;
            SecurityPolicy = model.SecurityPolicy;
            AuthMode = model.AuthMode;
            Username = model.Username;
            Password = model.Password;
            // Several names differ between the editor and the model (Timeout to ConnectTimeoutMs,
            // AutoAcceptCertificate to AutoAcceptServerCertificate); Save and BrowseNodes map them
            // back the same way.
            Timeout = model.ConnectTimeoutMs;
            PollInterval = model.PollIntervalMs;
            ReconnectInterval = model.ReconnectIntervalMs;
            HealthCheckInterval = model.HealthCheckIntervalMs;
            RootNodeId = model.RootNodeId;
            NamespaceIndexes = model.NamespaceIndexes;
            AutoBrowse = model.AutoBrowse;
            AutoAcceptCertificate = model.AutoAcceptServerCertificate;
            Notes = model.Notes;

            SelectedNodes.Clear();
            foreach (var node in model.SelectedNodes)
            {
                SelectedNodes.Add(node);
            }
            // With 23 decoded nodes and PageSize 10 this gives TotalPages 3 and shows nodes 1 to
            // 10.
            RefreshPagination();
        }

        [RelayCommand]
        private async Task Save()
        {
            // Without a client Save returns at once, so IsSaving is never set.
            if (_ipcClient is null) return;
            IsSaving = true;

            try
            {
                var model = new OpcUaSourceEditorModel
                {
                    Id = _originalSource?.Id ?? Guid.NewGuid(),
                    Name = Name.Trim(),
                    Enabled = Enabled,
                    EndpointUrl = EndpointUrl.Trim(),
                    SecurityMode = SecurityMode,
                    SecurityPolicy = SecurityPolicy,
                    AuthMode = AuthMode,
                    Username = Username.Trim(),
                    Password = Password,
                    ConnectTimeoutMs = Timeout,
                    PollIntervalMs = PollInterval,
                    ReconnectIntervalMs = ReconnectInterval,
                    HealthCheckIntervalMs = HealthCheckInterval,
                    RootNodeId = string.IsNullOrWhiteSpace(RootNodeId) ? "i=84" : RootNodeId.Trim(),
                    NamespaceIndexes = NamespaceIndexes?.Trim() ?? string.Empty,
                    AutoBrowse = AutoBrowse,
                    AutoAcceptServerCertificate = AutoAcceptCertificate,
                    SelectedNodes = SelectedNodes.ToList(),
                    Notes = Notes?.Trim() ?? string.Empty
                };

                var dto = OpcUaSourceSettingsCodec.Encode(model);

                // The encoded DTO is sent as an upsert; whether it creates or updates depends on
                // the Id chosen above.
                var req = new IpcRequestEnvelope
                {
                    Command = IpcCommand.SourcesUpsert,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                };

                var resp = await _ipcClient.SendAsync(req);

                // On failure the editor stays open and Saved is not raised, so the user can
                // correct and retry.
                if (resp.Code == IpcResultCode.Success)
                {
                    Saved?.Invoke();
                }
                else
                {
                    await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building, encoding or sending are shown as an alert instead of
                // leaving the command.
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so IsSaving cannot stay true after
                // a finished save.
                IsSaving = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Only raises the event; none of the edited property values are reverted.
            Cancelled?.Invoke();
        }

        [RelayCommand]
        private async Task RemoveNode(SourceItemDescriptor node)
        {
            if (node == null) return;
            var result = await DialogService.ShowConfirmationAsync(
                "Confirm Delete",
                $"Are you sure you want to remove monitored node '{node.DisplayName ?? node.Id}'?",
                "Yes",
                "No");

            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                // Matches by Id, not by reference, so a descriptor taken from PaginatedNodes
                // removes the stored entry; only the first match is removed.
                var existing = SelectedNodes.FirstOrDefault(n => n.Id == node.Id);
                if (existing != null)
                {
                    SelectedNodes.Remove(existing);
                    RefreshPagination();
                }
            }
        }

        /// <summary>
        /// Opens the node picker against the unsaved form values; only the picker's primary button
        /// changes SelectedNodes.
        /// </summary>
        [RelayCommand]
        private async Task BrowseNodes()
        {
            // Create a draft model with the current UI values so that the IPC call browses
            // the server instances directly without needing to save first
            var draftModel = new OpcUaSourceEditorModel
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                Name = Name?.Trim() ?? "Draft OPC UA",
                Enabled = Enabled,
                EndpointUrl = EndpointUrl?.Trim() ?? string.Empty,
                SecurityMode = SecurityMode,
                SecurityPolicy = SecurityPolicy,
                AuthMode = AuthMode,
                Username = Username?.Trim() ?? string.Empty,
                Password = Password,
                ConnectTimeoutMs = Timeout,
                PollIntervalMs = PollInterval,
                ReconnectIntervalMs = ReconnectInterval,
                HealthCheckIntervalMs = HealthCheckInterval,
                RootNodeId = string.IsNullOrWhiteSpace(RootNodeId) ? "i=84" : RootNodeId.Trim(),
                NamespaceIndexes = NamespaceIndexes?.Trim() ?? string.Empty,
                AutoBrowse = AutoBrowse,
                AutoAcceptServerCertificate = AutoAcceptCertificate,
                SelectedNodes = SelectedNodes.ToList(),
                Notes = Notes?.Trim() ?? string.Empty
            };

            // The check runs after trimming, so a whitespace-only endpoint also stops the browse.
            if (string.IsNullOrWhiteSpace(draftModel.EndpointUrl))
            {
                await DialogService.ShowAlertAsync("Endpoint Required", "Please provide a valid Endpoint URL before browsing nodes.");
                return;
            }

            // The encoded draft is only handed to the picker; nothing is sent as an upsert here.
            var draftDto = OpcUaSourceSettingsCodec.Encode(draftModel);

            // Pre-select items already chosen
            var preselectedIds = SelectedNodes.Select(n => n.Id).ToList();

            var vm = new OpcUaNodeSelectionViewModel(_ipcClient, draftDto, preselectedIds);
            var view = new Views.OpcUaNodeSelectionDialog(vm);

            var dialog = new Wpf.Ui.Controls.ContentDialog
            {
                Title = "Browse OPC UA Server Nodes",
                Content = view,
                PrimaryButtonText = "Add Selected",
                CloseButtonText = "Cancel",
                DialogWidth = 850,
                DialogMaxWidth = 900
            };

            // Cancel or closing the dialog returns a non-Primary result, leaving SelectedNodes
            // untouched.
            var result = await DialogService.ShowCustomDialogAsync(dialog);
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                foreach (var item in vm.SelectedItems)
                {
                    // Comparison ignores case, so a picked NodeId that differs from an existing Id
                    // only in case keeps the existing descriptor.
                    if (!SelectedNodes.Any(n => string.Equals(n.Id, item.NodeId, StringComparison.OrdinalIgnoreCase)))
                    {
                        SelectedNodes.Add(item.Descriptor);
                    }
                }

                // Also handle un-checking items if currently selected nodes no longer match
                var newlySelectedIds = new HashSet<string>(vm.SelectedItems.Select(x => x.NodeId), StringComparer.OrdinalIgnoreCase);
                // After this pass SelectedNodes matches the picker's selection: with A and B
                // selected and B and C picked, C is added, then A is removed, leaving B and C.
                var toRemove = SelectedNodes.Where(n => !newlySelectedIds.Contains(n.Id)).ToList();
                foreach (var node in toRemove)
                {
                    SelectedNodes.Remove(node);
                }
                RefreshPagination();
            }
        }

        private void RefreshPagination()
        {
            TotalItems = SelectedNodes.Count;
            // Examples: 0 nodes gives Ceiling(0) = 0, raised to 1 below; 21 nodes at PageSize 10
            // gives Ceiling(2.1) = 3.
            TotalPages = (int)Math.Ceiling((double)TotalItems / PageSize);
            if (TotalPages < 1) TotalPages = 1;
            // Clamping changes CurrentPage, which re-enters this method through
            // OnCurrentPageChanged; the inner call fills the page, and the outer call then refills
            // it with the same result.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            else if (CurrentPage < 1) CurrentPage = 1;

            HasPreviousPage = CurrentPage > 1;
            HasNextPage = CurrentPage < TotalPages;

            PaginatedNodes.Clear();
            IEnumerable<SourceItemDescriptor> query = SelectedNodes;

            // Sorting is applied only to the displayed sequence; SelectedNodes keeps its order,
            // which is the order Save stores.
            if (!string.IsNullOrEmpty(SortColumn) && SortDirection.HasValue)
            {
                if (SortDirection.Value == ListSortDirection.Ascending)
                {
                    // Every key is a string, so the default comparer orders them as strings;
                    // OrderBy is stable, so ties such as an unknown column keep insertion order.
                    query = query.OrderBy(n => GetPropertyValue(n, SortColumn));
                }
                else
                {
                    query = query.OrderByDescending(n => GetPropertyValue(n, SortColumn));
                }
            }

            // Page 3 at PageSize 10 skips 20 and takes up to 10, so the last page may hold fewer.
            var paged = query
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize);

            foreach (var node in paged)
            {
                PaginatedNodes.Add(node);
            }
        }

        [RelayCommand]
        private void NextPage()
        {
            // Only the bound changes here; the property change triggers the refresh.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
            }
        }

        [RelayCommand]
        private void PreviousPage()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
            }
        }

        [RelayCommand]
        private void FirstPage()
        {
            // Assigning the value it already has raises no change, so no refresh runs and none is
            // needed.
            CurrentPage = 1;
        }

        [RelayCommand]
        private void LastPage()
        {
            CurrentPage = TotalPages;
        }

        /// <summary>
        /// Toolkit hook called after CurrentPage takes a new value, which keeps PaginatedNodes in
        /// step with every page command.
        /// </summary>
        partial void OnCurrentPageChanged(int value) => RefreshPagination();

        /// <summary>
        /// The current page number is kept, not reset to 1, so the same page index is shown in the
        /// new order.
        /// </summary>
        public void SortNodes(string column, ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
            RefreshPagination();
        }

        /// <summary>
        /// The name is lowered first, so "Name" and "name" select the same key; ValueType and
        /// Access sort by their ToString text, not their underlying values.
        /// </summary>
        private object GetPropertyValue(SourceItemDescriptor node, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return string.Empty;
            var lowerProp = propertyName.ToLowerInvariant();
            return lowerProp switch
            {
                "id" => node.Id ?? string.Empty,
                "name" => node.DisplayName ?? string.Empty,
                "valuetype" => node.ValueType.ToString(),
                "access" => node.Access.ToString(),
                _ => string.Empty
            };
        }
    }
}
