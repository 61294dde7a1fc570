/*
 * Tests the SNMP agent and walker sources against the net-snmp command-line tools. Run starts a
 * tool and returns its exit code and combined output, which the tests match as text. Agent and
 * Walker build the sources from fixed points and add v3 settings through the With extension at the
 * end of the file. The agent listens on a free UDP port per test instance. The editor tests save
 * through the view models' SaveCommand and then load definitions back to check round trips.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// Parts 013 (SNMP agent, queried by the net-snmp tools) and 014 (SNMP walker, against snmpd on
/// 127.0.0.1:11161 started by .ci/test), run through the host.
/// </summary>
public sealed class SnmpTests : HostTests
{
    /// <summary>
    /// The agent listens on this port; the walker targets the fixed snmpd port unless another is
    /// passed.
    /// </summary>
    private readonly int _port = FreeUdpPort();

    private static int FreeUdpPort()
    {
        // Binding to port 0 makes the OS assign a free port, which is read back before the socket
        // is disposed.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    private static (int Exit, string Output) Run(string tool, string args)
    {
        // The flags -t 2 -r 0 give each request 2 s and no retry, so an unanswered request soon
        // prints "Timeout"; -On prints numeric OIDs, which the assertions compare against.
        using var process = Process.Start(new ProcessStartInfo(tool, $"-t 2 -r 0 -On {args}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Error output is appended to standard output, so messages such as Timeout or noSuchName
        // can be matched in one string.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Three points under one enterprise subtree; level allows only reads from outside, which the
    /// notWritable check relies on.
    /// </summary>
    private static readonly SnmpPointDto[] AgentPoints =
    [
        new() { Id = "temp", Name = "Temperature", Oid = ".1.3.6.1.4.1.9999.1.2.0", ValueType = SourceValueType.Int32, Persistent = false },
        new() { Id = "label", Name = "Label", Oid = ".1.3.6.1.4.1.9999.1.1.0", ValueType = SourceValueType.String, Persistent = false },
        new() { Id = "level", Name = "Level", Oid = ".1.3.6.1.4.1.9999.1.3.0", ValueType = SourceValueType.Double, Persistent = false, ExternalAccess = SourceItemAccess.Read },
    ];

    /// <summary>
    /// A trapPort of 0 gives an empty destination list, and each v3 pair is stored under the
    /// snmp.agent.v3. prefix.
    /// </summary>
    private Task<ISourceAdapter> Agent(string version, int trapPort = 0, params (string Key, string Value)[] v3) => _host.UpsertAsync(new SourceDto
    {
        Name = "agent", SourceType = "norrelio.plugin.snmpagent", Port = _port,
        Settings =
        {
            ["snmp.agent.version"] = version, ["snmp.agent.readCommunity"] = "public", ["snmp.agent.writeCommunity"] = "private",
            ["snmp.agent.pointsJson"] = JsonSerializer.Serialize(AgentPoints),
            ["snmp.agent.trapDestinationsJson"] = trapPort == 0 ? "[]" : JsonSerializer.Serialize(new[] { new SnmpTrapDestinationDto { IpAddress = "127.0.0.1", Port = trapPort, Community = "public" } }),
        },
    }.With(v3.Select(p => ("snmp.agent.v3." + p.Key, p.Value))));

    [Fact]
    public async Task The_agent_serves_its_points_and_the_system_group_in_walk_order()
    {
        var agent = await Agent("V2c");
        // Values written through the host are what SNMP clients read.
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "temp", Value = SourceValueData.FromInt32(-5) });
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "level", Value = SourceValueData.FromDouble(7) });
        var (exit, walk) = Run("snmpwalk", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1");
        Assert.Equal(0, exit);
        var lines = walk.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.Contains("No more variables")).ToArray();
        // The walk yields sysDescr, sysObjectID and sysUpTime first, then the points in OID order
        // (label, temp, level) rather than their configured order.
        Assert.Equal([".1.3.6.1.2.1.1.1.0", ".1.3.6.1.2.1.1.2.0", ".1.3.6.1.2.1.1.3.0", ".1.3.6.1.4.1.9999.1.1.0", ".1.3.6.1.4.1.9999.1.2.0", ".1.3.6.1.4.1.9999.1.3.0"], lines.Select(l => l.Split(' ')[0]));
        Assert.Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: -5", lines);
        // The Double point is served as a Gauge32, here 7.
        Assert.Contains(".1.3.6.1.4.1.9999.1.3.0 = Gauge32: 7", lines);
        // sysObjectID names the enterprise subtree the points live under.
        Assert.Contains(".1.3.6.1.2.1.1.2.0 = OID: .1.3.6.1.4.1.9999.1", lines);
        Assert.Contains(".1.3.6.1.2.1.1.1.0 = STRING:", walk);
        // A GETBULK with no non-repeaters and two repetitions after sysObjectID reaches sysUpTime,
        // shown as Timeticks.
        Assert.Contains("Timeticks:", Run("snmpbulkget", $"-v2c -c public -Cn0 -Cr2 127.0.0.1:{_port} .1.3.6.1.2.1.1.2.0").Output);
    }

    [Fact]
    public async Task The_agent_takes_sets_from_the_write_community_only()
    {
        var agent = await Agent("V2c");
        // A SET with the write community succeeds and reaches the host as the label's value.
        Assert.Equal(0, Run("snmpset", $"-v2c -c private 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0 s hello").Exit);
        Assert.Equal("hello", _host.WaitForValue("agent", "label").Value.StringValue);
        // A SET with the read community and a GET with an unknown community get no reply at all,
        // hence Timeout.
        Assert.Contains("Timeout", Run("snmpset", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0 s nope").Output);
        Assert.Contains("Timeout", Run("snmpget", $"-v2c -c wrong 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        // A SET on the read-only point gives notWritable, and an unknown OID gives No Such Object.
        Assert.Contains("notWritable", Run("snmpset", $"-v2c -c private 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.3.0 u 9").Output);
        Assert.Contains("No Such Object", Run("snmpget", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.9.0").Output);

        // Without a write community of its own the agent takes no SET, not even with "private".
        agent.Definition.Settings.Remove("snmp.agent.writeCommunity");
        // The same definition object, changed in place, is upserted again to apply the removal.
        await _host.UpsertAsync(agent.Definition);
        Assert.Contains("Timeout", Run("snmpset", $"-v2c -c private 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0 s nope").Output);
    }

    [Fact]
    public async Task A_v1_agent_answers_v1_only()
    {
        var agent = await Agent("V1");
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "label", Value = SourceValueData.FromString("v1") });
        Assert.Contains(".1.3.6.1.4.1.9999.1.1.0 = STRING: \"v1\"", Run("snmpget", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        // GETNEXT after label returns temp, still 0 because nothing wrote it.
        Assert.Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: 0", Run("snmpgetnext", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        // In v1 an unknown object is reported as the error noSuchName.
        Assert.Contains("noSuchName", Run("snmpget", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.9.0").Output);
        // A v2c request gets no answer from a v1 agent.
        Assert.Contains("Timeout", Run("snmpget", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
    }

    [Fact]
    public async Task The_agent_sends_a_trap_when_a_point_changes()
    {
        var trapPort = FreeUdpPort();
        var conf = Path.GetTempFileName();
        File.WriteAllText(conf, "disableAuthorization yes\n");
        // snmptrapd runs in the foreground, logging to stdout with numeric OIDs and reading only
        // the temporary config, which turns authorization off so any trap is logged.
        using var trapd = Process.Start(new ProcessStartInfo("snmptrapd", $"-f -Lo -On -C -c {conf} udp:127.0.0.1:{trapPort}") { RedirectStandardOutput = true })!;
        var received = new System.Text.StringBuilder();
        trapd.OutputDataReceived += (_, e) => { lock (received) received.AppendLine(e.Data); };
        trapd.BeginOutputReadLine();
        var agent = await Agent("V2c", trapPort);
        // The pause gives the agent time to start before the change that should produce a trap.
        await Task.Delay(500);
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "temp", Value = SourceValueData.FromInt32(42) });
        TestHost.WaitFor(() => { lock (received) return received.ToString().Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: 42") ? "" : null; });
        // Besides the new value, the trap carries snmpTrapOID.0 naming the enterprise subtree.
        lock (received) Assert.Contains(".1.3.6.1.6.3.1.1.4.1.0 = OID: .1.3.6.1.4.1.9999", received.ToString());
        trapd.Kill();
        File.Delete(conf);
    }

    [Theory]
    [InlineData("SHA1", "SHA", "AES128", "AES")]
    [InlineData("SHA256", "SHA-256", "AES256", "AES-256")]
    [InlineData("MD5", "MD5", "DES", "DES")]
    public async Task A_v3_agent_answers_authenticated_encrypted_requests_and_refuses_a_wrong_password(string auth, string authArg, string priv, string privArg)
    {
        await Agent("V3", 0, ("username", "alice"), ("authProtocol", auth), ("authPassword", "authpass123"), ("privProtocol", priv), ("privPassword", "privpass123"));
        // The agent's protocol names differ from the net-snmp flags, so each row pairs them, e.g.
        // SHA1 with SHA and AES256 with AES-256.
        var user = $"-v3 -l authPriv -u alice -a {authArg} -x {privArg} -X privpass123";
        Assert.Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: 0", Run("snmpget", $"{user} -A authpass123 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.2.0").Output);
        // A wrong authentication password fails with Authentication failure.
        Assert.Contains("Authentication failure", Run("snmpget", $"{user} -A wrongpass123 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.2.0").Output);
    }

    [Fact]
    public async Task A_v3_agent_answers_authNoPriv_walks_at_its_users_level()
    {
        await Agent("V3", 0, ("username", "bob"), ("authProtocol", "MD5"), ("authPassword", "authpass123"));
        var walk = Run("snmpwalk", $"-v3 -l authNoPriv -u bob -a MD5 -A authpass123 127.0.0.1:{_port} .1.3.6.1.2.1.1").Output;
        Assert.Contains(".1.3.6.1.2.1.1.3.0 = Timeticks:", walk);
        // User bob has authentication only, and a request at noAuthNoPriv is refused with
        // Unsupported security level.
        Assert.Contains("Unsupported security level", Run("snmpget", $"-v3 -l noAuthNoPriv -u bob 127.0.0.1:{_port} .1.3.6.1.2.1.1.1.0").Output);
    }

    [Fact]
    public async Task Editors_save_and_load_the_v3_settings()
    {
        var agentDefinition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.snmpagent");
        var vm = (SnmpSourceEditorViewModel)agentDefinition.CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.Port, vm.Version, vm.Username, vm.AuthProtocol, vm.AuthPassword, vm.PrivProtocol, vm.PrivPassword) =
            ("agent", _port, SnmpVersion.V3, "carol", SnmpAuthProtocol.SHA256, "authpass123", SnmpPrivProtocol.AES128, "privpass123");
        // GetPoint turns the point editor into a DTO; no Id is set.
        vm.Points.Add(new SnmpPointEditViewModel { Oid = ".1.3.6.1.4.1.9999.5.0", ValueType = SourceValueType.Int32, Persistent = false }.GetPoint());
        await vm.SaveCommand.ExecuteAsync(null);
        // AES128 in the editor matches the plain AES flag of net-snmp.
        Assert.Contains("INTEGER: 0", Run("snmpget", $"-v3 -l authPriv -u carol -a SHA-256 -A authpass123 -x AES -X privpass123 127.0.0.1:{_port} .1.3.6.1.4.1.9999.5.0").Output);
        // Passing the saved definition loads it back, and the v3 fields must come out as saved.
        var loaded = (SnmpSourceEditorViewModel)agentDefinition.CreateEditorViewModel(_host.Host, _host.Host.Sources.GetDefinitions().Single())!;
        Assert.Equal((SnmpVersion.V3, "carol", SnmpAuthProtocol.SHA256, SnmpPrivProtocol.AES128), (loaded.Version, loaded.Username, loaded.AuthProtocol, loaded.PrivProtocol));

        var walkerDefinition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.snmpwalker");
        var walkerVm = (SnmpWalkerSourceEditorViewModel)walkerDefinition.CreateEditorViewModel(_host.Host, null)!;
        (walkerVm.Name, walkerVm.Host, walkerVm.Port, walkerVm.Version, walkerVm.Username, walkerVm.AuthProtocol, walkerVm.AuthPassword) =
            ("walker", "127.0.0.1", 11161, SnmpVersion.V3, "authuser", SnmpAuthProtocol.MD5, "authpass123");
        walkerVm.Points.Add(new SnmpPointDto { Id = "name", Oid = ".1.3.6.1.2.1.1.5.0", ValueType = SourceValueType.String });
        await walkerVm.SaveCommand.ExecuteAsync(null);
        // The walker saved by its editor reaches snmpd and publishes the name point.
        _host.WaitForValue("walker", "name");
        var walkerSource = _host.Host.Sources.GetDefinitions().Single(d => d.SourceType == "norrelio.plugin.snmpwalker");
        // Reloading the walker's definition returns the saved v3 user name.
        Assert.Equal("authuser", ((SnmpWalkerSourceEditorViewModel)walkerDefinition.CreateEditorViewModel(_host.Host, walkerSource)!).Username);
    }

    [Fact]
    public async Task The_oid_picker_keeps_its_ticks_when_the_filter_changes()
    {
        var walker = await Walker();
        // The OID is preselected with a leading dot, while the selection lists OIDs without one.
        var picker = new SnmpOidSelectionViewModel(_host.Host.Ipc, walker.Definition, [".1.3.6.1.2.1.1.5.0"]);
        await picker.LoadDataAsync();
        Assert.Equal("", picker.ErrorMessage);
        string[] Selected() => picker.SelectedItems.Select(i => i.Oid).Order().ToArray();

        picker.FilterText = "sysLocation";
        picker.DisplayedItems.Single().IsSelected = true;
        picker.FilterText = "sysDescr";
        // Ticking sysLocation under one filter and then changing the filter keeps both it and the
        // preselected sysName, though neither is shown.
        Assert.Equal(["1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.6.0"], Selected());

        // A preselected item hidden by the filter leaves the selection when it is removed.
        picker.UnselectItemCommand.Execute(picker.SelectedItems.Single(i => i.Oid == "1.3.6.1.2.1.1.5.0"));
        picker.FilterText = "";
        // Clearing the filter does not bring the removed item back.
        Assert.Equal(["1.3.6.1.2.1.1.6.0"], Selected());
    }

    [Theory]
    [InlineData("walkuser", "SHA1", "AES128")]
    [InlineData("authuser", "MD5", "None")]
    public async Task The_walker_polls_and_walks_snmpd_over_v3(string user, string auth, string priv)
    {
        var walker = await Walker(11161, ("username", user), ("authProtocol", auth), ("authPassword", "authpass123"), ("privProtocol", priv), ("privPassword", "privpass123"));
        // Over each v3 setup, the walker both polls a value and walks for its catalog.
        Assert.StartsWith("Linux", _host.WaitForValue("walker", "descr").Value.StringValue);
        Assert.Contains((await walker.BrowseCatalogAsync(true))!.Items, i => i.DisplayName == "sysUpTime");
    }

    /// <summary>
    /// Four points are polled every 500 ms with a 1 s timeout. Passing v3 pairs switches the walker
    /// to V3 and stores them under snmp.walker.v3.; otherwise it uses the v2c communities.
    /// </summary>
    private Task<ISourceAdapter> Walker(int port = 11161, params (string Key, string Value)[] v3) => _host.UpsertAsync(new SourceDto
    {
        Name = "walker", SourceType = "norrelio.plugin.snmpwalker", HostOrUrl = "127.0.0.1", Port = port,
        Settings =
        {
            ["snmp.walker.readCommunity"] = "public", ["snmp.walker.writeCommunity"] = "private",
            ["snmp.walker.pollInterval"] = "500", ["snmp.walker.timeout"] = "1000",
            ["snmp.walker.pointsJson"] = JsonSerializer.Serialize(new[]
            {
                new SnmpPointDto { Id = "descr", Oid = ".1.3.6.1.2.1.1.1.0", ValueType = SourceValueType.String, InternalAccess = SourceItemAccess.Read },
                new SnmpPointDto { Id = "lastChange", Oid = ".1.3.6.1.2.1.1.8.0", ValueType = SourceValueType.Int32 },
                new SnmpPointDto { Id = "counter", Oid = ".1.3.6.1.2.1.1.9.1.4.1", ValueType = SourceValueType.Double },
                new SnmpPointDto { Id = "location", Oid = ".1.3.6.1.2.1.1.6.0", ValueType = SourceValueType.String },
            }),
            ["snmp.walker.version"] = v3.Length > 0 ? "V3" : "V2c",
        },
    }.With(v3.Select(p => ("snmp.walker.v3." + p.Key, p.Value))));

    [Fact]
    public async Task The_walker_polls_typed_values_and_large_counters_stay_positive()
    {
        await Walker();
        Assert.StartsWith("Linux", _host.WaitForValue("walker", "descr").Value.StringValue);
        // The value 3000000000 is above the Int32 range; though the point is configured Int32, it
        // arrives as a positive Int64.
        Assert.Equal(3000000000L, _host.WaitForValue("walker", "lastChange").Value.Int64Value);
        // 4000000000 read as Double stays positive as well.
        Assert.Equal(4000000000d, _host.WaitForValue("walker", "counter").Value.DoubleValue);
    }

    [Fact]
    public async Task The_walker_walks_for_its_catalog_sets_and_tests()
    {
        var walker = await Walker();
        var configured = (await walker.BrowseCatalogAsync(false))!.Items;
        // descr is read-only, while location sets no access and comes out ReadWrite.
        Assert.Equal((SourceItemAccess.Read, SourceItemAccess.ReadWrite), (configured.Single(i => i.Id == "descr").Access, configured.Single(i => i.Id == "location").Access));
        var catalog = (await walker.BrowseCatalogAsync(true))!.Items;
        // Walk entries carry symbolic display names and numeric paths without a leading dot.
        Assert.Contains(catalog, i => i.DisplayName == "sysDescr" && i.Path == "1.3.6.1.2.1.1.1.0");
        // The object at .1.3.6.1.2.1.1.8.0 is typed Int64 in the walked catalog.
        Assert.Equal(SourceValueType.Int64, catalog.Single(i => i.Path == "1.3.6.1.2.1.1.8.0").ValueType);
        Assert.True((await walker.WriteAsync(new SourceWriteRequest { ItemId = "location", Value = SourceValueData.FromString("Lab 3") })).Success);
        // A write through the walker is a SET on snmpd, confirmed by an independent snmpget.
        Assert.Contains("STRING: \"Lab 3\"", Run("snmpget", "-v2c -c public 127.0.0.1:11161 .1.3.6.1.2.1.1.6.0").Output);
        Assert.True((await walker.TestConnectionAsync()).Success);
        // A walker pointed at the agent's port, where nothing answers in this test, fails its
        // connection test.
        Assert.False((await (await Walker(_port)).TestConnectionAsync()).Success);
    }
}

internal static class SourceSettings
{
    /// <summary>
    /// Adds settings to a definition, overwriting equal keys, and returns the same instance so it
    /// can follow an object initializer.
    /// </summary>
    public static SourceDto With(this SourceDto source, IEnumerable<(string Key, string Value)> settings)
    {
        foreach (var (key, value) in settings) source.Settings[key] = value;
        return source;
    }
}
