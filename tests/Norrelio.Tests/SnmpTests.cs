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
    private readonly int _port = FreeUdpPort();

    private static int FreeUdpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    private static (int Exit, string Output) Run(string tool, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, $"-t 1 -r 0 -On {args}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static readonly SnmpPointDto[] AgentPoints =
    [
        new() { Id = "temp", Name = "Temperature", Oid = ".1.3.6.1.4.1.9999.1.2.0", ValueType = SourceValueType.Int32, Persistent = false },
        new() { Id = "label", Name = "Label", Oid = ".1.3.6.1.4.1.9999.1.1.0", ValueType = SourceValueType.String, Persistent = false },
        new() { Id = "level", Name = "Level", Oid = ".1.3.6.1.4.1.9999.1.3.0", ValueType = SourceValueType.Double, Persistent = false, ExternalAccess = SourceItemAccess.Read },
    ];

    private Task<ISourceAdapter> Agent(string version, int trapPort = 0) => _host.UpsertAsync(new SourceDto
    {
        Name = "agent", SourceType = "norrelio.plugin.snmpagent", Port = _port,
        Settings =
        {
            ["snmp.agent.version"] = version, ["snmp.agent.readCommunity"] = "public", ["snmp.agent.writeCommunity"] = "private",
            ["snmp.agent.pointsJson"] = JsonSerializer.Serialize(AgentPoints),
            ["snmp.agent.trapDestinationsJson"] = trapPort == 0 ? "[]" : JsonSerializer.Serialize(new[] { new SnmpTrapDestinationDto { IpAddress = "127.0.0.1", Port = trapPort, Community = "public" } }),
        },
    });

    [Fact]
    public async Task The_agent_serves_its_points_and_the_system_group_in_walk_order()
    {
        var agent = await Agent("V2c");
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "temp", Value = SourceValueData.FromInt32(-5) });
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "level", Value = SourceValueData.FromDouble(7) });
        var (exit, walk) = Run("snmpwalk", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1");
        Assert.Equal(0, exit);
        var lines = walk.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.Contains("No more variables")).ToArray();
        Assert.Equal([".1.3.6.1.2.1.1.1.0", ".1.3.6.1.2.1.1.2.0", ".1.3.6.1.2.1.1.3.0", ".1.3.6.1.4.1.9999.1.1.0", ".1.3.6.1.4.1.9999.1.2.0", ".1.3.6.1.4.1.9999.1.3.0"], lines.Select(l => l.Split(' ')[0]));
        Assert.Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: -5", lines);
        Assert.Contains(".1.3.6.1.4.1.9999.1.3.0 = Gauge32: 7", lines);
        Assert.Contains(".1.3.6.1.2.1.1.2.0 = OID: .1.3.6.1.4.1.9999.1", lines);
        Assert.Contains(".1.3.6.1.2.1.1.1.0 = STRING:", walk);
        Assert.Contains("Timeticks:", Run("snmpbulkget", $"-v2c -c public -Cn0 -Cr2 127.0.0.1:{_port} .1.3.6.1.2.1.1.2.0").Output);
    }

    [Fact]
    public async Task The_agent_takes_sets_from_the_write_community_only()
    {
        await Agent("V2c");
        Assert.Equal(0, Run("snmpset", $"-v2c -c private 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0 s hello").Exit);
        Assert.Equal("hello", _host.WaitForValue("agent", "label").Value.StringValue);
        Assert.Contains("Timeout", Run("snmpset", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0 s nope").Output);
        Assert.Contains("Timeout", Run("snmpget", $"-v2c -c wrong 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        Assert.Contains("notWritable", Run("snmpset", $"-v2c -c private 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.3.0 u 9").Output);
        Assert.Contains("No Such Object", Run("snmpget", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.9.0").Output);
    }

    [Fact]
    public async Task A_v1_agent_answers_v1_only()
    {
        var agent = await Agent("V1");
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "label", Value = SourceValueData.FromString("v1") });
        Assert.Contains(".1.3.6.1.4.1.9999.1.1.0 = STRING: \"v1\"", Run("snmpget", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        Assert.Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: 0", Run("snmpgetnext", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
        Assert.Contains("noSuchName", Run("snmpget", $"-v1 -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.9.0").Output);
        Assert.Contains("Timeout", Run("snmpget", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.1.1.0").Output);
    }

    [Fact]
    public async Task The_agent_sends_a_trap_when_a_point_changes()
    {
        var trapPort = FreeUdpPort();
        var conf = Path.GetTempFileName();
        File.WriteAllText(conf, "disableAuthorization yes\n");
        using var trapd = Process.Start(new ProcessStartInfo("snmptrapd", $"-f -Lo -On -C -c {conf} udp:127.0.0.1:{trapPort}") { RedirectStandardOutput = true })!;
        var received = new System.Text.StringBuilder();
        trapd.OutputDataReceived += (_, e) => { lock (received) received.AppendLine(e.Data); };
        trapd.BeginOutputReadLine();
        var agent = await Agent("V2c", trapPort);
        await Task.Delay(500);
        await agent.WriteAsync(new SourceWriteRequest { ItemId = "temp", Value = SourceValueData.FromInt32(42) });
        TestHost.WaitFor(() => { lock (received) return received.ToString().Contains(".1.3.6.1.4.1.9999.1.2.0 = INTEGER: 42") ? "" : null; });
        lock (received) Assert.Contains(".1.3.6.1.6.3.1.1.4.1.0 = OID: .1.3.6.1.4.1.9999", received.ToString());
        trapd.Kill();
        File.Delete(conf);
    }

    private Task<ISourceAdapter> Walker(int port = 11161) => _host.UpsertAsync(new SourceDto
    {
        Name = "walker", SourceType = "norrelio.plugin.snmpwalker", HostOrUrl = "127.0.0.1", Port = port,
        Settings =
        {
            ["snmp.walker.version"] = "V2c", ["snmp.walker.readCommunity"] = "public", ["snmp.walker.writeCommunity"] = "private",
            ["snmp.walker.pollInterval"] = "500", ["snmp.walker.timeout"] = "1000",
            ["snmp.walker.pointsJson"] = JsonSerializer.Serialize(new[]
            {
                new SnmpPointDto { Id = "descr", Oid = ".1.3.6.1.2.1.1.1.0", ValueType = SourceValueType.String },
                new SnmpPointDto { Id = "lastChange", Oid = ".1.3.6.1.2.1.1.8.0", ValueType = SourceValueType.Int32 },
                new SnmpPointDto { Id = "counter", Oid = ".1.3.6.1.2.1.1.9.1.4.1", ValueType = SourceValueType.Double },
                new SnmpPointDto { Id = "location", Oid = ".1.3.6.1.2.1.1.6.0", ValueType = SourceValueType.String },
            }),
        },
    });

    [Fact]
    public async Task The_walker_polls_typed_values_and_large_counters_stay_positive()
    {
        await Walker();
        Assert.StartsWith("Linux", _host.WaitForValue("walker", "descr").Value.StringValue);
        Assert.Equal(3000000000L, _host.WaitForValue("walker", "lastChange").Value.Int64Value);
        Assert.Equal(4000000000d, _host.WaitForValue("walker", "counter").Value.DoubleValue);
    }

    [Fact]
    public async Task The_walker_walks_for_its_catalog_sets_and_tests()
    {
        var walker = await Walker();
        var catalog = (await walker.BrowseCatalogAsync(true))!.Items;
        Assert.Contains(catalog, i => i.DisplayName == "sysDescr" && i.Path == "1.3.6.1.2.1.1.1.0");
        Assert.Equal(SourceValueType.Int64, catalog.Single(i => i.Path == "1.3.6.1.2.1.1.8.0").ValueType);
        Assert.True((await walker.WriteAsync(new SourceWriteRequest { ItemId = "location", Value = SourceValueData.FromString("Lab 3") })).Success);
        Assert.Contains("STRING: \"Lab 3\"", Run("snmpget", "-v2c -c public 127.0.0.1:11161 .1.3.6.1.2.1.1.6.0").Output);
        Assert.True((await walker.TestConnectionAsync()).Success);
        Assert.False((await (await Walker(_port)).TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task Editors_save_an_agent_and_a_walker()
    {
        var agentVm = (SnmpSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.snmpagent").CreateEditorViewModel(_host.Host, null)!;
        (agentVm.Name, agentVm.Port, agentVm.ReadCommunity, agentVm.WriteCommunity) = ("agent", _port, "public", "private");
        agentVm.Points.Add(new SnmpPointEditViewModel { Oid = ".1.3.6.1.4.1.9999.5.0", ValueType = SourceValueType.Int32, Persistent = false }.GetPoint());
        await agentVm.SaveCommand.ExecuteAsync(null);
        Assert.Contains("INTEGER: 0", Run("snmpget", $"-v2c -c public 127.0.0.1:{_port} .1.3.6.1.4.1.9999.5.0").Output);

        var walkerVm = (SnmpWalkerSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.snmpwalker").CreateEditorViewModel(_host.Host, null)!;
        (walkerVm.Name, walkerVm.Host, walkerVm.Port, walkerVm.PollIntervalMs) = ("walker", "127.0.0.1", 11161, 500);
        walkerVm.Points.Add(new SnmpPointDto { Id = "name", Oid = ".1.3.6.1.2.1.1.5.0", ValueType = SourceValueType.String });
        await walkerVm.SaveCommand.ExecuteAsync(null);
        Assert.NotEmpty(_host.WaitForValue("walker", "name").Value.StringValue!);
    }
}
