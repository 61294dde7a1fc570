/*
 * Starts a CameraStandIn on a free loopback port and drives the ONVIF source through the host,
 * covering reachability and restart, snapshots, PTZ moves, reboot with credentials, the command
 * catalog and its payload checks, and the editor round trip. The Camera helper starts the camera,
 * upserts the "camera" source with admin credentials and waits for Connected. The Write helper
 * sends a JSON-serialized payload to a command item. _camera keeps the running camera so tests can
 * inspect its position, presets, reboot count and snapshot.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.Onvif.Frontend;
using OnvifCamera.StandIn;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>Part 007, ONVIF camera, run through the host against the camera stand-in on 127.0.0.1.</summary>
public sealed class OnvifTests : HostTests
{
    private readonly int _port = TestHost.FreeTcpPort();
    /// <summary>
    /// Null before the camera starts, and again after a test disposes it itself, so DisposeAsync
    /// does not dispose it twice.
    /// </summary>
    private CameraStandIn? _camera;

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (_camera != null) await _camera.DisposeAsync();
    }

    /// <summary>
    /// The address defaults to host:port without a scheme; the reachability test passes a full http
    /// URL instead, so both forms are exercised.
    /// </summary>
    private async Task<ISourceAdapter> Camera(string password = "secret", string? address = null)
    {
        _camera = await CameraStandIn.StartAsync(_port);
        var adapter = await _host.UpsertAsync(new SourceDto
        {
            Name = "camera", SourceType = "norrelio.plugin.onvif",
            Settings = { ["CameraAddress"] = address ?? $"127.0.0.1:{_port}", ["Username"] = "admin", ["Password"] = password },
        });
        _host.WaitForState("camera", SourceConnectionState.Connected);
        return adapter;
    }

    /// <summary>
    /// A null payload is sent as an empty JSON object, so every command write carries a JSON value.
    /// </summary>
    private static Task<SourceWriteResult> Write(ISourceAdapter adapter, string item, object? payload = null) =>
        adapter.WriteAsync(new SourceWriteRequest { ItemId = item, Value = SourceValueData.FromJson(JsonSerializer.Serialize(payload ?? new { })) });

    [Fact]
    public async Task Reachability_is_watched_and_a_stopped_source_starts_again()
    {
        var adapter = await Camera(address: $"http://127.0.0.1:{_port}/");
        Assert.True((await adapter.TestConnectionAsync()).Success);
        await adapter.StopAsync();
        // StopAsync moves the adapter to Disconnected right away; StartAsync brings it back to
        // Connected.
        Assert.Equal(SourceConnectionState.Disconnected, adapter.ConnectionState);
        await adapter.StartAsync();
        _host.WaitForState("camera", SourceConnectionState.Connected, 2);

        await _camera!.DisposeAsync();
        _camera = null;
        // With the camera gone the port refuses connections, and the connection test fails.
        Assert.False((await adapter.TestConnectionAsync()).Success);

        // A camera that stops answering (the connect times out) is not reported reachable while
        // the source still shows Connected.
        using var silent = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // ReuseAddress lets the socket bind the port the camera has just released.
        silent.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, _port));
        // With a backlog of 0 and no Accept call, three pending connects fill the queue, so the
        // source's own connect gets no answer and runs into its timeout.
        silent.Listen(0);
        var queued = Enumerable.Range(0, 3).Select(_ => new TcpClient()).ToList();
        foreach (var client in queued) _ = client.ConnectAsync(IPAddress.Loopback, _port);
        // The source has not yet noticed anything and still reports Connected.
        Assert.Equal(SourceConnectionState.Connected, adapter.ConnectionState);
        Assert.False((await adapter.TestConnectionAsync()).Success);
        queued.ForEach(c => c.Dispose());
    }

    [Fact]
    public async Task A_snapshot_comes_back_and_is_saved_to_a_folder()
    {
        var adapter = await Camera();
        var snapshot = await Write(adapter, "onvif:cmd:take_snapshot");
        // The snapshot bytes come back Base64-encoded in the read-back string.
        Assert.Equal(_camera!.Snapshot, Convert.FromBase64String(snapshot.ReadBackValue!.Value.StringValue!));

        var folder = Directory.CreateTempSubdirectory().FullName;
        // Save takes its fields inside a Data object and writes the image under the given file
        // name.
        var saved = await Write(adapter, "onvif:snapshot:save", new { Data = new { DestinationFolder = folder, FileName = "gate.jpg" } });
        Assert.True(saved.Success, saved.Error);
        Assert.Equal(_camera.Snapshot, File.ReadAllBytes(Path.Combine(folder, "gate.jpg")));
    }

    [Fact]
    public async Task Ptz_moves_absolute_relative_and_to_a_preset()
    {
        var adapter = await Camera();
        Assert.True((await Write(adapter, "onvif:cmd:ptz_absolute_move", new { Pan = 0.5, Tilt = 0.25, Zoom = 0.1 })).Success);
        Assert.Equal((0.5f, 0.25f, 0.1f), _camera!.Position);
        // Relative moves add to the current position: pan 0.5 - 0.25 = 0.25, while tilt and zoom
        // stay where they were.
        Assert.True((await Write(adapter, "onvif:cmd:ptz_relative_move", new { Pan = -0.25 })).Success);
        Assert.Equal((0.25f, 0.25f, 0.1f), _camera.Position);
        // An absolute move that names only Zoom keeps the current pan and tilt, giving (0.25,
        // 0.25, 0.3).
        Assert.True((await Write(adapter, "onvif:cmd:ptz_absolute_move", new { Zoom = 0.3 })).Success);
        Assert.Equal((0.25f, 0.25f, 0.3f), _camera.Position);
        Assert.True((await Write(adapter, "onvif:cmd:ptz_goto_preset", new { PresetToken = "1" })).Success);
        Assert.Equal(_camera.Presets["1"], _camera.Position);
        // An unknown preset token fails the command.
        Assert.False((await Write(adapter, "onvif:cmd:ptz_goto_preset", new { PresetToken = "none" })).Success);
    }

    [Fact]
    public async Task Reboot_reaches_the_camera_and_a_wrong_password_is_refused()
    {
        var adapter = await Camera();
        Assert.True((await Write(adapter, "onvif:cmd:reboot")).Success);
        Assert.Equal(1, _camera!.Reboots);

        // A second source with the wrong password targets the same camera; the refusal leaves the
        // reboot count at 1.
        await _host.UpsertAsync(new SourceDto { Name = "intruder", SourceType = "norrelio.plugin.onvif", Settings = { ["CameraAddress"] = $"127.0.0.1:{_port}", ["Username"] = "admin", ["Password"] = "wrong" } });
        var refused = await Write(_host.Host.Sources.Find("intruder")!, "onvif:cmd:reboot");
        Assert.Contains("not authorized", refused.Error);
        Assert.Equal(1, _camera.Reboots);
    }

    [Fact]
    public async Task The_catalog_lists_the_commands_and_payloads_are_checked()
    {
        var adapter = await Camera();
        var catalog = (await adapter.BrowseCatalogAsync(true))!;
        // The catalog lists 12 items, and goto_preset declares PresetToken as a required
        // parameter.
        Assert.Equal(12, catalog.Items.Count);
        Assert.Contains(catalog.Items, i => i.Id == "onvif:cmd:ptz_goto_preset" && i.Parameters.Any(p => p.Name == "PresetToken" && p.Required));

        Assert.Equal("DestinationFolder is required.", (await Write(adapter, "onvif:snapshot:save", new { FileName = "x.jpg" })).Error);
        // An empty Data object counts as a missing PresetToken.
        Assert.Equal("PresetToken is required.", (await Write(adapter, "onvif:cmd:ptz_goto_preset", new { Data = new { } })).Error);
        Assert.StartsWith("Unknown item", (await Write(adapter, "onvif:cmd:nope")).Error);
        // A value that is not JSON fails at parsing, before the command is looked up.
        Assert.StartsWith("Failed to parse", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "onvif:cmd:reboot", Value = SourceValueData.FromString("{not json") })).Error);
    }

    [Fact]
    public async Task The_editor_saves_the_camera_and_loads_it_back()
    {
        // Started directly because the editor, not the Camera helper, creates the source here.
        _camera = await CameraStandIn.StartAsync(_port);
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.onvif");
        var vm = (OnvifSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        (vm.CameraAddress, vm.Username, vm.Password) = ($"127.0.0.1:{_port}", "admin", "secret");
        await vm.SaveCommand.ExecuteAsync(null);
        // The editor sets no name, and the saved source is named after its camera address.
        _host.WaitForState($"ONVIF (127.0.0.1:{_port})", SourceConnectionState.Connected);

        // The only saved definition is loaded back into a new editor to check the fields
        // round-trip.
        var loaded = (OnvifSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, _host.Host.Sources.GetDefinitions().Single())!;
        Assert.Equal(($"127.0.0.1:{_port}", "admin", "secret"), (loaded.CameraAddress, loaded.Username, loaded.Password));
    }
}
