/*
 * Drives the TCP client source type end to end through a HostTests fixture, with a loopback
 * TcpListener acting as the remote peer. Each test points a source at that listener and accepts
 * the client's connection. It then checks connection states, values published from received bytes,
 * sending through send_data by write or execute, error texts, connection testing on an unsaved
 * source, and the editor's save path. The listener binds to an OS-chosen port per test instance
 * and is stopped after the base fixture is disposed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using Norrelio.ViewModels;

namespace Norrelio.Tests;

/// <summary>Part 015, TCP client: each job through the plug-in definition, factory and adapter, against a local peer.</summary>
public sealed class TcpClientTests : HostTests
{
    private readonly TcpListener _peer = new(IPAddress.Loopback, 0);

    public TcpClientTests() => _peer.Start();

    private int PeerPort => ((IPEndPoint)_peer.LocalEndpoint).Port;

    /// <summary>
    /// Short connect and reconnect intervals (1000 ms and 200 ms) keep the retry and reconnect
    /// tests well inside their ten-second waits.
    /// </summary>
    private SourceDto Source(int port, string name = "tcp") => new()
    {
        Name = name,
        SourceType = "norrelio.plugin.tcpclient",
        HostOrUrl = "127.0.0.1",
        Port = port,
        Settings = { ["ConnectTimeoutMs"] = "1000", ["ReconnectIntervalMs"] = "200" },
    };

    /// <summary>
    /// ReadExactlyAsync completes only once count bytes have arrived and throws at end of stream.
    /// WaitAsync bounds the wait at ten seconds.
    /// </summary>
    private static async Task<byte[]> ReceiveAsync(TcpClient client, int count)
    {
        var buffer = new byte[count];
        await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return buffer;
    }

    [Fact]
    public async Task Connects_publishes_each_chunk_and_reconnects_after_the_peer_closes()
    {
        await _host.UpsertAsync(Source(PeerPort));
        // Leaving this using block disposes the accepted client, closing the connection from the
        // peer side and prompting the adapter to reconnect.
        using (var first = await _peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
        {
            _host.WaitForState("tcp", SourceConnectionState.Connected);
            // Each chunk is published twice: raw under tcp:data_received and as text under
            // tcp:last_received. In the expected text, 0x68 0x69 read as "hi", 0x16 passes
            // through, and 0xFF, outside ASCII, becomes "?".
            await first.GetStream().WriteAsync(new byte[] { 0x68, 0x69, 0x16, 0xFF });
            var bytes = _host.WaitForValue("tcp", "tcp:data_received");
            Assert.Equal(new byte[] { 0x68, 0x69, 0x16, 0xFF }, bytes.Value.ByteArrayValue);
            Assert.Equal("hi\u0016?", _host.WaitForValue("tcp", "tcp:last_received").Value.StringValue);
        }
        // A second accept on the same listener proves the client reconnected after the close. The
        // state then passes through Connecting back to Connected.
        using var second = await _peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _host.WaitForState("tcp", SourceConnectionState.Connecting);
        _host.WaitForState("tcp", SourceConnectionState.Connected, 2);
    }

    [Fact]
    public async Task Reports_an_error_and_keeps_retrying_while_the_peer_is_absent()
    {
        // The port is read while the listener runs. The listener is then stopped so that connects
        // to that port are refused.
        var port = PeerPort;
        _peer.Stop();
        await _host.UpsertAsync(Source(port));
        _host.WaitForState("tcp", SourceConnectionState.Error, 2);
        // Rebinding the same port shows the client keeps retrying after reporting Error and
        // connects once a peer appears.
        var again = new TcpListener(IPAddress.Loopback, port);
        again.Start();
        using var late = await again.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _host.WaitForState("tcp", SourceConnectionState.Connected);
        again.Stop();
    }

    [Fact]
    public async Task Write_and_exec_of_send_data_send_hex_or_text_bytes()
    {
        var adapter = await _host.UpsertAsync(Source(PeerPort));
        using var peer = await _peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _host.WaitForState("tcp", SourceConnectionState.Connected);

        // A JSON write with write_type Byte parses message as hex: "16FF 00" becomes 0x16, 0xFF,
        // 0x00, with the space ignored.
        var write = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "tcp:send_data", Value = SourceValueData.FromJson("{\"message\":\"16FF 00\",\"write_type\":\"Byte\"}") });
        Assert.True(write.Success, write.Error);
        Assert.Equal(new byte[] { 0x16, 0xFF, 0x00 }, await ReceiveAsync(peer, 3));

        // Execute takes the same fields as named parameters. With write_type String, "hi" goes out
        // as its two ASCII bytes.
        var exec = await adapter.ExecuteAsync(new SourceCommandRequest
        {
            ItemId = "tcp:send_data",
            Parameters = { ["message"] = SourceValueData.FromString("hi"), ["write_type"] = SourceValueData.FromString("String") },
        });
        Assert.True(exec.Success, exec.Error);
        Assert.Equal("hi", Encoding.ASCII.GetString(await ReceiveAsync(peer, 2)));

        // A plain (non-JSON) write is the message itself, sent as text.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "tcp:send_data", Value = SourceValueData.FromString("ok") })).Success);
        Assert.Equal("ok", Encoding.ASCII.GetString(await ReceiveAsync(peer, 2)));
    }

    [Fact]
    public async Task Send_data_errors_name_the_cause()
    {
        // Nothing listens on the port, so the client stays unconnected.
        var adapter = await _host.UpsertAsync(Source(TestHost.FreeTcpPort()));
        var notConnected = await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "tcp:send_data", Parameters = { ["message"] = SourceValueData.FromString("x") } });
        Assert.Equal("Client is not connected.", notConnected.Error);
        // tcp:last_received is readable only, so writing to it is refused by item id before any
        // connection check.
        Assert.Equal("Unknown writable item.", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "tcp:last_received", Value = SourceValueData.FromString("x") })).Error);
        // Even when not connected, payload checks report their own messages: a missing message
        // field, or JSON that is not an object.
        Assert.Equal("Parameter 'message' is missing.", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "tcp:send_data", Value = SourceValueData.FromJson("{\"write_type\":\"Byte\"}") })).Error);
        Assert.Equal("Write payload must be a JSON object.", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "tcp:send_data", Value = SourceValueData.FromJson("[1]") })).Error);
    }

    [Fact]
    public async Task Test_connection_runs_on_an_unsaved_source()
    {
        // TestSourceConnection takes the source inline. It succeeds while the listener runs, fails
        // with an error once it is stopped, and registers no adapter either way.
        var ok = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Source(PeerPort) });
        Assert.True(ok.Success);
        var port = PeerPort;
        _peer.Stop();
        var refused = await _host.SendAsync<TestSourceConnectionResponse>(IpcCommand.TestSourceConnection, new TestSourceConnectionRequest { Source = Source(port) });
        Assert.False(refused.Success);
        Assert.NotNull(refused.Error);
        Assert.Empty(_host.Host.Sources.Adapters);
    }

    [Fact]
    public async Task Editor_save_upserts_the_source_and_the_host_starts_it()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.tcpclient");
        var vm = (TcpClientSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        var saved = false;
        vm.Saved += () => saved = true;
        vm.Name = "edited";
        vm.Port = PeerPort;
        vm.TimeoutMs = 1500;
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(saved);
        using var peer = await _peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _host.WaitForState("edited", SourceConnectionState.Connected);
        var source = _host.Host.Sources.GetDefinitions().Single();
        Assert.Equal(("127.0.0.1", "1500"), (source.HostOrUrl, source.Settings["ConnectTimeoutMs"]));
    }

    /// <summary>
    /// The base fixture is disposed first, then the listener is stopped.
    /// </summary>
    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        _peer.Stop();
    }
}
