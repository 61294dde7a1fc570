/*
 * Connects an ONVIF camera to the source framework by reading its address and credentials from the
 * source settings and handing them to four command executors at construction time. Browsing
 * returns a fixed list of write-only command items, and a write is routed by item id to the
 * matching executor after its JSON payload is parsed. Starting launches a background loop that
 * checks whether the camera accepts TCP connections every 30 seconds and publishes the connection
 * state. Stopping and disposing end that loop through a shared cancellation source guarded by a
 * lock, and direct command execution always reports failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources;
using Norrelio.Plugin.Onvif.Backend.Operations;

namespace Norrelio.Plugin.Onvif.Backend;

public class OnvifSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Falls back to a no-op logger when none is given, so logging calls below never need a null
    /// check.
    /// </summary>
    private readonly IAviLogger _logger;
    /// <summary>
    /// Each executor receives the address and credentials once, in the constructor, so later
    /// changes to the parsed fields do not reach them.
    /// </summary>
    private readonly TakeSnapshotExecutor _snapshotExecutor;
    private readonly RecordingExecutor _recordingExecutor;
    private readonly CameraControlExecutor _cameraControlExecutor;
    private readonly PtzExecutor _ptzExecutor;
    
    // Lifecycle monitoring
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// The running poll loop, kept so stop can wait briefly for it and dispose can wait for it
    /// fully.
    /// </summary>
    private Task? _pollTask;
    private string _cameraAddress = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    /// <summary>
    /// Guards reads and swaps of _runCts and _pollTask between start, stop and dispose.
    /// </summary>
    private readonly object _syncLock = new();

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public OnvifSourceAdapter(SourceDto definition, SourceCapabilities capabilities, IAviLogger logger)
        : base(definition, capabilities)
    {
        _logger = logger?.ForRegion("ONVIF") ?? NullAviLogger.Instance;
        
        // Must run before the executors are built, since they copy the field values as they stand
        // at this point; missing keys leave the fields empty.
        ParseConfig(definition.Settings);

        _snapshotExecutor = new TakeSnapshotExecutor(_cameraAddress, _username, _password, _logger);
        _recordingExecutor = new RecordingExecutor(_cameraAddress, _username, _password, _logger);
        _cameraControlExecutor = new CameraControlExecutor(_cameraAddress, _username, _password, _logger);
        _ptzExecutor = new PtzExecutor(_cameraAddress, _username, _password, _logger);
    }

    /// <summary>
    /// Copies only the three known keys and ignores all others; a null dictionary leaves every
    /// field empty, which the connection test then reports as a missing address.
    /// </summary>
    private void ParseConfig(Dictionary<string, string>? settings)
    {
        if (settings == null) return;
        
        try
        {
            if (settings.TryGetValue("CameraAddress", out var addr)) _cameraAddress = addr;
            if (settings.TryGetValue("Username", out var user)) _username = user;
            if (settings.TryGetValue("Password", out var pass)) _password = pass;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to parse ONVIF config");
        }
    }

    /// <summary>
    /// Returns the task that sets the Connecting state, so the caller waits only for that and never
    /// for the first probe, which runs later on the poll loop.
    /// </summary>
    protected override Task OnStartAsync(CancellationToken ct)
    {
        _logger.Info($"Starting ONVIF Source adapter for camera at {_cameraAddress}...");
        lock (_syncLock)
        {
            // A second start while running does nothing and does not launch another loop.
            if (_runCts != null) return Task.CompletedTask;
            _runCts = new CancellationTokenSource();
        }

        // Mark as connecting immediately
        var setConnTask = SetConnectionStateAsync(SourceConnectionState.Connecting, "Connecting in background...", null);

        // Launch fire-and-forget polling loop (immune to external cancellation tokens)
        CancellationToken runToken;
        lock (_syncLock)
        {
            // The token is read under the lock because stop can clear _runCts at the same time.
            runToken = _runCts.Token;
        }
        _pollTask = Task.Run(() => RunPollLoopAsync(runToken), CancellationToken.None);
        
        return setConnTask;
    }

    /// <summary>
    /// Waits at most three seconds for the loop to finish, or less if the caller's token fires,
    /// then reports Disconnected either way.
    /// </summary>
    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _logger.Info($"Stopping ONVIF Source adapter for camera at {_cameraAddress}...");
        
        CancellationTokenSource? runCts;
        Task? pollTask;

        lock (_syncLock)
        {
            runCts = _runCts;
            pollTask = _pollTask;
            // Clearing _runCts lets a later start create a fresh loop.
            _runCts = null;
        }

        if (runCts != null)
        {
            // Cancelling ends the 30-second delay in the loop, so it exits without waiting for the
            // next probe.
            try { runCts.Cancel(); } catch { }
        }

        if (pollTask != null)
        {
            try
            {
                // Task.WhenAny completes without throwing even when the delay is cancelled, so the
                // catch only covers unexpected failures.
                await Task.WhenAny(pollTask, Task.Delay(TimeSpan.FromSeconds(3), ct));
            }
            catch { }
        }

        await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Stopped.");
    }

    /// <summary>
    /// Unlike stop, this also clears _pollTask, disposes the cancellation source and waits for the
    /// loop with no time limit.
    /// </summary>
    protected override async Task OnDisposeAsync()
    {
        CancellationTokenSource? runCts;
        Task? pollTask;

        lock (_syncLock)
        {
            runCts = _runCts;
            _runCts = null;
            pollTask = _pollTask;
            _pollTask = null;
        }

        if (runCts != null)
        {
            try { runCts.Cancel(); } catch { }
            // Disposed only after Cancel, so the loop has already been signalled.
            runCts.Dispose();
        }

        if (pollTask != null)
        {
            // Errors from the finished loop are swallowed so disposal always continues to the
            // client and executor cleanup.
            try { await pollTask; } catch { }
        }

        try { _httpClient.Dispose(); } catch { }
        (_snapshotExecutor as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Tests only whether a TCP connection to the host and port opens within five seconds, without
    /// sending any ONVIF request; the poll loop reuses it as its probe.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        _logger.Debug($"Testing connection to ONVIF camera at {_cameraAddress}...");
        
        if (string.IsNullOrWhiteSpace(_cameraAddress))
            return new SourceTestResult { Success = false, Detail = "Camera address is required." };

        try
        {
            string raw = _cameraAddress.Replace("http://", "", StringComparison.OrdinalIgnoreCase).Replace("https://", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
            string host = raw;
            int port = 80;

            // Splits on the colon, so "cam.local:8080" gives host "cam.local" and port 8080. If
            // the part after the colon is not a plain number, such as "8080/onvif", the port stays
            // 80.
            if (raw.Contains(':'))
            {
                var parts = raw.Split(':');
                host = parts[0];
                if (int.TryParse(parts[1], out int p)) port = p;
            }

            using var tcp = new System.Net.Sockets.TcpClient();
            // Linked to the caller's token so either the caller or the five-second limit can end
            // the connect attempt.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(host, port, timeoutCts.Token);

            return new SourceTestResult { Success = true, Detail = $"Camera is reachable on {host}:{port}." };
        }
        catch (Exception ex)
        {
            // Only the caller's own cancellation counts as a delayed probe; the five-second connect
            // timeout means the camera did not answer.
            if (ConnectionState == SourceConnectionState.Connected && ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                // Keeps the existing Connected state from being shown as a failure while the
                // caller has given up waiting.
                return new SourceTestResult { Success = true, Detail = "Camera is connected (background probe delayed)." };
            }
            _logger.Error(ex, "Failed to connect to ONVIF camera.");
            return new SourceTestResult { Success = false, Detail = $"Connection failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Builds the same twelve items on every call, so forceRefresh and the token have no effect.
    /// The ids here must match the cases in OnWriteAsync. Each graph.fields entry lists "Name:type"
    /// pairs separated by semicolons and mirrors the item's Parameters, with an empty string for
    /// items that take no input.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var snapshot = BuildEmptyCatalogSnapshot();
        
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:take_snapshot",
            DisplayName = "Take Snapshot",
            Path = "Media/Take Snapshot",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        // Same snapshot as the take_snapshot command but written to disk; the folder is required
        // and the file name is optional.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:snapshot:save",
            DisplayName = "Save Snapshot to Folder",
            Path = "Media/Save Snapshot",
            Category = "Media",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = "DestinationFolder:string;FileName:string"
            },
            Parameters = new()
            {
                new() { Name = "DestinationFolder", DisplayName = "Destination Folder", ValueType = SourceValueType.String, Required = true },
                new() { Name = "FileName", DisplayName = "File Name (Optional)", ValueType = SourceValueType.String, Required = false }
            }
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:start_edge_recording",
            DisplayName = "Start Edge Recording (SD Card)",
            Path = "Media/Start Edge Recording",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:stop_edge_recording",
            DisplayName = "Stop Edge Recording (SD Card)",
            Path = "Media/Stop Edge Recording",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        // Records on the server side and, like the save item, needs a destination folder.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:start_local_recording",
            DisplayName = "Start Local Recording (Server)",
            Path = "Media/Start Local Recording",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = "DestinationFolder:string;FileName:string"
            },
            Parameters = new()
            {
                new() { Name = "DestinationFolder", DisplayName = "Destination Folder", ValueType = SourceValueType.String, Required = true },
                new() { Name = "FileName", DisplayName = "File Name (Optional)", ValueType = SourceValueType.String, Required = false }
            }
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:stop_local_recording",
            DisplayName = "Stop Local Recording (Server)",
            Path = "Media/Stop Local Recording",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:reboot",
            DisplayName = "Reboot Camera",
            Path = "System/Reboot",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:disable_media_profile",
            DisplayName = "Disable Media Profile",
            Path = "System/Disable Media Profile",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:enable_media_profile",
            DisplayName = "Enable Media Profile",
            Path = "System/Enable Media Profile",
            Category = "Commands",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = ""
            },
            Parameters = new()
        });

        // PTZ Commands
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:ptz_absolute_move",
            DisplayName = "Absolute Move",
            Path = "PTZ/Absolute Move",
            Category = "PTZ",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = "Pan:double;Tilt:double;Zoom:double"
            },
            Parameters = new()
            {
                new() { Name = "Pan", DisplayName = "Pan", ValueType = SourceValueType.Number, Required = false },
                new() { Name = "Tilt", DisplayName = "Tilt", ValueType = SourceValueType.Number, Required = false },
                new() { Name = "Zoom", DisplayName = "Zoom", ValueType = SourceValueType.Number, Required = false }
            }
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:ptz_relative_move",
            DisplayName = "Relative Move",
            Path = "PTZ/Relative Move",
            Category = "PTZ",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = "Pan:double;Tilt:double;Zoom:double"
            },
            Parameters = new()
            {
                new() { Name = "Pan", DisplayName = "Pan", ValueType = SourceValueType.Number, Required = false },
                new() { Name = "Tilt", DisplayName = "Tilt", ValueType = SourceValueType.Number, Required = false },
                new() { Name = "Zoom", DisplayName = "Zoom", ValueType = SourceValueType.Number, Required = false }
            }
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "onvif:cmd:ptz_goto_preset",
            DisplayName = "Go to Preset",
            Path = "PTZ/Go to Preset",
            Category = "PTZ",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Object,
            IsBrowsable = true,
            Metadata = new Dictionary<string, string>
            {
                ["graph.shape"] = "object",
                ["graph.fields"] = "PresetToken:string"
            },
            Parameters = new()
            {
                new() { Name = "PresetToken", DisplayName = "Preset Token / Name", ValueType = SourceValueType.String, Required = true }
            }
        });
        
        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// Passes success and error through unchanged. A non-null result value becomes the read-back
    /// value, stamped with the current UTC time.
    /// </summary>
    private SourceWriteResult MapResult(SourceCommandResult r) => new()
    {
        Success = r.Success,
        Error = r.Error,
        ReadBackValue = r.ResultValue is { } value ? new SourceItemValue { Value = value, Timestamp = DateTimeOffset.UtcNow } : null
    };

    /// <summary>
    /// Every failure, including bad JSON, a missing required field or an unknown id, comes back as
    /// an unsuccessful result rather than an exception.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        _logger.Info($"Received Write request for {request.ItemId} on camera {_cameraAddress}");
        
        try
        {
            // Uses the first non-null of the JSON value, the string value and the object's text
            // form. A plain string that is not JSON makes the parse below throw, and the catch
            // turns that into a failed write.
            string payload = request.Value.JsonValue ?? request.Value.StringValue ?? request.Value.ToObject()?.ToString() ?? "";
            
            // An empty or blank payload is parsed as "{}", so commands without parameters need no
            // payload.
            using var doc = string.IsNullOrWhiteSpace(payload) ? JsonDocument.Parse("{}") : JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // Accepts parameters either at the top level or wrapped in a "Data" object. For
            // example, {"Data":{"PresetToken":"p1"}} reads the same as {"PresetToken":"p1"}. A
            // "Data" value that is not an object is ignored.
            if (root.TryGetProperty("Data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
            {
                root = dataProp;
            }

            switch (request.ItemId)
            {
                case "onvif:cmd:take_snapshot":
                    return MapResult(await _snapshotExecutor.ExecuteAsync(ct));
                case "onvif:snapshot:save":
                {
                    // GetString throws when the property is not a JSON string, such as a number,
                    // and the catch below reports that as a failed write.
                    string? folder = root.TryGetProperty("DestinationFolder", out var dfProp) ? dfProp.GetString() : null;
                    string? fileName = root.TryGetProperty("FileName", out var fnProp) ? fnProp.GetString() : null;
                    if (string.IsNullOrWhiteSpace(folder)) return new SourceWriteResult { Success = false, Error = "DestinationFolder is required." };
                    return MapResult(await _snapshotExecutor.ExecuteAndSaveAsync(folder, fileName, ct));
                }
                case "onvif:cmd:start_edge_recording":
                    return MapResult(await _recordingExecutor.StartEdgeRecordingAsync(ct));
                case "onvif:cmd:stop_edge_recording":
                    return MapResult(await _recordingExecutor.StopEdgeRecordingAsync(ct));
                case "onvif:cmd:start_local_recording":
                {
                    string? folder = root.TryGetProperty("DestinationFolder", out var ldfProp) ? ldfProp.GetString() : null;
                    string? fileName = root.TryGetProperty("FileName", out var fnProp) ? fnProp.GetString() : null;
                    if (string.IsNullOrWhiteSpace(folder)) return new SourceWriteResult { Success = false, Error = "DestinationFolder is required." };
                    return MapResult(await _recordingExecutor.StartLocalRecordingAsync(folder, fileName, ct));
                }
                case "onvif:cmd:stop_local_recording":
                    return MapResult(await _recordingExecutor.StopLocalRecordingAsync(ct));
                case "onvif:cmd:reboot":
                    return MapResult(await _cameraControlExecutor.RebootAsync(ct));
                case "onvif:cmd:disable_media_profile":
                    return MapResult(await _cameraControlExecutor.DisableMediaProfileAsync(ct));
                case "onvif:cmd:enable_media_profile":
                    return MapResult(await _cameraControlExecutor.EnableMediaProfileAsync(ct));
                case "onvif:cmd:ptz_absolute_move":
                {
                    // Each axis is read as a double and narrowed to float. An absent or
                    // non-numeric axis stays null, so a move can name only some axes.
                    float? pan = root.TryGetProperty("Pan", out var pProp) && pProp.TryGetDouble(out var pVal) ? (float?)pVal : null;
                    float? tilt = root.TryGetProperty("Tilt", out var tProp) && tProp.TryGetDouble(out var tVal) ? (float?)tVal : null;
                    float? zoom = root.TryGetProperty("Zoom", out var zProp) && zProp.TryGetDouble(out var zVal) ? (float?)zVal : null;
                    return MapResult(await _ptzExecutor.AbsoluteMoveAsync(pan, tilt, zoom, ct));
                }
                case "onvif:cmd:ptz_relative_move":
                {
                    float? pan = root.TryGetProperty("Pan", out var pProp) && pProp.TryGetDouble(out var pVal) ? (float?)pVal : null;
                    float? tilt = root.TryGetProperty("Tilt", out var tProp) && tProp.TryGetDouble(out var tVal) ? (float?)tVal : null;
                    float? zoom = root.TryGetProperty("Zoom", out var zProp) && zProp.TryGetDouble(out var zVal) ? (float?)zVal : null;
                    return MapResult(await _ptzExecutor.RelativeMoveAsync(pan, tilt, zoom, ct));
                }
                case "onvif:cmd:ptz_goto_preset":
                {
                    string? presetToken = root.TryGetProperty("PresetToken", out var ptProp) ? ptProp.GetString() : null;
                    if (string.IsNullOrWhiteSpace(presetToken)) return new SourceWriteResult { Success = false, Error = "PresetToken is required." };
                    return MapResult(await _ptzExecutor.GotoPresetAsync(presetToken, ct));
                }
            }

            // Reached only when no case matches, because every case returns.
            return new SourceWriteResult { Success = false, Error = $"Unknown item to write: {request.ItemId}" };
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to parse or write ONVIF command payload.");
            return new SourceWriteResult { Success = false, Error = $"Failed to parse or write: {ex.Message}" };
        }
    }

    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        // Every command goes through OnWriteAsync instead, so this always reports failure.
        return new SourceCommandResult { Success = false, Error = "Commands are not supported. Use Write Value." };
    }

    /// <summary>
    /// Runs until its token is cancelled. It probes, publishes Connected or Disconnected on each
    /// pass, and logs only when the result changes. Because wasConnected starts as null, the first
    /// result is always logged.
    /// </summary>
    private async Task RunPollLoopAsync(CancellationToken ct)
    {
        bool? wasConnected = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var testResult = await OnTestConnectionAsync(ct);
                _logger.Debug($"Poll result for {_cameraAddress}: Success={testResult.Success}, Detail={testResult.Detail}");
                
                if (testResult.Success)
                {
                    if (wasConnected != true)
                    {
                        _logger.Info("ONVIF camera connection established: " + testResult.Detail);
                        wasConnected = true;
                    }
                    // The state is set on every pass, not only when it changes, so the detail text
                    // stays current.
                    await SetConnectionStateAsync(SourceConnectionState.Connected, testResult.Detail ?? "Connected to ONVIF camera.");
                }
                else
                {
                    if (wasConnected != false)
                    {
                        _logger.Warn("ONVIF camera connection failed/lost: " + testResult.Detail);
                        wasConnected = false;
                    }
                    await SetConnectionStateAsync(SourceConnectionState.Disconnected, testResult.Detail ?? "Lost connection to ONVIF camera.");
                }

                // Cancelling during this delay throws OperationCanceledException, which the filter
                // below turns into a clean exit.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure publishes an Error state and retries after ten seconds rather
                // than ending the loop.
                await SetConnectionStateAsync(SourceConnectionState.Error, $"Poll loop error: {ex.Message}");
                // A cancellation during this shorter delay is swallowed; the while condition then
                // sees the cancelled token and ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch { }
            }
        }
    }
}
