/*
 * Describes the HTTP client source's endpoints and flattens them, with the authentication and
 * timing settings, into a SourceDto's string Settings. Encode writes every key on each call,
 * writes numbers as text and stores the whole endpoint list as one JSON string under PointsJson.
 * DecodePoints reads that list back.
 */
using System.Text.Json;

namespace ElviZo.Contracts.Sources.Http;

/// <summary>
/// One HTTP endpoint of a source: polled on its interval when Pollable, written and executed on
/// demand. A null ValueType keeps the response as text.
/// </summary>
public sealed class HttpPointDto
{
    /// <summary>
    /// A point decoded from JSON that has no Id gets a fresh GUID on every decode, so its id
    /// changes between loads.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string RelativePath { get; set; } = "/";
    public string Method { get; set; } = "GET";
    public bool Pollable { get; set; } = true;
    public int PollIntervalMs { get; set; } = 5000;
    public string? RequestBody { get; set; }
    public string? ContentType { get; set; }
    public SourceValueType? ValueType { get; set; }
    public string? Category { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The settings keys of an HTTP client source and their encoding.</summary>
public static class HttpClientSourceSettingsCodec
{
    public const string SourceType = "norrelio.plugin.httpclient";
    public const string AuthMethod = "http.authMethod";
    public const string Username = "http.username";
    public const string Password = "http.password";
    public const string AuthToken = "http.authToken";
    public const string ApiKeyHeader = "http.apiKeyHeader";
    public const string ApiKeyValue = "http.apiKeyValue";
    /// <summary>One header a line, as "Name: value".</summary>
    public const string CustomHeaders = "http.customHeaders";
    public const string ConnectTimeoutMs = "http.connectTimeoutMs";
    public const string ReconnectIntervalMs = "http.reconnectIntervalMs";
    public const string HealthCheckIntervalMs = "http.healthCheckIntervalMs";
    public const string PointsJson = "http.pointsJson";

    public static SourceDto Encode(Guid id, string name, bool enabled, string baseUrl, string notes, int connectTimeoutMs,
        int reconnectIntervalMs, int healthCheckIntervalMs, List<HttpPointDto> points, HttpAuthMethod authMethod, string username,
        string password, string authToken, string apiKeyHeader, string apiKeyValue, string customHeaders)
    {
        // Port is not set, so it stays 0 unless the caller sets it afterwards.
        var source = new SourceDto { Id = id, Name = name, SourceType = SourceType, Enabled = enabled, HostOrUrl = baseUrl, Notes = notes };
        // The auth method is stored as the enum member's name, not its number.
        source.Settings[AuthMethod] = authMethod.ToString();
        source.Settings[Username] = username;
        source.Settings[Password] = password;
        source.Settings[AuthToken] = authToken;
        source.Settings[ApiKeyHeader] = apiKeyHeader;
        source.Settings[ApiKeyValue] = apiKeyValue;
        source.Settings[CustomHeaders] = customHeaders;
        // For example, 3000 becomes "3000"; these values are kept as text like every other
        // setting.
        source.Settings[ConnectTimeoutMs] = connectTimeoutMs.ToString();
        source.Settings[ReconnectIntervalMs] = reconnectIntervalMs.ToString();
        source.Settings[HealthCheckIntervalMs] = healthCheckIntervalMs.ToString();
        // Serialize and Deserialize here use default options, not JsonUtil.Options. ValueType is
        // therefore stored as a number, and property names must match case exactly. Changing one
        // side alone would stop stored points from reading back.
        source.Settings[PointsJson] = JsonSerializer.Serialize(points);
        return source;
    }

    /// <summary>The source's endpoints; missing or malformed JSON gives none.</summary>
    public static List<HttpPointDto> DecodePoints(SourceDto source)
    {
        // A missing key and an empty string both give an empty list. The text "null" deserializes
        // to null, which the ?? below also turns into an empty list.
        if (source.Settings.GetValueOrDefault(PointsJson) is not { Length: > 0 } json) return new();
        try { return JsonSerializer.Deserialize<List<HttpPointDto>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
