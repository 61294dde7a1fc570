/*
 * Starts a UaServer with user "operator" and password "secret" on a free port for each test
 * instance. It drives the OPC UA client source through the host's IPC commands, the node picker,
 * the adapter and the editor. Source builds an unsaved SourceDto for the endpoint with any setting
 * pairs, so tests can browse or test-connect without saving, or upsert it. The server starts in
 * the constructor, tests stop and restart it to cause failures and reconnects, and DisposeAsync
 * stops it after the base cleanup. The last test checks OpcUaSourceOptions parsing alone.
 */
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.OpcUa;
using Norrelio.ViewModels;
using OpcUa.StandIn;
using TalmeDor.Sources.OpcUa;

namespace Norrelio.Tests;

/// <summary>Part 008, OPC UA client, run through the host against the OPC UA stand-in server.</summary>
public sealed class OpcUaTests : HostTests
{
    private readonly UaServer _server = new("operator", "secret");
    private readonly int _port = TestHost.FreeTcpPort();

    /// <summary>
    /// Starting in the constructor means every test begins with the server listening.
    /// </summary>
    public OpcUaTests() => _server.Start(_port);

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _server.Stop();
    }

    /// <summary>
    /// Pairs are applied in order through the indexer, so a repeated key keeps its last value.
    /// </summary>
    private SourceDto Source(params (string Key, string Value)[] settings)
    {
        var source = new SourceDto { Name = "opcua", SourceType = "norrelio.plugin.opcuaclient", HostOrUrl = $"opc.tcp://127.0.0.1:{_port}" };
        foreach (var (key, value) in settings) source.Settings[key] = value;
        return source;
    }

    [Fact]
    public async Task Browsing_an_unsaved_source_lists_the_filtered_nodes_and_the_picker_returns_the_ticked_ones()
    {
        var source = Source(("opcua.namespaceIndexes", "2"), ("opcua.authMode", "Username"), ("opcua.username", "operator"), ("opcua.password", "secret"));
        // The source is sent unsaved over IPC; ForceRefresh makes the browse run against the
        // server.
        var browse = await _host.SendAsync<BrowseSourceCatalogResponse>(IpcCommand.BrowseSourceCatalog, new BrowseSourceCatalogRequest { Source = source, ForceRefresh = true });
        Assert.Equal(["ns=2;s=Plant.Temperature", "ns=2;s=Plant.Running", "ns=2;s=Plant.Count", "ns=2;s=Plant.Name", "ns=2;s=Plant.Serial"], browse.Catalog!.Items.Select(i => i.Id));
        // Temperature is typed Double and writable, and its path is built from browse names under
        // /Objects.
        Assert.Equal((SourceValueType.Double, SourceItemAccess.ReadWrite, "/Objects/Plant/Temperature"), (browse.Catalog.Items[0].ValueType, browse.Catalog.Items[0].Access, browse.Catalog.Items[0].Path));
        // Serial, the fifth node, is read-only.
        Assert.Equal(SourceItemAccess.Read, browse.Catalog.Items[4].Access);
        var otherNamespaces = await _host.SendAsync<BrowseSourceCatalogResponse>(IpcCommand.BrowseSourceCatalog,
            new BrowseSourceCatalogRequest { Source = Source(("opcua.namespaceIndexes", "0,3")), ForceRefresh = true });
        // The filter "0,3" keeps only namespace 0 and 3 nodes. The ids are sorted because their
        // browse order is not part of the check.
        Assert.Equal(["i=2259", "ns=3;i=1001", "ns=3;i=1002"], otherNamespaces.Catalog!.Items.Select(i => i.Id).Order());

        // One preselected id, "ns=9;s=Gone", does not exist on the server.
        var picker = new OpcUaNodeSelectionViewModel(_host.Host.Ipc, source, ["ns=2;s=Plant.Count", "ns=9;s=Gone"]);
        await picker.LoadDataAsync();
        picker.Items.Single(i => i.NodeId == "ns=2;s=Plant.Serial").IsSelected = true;
        Assert.Equal("Read", picker.Items.Single(i => i.NodeId == "ns=2;s=Plant.Serial").Access);
        // After loading, the selection holds the preselected Count plus the ticked Serial; the id
        // that is not on the server is dropped.
        Assert.Equal(["ns=2;s=Plant.Count", "ns=2;s=Plant.Serial"], picker.SelectedItems.Select(i => i.NodeId).Order());

        _server.Stop();
        var failed = new OpcUaNodeSelectionViewModel(_host.Host.Ipc, source, ["ns=2;s=Plant.Count"]);
        await failed.LoadDataAsync();
        // With the server stopped, loading fails and the picker exposes the error message instead
        // of items.
        Assert.Contains("refused", failed.ErrorMessage);
    }

    [Fact]
    public async Task Selected_nodes_are_polled_read_and_written_in_their_data_type()
    {
        // A wrong root node fails the auto-browse only: polling goes on.
        var adapter = await _host.UpsertAsync(Source(("opcua.pollIntervalMs", "100"), ("opcua.rootNodeId", "ns=9;s=Typo"), ("opcua.nodesJson", "[\"ns=2;s=Plant.Temperature\", \"ns=3;i=1001\", \"ns=2;s=Plant.Running\"]")));
        Assert.Equal(21.5, _host.WaitForValue("opcua", "ns=2;s=Plant.Temperature").Value.DoubleValue);
        // The ns=3 node is read as Int32 120.
        Assert.Equal(120, _host.WaitForValue("opcua", "ns=3;i=1001").Value.Int32Value);

        // A Double 77 is converted into the node's type, and the read afterwards returns Int32 77.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=3;i=1001", Value = SourceValueData.FromDouble(77) })).Success);
        // The string "0" is converted to Boolean false, and polling then reports the new value.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=2;s=Plant.Running", Value = SourceValueData.FromString("0") })).Success);
        var read = await adapter.ReadAsync(new SourceReadRequest { ItemId = "ns=3;i=1001" });
        Assert.Equal(77, read.ItemValue!.Value.Int32Value);
        _host.WaitForValue("opcua", "ns=2;s=Plant.Running", v => v.Value.BoolValue == false);

        var readOnly = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=2;s=Plant.Serial", Value = SourceValueData.FromString("X") });
        Assert.Contains("read-only", readOnly.Error);
        // Conversion into the node's type can fail: both 70000 and the text "abc" are refused for
        // this node, although 77 was accepted.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=3;i=1001", Value = SourceValueData.FromInt32(70000) })).Success);
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=3;i=1001", Value = SourceValueData.FromString("abc") })).Success);
        // An Int32 written to the string node reads back as "42".
        Assert.Equal("42", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ns=2;s=Plant.Name", Value = SourceValueData.FromInt32(42) })).ReadBackValue!.Value.StringValue);
        // Failed writes do not drop the session.
        Assert.DoesNotContain(_host.States, s => s.State == SourceConnectionState.Disconnected);
    }

    [Fact]
    public async Task The_session_reconnects_after_the_server_comes_back_and_test_fails_with_nothing_listening()
    {
        var adapter = await _host.UpsertAsync(Source(("opcua.pollIntervalMs", "100"), ("opcua.reconnectIntervalMs", "250"), ("opcua.nodesJson", "[\"ns=2;s=Plant.Name\"]")));
        _host.WaitForState("opcua", SourceConnectionState.Connected);
        Assert.True((await adapter.TestConnectionAsync()).Success);

        _server.Stop();
        // A stopped server moves the source to Disconnected, and the connection test fails
        // meanwhile.
        _host.WaitForState("opcua", SourceConnectionState.Disconnected);
        Assert.False((await adapter.TestConnectionAsync()).Success);
        _server.Start(_port);
        // After the restart on the same port, the source reconnects on its 250 ms interval.
        _host.WaitForState("opcua", SourceConnectionState.Connected, 2);

        // A wrong password on an unsaved source fails the IPC connection test.
        var wrongUser = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection,
            new TestSourceConnectionRequest { Source = Source(("opcua.authMode", "Username"), ("opcua.username", "operator"), ("opcua.password", "nope")) });
        Assert.False(wrongUser.Success);
    }

    [Fact]
    public async Task The_editor_saves_the_endpoint_and_nodes_and_loads_them_back()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.opcuaclient");
        var vm = (OpcUaSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.EndpointUrl, vm.PollInterval) = ("opcua", $"opc.tcp://127.0.0.1:{_port}", 100);
        vm.SelectedNodes.Add(new SourceItemDescriptor { Id = "ns=2;s=Plant.Name", DisplayName = "Name", ValueType = SourceValueType.String });
        await vm.SaveCommand.ExecuteAsync(null);
        // "Boiler" is the server's value for Plant.Name, which shows the saved node is polled.
        Assert.Equal("Boiler", _host.WaitForValue("opcua", "ns=2;s=Plant.Name").Value.StringValue);

        var loaded = (OpcUaSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, _host.Host.Sources.GetDefinitions().Single())!;
        // The loaded editor restores the endpoint, the poll interval and the single selected node.
        Assert.Equal(($"opc.tcp://127.0.0.1:{_port}", 100, "ns=2;s=Plant.Name"), (loaded.EndpointUrl, loaded.PollInterval, loaded.SelectedNodes.Single().Id));
    }

    [Fact]
    public void Options_take_defaults_minimums_and_every_node_list_form()
    {
        // A poll interval of 5 is raised to 100, and the unprefixed reconnect key with 1 still
        // yields 250.
        var defaults = OpcUaSourceOptions.From(new SourceDto { Settings = { ["opcua.pollIntervalMs"] = "5", ["reconnectIntervalMs"] = "1" } });
        // The remaining values are the defaults: no security, anonymous, a 5000 ms connect
        // timeout, root i=84, auto-browse on and server certificates not auto-accepted.
        Assert.Equal(("None", "Anonymous", 5000, 100, 250, "i=84", true, false), (defaults.SecurityMode, defaults.AuthMode, defaults.ConnectTimeoutMs, defaults.PollIntervalMs, defaults.ReconnectIntervalMs, defaults.RootNodeId, defaults.AutoBrowse, defaults.AutoAcceptServerCertificate));
        Assert.Empty(defaults.NamespaceIndexesFilter);

        // Node ids may be given as objects with Id and ValueType. The filter text "2; 3,x" splits
        // on ";" and ",", trims the parts and drops "x", and "0" turns auto-browse off.
        var json = OpcUaSourceOptions.From(new SourceDto { Settings = { ["opcua.nodesJson"] = "[{\"Id\":\"ns=2;s=A\",\"ValueType\":\"Double\"}]", ["namespaceFilter"] = "2; 3,x", ["opcua.autoBrowse"] = "0" } });
        Assert.Equal(["ns=2;s=A"], json.SelectedNodeIds);
        Assert.Equal((SourceValueType.Double, false), (json.SelectedNodes[0].ValueType, json.AutoBrowse));
        Assert.Equal([2, 3], json.NamespaceIndexesFilter.Order().Select(n => (int)n));
        // A plain string array keeps its order.
        Assert.Equal(["ns=2;s=A", "i=2259"], OpcUaSourceOptions.From(new SourceDto { Settings = { ["opcua.nodesJson"] = "[\"ns=2;s=A\",\"i=2259\"]" } }).SelectedNodeIds);
        // Comma-separated text that is not JSON is also accepted as a node list under the
        // unprefixed key.
        Assert.Equal(["i=2258", "i=2259"], OpcUaSourceOptions.From(new SourceDto { Settings = { ["nodesJson"] = "i=2258, i=2259" } }).SelectedNodeIds);
    }
}
