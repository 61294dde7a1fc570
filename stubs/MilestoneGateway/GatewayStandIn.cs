// Stand-in for the Milestone XProtect API gateway (the video management server is not rebuilt):
// plain HTTP on 127.0.0.1 with token login (password grant), the REST lists the Milestone part
// reads, event and alarm triggers (kept for checks; a triggered event is also pushed), and the
// event WebSocket (startSession, addSubscription, getState with the last event pushed per type
// and source; pushes events to subscribers).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MilestoneGateway.StandIn;

public sealed class GatewayStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _username, _password;
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new();
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _subscribers = new();
    /// <summary>The last event pushed per event type and source: what getState answers.</summary>
    private readonly ConcurrentDictionary<string, JsonObject> _states = new();

    private GatewayStandIn(WebApplication app, int port, string username, string password) => (_app, Port, _username, _password) = (app, port, username, password);

    public int Port { get; }
    public ConcurrentQueue<JsonObject> TriggeredEvents { get; } = new();
    public ConcurrentQueue<JsonObject> TriggeredAlarms { get; } = new();
    public int GetStateRequests;

    public static readonly Guid Camera = new("2f1c0a55-6f2e-4c7b-9d3a-0a1b2c3d4e5f");
    public static readonly Guid MotionEvent = new("6eb95dd6-7ccc-4bce-99f8-af0d0b582d77");

    private readonly Dictionary<string, object[]> _lists = new()
    {
        ["cameras"] = [new { id = Camera.ToString(), name = "Gate Camera", isEnabled = true, connectionState = "Connected", description = "North gate" }],
        ["alarms"] = [new { id = Guid.NewGuid().ToString(), localId = 7, source = $"cameras/{Camera}", name = "Intrusion", message = "Fence breach", tag = "", time = DateTime.UtcNow, lastUpdatedTime = DateTime.UtcNow }],
        ["eventTypes"] = [new { id = MotionEvent.ToString(), name = "MotionStarted", displayName = "Motion Started", generatorType = "System" }],
        ["analyticsEvents"] = [new { id = "a1b2c3d4-0000-0000-0000-000000000001", name = "LoiteringDetected", displayName = "Loitering", generatorType = "Analytics" }],
        ["alarmPriorities"] = [new { id = "p1", level = 1, name = "High" }, new { id = "p2", level = 2, name = "Medium" }],
        ["alarmStates"] = [new { id = "s1", level = 1, name = "New" }, new { id = "s4", level = 4, name = "Closed" }],
        ["alarmCategories"] = [new { id = "c1", level = 1, name = "Security" }],
    };

    public static async Task<GatewayStandIn> StartAsync(int port, string username = "operator", string password = "secret")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var gateway = new GatewayStandIn(app, port, username, password);
        app.UseWebSockets();
        app.MapPost("/API/IDP/connect/token", gateway.Token);
        app.MapGet("/api/rest/v1/{resource}", (HttpRequest r, string resource) =>
            !gateway.Authorized(r) ? Results.Unauthorized() : gateway._lists.TryGetValue(resource, out var list) ? Results.Json(new { array = list }) : Results.NotFound());
        app.MapPost("/api/rest/v1/events", gateway.TriggerEventAsync);
        app.MapPost("/api/rest/v1/alarms", async (HttpRequest r) =>
        {
            if (!gateway.Authorized(r)) return Results.Unauthorized();
            gateway.TriggeredAlarms.Enqueue((await JsonNode.ParseAsync(r.Body))!.AsObject());
            return Results.Created("/api/rest/v1/alarms", null);
        });
        app.Map("/api/ws/events/v1", gateway.EventsSocketAsync);
        await app.StartAsync();
        return gateway;
    }

    private IResult Token(HttpRequest request)
    {
        var form = request.Form;
        if (form["grant_type"] != "password" || form["username"] != _username || form["password"] != _password)
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
        _tokens[token] = DateTime.UtcNow.AddHours(1);
        return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
    }

    private bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && _tokens.TryGetValue(h[7..], out var until) && until > DateTime.UtcNow;

    private async Task<IResult> TriggerEventAsync(HttpRequest request)
    {
        if (!Authorized(request)) return Results.Unauthorized();
        var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
        TriggeredEvents.Enqueue(body);
        await PushEventAsync((string?)body["type"] ?? "", (string?)body["source"] ?? "", "triggered by REST");
        return Results.Accepted();
    }

    /// <summary>Sends an event, with the data given, to every subscribed WebSocket.</summary>
    public async Task PushEventAsync(string type, string source, string message, Dictionary<string, string>? data = null)
    {
        var evt = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["type"] = type, ["source"] = source, ["time"] = DateTime.UtcNow.ToString("O"), ["message"] = message };
        if (data != null) evt["data"] = JsonSerializer.SerializeToNode(data);
        _states[$"{type}|{source}"] = evt;
        var payload = Encoding.UTF8.GetBytes(new JsonObject { ["events"] = new JsonArray(evt.DeepClone()) }.ToJsonString());
        foreach (var (socket, gate) in _subscribers)
        {
            await gate.WaitAsync();
            try { await socket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { _subscribers.TryRemove(socket, out _); }
            finally { gate.Release(); }
        }
    }

    private async Task EventsSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        if (!Authorized(context.Request)) { context.Response.StatusCode = 401; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var gate = new SemaphoreSlim(1, 1);
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var command = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count))!;
                var reply = new JsonObject { ["commandId"] = (int?)command["commandId"], ["status"] = 200 };
                switch ((string?)command["command"])
                {
                    case "startSession": reply["status"] = 201; reply["sessionId"] = Guid.NewGuid().ToString(); break;
                    case "addSubscription": _subscribers[socket] = gate; reply["status"] = 201; break;
                    case "getState":
                        Interlocked.Increment(ref GetStateRequests);
                        reply["states"] = new JsonArray(_states.Values.Select(e => e.DeepClone()).ToArray());
                        break;
                    default: reply["status"] = 400; break;
                }
                await gate.WaitAsync();
                try { await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { gate.Release(); }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally { _subscribers.TryRemove(socket, out _); }
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
