/*
 * Tests the SIA sender and receiver sources against each other and against hand-written peers on
 * loopback sockets. Receiver and Agent build the two sources on one free TCP port per test
 * instance, optionally with the same AES key. A message written to the agent's SiaMessage item
 * then reaches the receiver, which publishes its fields under notif: item ids. Other tests replace
 * one side with a raw TcpListener or TcpClient to pin down the wire format: CRC, length field, ACK
 * matching and framing on a TCP stream. The static SiaCrc, SiaEncryptor and SiaDecryptor helpers
 * are checked on their own at the end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ElviZo.Contracts.Sources;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Sia;

namespace Norrelio.Tests;

/// <summary>Parts 010 (SIA agent) and 011 (SIA receiver), talking DC-09 to each other through the host.</summary>
public sealed class SiaTests : HostTests
{
    /// <summary>
    /// The same key goes to both agent and receiver in the encrypted cases; the last test shows a
    /// different key gives different ciphertext.
    /// </summary>
    private const string Key = "0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// AssertEventReceived expects each field of this event republished as its own item: account,
    /// code, zone and text.
    /// </summary>
    private const string Event = "{\"Account\":\"1234\",\"EventCode\":\"BA\",\"Qualifier\":\"1\",\"Zone\":\"12\",\"Text\":\"door\"}";
    /// <summary>
    /// The receiver listens on this port and the agent sends to it, so each test instance has its
    /// own pair.
    /// </summary>
    private readonly int _port = TestHost.FreeTcpPort();


    /// <summary>
    /// Without a key the settings carry only the protocol; with one they also select AES128, so
    /// encryption is on exactly when a key is passed.
    /// </summary>
    private Task<ISourceAdapter> Receiver(string protocol, string? key = null) => _host.UpsertAsync(new SourceDto
    {
        Name = "arc", SourceType = "norrelio.plugin.siareceiver", Port = _port,
        Settings = key == null ? new() { ["sia.protocol"] = protocol } : new() { ["sia.protocol"] = protocol, ["sia.encryptionAlgorithm"] = "AES128", ["sia.encryptionKey"] = key },
    });

    /// <summary>
    /// The 500 ms retry interval lets the retry test see a resend within its waits; timeoutMs and
    /// queueLimit are parameters for the drop and refusal tests.
    /// </summary>
    private Task<ISourceAdapter> Agent(string protocol, string? key = null, int timeoutMs = 10000, int queueLimit = 50)
    {
        var source = new SourceDto
        {
            Name = "panel", SourceType = "norrelio.plugin.siaagent", HostOrUrl = "127.0.0.1", Port = _port,
            Settings = { ["siaAgent.protocol"] = protocol, ["siaAgent.retryIntervalMs"] = "500", ["siaAgent.messageTimeoutMs"] = $"{timeoutMs}", ["siaAgent.queueLimit"] = $"{queueLimit}" },
        };
        // Algorithm and key are added together, following the same rule as the receiver.
        if (key != null) (source.Settings["siaAgent.encryptionAlgorithm"], source.Settings["siaAgent.encryptionKey"]) = ("AES128", key);
        return _host.UpsertAsync(source);
    }

    /// <summary>
    /// Messages are written to the SiaMessage item as JSON; other item ids or non-JSON values are
    /// refused, as the queue test shows.
    /// </summary>
    private static SourceWriteRequest Message(string json = Event) => new() { ItemId = "SiaMessage", Value = SourceValueData.FromJson(json) };

    private void AssertEventReceived()
    {
        Assert.Equal("1234", _host.WaitForValue("arc", "notif:EVENT:SiaEvent:Account").Value.StringValue);
        Assert.Equal("BA", _host.WaitForValue("arc", "notif:EVENT:SiaEvent:EventCode").Value.StringValue);
        // The receiver turns the zone "12" into an Int32 item, while account, code and text stay
        // strings.
        Assert.Equal(12, _host.WaitForValue("arc", "notif:EVENT:SiaEvent:Zone").Value.Int32Value);
        Assert.Equal("door", _host.WaitForValue("arc", "notif:EVENT:SiaEvent:Text").Value.StringValue);
        // Besides the fields, a _meta:family item names the message family, here EVENT.
        Assert.Equal("EVENT", _host.WaitForValue("arc", "notif:_meta:family").Value.StringValue);
    }

    [Theory]
    [InlineData("TCP", null)]
    [InlineData("UDP", Key)]
    public async Task The_agent_delivers_a_message_that_the_receiver_publishes_and_acks(string protocol, string? key)
    {
        await Receiver(protocol, key);
        var agent = await Agent(protocol, key);
        Assert.True((await agent.WriteAsync(Message())).Success);
        // QueueCount first reads 1 while the message waits for its acknowledgement and later 0, so
        // an entry leaves the queue only once the receiver's ACK returns.
        Assert.Equal(1, _host.WaitForValue("panel", "QueueCount", v => v.Value.Int32Value == 1).Value.Int32Value);
        AssertEventReceived();
        _host.WaitForValue("panel", "QueueCount", v => v.Value.Int32Value == 0);
        // With a receiver listening, the agent's connection test succeeds.
        Assert.True((await agent.TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task The_agent_sends_standard_dc09_frames_and_takes_a_plain_ack()
    {
        // A plain receiving centre: records each frame and answers a plain "ACK" for its sequence.
        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        var frames = new ConcurrentQueue<string>();
        // The accept loop handles one frame per connection. Once the listener is stopped, the
        // accept throws and the discarded task ends.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var buffer = new byte[1024];
                var frame = Encoding.ASCII.GetString(buffer, 0, await client.GetStream().ReadAsync(buffer));
                frames.Enqueue(frame);
                // Skipping the LF and the eight header characters, the regex keeps the sequence
                // and account, e.g. 0007#1234, and builds "ACK"0007#1234[] without the '*' mark.
                var ack = Regex.Replace(frame, "^\n.{8}\"\\*?[A-Z-]+\"(\\d{4}#\\w+).*", "\"ACK\"$1[]", RegexOptions.Singleline);
                // This peer writes the ARC CRC before the length, the layout the loop below checks
                // the agent's frames for.
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"\n{SiaCrc.CalculateArc(ack):X4}{ack.Length:X4}{ack}\r"));
            }
        });
        var agent = await Agent("TCP");
        // The connection probe is itself one of the three frames counted later, and it does not
        // carry SIA-DCS.
        Assert.True((await agent.TestConnectionAsync()).Success);
        Assert.True((await agent.WriteAsync(Message())).Success);
        await Task.Delay(1500);
        // After 1.5 s the queue is empty, so a plain "ACK" without '*' was accepted for the
        // message's sequence.
        Assert.Equal(0, (await agent.RefreshValuesAsync(["QueueCount"]))!.Values.Single().Value.Int32Value);
        Assert.Single(frames, f => f.Contains("SIA-DCS"));

        // A second agent under the same name replaces the first and sends with encryption, giving
        // the third frame.
        await (await Agent("TCP", Key)).WriteAsync(Message());
        TestHost.WaitFor(() => frames.Count == 3 ? "" : null);
        listener.Stop();
        foreach (var frame in frames)
        {
            // <LF><CRC-16/ARC of the payload><0LLL, the payload's length><payload><CR>
            var payload = frame[9..^1];
            Assert.Equal($"\n{SiaCrc.CalculateArc(payload):X4}{payload.Length:X4}", frame[..9]);
        }
        // Encrypted: the identifier is marked '*' and the data and timestamp travel as hex.
        var encrypted = frames.ToArray()[2][9..^1];
        Assert.Matches("^\"\\*SIA-DCS\"\\d{4}#1234\\[[0-9A-F]+$", encrypted);
        // Decrypting the hex after '[' gives the plain data, the closing ']' and a '_', which the
        // timestamp follows.
        Assert.StartsWith("1BA12*door*]_", SiaDecryptor.Decrypt(encrypted[(encrypted.IndexOf('[') + 1)..], Key));
    }

    [Fact]
    public async Task The_agent_retries_until_acked_and_drops_a_message_past_its_timeout()
    {
        var lost = await Agent("TCP", timeoutMs: 1000);
        // Nothing listens on the port yet, so the probe fails.
        Assert.False((await lost.TestConnectionAsync()).Success);
        await lost.WriteAsync(Message("{\"Account\":\"9\",\"EventCode\":\"FA\",\"Zone\":\"1\"}"));
        await Task.Delay(2500);
        // With a 1 s message timeout, the queued message for account 9 is dropped within the 2.5 s
        // wait, leaving QueueCount at 0.
        Assert.Equal(0, (await lost.RefreshValuesAsync(["QueueCount"]))!.Values.Single().Value.Int32Value);

        var agent = await Agent("TCP");
        await agent.WriteAsync(Message());
        await Task.Delay(1200);
        // This agent keeps the default 10 s timeout, so a message written 1.2 s before the
        // receiver starts is resent and arrives.
        await Receiver("TCP");
        AssertEventReceived();
        // The dropped account-9 message never reaches the receiver, even once it is listening.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId.EndsWith(":Account") && v.Value.Value.StringValue == "9");
    }

    [Fact]
    public async Task The_queue_limit_and_duplicate_check_refuse_the_excess()
    {
        var agent = await Agent("TCP", queueLimit: 2);
        // Nothing listens during this test, so every accepted message stays queued toward the
        // limit of 2.
        Assert.True((await agent.WriteAsync(Message())).Success);
        // An identical second message is refused as a duplicate.
        Assert.False((await agent.WriteAsync(Message())).Success);
        // A message that differs only in qualifier is accepted as the second queued entry.
        Assert.True((await agent.WriteAsync(Message(Event.Replace("\"Qualifier\":\"1\"", "\"Qualifier\":\"3\"")))).Success);
        // A fourth message, differing from the first only in text, is refused.
        Assert.False((await agent.WriteAsync(Message(Event.Replace("door", "window")))).Success);
        Assert.False((await agent.WriteAsync(new SourceWriteRequest { ItemId = "Foo", Value = SourceValueData.FromInt32(1) })).Success);
        // A non-JSON value on SiaMessage is refused with this exact error text.
        Assert.Equal("JSON payload expected for SiaMessage.", (await agent.WriteAsync(new SourceWriteRequest { ItemId = "SiaMessage", Value = SourceValueData.FromString("x") })).Error);
    }

    [Fact]
    public async Task The_event_code_list_is_readable()
    {
        var agent = await Agent("TCP");
        // sia:eventCodes is a readable item whose JSON value lists code and description pairs.
        var codes = (await agent.ReadAsync(new SourceReadRequest { ItemId = "sia:eventCodes" })).ItemValue!.Value.JsonValue;
        Assert.Contains("{\"Code\":\"BA\",\"Description\":\"Burglary Alarm\"}", codes);
    }

    [Fact]
    public async Task The_receiver_acks_a_good_frame_and_ignores_a_bad_crc()
    {
        var blocker = new TcpListener(IPAddress.Any, _port);
        blocker.Start();
        var receiver = await Receiver("TCP");
        // A listener already holding the port keeps the receiver from binding, and the connection
        // test reports the failure.
        Assert.False((await receiver.TestConnectionAsync()).Success);
        blocker.Stop();
        // After the port is freed, upserting the same definition again brings the receiver up to
        // Connected.
        await _host.UpsertAsync(receiver.Definition);
        _host.WaitForState("arc", SourceConnectionState.Connected);
        Assert.True((await _host.Host.Sources.Find("arc")!.TestConnectionAsync()).Success);
        // Each part is written with a 200 ms pause so the parts arrive as separate writes. Replies
        // are then collected until the peer closes or a read waits more than a second.
        async Task<string> Send(params string[] parts)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, _port);
            foreach (var part in parts)
            {
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(part));
                await Task.Delay(200);
            }
            var buffer = new byte[256];
            var replies = new StringBuilder();
            try
            {
                // WaitAsync bounds each read to one second; the timeout, or an IOException from a
                // closed connection, ends the loop through the catch instead of failing the test.
                for (int n; (n = await client.GetStream().ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(1))) > 0; )
                    replies.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            catch (Exception e) when (e is TimeoutException or IOException) { }
            return replies.ToString();
        }
        // These frames put the length before the CRC, count the payload plus 8, and use
        // SiaCrc.Calculate rather than the ARC variant; the 31-character payload below gets length
        // 0027.
        static string Frame(string payload) => $"\n{payload.Length + 8:X4}{SiaCrc.Calculate(payload):X4}{payload}\r";
        var payload = "\"SIA-DCS\"0007#1234[1BA12*door*]";
        var frame = Frame(payload);
        var ack = "\"*ACK\"0007#1234[]";
        // The reply is "*ACK" with the same sequence and account, framed as length then CRC, where
        // the length is the ACK's own length with nothing added.
        Assert.Equal($"\n{ack.Length:X4}{SiaCrc.Calculate(ack):X4}{ack}\r", await Send(frame));
        AssertEventReceived();
        // Changing the text without updating the CRC leaves the length unchanged but breaks the
        // CRC, and the receiver drops the frame without any reply.
        Assert.Equal("", await Send(frame.Replace(payload, payload.Replace("door", "DOOR"))));

        // TCP is a stream: a frame split over two writes, and two frames in one write, are each ACKed.
        var split = Frame("\"SIA-DCS\"0008#1234[1BA13*split*]");
        // Cutting at 12 splits the frame after the LF, the eight header characters and three
        // payload characters.
        Assert.Contains("\"*ACK\"0008#1234[]", await Send(split[..12], split[12..]));
        var both = await Send(Frame("\"SIA-DCS\"0009#1234[1BA14*a*]") + Frame("\"SIA-DCS\"0010#1234[1BA15*b*]"));
        Assert.Contains("\"*ACK\"0009#1234[]", both);
        Assert.Contains("\"*ACK\"0010#1234[]", both);
    }

    [Fact]
    public async Task Editor_save_upserts_agent_and_receiver()
    {
        var receiverVm = (SiaSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.siareceiver").CreateEditorViewModel(_host.Host, null)!;
        // A new receiver editor starts with this default name and enabled.
        Assert.Equal(("New SIA Receiver", true), (receiverVm.Name, receiverVm.Enabled));
        receiverVm.Name = "arc";
        receiverVm.Port = _port;
        // Only name and port are set on either editor, so the remaining defaults of both have to
        // work together for the message below to arrive.
        await receiverVm.SaveCommand.ExecuteAsync(null);
        var agentVm = (SiaAgentSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.siaagent").CreateEditorViewModel(_host.Host, null)!;
        agentVm.Name = "panel";
        agentVm.Host = "127.0.0.1";
        agentVm.Port = _port;
        await agentVm.SaveCommand.ExecuteAsync(null);

        Assert.True((await _host.Host.Sources.Find("panel")!.WriteAsync(Message())).Success);
        AssertEventReceived();
    }

    [Fact]
    public void Crc_and_encryption_follow_their_rules()
    {
        // CRC-16/ARC gives 0xBB3D for the standard check string "123456789", and the other variant
        // gives 0x31C3.
        Assert.Equal(0x31C3, SiaCrc.Calculate("123456789"));
        Assert.Equal(0xBB3D, SiaCrc.CalculateArc("123456789"));
        var hex = SiaEncryptor.Encrypt("1BA12*door*", Key);
        Assert.Matches("^[0-9A-F]+$", hex);
        // The decrypted text can carry trailing NUL padding, which is trimmed before comparing.
        Assert.Equal("1BA12*door*", SiaDecryptor.Decrypt(hex, Key).TrimEnd('\0'));
        // A different key gives different hex, so the key takes part in the encryption.
        Assert.NotEqual(hex, SiaEncryptor.Encrypt("1BA12*door*", "other"));
    }

}
