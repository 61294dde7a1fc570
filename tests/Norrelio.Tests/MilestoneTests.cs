/*
 * Runs the Milestone source through the host against a GatewayStandIn. The constructor starts the
 * gateway synchronously on a free loopback port, and DisposeAsync stops it after the host's
 * sources. Source builds a definition with operator credentials, SSL off, a 500 ms reconnect
 * interval and any extra settings a test passes, so tests differ only in those pairs. The tests
 * cover test connection over IPC, the published lists and catalog, recovery when the gateway goes
 * away, events from the live stream and the getState poll, writes that trigger events and alarms,
 * and the editor's saved settings.
 */
using System.Text.Json;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using MilestoneGateway.StandIn;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>Part 004, Milestone XProtect, run through the host against the API gateway stand-in.</summary>
public sealed class MilestoneTests : HostTests
{
    private readonly int _port = TestHost.FreeTcpPort();
    /// <summary>
    /// Reassigned when a test restarts the gateway, so DisposeAsync always disposes the current
    /// instance.
    /// </summary>
    private GatewayStandIn _gateway = null!;

    /// <summary>
    /// A constructor cannot await, so the start is waited on synchronously before any test runs.
    /// </summary>
    public MilestoneTests() => _gateway = GatewayStandIn.StartAsync(_port).GetAwaiter().GetResult();

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await _gateway.DisposeAsync();
    }

    private SourceDto Source(string password = "secret", params (string Key, string Value)[] settings)
    {
        var source = new SourceDto
        {
            Name = "vms", SourceType = "norrelio.plugin.milestone", HostOrUrl = $"127.0.0.1:{_port}",
            Settings = { ["milestone.username"] = "operator", ["milestone.password"] = password, ["milestone.useSsl"] = "False", ["milestone.reconnectIntervalMs"] = "500" },
        };
        // Extra pairs are applied after the defaults, so a key repeated here overrides the default
        // value.
        foreach (var (key, value) in settings) source.Settings[key] = value;
        return source;
    }

    private static Task<SourceWriteResult> Write(ISourceAdapter adapter, string item, object payload) =>
        adapter.WriteAsync(new SourceWriteRequest { ItemId = item, Value = SourceValueData.FromString(JsonSerializer.Serialize(payload)) });

    [Fact]
    public async Task Test_connection_logs_in_and_a_wrong_password_fails()
    {
        // The test connection request carries an unsaved definition, so no adapter has to be
        // upserted first.
        var ok = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Source() });
        Assert.True(ok.Success);
        var wrong = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Source("nope") });
        Assert.False(wrong.Success);
    }

    [Fact]
    public async Task The_connected_source_publishes_the_lists_and_its_catalog()
    {
        var adapter = await _host.UpsertAsync(Source(settings: ("milestone.camerasIntervalMs", "1000")));
        _host.WaitForState("vms", SourceConnectionState.Connected);
        var cameras = _host.WaitForValue("vms", "milestone:cameras").Value.JsonValue!;
        Assert.Contains("Gate Camera", cameras);
        Assert.Contains("\"Medium\"", _host.WaitForValue("vms", "milestone:alarmPriorities").Value.JsonValue);
        Assert.Contains("Fence breach", _host.WaitForValue("vms", "milestone:alarms").Value.JsonValue);
        // These lists are only waited for; their contents are not checked.
        foreach (var list in new[] { "milestone:eventTypes", "milestone:alarmStates", "milestone:alarmCategories" }) _host.WaitForValue("vms", list);
        var catalog = (await adapter.BrowseCatalogAsync(false))!;
        Assert.Contains(catalog.Items, i => i.Id == "MotionStarted");
        Assert.Contains(catalog.Items, i => i.Id == "LoiteringDetected");

        // A gateway that is down shows Error until it is back, never a Connected from the old token.
        await _gateway.DisposeAsync();
        _host.WaitForState("vms", SourceConnectionState.Error);
        // Clearing the recorded states means the check after the delay sees only states from the
        // outage. The 1500 ms covers three reconnect intervals of 500 ms.
        _host.States.Clear();
        await Task.Delay(1500);
        Assert.DoesNotContain(_host.States, s => s.State == SourceConnectionState.Connected);
        _gateway = await GatewayStandIn.StartAsync(_port);
        // The new gateway listens on the same port, so the existing adapter reconnects without
        // being upserted again.
        _host.WaitForState("vms", SourceConnectionState.Connected);
    }

    [Fact]
    public async Task Live_events_and_the_get_state_poll_are_published_per_event_type()
    {
        // Pushed before the source subscribes: only the getState poll brings it.
        await _gateway.PushEventAsync(GatewayStandIn.MotionEvent.ToString(), $"cameras/{GatewayStandIn.Camera}", "earlier", new() { ["zone"] = "north" });
        // A getState poll interval of 1 second lets the poll pick up the event that was pushed
        // before the subscription.
        await _host.UpsertAsync(Source(settings: ("milestone.getStatePollIntervalSec", "1")));
        _host.WaitForValue("vms", "milestone:eventTypes");
        // First wait until the gateway has received a getState request, then wait for the event
        // value that request brought.
        TestHost.WaitFor(() => _gateway.GetStateRequests > 0 ? "" : null);
        _host.WaitForValue("vms", "notif:EVENT:MotionStarted:message", v => v.Value.StringValue == "earlier");
        // The event's extra data key zone is published as its own item under the event type.
        Assert.Equal("north", _host.WaitForValue("vms", "notif:EVENT:MotionStarted:zone").Value.StringValue);

        await _gateway.PushEventAsync(GatewayStandIn.MotionEvent.ToString(), $"cameras/{GatewayStandIn.Camera}", "motion at the gate");
        _host.WaitForValue("vms", "notif:EVENT:MotionStarted:message", v => v.Value.StringValue == "motion at the gate");
        // The source is published by the camera's display name, not by its id.
        Assert.Equal("Gate Camera", _host.WaitForValue("vms", "notif:EVENT:MotionStarted:sourceName").Value.StringValue);
        // Event state is published through the notif:EVENT items; no item ends in :state.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId.EndsWith(":state"));
    }

    [Fact]
    public async Task Events_and_alarms_are_triggered_on_the_gateway_with_camera_sources()
    {
        var adapter = await _host.UpsertAsync(Source());
        _host.WaitForState("vms", SourceConnectionState.Connected);
        // Two payload shapes are accepted, Type/Source and EventGuid/EventSourceGuid. In both, the
        // gateway receives the camera id prefixed with cameras/.
        Assert.True((await Write(adapter, "milestone:event:trigger", new { Type = GatewayStandIn.MotionEvent, Source = GatewayStandIn.Camera })).Success);
        Assert.True(_gateway.TriggeredEvents.TryDequeue(out var evt));
        Assert.Equal(($"cameras/{GatewayStandIn.Camera}", "none"), ((string?)evt!["source"], (string?)evt["datatype"]));
        Assert.True((await Write(adapter, "milestone:event:trigger", new { EventGuid = GatewayStandIn.MotionEvent, EventSourceGuid = GatewayStandIn.Camera })).Success);
        Assert.True(_gateway.TriggeredEvents.TryDequeue(out evt));
        Assert.Equal((GatewayStandIn.MotionEvent.ToString(), $"cameras/{GatewayStandIn.Camera}"), ((string?)evt!["type"], (string?)evt["source"]));

        Assert.True((await Write(adapter, "milestone:action", new { Name = "Door forced", Message = "Back door", Source = "cameras/abc", Priority = "High" })).Success);
        Assert.True((await Write(adapter, "milestone:action", new { EntityId = "def", Notes = "from a rule" })).Success);
        // The two alarm writes complete in order, so the gateway's queue holds them in that order.
        var alarms = _gateway.TriggeredAlarms.ToArray();
        Assert.Equal(("Door forced", "cameras/abc", "High"), ((string?)alarms[0]["name"], (string?)alarms[0]["source"], (string?)alarms[0]["priority"]));
        // A write with only EntityId gets the name Manual Alarm and the source cameras/ followed
        // by the id, and its Notes arrive as the message.
        Assert.Equal(("Manual Alarm", "cameras/def", "from a rule"), ((string?)alarms[1]["name"], (string?)alarms[1]["source"], (string?)alarms[1]["message"]));
        // A trigger with a Source but no event type fails.
        Assert.False((await Write(adapter, "milestone:event:trigger", new { Source = "x" })).Success);
    }

    [Fact]
    public async Task The_editor_saves_settings_the_adapter_decodes()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.milestone");
        var vm = (MilestoneSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.BaseUrl, vm.Username, vm.Password, vm.UseSsl, vm.UseWebSockets) = ("vms", $"127.0.0.1:{_port}", "operator", "secret", false, false);
        await vm.SaveCommand.ExecuteAsync(null);
        _host.WaitForState("vms", SourceConnectionState.Connected);
        _host.WaitForValue("vms", "milestone:cameras");

        var loaded = (MilestoneSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, _host.Host.Sources.GetDefinitions().Single())!;
        // The reloaded editor shows the saved address, SSL and WebSockets flags, which confirms
        // the save-and-decode round trip.
        Assert.Equal(($"127.0.0.1:{_port}", false, false), (loaded.BaseUrl, loaded.UseSsl, loaded.UseWebSockets));
    }
}
