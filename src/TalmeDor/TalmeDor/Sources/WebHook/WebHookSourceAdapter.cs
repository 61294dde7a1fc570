/*
 * Runs a self-hosted Kestrel server that accepts HTTP calls on configured paths and turns each
 * request's payload into the latest value of the matching item. The constructor reads the settings
 * written by WebHookSourceSettingsCodec and indexes the points by method and trimmed path.
 * OnStartAsync builds and starts the host, routing every request to HandleRequestAsync, and
 * OnStopAsync tears it down. Each accepted request passes the optional IP allow list and API key
 * checks, is stored in _valueRegistry under the point id, then published as a partial snapshot.
 * Catalog, refresh and read calls are served from the point list and that in-memory registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.WebHook;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.WebHook
{
    /// <summary>
    /// Source adapter that exposes an HTTP server to receive events and data via WebHooks.
    /// </summary>
    public sealed class WebHookSourceAdapter : SourceAdapterBase
    {
        private readonly IAviLogger _log;
        private readonly int _port;
        private readonly List<WebHookPointDto> _points;
        /// <summary>
        /// Filled from the semicolon-separated setting; an empty set turns IP filtering off.
        /// </summary>
        private readonly HashSet<string> _allowedIps = new(StringComparer.OrdinalIgnoreCase);
        private IHost _webHost;
        /// <summary>
        /// Keyed by the "METHOD:path" string from GetPointKey; when two points share a method and
        /// path, only the last one in the list is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebHookPointDto> _pointsByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest value per point id, written from request handlers and read by refresh and read
        /// calls at the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, SourceItemValue> _valueRegistry = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Linked to the start token, so cancelling either it or the caller's token cancels host
        /// startup.
        /// </summary>
        private CancellationTokenSource _runCts;
        private readonly string _apiKey;
        private readonly bool _enableSsl;
        private readonly string _certPath;
        private readonly string _certPassword;

        public WebHookSourceAdapter(SourceDto definition, IAviLogger log)
            : base(definition, new SourceCapabilities
            {
                CanBrowseCatalog = true,
                CanReadValues = true,
                CanWriteValues = false, // Reception only
                CanExecuteCommands = false,
                CanRefreshInBackground = false,
                CanNotifyValueChanges = true
            })
        {
            _log = log?.ForRegion("WebHook") ?? NullAviLogger.Instance;
            // A missing or non-numeric port falls back to 8080.
            _port = int.TryParse(definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.Port), out var p) ? p : 8080;
            _apiKey = definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.ApiKey);
            // Anything but a value bool.TryParse reads as true, such as "True" or "true", leaves
            // SSL off.
            _enableSsl = bool.TryParse(definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.EnableSsl), out var ssl) && ssl;
            _certPath = definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.CertPath);
            _certPassword = definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.CertPassword);
            var allowedIpsRaw = definition.Settings.GetValueOrDefault(WebHookSourceSettingsCodec.AllowedIps);
            if (!string.IsNullOrWhiteSpace(allowedIpsRaw))
            {
                foreach (var ip in allowedIpsRaw.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    _allowedIps.Add(ip.Trim());
                }
            }

            _points = WebHookSourceSettingsCodec.DecodePoints(definition);

            foreach (var point in _points)
            {
                var key = GetPointKey(point.Method, point.RelativePath);
                _pointsByPath[key] = point;
            }
        }

        /// <summary>
        /// Used both when registering points and when looking up requests, so the two keys agree.
        /// Example: method "post" and path "/sensors/temp/" give "POST:sensors/temp"; path casing
        /// is left as is, and the dictionary comparer ignores it.
        /// </summary>
        private string GetPointKey(string method, string path)
        {
            return $"{method.ToUpperInvariant()}:{path.Trim('/')}";
        }

        /// <summary>
        /// Reports success without binding anything; it only states the port that start will use.
        /// </summary>
        protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct) =>
            Task.FromResult(new SourceTestResult
            {
                Success = true,
                Detail = $"WebHook listener will bind to port {_port}.",
                Timestamp = DateTimeOffset.UtcNow,
                Capabilities = Capabilities
            });

        // ─────────────────────────────────────────────────────────────────────
        // Kestrel endpoint configuration
        // ─────────────────────────────────────────────────────────────────────
        private void ConfigureKestrel(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions options)
        {
            // HTTPS needs the flag and an existing certificate file (OnStartAsync refuses to start
            // without one); without the flag it listens on plain HTTP.
            if (_enableSsl)
            {
                _log.Info($"[{SourceName}] Configuring HTTPS with certificate: {_certPath}");
                options.ListenAnyIP(_port, listenOptions =>
                {
                    listenOptions.UseHttps(_certPath, _certPassword);
                });
            }
            else
            {
                options.ListenAnyIP(_port);
            }
        }

        // ─────────────────────────────────────────────────────────────────────

        protected override async Task OnStartAsync(CancellationToken ct)
        {
            _log.Info($"[{SourceName}] Starting WebHook listener on port {_port}");
            // The certificate is checked before any host is built, so start fails with a clear
            // file error and the state is never set to Connected.
            if (_enableSsl && (string.IsNullOrWhiteSpace(_certPath) || !System.IO.File.Exists(_certPath)))
                throw new System.IO.FileNotFoundException($"HTTPS is enabled but the certificate '{_certPath}' does not exist.");

            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // The application pipeline is a single terminal handler, so no routing or other
            // middleware runs before HandleRequestAsync.
            var builder = Host.CreateDefaultBuilder();
            builder.ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseKestrel(ConfigureKestrel);
                webBuilder.Configure(app => app.Run(HandleRequestAsync));
            });

            _webHost = builder.Build();
            await _webHost.StartAsync(_runCts.Token).ConfigureAwait(false);

            // Reached only after StartAsync has returned, that is, once the host has started.
            await SetConnectionStateAsync(SourceConnectionState.Connected, $"WebHook listener active on port {_port}.").ConfigureAwait(false);
        }

        protected override async Task OnStopAsync(CancellationToken ct)
        {
            _log.Info($"[{SourceName}] Stopping WebHook listener");

            // Stopped, disposed and nulled so that a second stop call skips this block.
            if (_webHost != null)
            {
                await _webHost.StopAsync(ct).ConfigureAwait(false);
                _webHost.Dispose();
                _webHost = null;
            }

            _runCts?.Cancel();
            _runCts?.Dispose();
            _runCts = null;

            await SetConnectionStateAsync(SourceConnectionState.Idle, "Listener stopped.").ConfigureAwait(false);
        }

        private async Task HandleRequestAsync(HttpContext context)
        {
            var method = context.Request.Method;
            // Example: "/Sensors/Temp/" becomes "Sensors/Temp"; a missing path becomes "".
            var path   = context.Request.Path.Value?.Trim('/') ?? "";
            var key    = GetPointKey(method, path);

            // The route lookup runs before the security checks, so an unmatched method or path
            // answers 404 whatever the caller's IP or key.
            if (!_pointsByPath.TryGetValue(key, out var point))
            {
                context.Response.StatusCode = 404;
                await context.Response.WriteAsync("Endpoint not found.").ConfigureAwait(false);
                return;
            }

            // 1. Security: IP Whitelist
            if (_allowedIps.Count > 0)
            {
                // The listener is dual-mode, so an IPv4 caller arrives as ::ffff:a.b.c.d and is
                // compared in its IPv4 form.
                var address = context.Connection.RemoteIpAddress;
                var remoteIp = (address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address)?.ToString();
                if (remoteIp == null || !_allowedIps.Contains(remoteIp))
                {
                    _log.Warn($"[{SourceName}] Access denied for IP: {remoteIp ?? "unknown"}");
                    context.Response.StatusCode = 403;
                    await context.Response.WriteAsync("Forbidden: IP not allowed.").ConfigureAwait(false);
                    return;
                }
            }

            // 2. Security: API Key
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                // Header names are matched case-insensitively by ASP.NET Core; the key value
                // itself must match exactly, case included.
                if (!context.Request.Headers.TryGetValue("X-API-Key", out var providedKey) || !string.Equals(providedKey, _apiKey, StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync("Unauthorized.").ConfigureAwait(false);
                    return;
                }
            }

            string jsonPayload = "";
            // Any exception from reading, converting or publishing yields a 500. A failure while
            // publishing leaves the value already stored in the registry.
            try
            {
                // Query parameters become a flat JSON object of strings, e.g. ?t=21&u=C gives
                // {"t":"21","u":"C"}; a repeated key has its values joined by commas through
                // StringValues.ToString.
                if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    var dict = new Dictionary<string, string>();
                    foreach (var q in context.Request.Query)
                    {
                        dict[q.Key] = q.Value.ToString();
                    }
                    jsonPayload = JsonSerializer.Serialize(dict);
                }
                else
                {
                    // For every other method the body is taken verbatim as UTF-8 text.
                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                    jsonPayload = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                _log.Debug($"[{SourceName}] Received {method} on /{path}: {jsonPayload}");

                // 3. Process payload as SourceValueData
                var valueData = SourceValueData.FromJson(jsonPayload);

                // 4. Register value
                var itemValue = new SourceItemValue
                {
                    ItemId = point.Id,
                    Value = valueData,
                    Timestamp = DateTimeOffset.UtcNow
                };

                // Overwrites the previous entry, so only the most recent payload per point is
                // kept.
                _valueRegistry[point.Id] = itemValue;

                // 5. Publish update
                await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                {
                    SourceId = SourceId,
                    Timestamp = DateTimeOffset.UtcNow,
                    FullSnapshot = false,
                    Values = new List<SourceItemValue> { itemValue }
                }).ConfigureAwait(false);

                context.Response.StatusCode = 200;
                await context.Response.WriteAsync("OK").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Error handling WebHook request on /{path}");
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync("Internal Error: " + ex.Message).ConfigureAwait(false);
            }
        }

        protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
        {
            // Built from the configured points, not from received values, so every point is listed
            // before any data has arrived.
            var items = _points.Select(p => new SourceItemDescriptor
            {
                Id = p.Id,
                DisplayName = p.Name,
                Path = p.RelativePath,
                Category = p.Category ?? "WebHook",
                Kind = SourceItemKind.Scalar,
                Access = SourceItemAccess.ReadOnly,
                ValueType = p.ValueType ?? SourceValueType.Json,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true,
                Notes = $"{p.Method} {p.RelativePath} - {p.Notes}",
                Metadata = new Dictionary<string, string> { { "event.family", "EVENT" } }
            }).ToList();

            return Task.FromResult(new SourceCatalogSnapshot
            {
                SourceId = SourceId,
                RefreshedAt = DateTimeOffset.UtcNow,
                Items = items
            });
        }

        protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string> itemIds, CancellationToken ct)
        {
            // A null or empty id list returns every stored value and flags a full snapshot; with
            // ids, unknown or not-yet-received ones are dropped without error.
            var values = itemIds is null || itemIds.Count == 0
                ? _valueRegistry.Values.ToList()
                : itemIds.Select(id => _valueRegistry.TryGetValue(id, out var v) ? v : null).Where(v => v != null).Cast<SourceItemValue>().ToList();

            return Task.FromResult(new SourceValuesSnapshot
            {
                SourceId = SourceId,
                Timestamp = DateTimeOffset.UtcNow,
                FullSnapshot = itemIds is null || itemIds.Count == 0,
                Values = values
            });
        }

        protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
        {
            // Succeeds only once at least one request has reached that point.
            if (_valueRegistry.TryGetValue(request.ItemId, out var val))
            {
                return Task.FromResult(new SourceReadResult
                {
                    Success = true,
                    ItemValue = val
                });
            }

            return Task.FromResult(new SourceReadResult
            {
                Success = false,
                Error = "Value not yet received."
            });
        }
    }

    public sealed class WebHookSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly IAviLogger _log;
        public WebHookSourceAdapterFactory(IAviLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Matches the source type string that Encode writes, ignoring case.
        /// </summary>
        public bool CanCreate(string type) =>
            string.Equals(type, "norrelio.plugin.webhook", StringComparison.OrdinalIgnoreCase);

        public ISourceAdapter Create(SourceDto definition)
        {
            return new WebHookSourceAdapter(definition, _log);
        }
    }
}
