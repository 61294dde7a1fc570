/*
 * Starts a Python Modbus device script on a free loopback port for each test instance, then drives
 * the Modbus client source through the host. Each test upserts the same "plc" source with the
 * shared point list, waits for Connected, and checks polled values, adapter reads and writes,
 * browsing or the editor save path. The device process is the shared state: the constructor starts
 * it, the reconnect test kills and replaces it, and DisposeAsync kills whichever process is
 * current after the base cleanup.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Modbus;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>Part 005, Modbus TCP, run through the host against Debian's pymodbus on 127.0.0.1.</summary>
public sealed class ModbusTests : HostTests
{
    /// <summary>
    /// Picked once per instance; the device script gets it as its argument and Upsert uses it
    /// unless a test passes another port.
    /// </summary>
    private readonly int _port;
    /// <summary>
    /// Not readonly because the reconnect test swaps in a freshly started process on the same port.
    /// </summary>
    private Process _device;

    public ModbusTests()
    {
        _port = TestHost.FreeTcpPort();
        _device = StartDevice();
    }

    private Process StartDevice()
    {
        // Standard error is redirected so that a script that dies on start-up can report why.
        var device = Process.Start(new ProcessStartInfo("/usr/bin/python3", [Path.Combine(AppContext.BaseDirectory, "modbus_device.py"), $"{_port}"]) { RedirectStandardError = true })!;
        // The probe yields an empty string once a loopback connect succeeds and null while it is
        // refused. If the process has already exited, its standard error is thrown instead of
        // waiting on.
        TestHost.WaitFor(() =>
        {
            using var probe = new TcpClient();
            try { probe.Connect(IPAddress.Loopback, _port); return ""; }
            catch (SocketException) { return device.HasExited ? throw new InvalidOperationException(device.StandardError.ReadToEnd()) : null; }
        });
        return device;
    }

    /// <summary>
    /// One point per area. "out" has Write access only, so it is never polled and cannot be read,
    /// while "hr5" is left read-only here yet is still written through Direct Access.
    /// </summary>
    private static readonly ModbusPointDto[] Points =
    [
        new() { Id = "c0", Name = "Coil 0", Area = ModbusPointArea.Coils, Address = 0, Access = SourceItemAccess.ReadWrite },
        new() { Id = "di0", Name = "Input 0", Area = ModbusPointArea.DiscreteInputs, Address = 0 },
        new() { Id = "hr1", Name = "Register 1", Area = ModbusPointArea.HoldingRegisters, Address = 1, Access = SourceItemAccess.ReadWrite },
        new() { Id = "hr5", Name = "Register 5", Area = ModbusPointArea.HoldingRegisters, Address = 5 },
        new() { Id = "ir2", Name = "Input register 2", Area = ModbusPointArea.InputRegisters, Address = 2 },
        new() { Id = "out", Name = "Write only", Area = ModbusPointArea.HoldingRegisters, Address = 9, Access = SourceItemAccess.Write },
    ];

    /// <summary>
    /// Poll and reconnect intervals of 250 and 300 ms keep the waits short. The point list travels
    /// as a JSON string setting, and the type parameter lets a test use another spelling of the
    /// source type id.
    /// </summary>
    private Task<ISourceAdapter> Upsert(int? port = null, string type = "norrelio.plugin.modbusclient") => _host.UpsertAsync(new SourceDto
    {
        Name = "plc", SourceType = type, HostOrUrl = "127.0.0.1", Port = port ?? _port,
        Settings = { ["modbus.pollIntervalMs"] = "250", ["modbus.reconnectIntervalMs"] = "300", ["modbus.pointsJson"] = JsonSerializer.Serialize(Points) },
    });

    [Fact]
    public async Task Polls_every_readable_point_and_reconnects()
    {
        await Upsert();
        _host.WaitForState("plc", SourceConnectionState.Connected);
        Assert.Equal(false, _host.WaitForValue("plc", "c0").Value.BoolValue);
        Assert.Equal(true, _host.WaitForValue("plc", "di0").Value.BoolValue);
        Assert.Equal(9, _host.WaitForValue("plc", "ir2").Value.Int32Value);
        // The write-only point never produces a value, which shows that polling skips it.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId == "out");

        _device.Kill();
        // Awaiting the exit frees the port before the replacement process binds it again.
        await _device.WaitForExitAsync();
        // The source must notice the lost device and report Faulted before the restart.
        _host.WaitForState("plc", SourceConnectionState.Faulted);
        _device = StartDevice();
        _host.WaitForState("plc", SourceConnectionState.Connected, 2);
    }

    [Fact]
    public async Task Reads_and_writes_with_read_back_go_to_the_device()
    {
        var adapter = await Upsert();
        _host.WaitForState("plc", SourceConnectionState.Connected);
        Assert.Equal(9, (await adapter.ReadAsync(new SourceReadRequest { ItemId = "ir2" })).ItemValue!.Value.Int32Value);
        // A read of the write-only point fails instead of returning a value.
        Assert.False((await adapter.ReadAsync(new SourceReadRequest { ItemId = "out" })).Success);

        // With ConfirmReadBack the result carries the device's value after the write, and -42
        // coming back shows the register round-trips as a signed Int32.
        var register = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "hr1", Value = SourceValueData.FromInt32(-42), ConfirmReadBack = true });
        Assert.Equal(-42, register.ReadBackValue!.Value.Int32Value);
        var coil = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "c0", Value = SourceValueData.FromBool(true), ConfirmReadBack = true });
        Assert.Equal(true, coil.ReadBackValue!.Value.BoolValue);
        // Input registers are read-only, so this write is refused.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ir2", Value = SourceValueData.FromInt32(1) })).Success);
    }

    [Fact]
    public async Task Direct_access_writes_coils_and_holding_registers_only()
    {
        var adapter = await Upsert();
        _host.WaitForState("plc", SourceConnectionState.Connected);
        // Direct Access takes a JSON object that names the area, the address and the value instead
        // of a configured point.
        var write = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Direct Access", Value = SourceValueData.FromJson("{\"Type\":\"Holding Register\",\"Address\":5,\"Value\":77}") });
        Assert.True(write.Success, write.Error);
        // Reading through the "hr5" point confirms that the direct write reached address 5.
        Assert.Equal(77, (await adapter.ReadAsync(new SourceReadRequest { ItemId = "hr5" })).ItemValue!.Value.Int32Value);
        // The item id has no space and the area is spelled "Input registers". The error still
        // names the area as read-only, so the request got past item and area parsing.
        var refused = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "DirectAccess", Value = SourceValueData.FromJson("{\"Type\":\"Input registers\",\"Address\":5,\"Value\":1}") });
        Assert.Contains("read-only", refused.Error);
    }

    [Fact]
    public async Task Browse_types_the_areas_and_test_connects()
    {
        // The mixed-case type id still resolves to the Modbus plugin.
        var adapter = await Upsert(type: "Norrelio.Plugin.ModbusClient");
        var catalog = (await adapter.BrowseCatalogAsync(false))!.Items.ToDictionary(i => i.Id);
        // Coils and discrete inputs are typed Bool, and input registers Int32.
        Assert.Equal((SourceValueType.Bool, SourceValueType.Bool, SourceValueType.Int32), (catalog["c0"].ValueType, catalog["di0"].ValueType, catalog["ir2"].ValueType));
        Assert.Contains("Direct Access", catalog.Keys);
        Assert.True((await adapter.TestConnectionAsync()).Success);
        // Re-upserting "plc" on port 1, where nothing listens, makes the connection test fail.
        Assert.False((await (await Upsert(1)).TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task Editor_save_upserts_the_source_with_its_points()
    {
        // A null existing source gives an editor for a new source with default values.
        var vm = (ModbusSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.modbusclient").CreateEditorViewModel(_host.Host, null)!;
        Assert.Equal("New Modbus Source", vm.Name);
        // GetPoint turns the edit model into a DTO whose Id is point.Id, which is the key the
        // value is later looked up by.
        var point = new ModbusPointEditViewModel(null) { Area = ModbusPointArea.InputRegisters, Address = 1 };
        vm.Points.Add(point.GetPoint());
        (vm.Name, vm.Port, vm.PollInterval) = ("plc", _port, 250);
        await vm.SaveCommand.ExecuteAsync(null);
        // Input register 1 on the device reads 8.
        Assert.Equal(8, _host.WaitForValue("plc", point.Id).Value.Int32Value);
    }

    public override async Task DisposeAsync()
    {
        // The host is cleaned up before the device it talks to is killed.
        await base.DisposeAsync();
        _device.Kill();
    }
}
