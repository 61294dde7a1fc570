/*
 * Polls HTTP endpoints that are configured as points, lists each point's body and status code as
 * catalog items, and lets callers write to points or run commands that send HTTP requests. The
 * constructor indexes points by raw and sanitized id, and it sets auth and custom headers once on
 * a single shared HttpClient. OnStartAsync starts a background supervisor loop. The loop runs
 * periodic health checks against the base URL and polls each pollable point when its interval
 * elapses, merging the results into a value registry and publishing the whole registry. Writes and
 * commands send their requests directly and update the registry without publishing.
 * OnRefreshValuesAsync answers from cached bodies and status codes instead of issuing requests.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Linq;
using TalmeDor.Rules.Runtime;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Http;
using ElviZo.Logging;

namespace TalmeDor.Sources.Http;

/// <summary>
/// Base class for HTTP sources that poll configured points.
/// </summary>
public abstract class HttpSourceAdapterBase : SourceAdapterBase
{
    /// <summary>
    /// Parsed once in the constructor from the source definition. It supplies the base URL,
    /// timeouts, intervals, auth settings and the point list used everywhere below.
    /// </summary>
    protected readonly HttpClientSourceOptions Options;
    protected readonly IAviLogger _log;
    /// <summary>
    /// Shared by health checks, polls, writes and commands, so the default headers set in the
    /// constructor go on every request. It is disposed in OnDisposeAsync.
    /// </summary>
    protected readonly System.Net.Http.HttpClient HttpClient;

    /// <summary>
    /// Non-null only between start and stop. Its presence turns a second OnStartAsync call into a
    /// no-op.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// The running supervisor loop, which OnStopAsync awaits before clearing it.
    /// </summary>
    private Task? _supervisorTask;
    /// <summary>
    /// Keyed by the raw point id with the default case-sensitive comparer. This is the point list
    /// that the catalog, polling and refresh iterate.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpPointDto> _pointsById = new();
    /// <summary>
    /// Keyed by SanitizeId of each point id, ignoring case, and used by writes and "cmd:" commands.
    /// Ids that differ only by '-', ':', '_' or case collapse to one entry, and the later point in
    /// Options.Points wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpPointDto> _pointsBySanitizedId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last response body per raw point id, written by polls, writes and point commands and read by
    /// OnRefreshValuesAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pointLastValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last HTTP status per raw point id. It is set to 0 when a poll throws instead of returning a
    /// response.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pointStatusCodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest value per item id, merged by UpdateLocalRegistry. The full set is published after
    /// each poll and health check, so values from writes and commands go out with the next publish.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceItemValue> _valueRegistry = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Time of the last completed poll per raw point id. It is a plain Dictionary, and only the
    /// supervisor loop reads or writes it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastPollUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first supervisor pass run a health check at once.
    /// </summary>
    private DateTimeOffset _lastHealthCheckUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Body of the most recent response from a command or write, shared across all points. A poll
    /// never updates it.
    /// </summary>
    private string _lastResponsePayload = "";
    /// <summary>
    /// Status of the most recent response of any kind. It stays 0 until a response arrives and is
    /// reset to 0 when a poll throws.
    /// </summary>
    private int _lastResponseCode = 0;

    protected HttpSourceAdapterBase(
        SourceDto definition,
        IAviLogger log,
        string logCategory)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true,
        })
    {
        // Scoped to the "HttpClient" region. The null logger fallback means no logging call needs
        // a null check.
        _log = log?.ForRegion("HttpClient") ?? NullAviLogger.Instance;
        Options = HttpClientSourceOptions.From(definition);

        // If two points share a raw id, the later one overwrites the earlier one in both maps.
        foreach (var p in Options.Points)
        {
            _pointsById[p.Id] = p;
            _pointsBySanitizedId[SanitizeId(p.Id)] = p;
        }

        var handler = new HttpClientHandler();

        // HttpClient.Timeout bounds each whole request, response included. When ConnectTimeoutMs
        // is exceeded, the request throws, and each caller below catches that as an exception.
        HttpClient = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(Options.ConnectTimeoutMs)
        };

        // Must run after HttpClient is assigned, because it writes to the client's
        // DefaultRequestHeaders.
        ApplyAuthenticationHeaders();
    }

    private void ApplyAuthenticationHeaders()
    {
        // Errors are logged rather than thrown, so construction still succeeds with whatever
        // headers were applied before the failure.
        try
        {
            switch (Options.AuthMethod)
            {
                case HttpAuthMethod.Basic:
                    if (!string.IsNullOrWhiteSpace(Options.Username))
                    {
                        // Basic scheme: "user:password" is encoded as UTF-8 and then Base64. With
                        // user "a" and no password, "a:" is encoded.
                        var authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Options.Username}:{Options.Password}"));
                        HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authToken);
                    }
                    break;
                case HttpAuthMethod.Bearer:
                    if (!string.IsNullOrWhiteSpace(Options.AuthToken))
                    {
                        HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Options.AuthToken);
                    }
                    break;
                case HttpAuthMethod.ApiKey:
                    if (!string.IsNullOrWhiteSpace(Options.ApiKeyHeader))
                    {
                        // Add validates the header name. If it throws, control jumps to the catch
                        // and the custom headers below are skipped as well.
                        HttpClient.DefaultRequestHeaders.Add(Options.ApiKeyHeader, Options.ApiKeyValue);
                    }
                    break;
            }

            // Custom Global Headers
            if (Options.CustomHeaders != null)
            {
                // Remove-then-Add lets a custom header replace any header of the same name,
                // including one set by the auth switch above.
                foreach (var header in Options.CustomHeaders)
                {
                    // Headers with blank names are skipped because Add would reject them.
                    if (string.IsNullOrWhiteSpace(header.Key)) continue;
                    if (HttpClient.DefaultRequestHeaders.Contains(header.Key)) HttpClient.DefaultRequestHeaders.Remove(header.Key);
                    HttpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Failed to apply authentication headers.");
        }
    }

    /// <summary>
    /// Sends a GET to the base URL itself. Success means a 2xx status, and the round-trip time
    /// covers the whole request.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            var url = BuildUrl(Options.BaseUrl, "/");
            var response = await HttpClient.GetAsync(url, ct).ConfigureAwait(false);
            
            return new SourceTestResult
            {
                Success = response.IsSuccessStatusCode,
                Detail = $"Connection to {url} returned {(int)response.StatusCode} {response.ReasonPhrase}",
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                Capabilities = Capabilities
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a cancelled token, becomes a failed result
            // instead of propagating.
            return new SourceTestResult
            {
                Success = false,
                Error = ex.Message,
                Detail = $"Failed to connect to {Options.BaseUrl}.",
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                Capabilities = Capabilities
            };
        }
    }

    /// <inheritdoc />
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting HTTP supervisor for {Options.BaseUrl}");
        // The log line is written before this guard, so a repeated start still logs but starts
        // nothing new.
        if (_runCts != null) return;

        // Linked, so either the caller's token or OnStopAsync's Cancel stops the loop.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Passing CancellationToken.None ensures the task is scheduled even if ct is already
        // cancelled; the loop itself watches the token. OnStartAsync returns without waiting for
        // the loop.
        _supervisorTask = Task.Run(() => RunSupervisorLoopAsync(_runCts.Token), CancellationToken.None);
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping supervisor...");
        // Cancels first and then awaits the loop. Any exception from the loop is swallowed so
        // stopping always reaches the Disconnected state.
        _runCts?.Cancel();
        if (_supervisorTask != null)
        {
            try { await _supervisorTask.ConfigureAwait(false); } catch { }
        }
        // Disposed only after the loop has finished, so the loop never reads a disposed token.
        _runCts?.Dispose();
        _runCts = null;
        _supervisorTask = null;

        // Set after the loop has ended, so no in-flight health check can overwrite this state.
        await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Stopped.").ConfigureAwait(false);
    }

    /// <summary>
    /// Built from configuration only, with no request sent. It lists two items per point, one
    /// command per point, the http:request command and three status items.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var items = _pointsById.Values.SelectMany(p =>
        {
            var sanitizedId = SanitizeId(p.Id);
            return new[]
            {
                new SourceItemDescriptor
                {
                    // The value item uses the sanitized id, which is also the key OnWriteAsync
                    // looks up. A non-pollable point is write-only, and its status item is hidden
                    // with no access.
                    Id = sanitizedId,
                    DisplayName = p.Name,
                    Path = p.RelativePath,
                    Category = p.Category ?? "Points",
                    Kind = SourceItemKind.Point,
                    Access = p.Pollable ? SourceItemAccess.ReadWrite : SourceItemAccess.WriteOnly,
                    ValueType = p.ValueType ?? SourceValueType.String,
                    IsBrowsable = true,
                    IsCached = true,
                    SupportsMonitoring = true,
                    Notes = p.Notes
                },
                new SourceItemDescriptor
                {
                    Id = sanitizedId + "_status",
                    DisplayName = p.Name + " Status",
                    Path = p.RelativePath + "/status",
                    Category = p.Category ?? "Points",
                    Kind = SourceItemKind.Point,
                    Access = p.Pollable ? SourceItemAccess.ReadOnly : SourceItemAccess.None,
                    ValueType = SourceValueType.Int32,
                    IsBrowsable = p.Pollable,
                    IsCached = true,
                    SupportsMonitoring = p.Pollable,
                    Notes = $"HTTP Status Code for the last poll of {p.Name}."
                }
            };
        }).ToList();

        // Command ids use the raw point id after "cmd:". OnExecuteAsync sanitizes that text and
        // looks it up in the sanitized map.
        foreach (var p in _pointsById.Values)
        {
            // Every point gets a command, pollable or not. The Message parameter becomes a URL
            // suffix or a body, depending on the method.
            items.Add(new SourceItemDescriptor
            {
                Id = $"cmd:{p.Id}",
                DisplayName = p.Name,
                Path = $"/actions/{p.Name}",
                Category = "Actions",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.Trigger,
                Notes = $"Executes {p.Method} on {p.RelativePath} with dynamic suffix/body.",
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new() { Name = "Message", DisplayName = "Message / Payload", Required = false, Notes = "URL Suffix (GET/DELETE) or Body (POST/PUT)" }
                }
            });
        }

        // Hidden from browsing, but any caller that knows the id can run it through
        // OnExecuteAsync.
        items.Add(new SourceItemDescriptor
        {
            Id = "http:request",
            DisplayName = "Send Request",
            Path = "/commands/request",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Trigger,
            IsBrowsable = false,
            Notes = "Executes an arbitrary HTTP request relative to the Base URL.",
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new() { Name = "Method", DisplayName = "HTTP Method", Required = true, AllowedValues = new List<string> { "GET", "POST", "PUT", "DELETE" } },
                new() { Name = "Url", DisplayName = "Relative Path", Required = true, Notes = "Relative to Base URL (e.g., /api/data)" },
                new() { Name = "Body", DisplayName = "Request Body", Required = false },
                new() { Name = "ContentType", DisplayName = "Content Type", Required = false, Notes = "Default is application/json" }
            }
        });

        // Filled from _lastResponsePayload by commands and writes, not by polls.
        items.Add(new SourceItemDescriptor
        {
            Id = "http:last_response",
            DisplayName = "Last Response",
            Path = "/status/last_response",
            Category = "Status",
            Kind = SourceItemKind.Point,
            Access = SourceItemAccess.ReadOnly,
            ValueType = SourceValueType.String,
            IsBrowsable = true,
            IsCached = true,
            Notes = "The payload from the last HTTP response."
        });

        // Not browsable, but OnRefreshValuesAsync and GetAllRefreshableItemIds still serve it.
        items.Add(new SourceItemDescriptor
        {
            Id = "http:last_response_code",
            DisplayName = "Last Response Code",
            Path = "/status/last_response_code",
            Category = "Live Data",
            Kind = SourceItemKind.Point,
            Access = SourceItemAccess.ReadOnly,
            IsBrowsable = false,
            ValueType = SourceValueType.Int32,
            IsCached = true,
            Notes = "The HTTP status code from the last response."
        });

        // OnRefreshValuesAsync matches this id in its sanitized form, "_meta_connected", and the
        // health check publishes both forms.
        items.Add(new SourceItemDescriptor
        {
            Id = "_meta:connected",
            DisplayName = "Connection Status",
            Path = "/status/connected",
            Category = "Status",
            Kind = SourceItemKind.Point,
            Access = SourceItemAccess.ReadOnly,
            ValueType = SourceValueType.Bool,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true,
            Notes = "True if the Base URL is reachable."
        });

        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            RefreshedAt = DateTimeOffset.UtcNow,
            Items = items
        });
    }

    /// <summary>
    /// Merges values into the registry without publishing. Items with blank ids are skipped, and if
    /// the input repeats an id, the last one wins.
    /// </summary>
    private void UpdateLocalRegistry(IEnumerable<SourceItemValue> newValues)
    {
        if (newValues == null) return;
        foreach (var v in newValues)
        {
            if (string.IsNullOrWhiteSpace(v.ItemId)) continue;
            _valueRegistry[v.ItemId] = v;
        }
    }

    /// <summary>
    /// Publishes the whole registry rather than just the new values, so values merged earlier by
    /// commands and writes reach subscribers here.
    /// </summary>
    private async Task UpdateRegistryAndPublishAsync(IEnumerable<SourceItemValue> newValues)
    {
        UpdateLocalRegistry(newValues);
        
        // Publish full state snapshot
        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = true,
            Values = _valueRegistry.Values.ToList()
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers from cached state only and sends no HTTP requests. Each result keeps the id exactly
    /// as the caller asked for it.
    /// </summary>
    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(
        IReadOnlyCollection<string>? itemIds,
        CancellationToken ct)
    {
        var results = new List<SourceItemValue>();
        // A null list means every known item. A non-null empty list is iterated as is and yields
        // no values.
        var requested = itemIds ?? GetAllRefreshableItemIds();

        if (itemIds != null)
        {
            _log.Debug($"[{SourceName}] Rule Engine requested refresh for items: {string.Join(", ", itemIds)}");
        }

        foreach (var id in requested)
        {
            // Sanitizing lets both separator forms match: "_meta:connected" and "_meta-connected"
            // both become "_meta_connected".
            var cleanId = SanitizeId(id);
            
            if (cleanId == "_meta_connected")
            {
                results.Add(new SourceItemValue
                {
                    ItemId = id,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromBool(ConnectionState == SourceConnectionState.Connected)
                });
                continue;
            }
            
            if (cleanId == "http_last_response" || id == "http:last_response")
            {
                results.Add(new SourceItemValue
                {
                    ItemId = id,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromString(_lastResponsePayload)
                });
                continue;
            }

            if (cleanId == "http_last_response_code" || id == "http:last_response_code")
            {
                results.Add(new SourceItemValue
                {
                    ItemId = id,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromInt32(_lastResponseCode)
                });
                continue;
            }

            // A linear scan that matches either the sanitized or the raw id, so "temp-1" and
            // "temp_1" both hit point "temp-1". A point never polled returns an empty string
            // converted to its value type.
            var point = _pointsById.Values.FirstOrDefault(p => SanitizeId(p.Id) == cleanId || p.Id == id);
            if (point != null)
            {
                _pointLastValues.TryGetValue(point.Id, out var val);
                results.Add(new SourceItemValue
                {
                    ItemId = id,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = RuleValueConverter.ConvertToSourceValueData(val ?? "", point.ValueType ?? SourceValueType.String)
                });
                continue;
            }
            
            // Reached only when no point matched. Seven characters are removed, the length of
            // "_status", so "temp_1_status" looks up base "temp_1" and finds point "temp-1". A
            // point that was never polled reports status 0.
            if (cleanId.EndsWith("_status"))
            {
                var pointBaseId = cleanId.Substring(0, cleanId.Length - 7);
                var basePoint = _pointsById.Values.FirstOrDefault(bp => SanitizeId(bp.Id) == pointBaseId || bp.Id == pointBaseId);
                if (basePoint != null)
                {
                    _pointStatusCodes.TryGetValue(basePoint.Id, out var status);
                    // Ids that match nothing in any branch produce no entry in the results.
                    results.Add(new SourceItemValue
                    {
                        ItemId = id,
                        Timestamp = DateTimeOffset.UtcNow,
                        Value = SourceValueData.FromInt32(status)
                    });
                }
            }
        }

        // Marked full when no specific ids were requested. An empty list is also marked full even
        // though it produces no values.
        return Task.FromResult(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = itemIds == null || itemIds.Count == 0,
            Values = results
        });
    }

    /// <summary>
    /// Uses raw point ids. For a point "temp-1" the list gets "temp-1" and "temp-1_status", which
    /// the refresh loop then resolves through sanitizing.
    /// </summary>
    private IEnumerable<string> GetAllRefreshableItemIds()
    {
        var list = new List<string> 
        { 
            "_meta:connected",
            "http:last_response", 
            "http:last_response_code" 
        };
        foreach (var p in _pointsById.Keys)
        {
            list.Add(p);
            list.Add(p + "_status");
        }
        return list;
    }

    /// <summary>
    /// Routes on item id: "http:request" sends a free-form request, a "cmd:" prefix runs a point,
    /// and anything else returns an unknown-command failure.
    /// </summary>
    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        if (request.ItemId == "http:request")
        {
            // Missing parameters default to GET, "/", no body and application/json.
            var methodStr = request.Parameters.TryGetValue("Method", out var m) ? m.StringValue ?? "GET" : "GET";
            var relativePath = request.Parameters.TryGetValue("Url", out var u) ? u.StringValue ?? "/" : "/";
            var body = request.Parameters.TryGetValue("Body", out var b) ? b.StringValue : null;
            var contentType = request.Parameters.TryGetValue("ContentType", out var c) ? c.StringValue : "application/json";

            var url = BuildUrl(Options.BaseUrl, relativePath);
            // HttpMethod accepts any token after upper-casing, such as "patch" becoming PATCH, but
            // a body is attached only for POST and PUT below.
            var method = new HttpMethod(methodStr.ToUpperInvariant());

            try
            {
                _log.Info($"[{SourceName}] Executing Command: {method} {url}");
                var httpRequest = new HttpRequestMessage(method, url);
                
                // A body that is only whitespace is not sent at all.
                if (!string.IsNullOrWhiteSpace(body) && (method == HttpMethod.Post || method == HttpMethod.Put))
                {
                    httpRequest.Content = new StringContent(body, Encoding.UTF8, contentType);
                }

                var response = await HttpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                
                // Only the shared last-response fields and their registry entries change. No
                // per-point map is touched, and nothing is published until the next poll or health
                // check.
                _lastResponseCode = (int)response.StatusCode;
                _lastResponsePayload = responseBody;

                UpdateLocalRegistry(new List<SourceItemValue> 
                {
                    new() { ItemId = "http:last_response", Value = new SourceValueData { ValueType = SourceValueType.String, StringValue = _lastResponsePayload }, Timestamp = DateTimeOffset.UtcNow },
                    new() { ItemId = "http:last_response_code", Value = new SourceValueData { ValueType = SourceValueType.Int32, Int32Value = _lastResponseCode }, Timestamp = DateTimeOffset.UtcNow }
                });

                if (response.IsSuccessStatusCode)
                {
                    return new SourceCommandResult { Success = true, Message = $"Request succeeded with status {(int)response.StatusCode}" };
                }
                // A non-2xx response still counts as a completed request. The failure result
                // carries the response body in Message.
                return new SourceCommandResult { Success = false, Error = $"Request failed: {(int)response.StatusCode} {response.ReasonPhrase}", Message = responseBody };
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Command execution error: {url}");
                // Transport errors, timeouts and cancellation all come back as a failed result
                // instead of an exception.
                return new SourceCommandResult { Success = false, Error = $"Network error: {ex.Message}" };
            }
        }

        if (request.ItemId.StartsWith("cmd:"))
        {
            // The text after "cmd:" (the raw point id the catalog lists), sanitized and matched
            // case-insensitively against sanitized ids.
            var pointId = request.ItemId.Substring(4);
            // If no point matches, control falls through to the unknown-command result at the end.
            if (_pointsBySanitizedId.TryGetValue(SanitizeId(pointId), out var point))
            {
                var message = request.Parameters.TryGetValue("Message", out var m) ? m.StringValue ?? "" : "";
                
                // An optional "http_method" parameter overrides the point's configured method. It
                // is not among the parameters the catalog advertises.
                var methodOverride = request.Parameters.TryGetValue("http_method", out var meth) ? meth.StringValue?.ToUpperInvariant() : null;
                var method = !string.IsNullOrEmpty(methodOverride) ? new HttpMethod(methodOverride) : new HttpMethod(point.Method.ToUpperInvariant());

                string? body = null;
                string url;

                // For GET and DELETE the message extends the path. With RelativePath
                // "/api/items/", a message of "/42" gives "/api/items/42", "?q=1" gives
                // "/api/items?q=1", and an empty message gives "/api/items".
                if (method == HttpMethod.Get || method == HttpMethod.Delete)
                {
                    var basePath = point.RelativePath.TrimEnd('/');
                    var suffix = message.TrimStart('/');
                    var separator = (suffix.StartsWith("?") || suffix.StartsWith("#")) ? "" : "/";
                    var fullPath = string.IsNullOrEmpty(suffix) ? basePath : $"{basePath}{separator}{suffix}";
                    url = BuildUrl(Options.BaseUrl, fullPath);
                }
                else
                {
                    // For any other method the message is sent as the request body, still at the
                    // point's configured path.
                    url = BuildUrl(Options.BaseUrl, point.RelativePath);
                    body = message;
                }

                try
                {
                    _log.Info($"[{SourceName}] Executing Point Logic: {method} {url}");
                    var httpRequest = new HttpRequestMessage(method, url);
                    if (!string.IsNullOrWhiteSpace(body) && (method == HttpMethod.Post || method == HttpMethod.Put))
                    {
                        httpRequest.Content = new StringContent(body, Encoding.UTF8, point.ContentType ?? "application/json");
                    }

                    var response = await HttpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
                    var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                    _lastResponseCode = (int)response.StatusCode;
                    _lastResponsePayload = responseBody;
                    // Stored under the point's own id, as OnWriteAsync does.
                    _pointStatusCodes[point.Id] = _lastResponseCode;
                    _pointLastValues[point.Id] = responseBody;

                    // The registry ids come from the text after "cmd:" in sanitized form. Because
                    // the registry ignores case, they land on the same keys that polls and writes
                    // use.
                    var sanitizedPointId = SanitizeId(pointId);

                    UpdateLocalRegistry(new List<SourceItemValue> 
                    {
                        new() { ItemId = sanitizedPointId, Value = RuleValueConverter.ConvertToSourceValueData(responseBody, point.ValueType ?? SourceValueType.String), Timestamp = DateTimeOffset.UtcNow },
                        new() { ItemId = $"{sanitizedPointId}_status", Value = SourceValueData.FromInt32(_lastResponseCode), Timestamp = DateTimeOffset.UtcNow },
                        new() { ItemId = "http:last_response", Value = SourceValueData.FromString(_lastResponsePayload), Timestamp = DateTimeOffset.UtcNow },
                        new() { ItemId = "http:last_response_code", Value = SourceValueData.FromInt32(_lastResponseCode), Timestamp = DateTimeOffset.UtcNow }
                    });

                    if (response.IsSuccessStatusCode)
                    {
                        return new SourceCommandResult { Success = true, Message = $"Point execution succeeded: {response.StatusCode}" };
                    }
                    return new SourceCommandResult { Success = false, Error = $"Point execution failed: {response.StatusCode}", Message = responseBody };
                }
                catch (Exception ex)
                {
                    _log.Error(ex, $"[{SourceName}] Point execution error: {url}");
                    return new SourceCommandResult { Success = false, Error = $"Network error: {ex.Message}" };
                }
            }
        }

        return new SourceCommandResult { Success = false, Error = $"Unknown command: {request.ItemId}" };
    }

    /// <summary>
    /// Sends the written value to the point over HTTP and treats the response body as the read-back
    /// value.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // Looks up the id as given against sanitized ids, ignoring case. Callers must pass the
        // catalog form, such as "temp_1"; "temp-1" is not found here.
        if (!_pointsBySanitizedId.TryGetValue(request.ItemId, out var point))
        {
            return new SourceWriteResult { Success = false, Error = $"Point '{request.ItemId}' not found." };
        }

        // Only the string form of the written value is used, as a URL suffix for GET and DELETE or
        // as the body otherwise.
        var message = request.Value.StringValue ?? "";
        var method = new HttpMethod(point.Method.ToUpperInvariant());

        string? body = null;
        string url;

        // Builds the path exactly as the "cmd:" branch of OnExecuteAsync does, minus the method
        // override.
        if (method == HttpMethod.Get || method == HttpMethod.Delete)
        {
            var basePath = point.RelativePath.TrimEnd('/');
            var suffix = message.TrimStart('/');
            var separator = (suffix.StartsWith("?") || suffix.StartsWith("#")) ? "" : "/";
            var fullPath = string.IsNullOrEmpty(suffix) ? basePath : $"{basePath}{separator}{suffix}";
            url = BuildUrl(Options.BaseUrl, fullPath);
        }
        else
        {
            url = BuildUrl(Options.BaseUrl, point.RelativePath);
            body = message;
        }

        try
        {
            _log.Info($"[{SourceName}] Writing Value to Point '{point.Name}': {method} {url}");
            var httpRequest = new HttpRequestMessage(method, url);
            if (!string.IsNullOrWhiteSpace(body) && (method == HttpMethod.Post || method == HttpMethod.Put))
            {
                httpRequest.Content = new StringContent(body, Encoding.UTF8, point.ContentType ?? "application/json");
            }

            var response = await HttpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            _lastResponseCode = (int)response.StatusCode;
            _lastResponsePayload = responseBody;
            _pointStatusCodes[point.Id] = _lastResponseCode;
            _pointLastValues[point.Id] = responseBody;

            // The read-back is the server's response body converted to the point's type, not the
            // value that was written.
            var readBack = new SourceItemValue
            {
                ItemId = SanitizeId(point.Id),
                Value = RuleValueConverter.ConvertToSourceValueData(responseBody, point.ValueType ?? SourceValueType.String),
                Timestamp = DateTimeOffset.UtcNow
            };

            UpdateLocalRegistry(new List<SourceItemValue> 
            { 
                readBack,
                new() { ItemId = $"{SanitizeId(point.Id)}_status", Value = SourceValueData.FromInt32(_lastResponseCode), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "http:last_response", Value = SourceValueData.FromString(_lastResponsePayload), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "http:last_response_code", Value = SourceValueData.FromInt32(_lastResponseCode), Timestamp = DateTimeOffset.UtcNow }
            });

            // Success reflects the 2xx status, and the read-back is returned even when the status
            // is an error.
            return new SourceWriteResult
            {
                Success = response.IsSuccessStatusCode,
                Error = response.IsSuccessStatusCode ? null : $"HTTP Error: {(int)response.StatusCode} {response.ReasonPhrase}",
                ReadBackValue = readBack
            };
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Error writing to point '{point.Name}': {url}");
            // Transport errors and timeouts are reported in the result rather than thrown.
            return new SourceWriteResult { Success = false, Error = $"Network error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Runs until cancelled. Each pass may run a health check and then polls the points that are
    /// due, one after another.
    /// </summary>
    private async Task RunSupervisorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;

                // Elapsed time is measured from when the last check finished, so checks run at
                // roughly the interval plus the request duration.
                if ((now - _lastHealthCheckUtc).TotalMilliseconds >= Options.HealthCheckIntervalMs)
                {
                    await PerformHealthCheckAsync(ct).ConfigureAwait(false);
                    _lastHealthCheckUtc = DateTimeOffset.UtcNow;
                }

                // Polls are awaited in sequence, so one slow point delays every later point in the
                // same pass.
                foreach (var point in _pointsById.Values)
                {
                    if (!point.Pollable) continue;

                    // A point not in the map reads as default(DateTimeOffset), so the elapsed time
                    // is huge and the point is polled on the first pass.
                    _lastPollUtc.TryGetValue(point.Id, out var last);
                    if ((now - last).TotalMilliseconds >= point.PollIntervalMs)
                    {
                        try
                        {
                            // PollPointWithStatusAsync catches its own request failures and
                            // returns error values. A failed request therefore still updates the
                            // timestamp, and the point waits a full interval before retrying.
                            var pointValues = await PollPointWithStatusAsync(point, ct).ConfigureAwait(false);
                            await UpdateRegistryAndPublishAsync(pointValues).ConfigureAwait(false);
                            _lastPollUtc[point.Id] = DateTimeOffset.UtcNow;
                        }
                        catch (Exception ex)
                        {
                            _log.Warn($"[{SourceName}] Point poll failed for '{point.Name}': {ex.Message}. Verifying Base URL...");
                            // Reached when publishing fails. The timestamp stays unchanged, so the
                            // point is retried on the next pass, and the health check runs first
                            // to refresh the connection state.
                            await PerformHealthCheckAsync(ct).ConfigureAwait(false);
                            _lastHealthCheckUtc = DateTimeOffset.UtcNow;
                        }
                    }
                }

                // The 500 ms tick sets the granularity. With PollIntervalMs 1200 and a poll
                // finishing at t, the checks at t+500 and t+1000 are too early and t+1500 polls,
                // about every 1.5 s plus request time.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] supervisor loop error.");
                // Marks the source as failed and waits the reconnect interval before the next
                // pass. If cancellation arrives during this wait, the exception ends the loop, and
                // OnStopAsync's await absorbs it.
                await SetConnectionStateAsync(SourceConnectionState.Failed, "Supervisor error", ex.Message).ConfigureAwait(false);
                await Task.Delay(Options.ReconnectIntervalMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Sends a GET to the base URL. A 2xx status sets Connected, any other status sets Failed, and
    /// an exception sets Disconnected.
    /// </summary>
    private async Task PerformHealthCheckAsync(CancellationToken ct)
    {
        var url = BuildUrl(Options.BaseUrl, "/");
        try
        {
            _log.Debug($"[{SourceName}] Health Check: GET {url}");
            var response = await HttpClient.GetAsync(url, ct).ConfigureAwait(false);
            _log.Debug($"[{SourceName}] Health Check Result: {(int)response.StatusCode} {response.ReasonPhrase}");
            
            var connected = response.IsSuccessStatusCode;
            
            if (connected)
            {
                await SetConnectionStateAsync(SourceConnectionState.Connected, "Source is reachable and responding 200 OK.", null).ConfigureAwait(false);
            }
            else
            {
                await SetConnectionStateAsync(SourceConnectionState.Failed, $"Base URL returned error status: {(int)response.StatusCode}", response.ReasonPhrase).ConfigureAwait(false);
            }

            // Both id forms are published because the registry treats ':' and '_' as different
            // keys even though it ignores case.
            await UpdateRegistryAndPublishAsync(new List<SourceItemValue>
            {
                new() { ItemId = "_meta:connected", Value = SourceValueData.FromBool(connected), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "_meta_connected", Value = SourceValueData.FromBool(connected), Timestamp = DateTimeOffset.UtcNow }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn($"[{SourceName}] Health Check Failed: {url} -> {ex.Message}");
            await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Base URL is unreachable or timing out.", ex.Message).ConfigureAwait(false);
            
            await UpdateRegistryAndPublishAsync(new List<SourceItemValue>
            {
                new() { ItemId = "_meta:connected", Value = SourceValueData.FromBool(false), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "_meta_connected", Value = SourceValueData.FromBool(false), Timestamp = DateTimeOffset.UtcNow }
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns four values, value and status under both the raw and the sanitized id. When the two
    /// ids are equal, the registry keeps a single entry for each.
    /// </summary>
    private async Task<List<SourceItemValue>> PollPointWithStatusAsync(HttpPointDto point, CancellationToken ct)
    {
        var pointId = point.Id;
        var now = DateTimeOffset.UtcNow;
        var results = new List<SourceItemValue>();
        var sanitizedId = SanitizeId(pointId);
        
        try
        {
            var response = await ClientPollAsync(point, ct).ConfigureAwait(false);
            
            // The poll updates the shared last status but not _lastResponsePayload. A non-2xx body
            // is still stored and converted as the point's value.
            _lastResponseCode = (int)response.StatusCode;
            _pointStatusCodes[point.Id] = _lastResponseCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _pointLastValues[point.Id] = body;

            // Conversion runs inside the try, so a body that cannot be converted produces the
            // error values below.
            var valueData = RuleValueConverter.ConvertToSourceValueData(body, point.ValueType ?? SourceValueType.String);
            var statusData = SourceValueData.FromInt32(_lastResponseCode);

            // Every value shares the timestamp taken before the request, not the time the response
            // arrived.
            results.Add(new SourceItemValue { ItemId = pointId, Value = valueData, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = sanitizedId, Value = valueData, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = $"{pointId}_status", Value = statusData, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = $"{sanitizedId}_status", Value = statusData, Timestamp = now });

            return results;
        }
        catch (Exception ex)
        {
            // The value becomes the string "Error: ..." regardless of the point's type, and the
            // status becomes 0. _pointLastValues keeps the previous body, so OnRefreshValuesAsync
            // still serves it.
            _log.Warn($"[{SourceName}] Request Exception for '{point.Name}': {ex.Message}");
            _lastResponseCode = 0;
            _pointStatusCodes[point.Id] = _lastResponseCode;

            var errorData = SourceValueData.FromString("Error: " + ex.Message);
            var zeroStatus = SourceValueData.FromInt32(0);

            results.Add(new SourceItemValue { ItemId = pointId, Value = errorData, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = sanitizedId, Value = errorData, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = $"{pointId}_status", Value = zeroStatus, Timestamp = now });
            results.Add(new SourceItemValue { ItemId = $"{sanitizedId}_status", Value = zeroStatus, Timestamp = now });
            return results;
        }
    }

    /// <summary>
    /// Builds the request from the point's configured method and path. RequestBody is attached only
    /// for POST and PUT, and the status is not checked here.
    /// </summary>
    private async Task<HttpResponseMessage> ClientPollAsync(HttpPointDto point, CancellationToken ct)
    {
        var url = BuildUrl(Options.BaseUrl, point.RelativePath);
        var request = new HttpRequestMessage(new HttpMethod(point.Method.ToUpperInvariant()), url);
        
        if (!string.IsNullOrWhiteSpace(point.RequestBody) && (request.Method == HttpMethod.Post || request.Method == HttpMethod.Put))
        {
            request.Content = new StringContent(point.RequestBody, Encoding.UTF8, point.ContentType ?? "application/json");
        }

        _log.Debug($"[{SourceName}] Poll: {request.Method} {url}");
        var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
        _log.Debug($"[{SourceName}] Status: {(int)response.StatusCode} {response.ReasonPhrase}");
        
        return response;
    }

    /// <summary>
    /// Replaces '-' and ':' with '_', so "pump-1:flow" becomes "pump_1_flow". Null and empty
    /// strings are returned unchanged.
    /// </summary>
    private string SanitizeId(string id)
    {
        if (string.IsNullOrEmpty(id)) return id;
        return id.Replace('-', '_').Replace(':', '_');
    }

    private string BuildUrl(string baseUri, string relativePath)
    {
        var b = baseUri.TrimEnd('/');
        var r = relativePath.TrimStart('/');
        return string.IsNullOrEmpty(r) ? b : $"{b}/{r}";
    }

    /// <summary>
    /// Signals the supervisor loop to stop without awaiting it, disposes the shared client and then
    /// runs the base class cleanup.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        _runCts?.Cancel();
        HttpClient.Dispose();
        await base.OnDisposeAsync().ConfigureAwait(false);
    }
}
