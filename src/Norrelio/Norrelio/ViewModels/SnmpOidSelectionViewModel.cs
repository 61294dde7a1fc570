/*
 * Lets the user pick SNMP nodes from a live walk of one source. LoadDataAsync asks the service
 * over IPC to test the connection and then browse the catalog, keeping the sorted nodes in
 * AllDescriptors. RefreshList projects those nodes through FilterText into DisplayedItems, and
 * SyncSelectedItems derives SelectedItems from them. The preselected OID set carries ticks across
 * filter changes: each row's checkbox calls back into SyncSelectedItems, which writes that row's
 * state into the set, and hidden nodes are judged from the set alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels
{
    public partial class OidSelectionItemViewModel : ObservableObject
    {
        /// <summary>
        /// Called after every change of IsSelected. Rows made by SyncSelectedItems for hidden nodes
        /// pass null, so toggling those rows notifies nobody.
        /// </summary>
        private readonly Action? _onSelectionChanged;

        public SourceItemDescriptor Descriptor { get; }
        public string DisplayName => Descriptor.DisplayName;
        public string Oid => Descriptor.Path;
        public string Type => Descriptor.ValueType.ToString();

        [ObservableProperty]
        private bool _isSelected;

        public OidSelectionItemViewModel(SourceItemDescriptor desc, bool isChecked, Action? onSelectionChanged = null)
        {
            Descriptor = desc;
            // Sets the field, not the property, so the starting tick does not fire the callback
            // while RefreshList is still filling DisplayedItems.
            _isSelected = isChecked;
            _onSelectionChanged = onSelectionChanged;
        }

        partial void OnIsSelectedChanged(bool value)
        {
            _onSelectionChanged?.Invoke();
        }
    }

    public partial class SnmpOidSelectionViewModel : ObservableObject
    {
        private readonly IIpcClient? _ipcClient;
        private readonly SourceDto _source;
        private readonly HashSet<string> _preselectedOids;

        public List<SourceItemDescriptor> AllDescriptors { get; private set; } = new();
        public ObservableCollection<OidSelectionItemViewModel> DisplayedItems { get; } = new();
        public ObservableCollection<OidSelectionItemViewModel> SelectedItems { get; } = new();

        /// <summary>
        /// Both flags read false while loading, so neither the empty notice nor the list shows
        /// during a walk.
        /// </summary>
        public bool HasNoDiscoveredItems => !IsLoading && AllDescriptors.Count == 0;
        public bool HasDiscoveredItems => !IsLoading && AllDescriptors.Count > 0;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoDiscoveredItems))]
        [NotifyPropertyChangedFor(nameof(HasDiscoveredItems))]
        private bool _isLoading;

        [ObservableProperty]
        private string _filterText = string.Empty;

        [ObservableProperty]
        private string _loadingStatus = "Ready to start...";

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        public SnmpOidSelectionViewModel(IIpcClient? ipc, SourceDto source, IEnumerable<string>? preselectedOids = null)
        {
            _ipcClient = ipc;
            _source = source;
            _preselectedOids = preselectedOids != null 
                ? new HashSet<string>(preselectedOids.Select(o => o.Trim('.')), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public async Task LoadDataAsync()
        {
            // Returns before IsLoading is touched, so only the error text changes.
            if (_ipcClient == null)
            {
                ErrorMessage = "IPC connection is not available.";
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;
            LoadingStatus = "Testing connection to SNMP device...";

            try
            {
                // Both requests share this token, so the two minutes bound the test and the walk
                // together, not each one.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));

                var testEnv = new IpcRequestEnvelope
                {
                    Command = IpcCommand.TestSourceConnection,
                    Payload = new TestSourceConnectionRequest
                    {
                        Source = _source
                    },
                    ClientId = "Norrelio.GUI"
                };

                var testRespEnv = await _ipcClient.SendAsync(testEnv, cts.Token);
                // Failure is checked at two levels: first the envelope code, then the payload's
                // own Success flag. A null payload result also counts as failure.
                if (testRespEnv.Code != IpcResultCode.Success)
                {
                    ErrorMessage = testRespEnv.ErrorMessage ?? "Connection test failed.";
                    return;
                }

                var testResp = IpcPayload.As<TestSourceConnectionResponse>(testRespEnv.Payload);
                if (testResp?.Success != true)
                {
                    ErrorMessage = testResp?.Detail ?? "Connection test failed.";
                    return;
                }

                LoadingStatus = "Walking SNMP MIB tables (this can take a moment)...";

                var browseEnv = new IpcRequestEnvelope
                {
                    Command = IpcCommand.BrowseSourceCatalog,
                    Payload = new BrowseSourceCatalogRequest
                    {
                        Source = _source,
                        ForceRefresh = true
                    },
                    ClientId = "Norrelio.GUI"
                };

                var response = await _ipcClient.SendAsync(browseEnv, cts.Token);
                if (response.Code != IpcResultCode.Success)
                {
                    ErrorMessage = response.ErrorMessage ?? "Walk failed.";
                    return;
                }

                var browseResp = IpcPayload.As<BrowseSourceCatalogResponse>(response.Payload);
                if (browseResp?.Success != true || browseResp.Catalog == null)
                {
                    ErrorMessage = browseResp?.Error ?? "Walk failed.";
                    return;
                }

                // Drops entries whose Id starts with "_meta:" or whose Path starts with "_meta/",
                // then sorts by Path ignoring case. A null Items list yields an empty list, which
                // shows the no-items state.
                AllDescriptors = browseResp.Catalog.Items?
                    .Where(x => !string.Equals(x.Id, "_meta:connected", StringComparison.OrdinalIgnoreCase)
                             && !(x.Id?.StartsWith("_meta:", StringComparison.OrdinalIgnoreCase) ?? false)
                             && !(x.Path?.StartsWith("_meta/", StringComparison.OrdinalIgnoreCase) ?? false))
                    .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<SourceItemDescriptor>();

                LoadingStatus = $"Discovered {AllDescriptors.Count} nodes.";
                RefreshList();
            }
            catch (Exception ex)
            {
                // Any exception ends here. AllDescriptors keeps what it held before, since it is
                // replaced only after a successful walk.
                ErrorMessage = $"Error walking SNMP: {ex.Message}";
            }
            finally
            {
                // Clearing IsLoading already raises both flags; they are raised again so bindings
                // also pick up a replaced AllDescriptors.
                IsLoading = false;
                OnPropertyChanged(nameof(HasNoDiscoveredItems));
                OnPropertyChanged(nameof(HasDiscoveredItems));
            }
        }

        partial void OnFilterTextChanged(string value)
        {
            RefreshList();
        }

        /// <summary>
        /// Builds new item view models each time; the OIDs ticked so far (kept in the preselected
        /// set) come back ticked.
        /// </summary>
        public void RefreshList()
        {
            // Every call discards the old rows. Ticks are not read from those rows but rebuilt
            // from the preselected set, which SyncSelectedItems keeps current.
            DisplayedItems.Clear();

            var query = AllDescriptors.AsEnumerable();
            // Whitespace-only text counts as no filter. Otherwise a node matches if its display
            // name or path contains the text, ignoring case, so "1.3.6" matches any path holding
            // that substring.
            if (!string.IsNullOrWhiteSpace(FilterText))
            {
                query = query.Where(item =>
                    (item.DisplayName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true) ||
                    (item.Path?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true));
            }

            foreach (var desc in query)
            {
                bool isChecked = _preselectedOids.Contains(desc.Path.Trim('.'));
                var viewModel = new OidSelectionItemViewModel(desc, isChecked, SyncSelectedItems);
                DisplayedItems.Add(viewModel);
            }

            // Run once after the loop, since rows built with their initial tick raise no callback.
            SyncSelectedItems();
        }

        /// <summary>
        /// Follows AllDescriptors order: shown items count by their checkbox, hidden ones by
        /// whether they were preselected. Each shown checkbox is recorded in the preselected set, so
        /// a tick survives a change of the filter.
        /// </summary>
        private void SyncSelectedItems()
        {
            // Rebuilt from scratch on every call, including after each single tick, so its order
            // follows AllDescriptors rather than click order.
            SelectedItems.Clear();

            foreach (var desc in AllDescriptors)
            {
                // Finds the row by exact path string, unlike the set's trimmed, case-blind keys.
                var displayed = DisplayedItems.FirstOrDefault(x => x.Oid == desc.Path);
                if (displayed != null)
                {
                    if (displayed.IsSelected)
                    {
                        SelectedItems.Add(displayed);
                        _preselectedOids.Add(desc.Path.Trim('.'));
                    }
                    else _preselectedOids.Remove(desc.Path.Trim('.'));
                }
                else
                {
                    if (_preselectedOids.Contains(desc.Path.Trim('.')))
                    {
                        // Hidden nodes get a fresh row with no callback, so SelectedItems can
                        // still list them and offer to unselect them.
                        SelectedItems.Add(new OidSelectionItemViewModel(desc, true, null));
                    }
                }
            }
        }

        [RelayCommand]
        private void UnselectItem(OidSelectionItemViewModel item)
        {
            if (item == null) return;

            // For a shown node this is the same row as in DisplayedItems, and the change runs
            // SyncSelectedItems at once.
            item.IsSelected = false;
            _preselectedOids.Remove(item.Oid.Trim('.'));

            var displayed = DisplayedItems.FirstOrDefault(x => x.Oid == item.Oid);
            if (displayed != null)
            {
                displayed.IsSelected = false;
            }
            // A hidden item has no row to call back; the list is rebuilt here instead.
            else SyncSelectedItems();
        }
    }
}
