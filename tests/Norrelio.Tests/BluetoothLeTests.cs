using System.Text.Json;
using Bluetooth.StandIn;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.BluetoothLe.Contracts;
using Norrelio.Plugin.BluetoothLe.Frontend.ViewModels;
using TalmeDor.Sources.Abstractions;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Norrelio.Tests;

/// <summary>Part 017, Bluetooth LE, run through the host on the Bluetooth stand-in's simulated peripherals.</summary>
public sealed class BluetoothLeTests : HostTests
{
    private static readonly Guid Service = new("0000aaaa-0000-1000-8000-00805f9b34fb");
    private static readonly Guid Reading = new("0000aa01-0000-1000-8000-00805f9b34fb");
    private static readonly Guid Control = new("0000aa02-0000-1000-8000-00805f9b34fb");
    private readonly SimulatedCharacteristic _reading = new(Reading, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, [1, 0, 0, 0]);
    private readonly SimulatedCharacteristic _control = new(Control, GattCharacteristicProperties.Read | GattCharacteristicProperties.Write, [0, 0]);
    private readonly SimulatedPeripheral _device;
    private readonly string _mac;

    public BluetoothLeTests()
    {
        // Each test instance gets its own peripheral address in the shared simulator. Next(1, …)
        // is never 0, so the low bytes are never all zero.
        var address = 0x10_00_00_00_00_00UL + (ulong)Random.Shared.Next(1, int.MaxValue);
        // On a little-endian machine GetBytes puts the low byte first. Take(6) keeps the six
        // address bytes and Reverse puts the most significant first, so 0x10_00_00_00_00_2A
        // becomes "10:00:00:00:00:2A".
        _mac = string.Join(':', BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("X2")));
        _device = new SimulatedPeripheral(address, "Test Sensor", -40, [new SimulatedService(Service, [_reading, _control])]);
        // The simulator is static and shared, so DisposeAsync removes this device again.
        BleSimulator.Add(_device);
    }

    private static BlePointDto Point(string id, Guid characteristic, string access, string type) =>
        new() { Id = id, Name = id, ServiceUuid = Service.ToString(), CharacteristicUuid = characteristic.ToString(), AccessMode = access, DataType = type };

    /// <summary>
    /// A reconnect interval of 1 second keeps the reconnect within the 2-unit waits of the
    /// lost-device test.
    /// </summary>
    private Task<ISourceAdapter> Upsert(params BlePointDto[] points) => _host.UpsertAsync(new SourceDto
    {
        Name = "ble", SourceType = "norrelio.plugin.bluetoothble",
        Settings = { ["DeviceAddress"] = _mac, ["ReconnectIntervalSeconds"] = "1", ["ble.pointsJson"] = JsonSerializer.Serialize(points) },
    });

    [Fact]
    public async Task A_scan_lists_devices_by_mac_and_a_device_lists_its_characteristics()
    {
        var scan = await _host.SendAsync<BrowseSourceCatalogResponse>(IpcCommand.BrowseSourceCatalog,
            new BrowseSourceCatalogRequest { Source = new SourceDto { SourceType = "norrelio.plugin.bluetoothble" }, ForceRefresh = true });
        Assert.Contains(scan.Catalog!.Items, i => i.Id == _mac && i.DisplayName.Contains("Test Sensor"));

        var source = new SourceDto { SourceType = "norrelio.plugin.bluetoothble", Settings = { ["DeviceAddress"] = _mac } };
        var gatt = await _host.SendAsync<BrowseSourceCatalogResponse>(IpcCommand.BrowseSourceCatalog, new BrowseSourceCatalogRequest { Source = source, ForceRefresh = true });
        Assert.Equal([Reading.ToString("D"), Control.ToString("D")], gatt.Catalog!.Items.Select(i => i.Id));
        Assert.Equal("True", gatt.Catalog.Items[0].Metadata["CanNotify"]);

        var test = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = source });
        Assert.Contains("Test Sensor", test.Detail);
        source.Settings["DeviceAddress"] = "00:00:00:00:00:01";
        Assert.False((await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = source })).Success);
    }

    [Fact]
    public async Task Notifications_are_published_reads_refresh_and_a_lost_device_reconnects()
    {
        var adapter = await Upsert(Point("reading", Reading, "Notify", "Int32"), Point("control", Control, "Write", "UInt16"));
        _host.WaitForState("ble", SourceConnectionState.Connected);
        // The adapter must have subscribed before Notify. Otherwise the notification has no
        // listener and WaitForValue never sees it.
        TestHost.WaitFor(() => _reading.Subscribed ? "" : null);
        _reading.Notify(BitConverter.GetBytes(1234));
        Assert.Equal(1234, _host.WaitForValue("ble", "reading").Value.Int32Value);
        // The refresh returns both points, including the write-only control point.
        Assert.Equal(2, (await adapter.RefreshValuesAsync(null))!.Values.Count);

        _device.InRange = false;
        // Taking the device out of range must move the source back to Connecting. Bringing it back
        // in range must reach Connected again within the short wait.
        _host.WaitForState("ble", SourceConnectionState.Connecting, 2);
        _device.InRange = true;
        _host.WaitForState("ble", SourceConnectionState.Connected, 2);
        Assert.True((await adapter.TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task A_write_sets_the_characteristic_in_the_points_format()
    {
        var adapter = await Upsert(Point("control", Control, "Write", "UInt16"));
        _host.WaitForState("ble", SourceConnectionState.Connected);
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "control", Value = SourceValueData.FromInt32(258) })).Success);
        // 258 is 0x0102, and UInt16 is written low byte first, giving { 2, 1 }.
        Assert.Equal(new byte[] { 2, 1 }, _control.Value);
        // A string value is converted to the point's UInt16 before writing.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "control", Value = SourceValueData.FromString("1234") })).Success);
        Assert.Equal(BitConverter.GetBytes((ushort)1234), _control.Value);
        // An item id with no point gives a failed result, not an exception.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "nope", Value = SourceValueData.FromInt32(1) })).Success);
    }

    [Theory]
    [InlineData("Int16", new byte[] { 0x34, 0x08 }, "2100")]
    [InlineData("Int32BE", new byte[] { 0, 0, 1, 2 }, "258")]
    [InlineData("UInt32BE", new byte[] { 0xFF, 0, 0, 1 }, "4278190081")]
    [InlineData("Hex", new byte[] { 0x16, 0xFF }, "16FF")]
    [InlineData("Float", new byte[] { 0, 0, 0xC0, 0x3F }, "1.5")]
    [InlineData("String", new byte[] { 0x6F, 0x6B }, "ok")]
    public async Task Notifications_are_parsed_by_the_points_data_type(string type, byte[] payload, string expected)
    {
        await Upsert(Point("reading", Reading, "Notify", type));
        TestHost.WaitFor(() => _reading.Subscribed ? "" : null);
        _reading.Notify(payload);
        var value = _host.WaitForValue("ble", "reading").Value;
        // The invariant culture keeps "1.5" from depending on the machine's decimal separator.
        Assert.Equal(expected, Convert.ToString(value.ToObject(), System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task Editor_save_upserts_the_device_with_its_points()
    {
        // Passing null creates the editor for a new source.
        var vm = (BleSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.bluetoothble").CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.DeviceAddress, vm.ReconnectIntervalSeconds) = ("ble", _mac, 1);
        vm.Points.Add(new BlePointEditViewModel { Name = "reading", ServiceUuid = Service.ToString(), CharacteristicUuid = Reading.ToString(), DataType = "Int32" }.GetPoint());
        await vm.SaveCommand.ExecuteAsync(null);
        _host.WaitForState("ble", SourceConnectionState.Connected);
        TestHost.WaitFor(() => _reading.Subscribed ? "" : null);
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        // The host is disposed first, so the adapter stops before its device leaves the simulator.
        BleSimulator.Remove(_device);
    }
}
