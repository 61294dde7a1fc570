using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElviZo.Logging;
using ElviZo.Milestone.Models;

namespace TalmeDor.Sources.Milestone;

/// <summary>
/// The gateway's event WebSocket (api/ws/events/v1): starts a session, subscribes to every event
/// and raises each pushed event; getState asks for the current states, which come back as events.
/// </summary>
public sealed class MilestoneWebSocketClient : IDisposable
{
    private readonly Uri _uri;
    private readonly string _token;
    private readonly IAviLogger _log;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _receiveCts;
    private int _commandId;

    /// <summary>A base URL without a scheme is taken as https.</summary>
    public MilestoneWebSocketClient(string baseUrl, string token, IAviLogger log)
    {
        var http = MilestoneConnectionOptions.GatewayUri(baseUrl, true);
        _uri = new Uri(new UriBuilder(http) { Scheme = http.Scheme == "https" ? "wss" : "ws" }.Uri, "api/ws/events/v1");
        _token = token;
        _log = log;
    }

    public event Action<MilestoneEvent>? OnEventReceived;

    public bool IsConnected => _socket.State == WebSocketState.Open;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // A ClientWebSocket's options cannot change once it has connected, and it connects only
        // once, so reconnecting needs a new client.
        _socket.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
        await _socket.ConnectAsync(_uri, ct).ConfigureAwait(false);
        // Command ids rise with each message. Interlocked keeps them unique when getState is sent
        // at the same time.
        await SendAsync(new { command = "startSession", commandId = Interlocked.Increment(ref _commandId), sessionId = "", eventId = "" }, ct).ConfigureAwait(false);
        await SendAsync(new
        {
            command = "addSubscription",
            commandId = Interlocked.Increment(ref _commandId),
            filters = new[] { new MilestoneWsFilter { ResourceTypes = new() { "*" }, SourceIds = new() { "*" }, EventTypes = new() { "*" } } },
        }, ct).ConfigureAwait(false);
        _receiveCts = new CancellationTokenSource();
        // The loop runs on a pool thread, so OnEventReceived handlers run there, and a slow
        // handler delays reading further messages.
        _ = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
        _log.Info("Milestone.WS", $"Subscribed to events at {_uri}.");
    }

    public Task SendGetStateAsync(CancellationToken ct) =>
        SendAsync(new { command = "getState", commandId = Interlocked.Increment(ref _commandId) }, ct);

    public async Task DisconnectAsync()
    {
        _receiveCts?.Cancel();
        if (_socket.State == WebSocketState.Open)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The close handshake waits at most 2 s. A failed or timed-out close aborts the
            // socket.
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { _socket.Abort(); }
        }
    }

    private async Task SendAsync(object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // ClientWebSocket allows only one send at a time, so sends are serialised.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        // Frames are gathered until EndOfMessage, so messages larger than the 16 KB buffer are
        // joined before decoding.
        var message = new List<byte>();
        try
        {
            while (!ct.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                if (!result.EndOfMessage) continue;
                // Decoding only whole messages keeps a UTF-8 character that is split across frames
                // intact.
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.Clear();
                foreach (var evt in ParseEvents(text)) OnEventReceived?.Invoke(evt);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            _log.Warn("Milestone.WS", $"Event socket closed: {ex.Message}");
        }
        finally
        {
            // Open or CloseReceived here means the loop stopped without completing a close, so the
            // socket is aborted.
            if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived) _socket.Abort();
        }
    }

    /// <summary>The events of a pushed message ("events") or a getState answer ("states").</summary>
    public static List<MilestoneEvent> ParseEvents(string json)
    {
        var list = new List<MilestoneEvent>();
        using var doc = JsonDocument.Parse(json);
        foreach (var name in new[] { "events", "states" })
        {
            // A message with neither array yields no events.
            if (!doc.RootElement.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) continue;
            foreach (var e in array.EnumerateArray())
            {
                // Missing or non-string properties read as empty text.
                string Text(string property) => e.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
                // A "cameras/" prefix is stripped ignoring case, so "cameras/12" gives SourceId
                // "12", the bare id form CameraPath accepts. A missing or unparsable time falls
                // back to the receive time.
                var source = Text("source");
                var evt = new MilestoneEvent
                {
                    Id = Text("id"),
                    Type = Text("type"),
                    SourceId = source.StartsWith("cameras/", StringComparison.OrdinalIgnoreCase) ? source["cameras/".Length..] : source,
                    SourceName = Text("sourceName"),
                    Timestamp = DateTime.TryParse(Text("time"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.UtcNow,
                    Message = Text("message"),
                };
                // String data values are kept as text, and others keep their raw JSON, e.g. 5
                // becomes "5". Metadata stays unset when there is no data object.
                if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    evt.Metadata = new Dictionary<string, string>();
                    foreach (var p in data.EnumerateObject())
                        evt.Metadata[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
                }
                list.Add(evt);
            }
        }
        return list;
    }

    public void Dispose()
    {
        _receiveCts?.Cancel();
        _socket.Dispose();
        _sendLock.Dispose();
    }
}
