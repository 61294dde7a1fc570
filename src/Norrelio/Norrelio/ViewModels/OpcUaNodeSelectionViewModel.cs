/*
 * Loads an OPC UA server's nodes for selection, using the source as given, over IPC. LoadDataAsync
 * first tests the connection and then browses with a forced refresh; each step reports its
 * progress in LoadingStatus. A failure at any step stops the load and sets ErrorMessage. On
 * success, Items is rebuilt from the catalog sorted by path, each node ticked when its id was
 * preselected. SelectedItems reads the ticks live from Items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels
{
    /// <summary>
    /// Browses the (possibly unsaved) source's server through the service and lists its nodes with
    /// a checkbox each, the preselected ones ticked.
    /// </summary>
    public partial class OpcUaNodeSelectionViewModel : ObservableObject
    {
        private readonly IIpcClient? _ipcClient;
        private readonly SourceDto _source;
        private readonly HashSet<string> _preselectedIds;

        public ObservableCollection<OpcUaNodeSelectionItemViewModel> Items { get; } = new();

        [ObservableProperty]
        private string _loadingStatus = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        public OpcUaNodeSelectionViewModel(IIpcClient? ipc, SourceDto source, List<string> preselectedIds)
        {
            _ipcClient = ipc;
            _source = source;
            // A null preselection acts as empty; ids are matched ignoring case.
            _preselectedIds = new HashSet<string>(preselectedIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The ticked nodes.</summary>
        public IEnumerable<OpcUaNodeSelectionItemViewModel> SelectedItems => Items.Where(i => i.IsSelected);

        /// <summary>Tests the connection, then browses; any failure ends in ErrorMessage.</summary>
        public async Task LoadDataAsync()
        {
            if (_ipcClient == null)
            {
                ErrorMessage = "IPC connection is not available.";
                return;
            }

            // Any previous error is cleared before each load.
            ErrorMessage = string.Empty;
            LoadingStatus = "Connecting to the OPC UA server...";
            try
            {
                // One two-minute token covers both requests, so the test and the browse together
                // are bounded by that time.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                var test = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.TestSourceConnection,
                    Payload = new TestSourceConnectionRequest { Source = _source },
                    ClientId = "Norrelio.GUI"
                }, cts.Token);
                var testResp = IpcPayload.As<TestSourceConnectionResponse>(test.Payload);
                // Fails on a non-success code or on a payload that is missing or not successful.
                if (test.Code != IpcResultCode.Success || testResp?.Success != true)
                {
                    // The message is taken from the transport error first, then the test's error,
                    // then its detail, then a fixed text.
                    ErrorMessage = test.ErrorMessage ?? testResp?.Error ?? testResp?.Detail ?? "Connection test failed.";
                    return;
                }

                LoadingStatus = "Browsing the address space...";
                var response = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.BrowseSourceCatalog,
                    Payload = new BrowseSourceCatalogRequest { Source = _source, ForceRefresh = true },
                    ClientId = "Norrelio.GUI"
                }, cts.Token);
                var browse = IpcPayload.As<BrowseSourceCatalogResponse>(response.Payload);
                // A successful browse must also carry a catalog; otherwise it counts as a failure.
                if (response.Code != IpcResultCode.Success || browse?.Success != true || browse.Catalog == null)
                {
                    ErrorMessage = response.ErrorMessage ?? browse?.Error ?? "Browse failed.";
                    return;
                }

                // Items is cleared only after a successful browse, so a failed reload keeps the
                // earlier list.
                Items.Clear();
                // Nodes are sorted by path ignoring case.
                foreach (var desc in browse.Catalog.Items.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
                    Items.Add(new OpcUaNodeSelectionItemViewModel(desc, _preselectedIds.Contains(desc.Id)));
                LoadingStatus = $"Found {Items.Count} nodes.";
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation when the two minutes run out, ends here;
                // LoadingStatus keeps its last text.
                ErrorMessage = $"Error browsing the server: {ex.Message}";
            }
        }
    }
}
