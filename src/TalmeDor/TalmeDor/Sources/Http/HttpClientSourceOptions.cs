/*
 * Reads an HTTP client source's settings dictionary into a typed options object in a single call
 * to From. Timeouts, intervals, the authentication method, credentials and custom headers come
 * from the codec's keys, and the codec decodes the points itself.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Http;
using Codec = ElviZo.Contracts.Sources.Http.HttpClientSourceSettingsCodec;

namespace TalmeDor.Sources.Http;

/// <summary>
/// An HTTP client source's settings as the adapter uses them: the base URL is the source's
/// HostOrUrl; missing or unparsable numbers, and a timeout that is not positive, take the defaults.
/// </summary>
public sealed class HttpClientSourceOptions
{
    public string BaseUrl { get; init; } = "";
    /// <summary>
    /// These 5000 ms defaults also hold for an instance built with an object initializer instead of
    /// From.
    /// </summary>
    public int ConnectTimeoutMs { get; init; } = 5000;
    public int ReconnectIntervalMs { get; init; } = 5000;
    public int HealthCheckIntervalMs { get; init; } = 5000;
    public IReadOnlyList<HttpPointDto> Points { get; init; } = [];
    public HttpAuthMethod AuthMethod { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? AuthToken { get; init; }
    public string? ApiKeyHeader { get; init; }
    public string? ApiKeyValue { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> CustomHeaders { get; init; } = [];

    public static HttpClientSourceOptions From(SourceDto source)
    {
        var s = source.Settings;
        // Missing, non-numeric, zero and negative values all take the fallback: "2500" yields
        // 2500, while "0", "-5" or "abc" yield 5000.
        int Int(string key, int fallback) => int.TryParse(s.GetValueOrDefault(key), out var v) && v > 0 ? v : fallback;
        // A missing auth method, or one that names no member, gives None, and missing credential
        // keys stay null. Custom headers come one per line and split at the first colon only, so
        // "Authorization: Bearer a:b" keeps "Bearer a:b" as its trimmed value; lines with no colon
        // are dropped.
        return new HttpClientSourceOptions
        {
            BaseUrl = source.HostOrUrl ?? "",
            ConnectTimeoutMs = Int(Codec.ConnectTimeoutMs, 5000),
            ReconnectIntervalMs = Int(Codec.ReconnectIntervalMs, 5000),
            HealthCheckIntervalMs = Int(Codec.HealthCheckIntervalMs, 5000),
            Points = Codec.DecodePoints(source),
            AuthMethod = Enum.TryParse<HttpAuthMethod>(s.GetValueOrDefault(Codec.AuthMethod), true, out var auth) ? auth : HttpAuthMethod.None,
            Username = s.GetValueOrDefault(Codec.Username),
            Password = s.GetValueOrDefault(Codec.Password),
            AuthToken = s.GetValueOrDefault(Codec.AuthToken),
            ApiKeyHeader = s.GetValueOrDefault(Codec.ApiKeyHeader),
            ApiKeyValue = s.GetValueOrDefault(Codec.ApiKeyValue),
            CustomHeaders = (s.GetValueOrDefault(Codec.CustomHeaders) ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .Select(parts => KeyValuePair.Create(parts[0].Trim(), parts[1].Trim()))
                .ToList(),
        };
    }
}
