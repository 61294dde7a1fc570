/*
 * Calls the API gateway's REST interface with a bearer token obtained by a password-grant login.
 * Every list or trigger call goes through SendAsync, which first gets a token from
 * AuthenticateAsync and then sends; a 401 or a transport failure clears the token, so the next
 * call logs in again. The token and its expiry are shared state, and logins are serialized by a
 * one-slot semaphore. List calls throw on an error status, while trigger calls log it and return
 * false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElviZo.Logging;
using ElviZo.Milestone.Models;

namespace TalmeDor.Sources.Milestone;

/// <summary>
/// BaseUrl, UseSsl, IgnoreSslErrors and ConnectTimeoutMs take effect when a manager is constructed;
/// Username and Password are read again at each login.
/// </summary>
public sealed class MilestoneConnectionOptions
{
    /// <summary>Host[:port] or a full http(s) URL of the API gateway.</summary>
    public string BaseUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool UseSsl { get; set; } = true;
    public bool IgnoreSslErrors { get; set; }
    public int ConnectTimeoutMs { get; set; } = 15_000;
    public int ReconnectIntervalMs { get; set; } = 15_000;

    /// <summary>The gateway root: the URL as given, or host[:port] with the scheme UseSsl picks.</summary>
    public static Uri GatewayUri(string baseUrl, bool useSsl)
    {
        var url = baseUrl.Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal)) url = (useSsl ? "https://" : "http://") + url;
        return new Uri(url + "/");
    }
}

/// <summary>The API gateway's REST side: token login and the calls the adapter makes.</summary>
public interface IMilestoneWebEndpointServiceManager : IDisposable
{
    bool IsAuthenticated { get; }
    string? AccessToken { get; }
    Task<bool> AuthenticateAsync(CancellationToken ct);
    Task<List<MilestoneCamera>> GetCamerasAsync(CancellationToken ct);
    Task<List<MilestoneAlarm>> GetAlarmsAsync(CancellationToken ct);
    Task<List<MilestoneEventType>> GetEventTypesAsync(CancellationToken ct);
    Task<List<MilestoneEventType>> GetAnalyticsEventsAsync(CancellationToken ct);
    Task<List<MilestoneAlarmPriority>> GetAlarmPrioritiesAsync(CancellationToken ct);
    Task<List<MilestoneAlarmState>> GetAlarmStatesAsync(CancellationToken ct);
    Task<List<MilestoneAlarmCategory>> GetAlarmCategoriesAsync(CancellationToken ct);
    Task<bool> TriggerAlarmAsync(MilestoneAlarmTriggerRequest request, CancellationToken ct);
    Task<bool> TriggerEventAsync(MilestoneEventTriggerRequest request, CancellationToken ct);
}

public sealed class MilestoneWebEndpointServiceManager : IMilestoneWebEndpointServiceManager
{
    /// <summary>
    /// Lets response properties bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly MilestoneConnectionOptions _options;
    private readonly IAviLogger _log;
    private readonly HttpClient _http;
    /// <summary>
    /// Serializes logins so that concurrent callers holding an expired token send one token
    /// request.
    /// </summary>
    private readonly SemaphoreSlim _authLock = new(1, 1);
    /// <summary>
    /// UTC instant after which the token counts as expired; its default MinValue keeps
    /// IsAuthenticated false until the first login.
    /// </summary>
    private DateTime _expiresUtc;

    public MilestoneWebEndpointServiceManager(MilestoneConnectionOptions options, IAviLogger log)
    {
        _options = options;
        _log = log;
        var handler = new HttpClientHandler();
        // With IgnoreSslErrors set, any server certificate is accepted.
        if (options.IgnoreSslErrors) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // The timeout covers each whole request and is at least one second, so 500 ms becomes
        // 1000.
        _http = new HttpClient(handler)
        {
            BaseAddress = MilestoneConnectionOptions.GatewayUri(options.BaseUrl, options.UseSsl),
            Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, options.ConnectTimeoutMs)),
        };
    }

    public string? AccessToken { get; private set; }
    public bool IsAuthenticated => AccessToken != null && DateTime.UtcNow < _expiresUtc;

    /// <summary>Logs in with the password grant; a no-op while the token is still valid.</summary>
    public async Task<bool> AuthenticateAsync(CancellationToken ct)
    {
        // The check before the lock avoids waiting while a token is valid; the repeat inside lets
        // callers queued behind a login reuse its token.
        if (IsAuthenticated) return true;
        await _authLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsAuthenticated) return true;
            using var response = await _http.PostAsync("API/IDP/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = _options.Username,
                ["password"] = _options.Password,
                ["client_id"] = "GrantValidatorClient",
            }), ct).ConfigureAwait(false);
            // A refused login clears any old token; the expiry is left as it was, but
            // IsAuthenticated also needs a token.
            if (!response.IsSuccessStatusCode)
            {
                _log.Warn("Milestone", $"Login refused: {(int)response.StatusCode}.");
                AccessToken = null;
                return false;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A success body without access_token makes GetProperty throw, and a JSON null token
            // makes the method return false.
            AccessToken = doc.RootElement.GetProperty("access_token").GetString();
            // The lifetime defaults to 3600 s, which the 30 s margin makes 3570 s; lifetimes of 31
            // s or less still give 1 s.
            var lifetime = doc.RootElement.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600;
            // Renewed a little before it runs out.
            _expiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(1, lifetime - 30));
            return AccessToken != null;
        }
        finally
        {
            _authLock.Release();
        }
    }

    /// <summary>
    /// Each list call reads one resource under api/rest/v1 through GetListAsync.
    /// </summary>
    public Task<List<MilestoneCamera>> GetCamerasAsync(CancellationToken ct) => GetListAsync<MilestoneCamera>("cameras", ct);
    public Task<List<MilestoneAlarm>> GetAlarmsAsync(CancellationToken ct) => GetListAsync<MilestoneAlarm>("alarms", ct);
    public Task<List<MilestoneEventType>> GetEventTypesAsync(CancellationToken ct) => GetListAsync<MilestoneEventType>("eventTypes", ct);
    public Task<List<MilestoneEventType>> GetAnalyticsEventsAsync(CancellationToken ct) => GetListAsync<MilestoneEventType>("analyticsEvents", ct);
    public Task<List<MilestoneAlarmPriority>> GetAlarmPrioritiesAsync(CancellationToken ct) => GetListAsync<MilestoneAlarmPriority>("alarmPriorities", ct);
    public Task<List<MilestoneAlarmState>> GetAlarmStatesAsync(CancellationToken ct) => GetListAsync<MilestoneAlarmState>("alarmStates", ct);
    public Task<List<MilestoneAlarmCategory>> GetAlarmCategoriesAsync(CancellationToken ct) => GetListAsync<MilestoneAlarmCategory>("alarmCategories", ct);

    /// <summary>
    /// The time is sent in UTC round-trip format, and the source goes through CameraPath so that a
    /// bare id becomes a camera path.
    /// </summary>
    public Task<bool> TriggerAlarmAsync(MilestoneAlarmTriggerRequest request, CancellationToken ct) => PostAsync("alarms", new
    {
        name = request.Name,
        message = request.Message,
        source = CameraPath(request.Source),
        time = request.Time.ToUniversalTime().ToString("O"),
        priority = request.Priority,
        category = request.Category,
        state = request.State,
        tag = request.Tag,
    }, ct);

    /// <summary>
    /// A null or empty Datatype is sent as "none".
    /// </summary>
    public Task<bool> TriggerEventAsync(MilestoneEventTriggerRequest request, CancellationToken ct) => PostAsync("events", new
    {
        type = request.Type,
        source = CameraPath(request.Source),
        datatype = string.IsNullOrEmpty(request.Datatype) ? "none" : request.Datatype,
        tag = request.Tag,
    }, ct);

    /// <summary>The gateway names a camera source "cameras/{id}"; pickers store the bare id.</summary>
    public static string CameraPath(string source) =>
        string.IsNullOrWhiteSpace(source) || source.Contains('/') ? source ?? "" : $"cameras/{source}";

    private async Task<List<T>> GetListAsync<T>(string resource, CancellationToken ct)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"api/rest/v1/{resource}"), ct).ConfigureAwait(false);
        // An error status throws here, a 401 included after SendAsync has cleared the token; a
        // null body or a missing array gives an empty list.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<MilestoneRestArrayResponse<T>>(Json, ct).ConfigureAwait(false);
        return body?.Array ?? new List<T>();
    }

    private async Task<bool> PostAsync(string resource, object payload, CancellationToken ct)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, $"api/rest/v1/{resource}") { Content = JsonContent.Create(payload) }, ct).ConfigureAwait(false);
        // Refusals are logged with their status code and reported as false, while exceptions from
        // SendAsync still propagate.
        if (!response.IsSuccessStatusCode) _log.Warn("Milestone", $"The {resource} trigger was refused: {(int)response.StatusCode}.");
        return response.IsSuccessStatusCode;
    }

    /// <summary>Sends with the bearer token; a 401 or a transport error drops the token so the next
    /// pass logs in again.</summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // A failed login becomes an InvalidOperationException, so nothing is sent after a refused
        // login.
        if (!await AuthenticateAsync(ct).ConfigureAwait(false)) throw new InvalidOperationException("Not authenticated with the Milestone API gateway.");
        // The builder makes a fresh message for this send; the message is disposed when the method
        // returns, while the response passes to the caller to dispose.
        using var request = build();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        HttpResponseMessage response;
        // Any send failure, timeout and cancellation included, clears the token before the
        // exception is rethrown.
        try { response = await _http.SendAsync(request, ct).ConfigureAwait(false); }
        catch { AccessToken = null; throw; }
        // The 401 response is still returned, so the caller decides how to fail.
        if (response.StatusCode == HttpStatusCode.Unauthorized) AccessToken = null;
        return response;
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was given.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _authLock.Dispose();
    }
}
