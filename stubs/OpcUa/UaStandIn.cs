// Stand-in for an OPC UA client stack and server, which cannot be had here. Not the OPC UA binary
// protocol: the client and the server exchange one JSON object per line over TCP at the
// endpoint's host and port (opc.tcp://host:port). The server holds a small address space (a few
// folders, variables of several data types, some read-only); writes are kept and reads return
// them. Only security mode None is supported.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace OpcUa.StandIn;

public sealed class ReferenceDescription
{
    public string NodeId { get; init; } = "";
    public string BrowseName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>"Object" or "Variable".</summary>
    public string NodeClass { get; init; } = "";
}

public sealed class DataValue
{
    public object? Value { get; init; }
    /// <summary>Boolean, Int16, UInt16, Int32, UInt32, Int64, Float, Double, String or DateTime.</summary>
    public string DataType { get; init; } = "";
    public bool Writable { get; init; }
    /// <summary>"Good" or a Bad… code.</summary>
    public string StatusCode { get; init; } = "Good";
    public DateTime SourceTimestamp { get; init; }
}

public sealed class UaException(string message) : Exception(message);

/// <summary>A client session with the stand-in server.</summary>
public sealed class UaSession : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private UaSession(TcpClient tcp)
    {
        _tcp = tcp;
        var stream = tcp.GetStream();
        _reader = new StreamReader(stream, Encoding.UTF8);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public static async Task<UaSession> OpenAsync(string endpointUrl, string securityMode, string? username, string? password, int timeoutMs, CancellationToken ct)
    {
        if (!string.Equals(securityMode, "None", StringComparison.OrdinalIgnoreCase))
            throw new UaException($"Security mode '{securityMode}' is not supported by the OPC UA stand-in.");
        if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri) || uri.Scheme != "opc.tcp")
            throw new UaException($"'{endpointUrl}' is not an opc.tcp endpoint URL.");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(uri.Host, uri.Port < 0 ? 4840 : uri.Port, cts.Token);
            var session = new UaSession(tcp);
            await session.CallAsync(new JsonObject { ["op"] = "session", ["user"] = username, ["password"] = password }, cts.Token);
            return session;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            tcp.Dispose();
            throw new UaException($"Connecting to {endpointUrl} timed out after {timeoutMs} ms.");
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    public async Task<IReadOnlyList<ReferenceDescription>> BrowseAsync(string nodeId, CancellationToken ct)
    {
        var reply = await CallAsync(new JsonObject { ["op"] = "browse", ["nodeId"] = nodeId }, ct);
        return reply["references"]!.AsArray().Select(r => new ReferenceDescription
        {
            NodeId = (string)r!["nodeId"]!,
            BrowseName = (string)r["browseName"]!,
            DisplayName = (string)r["displayName"]!,
            NodeClass = (string)r["nodeClass"]!,
        }).ToList();
    }

    public async Task<IReadOnlyList<DataValue>> ReadAsync(IReadOnlyList<string> nodeIds, CancellationToken ct)
    {
        var reply = await CallAsync(new JsonObject { ["op"] = "read", ["nodeIds"] = new JsonArray(nodeIds.Select(n => (JsonNode?)n).ToArray()) }, ct);
        return reply["values"]!.AsArray().Select(v => new DataValue
        {
            StatusCode = (string)v!["status"]!,
            DataType = (string?)v["dataType"] ?? "",
            Writable = (bool?)v["writable"] ?? false,
            Value = UaServer.FromJson(v["value"], (string?)v["dataType"] ?? ""),
            SourceTimestamp = (DateTime?)v["timestamp"] ?? DateTime.UtcNow,
        }).ToList();
    }

    /// <summary>Writes the Value attribute; the value's .NET type gives its data type. Returns the status code.</summary>
    public async Task<string> WriteAsync(string nodeId, object value, CancellationToken ct)
    {
        var reply = await CallAsync(new JsonObject { ["op"] = "write", ["nodeId"] = nodeId, ["dataType"] = UaServer.DataTypeOf(value), ["value"] = UaServer.ToJson(value) }, ct);
        return (string)reply["status"]!;
    }

    private async Task<JsonNode> CallAsync(JsonObject request, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(request.ToJsonString().AsMemory(), ct);
            var line = await _reader.ReadLineAsync(ct) ?? throw new UaException("BadConnectionClosed: the server closed the connection.");
            var reply = JsonNode.Parse(line)!;
            return (string?)reply["error"] is { } error ? throw new UaException(error) : reply;
        }
        catch (IOException ex)
        {
            throw new UaException($"BadConnectionClosed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _tcp.Dispose();
}

/// <summary>The stand-in server and its address space.</summary>
public sealed class UaServer
{
    private sealed class Node
    {
        public required string Id, Name, NodeClass;
        public string DataType = "";
        public object? Value;
        public bool Writable;
        public DateTime Timestamp = DateTime.UtcNow;
        public List<Node> Children = new();
    }

    private readonly ConcurrentDictionary<string, Node> _nodes = new();
    private readonly string? _user, _password;
    private readonly List<TcpClient> _clients = new();
    private TcpListener? _listener;

    public UaServer(string? user = null, string? password = null)
    {
        _user = user;
        _password = password;
        var root = Add(null, "i=84", "Root", "Object");
        var objects = Add(root, "i=85", "Objects", "Object");
        var status = Add(Add(objects, "i=2253", "Server", "Object"), "i=2256", "ServerStatus", "Object");
        Add(status, "i=2259", "State", "Variable", "Int32", 0, false);
        var plant = Add(objects, "ns=2;s=Plant", "Plant", "Object");
        Add(plant, "ns=2;s=Plant.Temperature", "Temperature", "Variable", "Double", 21.5, true);
        Add(plant, "ns=2;s=Plant.Running", "Running", "Variable", "Boolean", true, true);
        Add(plant, "ns=2;s=Plant.Count", "Count", "Variable", "Int32", 0, true);
        Add(plant, "ns=2;s=Plant.Name", "Name", "Variable", "String", "Boiler", true);
        Add(plant, "ns=2;s=Plant.Serial", "Serial", "Variable", "String", "SN-0001", false);
        var line = Add(objects, "ns=3;s=Line1", "Line1", "Object");
        Add(line, "ns=3;i=1001", "Speed", "Variable", "UInt16", (ushort)120, true);
        Add(line, "ns=3;i=1002", "Produced", "Variable", "Int64", 1000L, false);
    }

    public int Port => ((IPEndPoint?)_listener?.LocalEndpoint)?.Port ?? 0;

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
    }

    /// <summary>Stops listening and drops every session, as a server that goes away.</summary>
    public void Stop()
    {
        _listener?.Stop();
        lock (_clients)
        {
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
    }

    private Node Add(Node? parent, string id, string name, string nodeClass, string dataType = "", object? value = null, bool writable = false)
    {
        var node = new Node { Id = id, Name = name, NodeClass = nodeClass, DataType = dataType, Value = value, Writable = writable };
        _nodes[id] = node;
        parent?.Children.Add(node);
        return node;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            lock (_clients) _clients.Add(client);
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            using var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            var activated = false;
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JsonNode.Parse(line)!;
                var op = (string?)request["op"];
                JsonObject reply;
                if (op == "session")
                {
                    var user = (string?)request["user"];
                    activated = string.IsNullOrEmpty(user) ? true : user == _user && (string?)request["password"] == _password;
                    reply = activated ? new JsonObject() : Error("BadUserAccessDenied: the user name or password is not accepted.");
                }
                else if (!activated) reply = Error("BadSessionNotActivated");
                else reply = op switch
                {
                    "browse" => Browse((string)request["nodeId"]!),
                    "read" => Read(request["nodeIds"]!.AsArray().Select(n => (string)n!)),
                    "write" => Write((string)request["nodeId"]!, (string)request["dataType"]!, request["value"]),
                    _ => Error($"BadServiceUnsupported: {op}"),
                };
                await writer.WriteLineAsync(reply.ToJsonString());
            }
        }
        catch { /* the client went away */ }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private JsonObject Browse(string nodeId) => _nodes.TryGetValue(nodeId, out var node)
        ? new JsonObject
        {
            ["references"] = new JsonArray(node.Children.Select(c => (JsonNode?)new JsonObject
            {
                ["nodeId"] = c.Id, ["browseName"] = c.Name, ["displayName"] = c.Name, ["nodeClass"] = c.NodeClass,
            }).ToArray()),
        }
        : Error($"BadNodeIdUnknown: {nodeId}");

    private JsonObject Read(IEnumerable<string> nodeIds) => new()
    {
        ["values"] = new JsonArray(nodeIds.Select(id =>
        {
            if (!_nodes.TryGetValue(id, out var node)) return (JsonNode?)new JsonObject { ["status"] = "BadNodeIdUnknown" };
            if (node.NodeClass != "Variable") return new JsonObject { ["status"] = "BadAttributeIdInvalid" };
            lock (node)
                return new JsonObject
                {
                    ["status"] = "Good", ["dataType"] = node.DataType, ["writable"] = node.Writable,
                    ["value"] = ToJson(node.Value), ["timestamp"] = node.Timestamp,
                };
        }).ToArray()),
    };

    private JsonObject Write(string nodeId, string dataType, JsonNode? value)
    {
        if (!_nodes.TryGetValue(nodeId, out var node) || node.NodeClass != "Variable") return new JsonObject { ["status"] = "BadNodeIdUnknown" };
        if (!node.Writable) return new JsonObject { ["status"] = "BadNotWritable" };
        if (dataType != node.DataType) return new JsonObject { ["status"] = "BadTypeMismatch" };
        lock (node)
        {
            node.Value = FromJson(value, dataType);
            node.Timestamp = DateTime.UtcNow;
        }
        return new JsonObject { ["status"] = "Good" };
    }

    internal static string DataTypeOf(object value) => value switch
    {
        bool => "Boolean", short => "Int16", ushort => "UInt16", int => "Int32", uint => "UInt32",
        long => "Int64", float => "Float", double => "Double", DateTime => "DateTime", _ => "String",
    };

    internal static JsonNode? ToJson(object? value) => value switch
    {
        null => null,
        DateTime dt => JsonValue.Create(dt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
        bool b => JsonValue.Create(b),
        short or ushort or int or uint or long => JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        float or double => JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        _ => JsonValue.Create(value.ToString()),
    };

    internal static object? FromJson(JsonNode? value, string dataType) => value == null ? null : dataType switch
    {
        "Boolean" => (bool)value,
        "Int16" => (short)value,
        "UInt16" => (ushort)value,
        "Int32" => (int)value,
        "UInt32" => (uint)value,
        "Int64" => (long)value,
        "Float" => (float)value,
        "Double" => (double)value,
        "DateTime" => DateTime.Parse((string)value!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        _ => (string?)value,
    };
}
