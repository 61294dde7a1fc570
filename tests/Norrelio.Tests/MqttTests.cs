/*
 * Runs an in-process MQTTnet broker on a free loopback port and drives the MQTT source through the
 * host. Each test starts the broker with the endpoint and checks it needs, upserts the "mqtt"
 * source with the shared topic list, and then either injects messages as a "device" client or
 * inspects what the source published. Every publish the broker intercepts is queued in _published,
 * so write tests can wait for a message on a given topic. DisposeAsync runs the base cleanup
 * before disposing the broker.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Mqtt;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>Part 006, MQTT, run through the host against an MQTTnet broker on 127.0.0.1.</summary>
public sealed class MqttTests : HostTests
{
    /// <summary>
    /// Fixed for the instance so the broker can be stopped and started again on the same port.
    /// </summary>
    private readonly int _port = TestHost.FreeTcpPort();
    /// <summary>
    /// Null until StartBroker runs; Inject and the reconnect test need it started.
    /// </summary>
    private MqttServer? _broker;
    /// <summary>
    /// A concurrent queue, because the broker's intercept handler adds to it while the test thread
    /// searches it.
    /// </summary>
    private readonly ConcurrentQueue<MqttApplicationMessage> _published = new();


    /// <summary>
    /// Without a certificate the broker uses a plain default endpoint on _port. With one, the
    /// default endpoint is removed and a TLS endpoint takes that port, accepting a client
    /// certificate only when its subject is exactly "CN=panel". When a password is given, any
    /// connection that sends a different one is rejected; the username is not checked.
    /// </summary>
    private async Task StartBroker(X509Certificate2? serverCert = null, string? password = null)
    {
        var factory = new MqttServerFactory();
        var builder = factory.CreateServerOptionsBuilder();
        builder = serverCert == null
            ? builder.WithDefaultEndpoint().WithDefaultEndpointPort(_port)
            : builder.WithoutDefaultEndpoint().WithEncryptedEndpoint().WithEncryptedEndpointPort(_port).WithEncryptionCertificate(serverCert)
                .WithClientCertificate((_, cert, _, _) => cert?.Subject == "CN=panel");
        _broker = factory.CreateMqttServer(builder.Build());
        _broker.ValidatingConnectionAsync += e =>
        {
            if (password != null && e.Password != password) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        // Records the publishes the broker intercepts, so the write tests can see the topic,
        // payload, QoS and retain flag the source sent.
        _broker.InterceptingPublishAsync += e => { _published.Enqueue(e.ApplicationMessage); return Task.CompletedTask; };
        await _broker.StartAsync();
    }

    /// <summary>
    /// Publishes from inside the broker under the client id "device", so no second client
    /// connection is needed.
    /// </summary>
    private Task Inject(string topic, string payload) =>
        _broker!.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()) { SenderClientId = "device" });

    /// <summary>
    /// "plant/+/temp" matches exactly one level between plant and temp. "site/doc/#" also matches
    /// "site/doc" itself, following MQTT wildcard rules. "cmd" is publish-only with QoS 1 and
    /// retain.
    /// </summary>
    private static readonly MqttTopicDto[] Topics =
    [
        new() { Id = "temp", Topic = "plant/+/temp", ValueType = SourceValueType.Double },
        new() { Id = "flag", Topic = "site/flag", ValueType = SourceValueType.Bool },
        new() { Id = "big", Topic = "site/big", ValueType = SourceValueType.Int64 },
        new() { Id = "doc", Topic = "site/doc/#", ValueType = SourceValueType.Json },
        new() { Id = "cmd", Topic = "plant/cmd", Subscribe = false, Publish = true, QoS = 1, Retain = true, ValueType = SourceValueType.Int32 },
    ];

    /// <summary>
    /// Extra settings are added or override the defaults. The host can be changed because the TLS
    /// test must connect by a name that matches the server certificate.
    /// </summary>
    private Task<ISourceAdapter> Upsert(Dictionary<string, string>? extra = null, string host = "127.0.0.1")
    {
        var source = new SourceDto
        {
            Name = "mqtt", SourceType = "norrelio.plugin.mqtt", HostOrUrl = host, Port = _port,
            Settings = { ["mqtt.reconnectIntervalMs"] = "300", ["mqtt.topicsJson"] = JsonSerializer.Serialize(Topics) },
        };
        // An empty sequence stands in for a missing dictionary, so the loop needs no null check.
        foreach (var (k, v) in extra ?? []) source.Settings[k] = v;
        return _host.UpsertAsync(source);
    }

    [Fact]
    public async Task Subscribed_topics_publish_typed_values_and_the_source_reconnects()
    {
        await StartBroker();
        await Upsert();
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        // Gives the subscriptions time to be in place after Connected; a non-retained message
        // injected before the subscription exists is not delivered to the source.
        await Task.Delay(300);
        await Inject("plant/a/temp", "21.5");
        // Two levels sit between plant and temp, so "+" does not match. That is why temp keeps
        // 21.5 and exactly one temp value is recorded.
        await Inject("plant/a/b/temp", "99");
        await Inject("site/flag", "true");
        // 5000000000 is above the Int32 range, so the value only fits the Int64 type set for this
        // topic.
        await Inject("site/big", "5000000000");
        // Matches "site/doc/#" through the parent-level rule; the payload is kept as its JSON
        // text.
        await Inject("site/doc", "{\"a\":1}");
        Assert.Equal(21.5, _host.WaitForValue("mqtt", "temp").Value.DoubleValue);
        Assert.Equal(true, _host.WaitForValue("mqtt", "flag").Value.BoolValue);
        Assert.Equal(5000000000L, _host.WaitForValue("mqtt", "big").Value.Int64Value);
        Assert.Equal("{\"a\":1}", _host.WaitForValue("mqtt", "doc").Value.JsonValue);
        Assert.Single(_host.Values, v => v.Value.ItemId == "temp");

        // Stopping and restarting the broker drops the session, and the source must connect again
        // using its 300 ms reconnect interval.
        await _broker!.StopAsync();
        await _broker.StartAsync();
        _host.WaitForState("mqtt", SourceConnectionState.Connected, 2);
    }

    [Fact]
    public async Task Writes_publish_to_the_topic_or_by_direct_access_with_qos_and_retain()
    {
        await StartBroker();
        var adapter = await Upsert();
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "cmd", Value = SourceValueData.FromInt32(5) })).Success);
        var sent = TestHost.WaitFor(() => _published.FirstOrDefault(m => m.Topic == "plant/cmd"));
        // QoS 1 arrives as AtLeastOnce and the retain flag is set, both taken from the topic
        // configuration. The Int32 value 5 is sent as the text "5".
        Assert.Equal(("5", MqttQualityOfServiceLevel.AtLeastOnce, true), (sent.ConvertPayloadToString(), sent.QualityOfServiceLevel, sent.Retain));

        // Direct Access names the topic itself; the object payload is published as compact JSON,
        // and QoS 2 maps to ExactlyOnce.
        var direct = SourceValueData.FromJson("{\"Topic\":\"any/where\",\"Payload\":{\"x\":1},\"QoS\":2,\"Retain\":false}");
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Direct Access", Value = direct })).Success);
        sent = TestHost.WaitFor(() => _published.FirstOrDefault(m => m.Topic == "any/where"));
        Assert.Equal(("{\"x\":1}", MqttQualityOfServiceLevel.ExactlyOnce, false), (sent.ConvertPayloadToString(), sent.QualityOfServiceLevel, sent.Retain));
        // "temp" is a subscribed topic without Publish, and a write to it is refused.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "temp", Value = SourceValueData.FromString("1") })).Success);
    }

    [Fact]
    public async Task Read_and_browse_answer_from_the_topics()
    {
        await StartBroker();
        var adapter = await Upsert();
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        await Task.Delay(300);
        await Inject("plant/b/temp", "7");
        _host.WaitForValue("mqtt", "temp");
        // The read returns the last received payload "7", parsed as the topic's Double type.
        Assert.Equal(7.0, (await adapter.ReadAsync(new SourceReadRequest { ItemId = "temp" })).ItemValue!.Value.DoubleValue);
        var catalog = await adapter.BrowseCatalogAsync(false);
        // The catalog holds each configured topic id plus Direct Access; sorting by ordinal
        // comparison makes the order fixed before comparing.
        Assert.Equal(["Direct Access", "big", "cmd", "doc", "flag", "temp"], catalog!.Items.Select(i => i.Id).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Test_connection_leaves_the_live_session_connected()
    {
        await StartBroker();
        var adapter = await Upsert();
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        Assert.True((await adapter.TestConnectionAsync()).Success);
        // Leaves time for any state change caused by the test connection to show up. Afterwards
        // the broker must still see exactly one client, the live session.
        await Task.Delay(500);
        Assert.DoesNotContain(_host.States, s => s.State == SourceConnectionState.Error);
        Assert.Single(await _broker!.GetClientsAsync());
    }

    [Fact]
    public async Task Username_and_password_are_checked_by_the_broker()
    {
        await StartBroker(password: "secret");
        // "mqtt.topicsJson" is overridden with an empty list, so only the authentication matters
        // here.
        var settings = new Dictionary<string, string> { ["mqtt.authMode"] = "UsernamePassword", ["mqtt.username"] = "u", ["mqtt.password"] = "wrong", ["mqtt.topicsJson"] = "[]" };
        Assert.False((await (await Upsert(settings)).TestConnectionAsync()).Success);
        // The rejected source must end in Error without ever having reported Connected.
        _host.WaitForState("mqtt", SourceConnectionState.Error);
        Assert.DoesNotContain(_host.States, s => s.State == SourceConnectionState.Connected);
        settings["mqtt.password"] = "secret";
        // Upserting the same name again with the right password replaces the failing source, which
        // then connects.
        await Upsert(settings);
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
    }

    [Fact]
    public async Task Tls_with_a_client_certificate_connects_to_a_trusted_broker()
    {
        await using var ca = await TestCa.StartAsync();
        // The server certificate is issued for localhost, and the client certificate carries the
        // subject the broker's callback requires.
        using var server = ca.Issue("CN=localhost", "localhost");
        using var client = ca.Issue("CN=panel");
        // The source loads its client certificate from a password-protected PFX file path, so the
        // certificate is exported to a temporary file and deleted at the end.
        var pfx = Path.GetTempFileName();
        await File.WriteAllBytesAsync(pfx, client.Export(X509ContentType.Pfx, "pw"));
        await StartBroker(server);
        // The host is "localhost" so the name matches the server certificate.
        await Upsert(new() { ["mqtt.useTls"] = "true", ["mqtt.authMode"] = "ClientCertificate", ["mqtt.clientCertPath"] = pfx, ["mqtt.clientCertPassword"] = "pw" }, "localhost");
        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        File.Delete(pfx);
    }

    [Fact]
    public async Task Editor_save_upserts_the_source_with_its_topics()
    {
        await StartBroker();
        var vm = (MqttSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.mqtt").CreateEditorViewModel(_host.Host, null)!;
        // The value type is given as a string, and GetTopic produces a DTO carrying the edit
        // model's Id, which is used to look up the value.
        var topic = new MqttTopicEditViewModel { Name = "Temp", Topic = "plant/+/temp", ValueTypeString = "Double" };
        vm.Topics.Add(topic.GetTopic());
        (vm.Name, vm.Host, vm.Port) = ("mqtt", "127.0.0.1", _port);
        await vm.SaveCommand.ExecuteAsync(null);

        _host.WaitForState("mqtt", SourceConnectionState.Connected);
        await Task.Delay(300);
        await Inject("plant/x/temp", "3.5");
        // "plant/x/temp" matches the wildcard topic saved through the editor.
        Assert.Equal(3.5, _host.WaitForValue("mqtt", topic.Id).Value.DoubleValue);
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _broker?.Dispose();
    }
}
