/*
 * Defines the messages exchanged over IPC. A request envelope names a command and carries an
 * untyped payload, and a response envelope carries a result code, error text and payload.
 * IpcPayload.As turns either payload back into one of the typed request or response classes below,
 * whether it arrives as that object, a JsonElement, a JSON string or some other object.
 */
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Utils;

namespace ElviZo.Contracts.Ipc;

public enum IpcCommand
{
    UpsertSource = 0,
    /// <summary>
    /// The aliases share value 0, so a receiver cannot tell which spelling a sender used.
    /// </summary>
    SourcesUpsert = UpsertSource,
    UpsertSourceDefinition = UpsertSource,
    BrowseSourceCatalog = 1,
    TestSourceConnection = 2,
}

public enum IpcResultCode
{
    Success = 0,
    Ok = Success,
    Error = 1,
}

public class IpcRequestEnvelope
{
    public IpcCommand Command { get; set; }
    public object? Payload { get; set; }
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// A sender that omits the field is read as version 1, because the initializer runs before
    /// deserialization sets anything.
    /// </summary>
    public int ProtocolVersion { get; set; } = 1;
}

public class IpcResponseEnvelope
{
    public IpcResultCode Code { get; set; }
    public string? ErrorMessage { get; set; }
    public object? Payload { get; set; }
}

/// <summary>
/// When T is string, the T arm matches before the string arm, so a string comes back unchanged. For
/// any other T, a string is parsed as JSON text and is not wrapped as a value.
/// </summary>
public static class IpcPayload
{
    /// <summary>
    /// Reads a payload as <typeparamref name="T"/>: an object that already is one is returned as
    /// it is; a JsonElement or any other object (as it arrives over a transport) is converted
    /// through JSON.
    /// </summary>
    public static T? As<T>(object? payload) => payload switch
    {
        null => default,
        T typed => typed,
        JsonElement element => element.Deserialize<T>(JsonUtil.Options),
        string json => JsonUtil.FromJson<T>(json),
        _ => JsonUtil.FromJson<T>(JsonUtil.ToJson(payload)),
    };
}

public class UpsertSourceRequest
{
    public SourceDto Source { get; set; } = new();
}

public class BrowseSourceCatalogRequest
{
    public SourceDto Source { get; set; } = new();
    public bool ForceRefresh { get; set; }
}

public class BrowseSourceCatalogResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public SourceCatalogSnapshot? Catalog { get; set; }
}

public class TestSourceConnectionRequest
{
    public SourceDto Source { get; set; } = new();
}

public class TestSourceConnectionResponse
{
    public bool Success { get; set; }
    public string? Detail { get; set; }
    public string? Error { get; set; }
}
