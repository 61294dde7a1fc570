using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using HexagonLidar.StandIn;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>Part 002, Hexagon lidar over gRPC, run through the host against the lidar stand-in on 127.0.0.1.</summary>
public sealed class HexagonLidarTests : HostTests
{
    private readonly int _port = TestHost.FreeTcpPort();
    private LidarStandIn? _lidar;

    /// <summary>
    /// A ReconnectIntervalMs of 300 makes the adapter retry often enough that the reconnect test
    /// sees repeated Error and Connected states within TestHost.WaitFor's 10 second limit.
    /// </summary>
    private Task<ISourceAdapter> Upsert(string password = "secret") => _host.UpsertAsync(new SourceDto
    {
        Name = "lidar", SourceType = "norrelio.plugin.hexagonlidar", HostOrUrl = "127.0.0.1", Port = _port,
        Settings = { ["hexagon.username"] = "admin", ["hexagon.password"] = password, ["ReconnectIntervalMs"] = "300" },
    });

    [Fact]
    public async Task Logs_in_and_publishes_zone_alarms_and_detected_objects()
    {
        _lidar = await LidarStandIn.StartAsync(_port);
        var adapter = await Upsert();
        Assert.True((await adapter.TestConnectionAsync()).Success);
        _host.WaitForState("lidar", SourceConnectionState.Connected);
        // The zone alarm arrives as a JSON string and is compared as exact text, so the property
        // order and spelling of the payload matter.
        Assert.Equal("{\"id\":\"0\",\"zone_id\":\"zone-1\",\"action\":\"Add\"}", _host.WaitForValue("lidar", "ZoneAlarm_0").Value.JsonValue);
        var obj = JsonDocument.Parse(_host.WaitForValue("lidar", "DetectedObject_obj-0").Value.JsonValue!).RootElement;
        Assert.Equal(("ObjectIntruder", 42, "Human"), (obj.GetProperty("type").GetString(), obj.GetProperty("points_count").GetInt32(), obj.GetProperty("ai_detected_class").GetString()));
        Assert.Equal([0.6f, 0.4f, 1.8f], obj.GetProperty("extent").EnumerateArray().Select(e => e.GetSingle()));
        Assert.Equal(3, obj.GetProperty("velocity").GetArrayLength());
    }

    [Fact]
    public async Task A_wrong_password_is_refused()
    {
        _lidar = await LidarStandIn.StartAsync(_port);
        var adapter = await Upsert("wrong");
        // A count of 2 waits for a second Error, which shows that a retry with the wrong password
        // also failed. The next line then confirms that no Connected state was ever recorded.
        _host.WaitForState("lidar", SourceConnectionState.Error, 2);
        Assert.DoesNotContain(_host.States, s => s.State == SourceConnectionState.Connected);
        Assert.Empty(_host.Values);
        Assert.StartsWith("Unauthenticated", (await adapter.TestConnectionAsync()).Error);
        await _lidar.DisposeAsync();
        _lidar = null;
        Assert.StartsWith("Unavailable", (await adapter.TestConnectionAsync()).Error);
    }

    [Fact]
    public async Task Dropped_streams_and_a_lost_device_are_reconnected_and_stop_shows_stopped()
    {
        _lidar = await LidarStandIn.StartAsync(_port);
        var adapter = await Upsert();
        _host.WaitForValue("lidar", "ZoneAlarm_0");
        _lidar.DropStreams();
        var dropped = DateTimeOffset.UtcNow;
        // Only a ZoneAlarm_0 stamped more than 100 ms after the drop counts. This shows the stream
        // was reopened, rather than matching a value already in the queue.
        _host.WaitForValue("lidar", "ZoneAlarm_0", v => v.Timestamp > dropped.AddMilliseconds(100));

        // One stream failing while the other runs on is seen at once, and both are reconnected.
        _lidar.FailDetectedObjects();
        _host.WaitForState("lidar", SourceConnectionState.Error);
        var failed = DateTimeOffset.UtcNow;
        // A DetectedObject value stamped after the failure proves that this stream came back too.
        _host.WaitForValue("lidar", "DetectedObject_obj-0", v => v.Timestamp > failed);

        await _lidar.DisposeAsync();
        // The count covers every Error recorded since the source started, including the one after
        // the stream failure. The second Error therefore comes from losing the device.
        _host.WaitForState("lidar", SourceConnectionState.Error, 2);
        _lidar = await LidarStandIn.StartAsync(_port);
        _host.WaitForState("lidar", SourceConnectionState.Connected, 3);

        await adapter.StopAsync();
        // ConnectionState is read as soon as StopAsync completes, so Stopped must already be set
        // by then.
        Assert.Equal(SourceConnectionState.Stopped, adapter.ConnectionState);
    }

    [Fact]
    public async Task Editor_save_upserts_the_lidar_source()
    {
        _lidar = await LidarStandIn.StartAsync(_port);
        // The editor comes from the plugin registered for the lidar source type. The cast throws
        // if that plugin returns a different editor type.
        var vm = (HexagonLidarSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.hexagonlidar").CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.Port, vm.Username, vm.Password) = ("lidar", _port, "admin", "secret");
        await vm.SaveCommand.ExecuteAsync(null);
        _host.WaitForValue("lidar", "ZoneAlarm_1");
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (_lidar != null) await _lidar.DisposeAsync();
    }
}
