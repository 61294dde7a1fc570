/*
 * Connects one configured source to a Hexagon lidar gRPC service and publishes its zone alarms and
 * detected objects as value snapshots. The constructor reads host, port, credentials and retry
 * interval, with fallbacks. OnStartAsync runs SupervisorLoopAsync on a background task under a
 * linked cancellation source; OnStopAsync cancels that task, awaits it and reports Stopped. Each
 * loop pass opens a channel, logs in for a token, opens the main and custom streams with that
 * token, and reads both. An error, or both streams ending, waits the retry interval and starts
 * over with a fresh login.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Grpc.Net.Client;
using Grpc.Core;
using A8VgrpcApi;
using System.Text.Json;

namespace TalmeDor.Sources.HexagonLidar
{
    public class HexagonLidarSourceAdapter : SourceAdapterBase
    {
        private readonly IAviLogger _log;
        /// <summary>
        /// Created on each start and linked to the start token, so either a stop or the caller's
        /// token ends the loop.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// OnStopAsync awaits this, so Stopped is reported only after the loop has exited.
        /// </summary>
        private Task? _supervisorTask;

        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly int _reconnectIntervalMs;

        public HexagonLidarSourceAdapter(SourceDto definition, IAviLogger log)
            : base(definition, new SourceCapabilities
            {
                CanReadValues = true,
                CanNotifyValueChanges = true
            })
        {
            _log = log?.ForRegion("Hexagon.Lidar") ?? NullAviLogger.Instance;
            _host = definition.HostOrUrl ?? "127.0.0.1";
            // A port of 0 or below falls back to 50051, matching the editor's default.
            _port = definition.Port > 0 ? definition.Port : 50051;

            // Copying into a case-insensitive dictionary lets a key such as "Hexagon.Username"
            // match. A null Settings gives empty credentials and the 5000 ms default.
            var settings = definition.Settings != null
                ? new Dictionary<string, string>(definition.Settings, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            _username = settings.TryGetValue("hexagon.username", out var u) ? u : "";
            _password = settings.TryGetValue("hexagon.password", out var p) ? p : "";
            
            if (settings.TryGetValue("ReconnectIntervalMs", out var intervalText) && int.TryParse(intervalText, out var parsedInterval))
                _reconnectIntervalMs = parsedInterval;
            else
                _reconnectIntervalMs = 5000;
        }

        protected override async Task OnStartAsync(CancellationToken ct)
        {
            _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            
            // Supervised loop task
            _supervisorTask = Task.Run(() => SupervisorLoopAsync(_runCts.Token), _runCts.Token);
            // Returns as soon as the loop is scheduled; a bad host or bad login shows up later
            // only as the Error state.
            await Task.CompletedTask;
        }

        protected override async Task OnStopAsync(CancellationToken ct)
        {
            _runCts?.Cancel();
            if (_supervisorTask != null)
            {
                // Any exception from the loop is swallowed here, so a stop still reaches the
                // Stopped state.
                try
                {
                    await _supervisorTask;
                }
                catch { }
            }
            await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.").ConfigureAwait(false);
        }

        protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
        {
            // Logs in with the source's own client and credentials, with a short deadline.
            try
            {
                // Uses a plain http address, and each test opens and disposes its own channel,
                // separate from the one the running loop uses.
                using var channel = GrpcChannel.ForAddress($"http://{_host}:{_port}", new GrpcChannelOptions { HttpHandler = new HttpClientHandler() });
                await LoginAsync(channel, DateTime.UtcNow.AddSeconds(5), ct).ConfigureAwait(false);
                return new SourceTestResult { Success = true, Detail = $"Logged in to {_host}:{_port}." };
            }
            catch (RpcException ex)
            {
                // Only RpcException becomes a failed result; for example, an expired 5 s deadline
                // yields "DeadlineExceeded: ...". Any other exception propagates to the caller.
                return new SourceTestResult { Success = false, Error = $"{ex.StatusCode}: {ex.Status.Detail}" };
            }
        }

        /// <summary>
        /// The loop passes a null deadline, so its login waits until the service answers or ct is
        /// cancelled.
        /// </summary>
        private Task<LoginResponse> LoginAsync(GrpcChannel channel, DateTime? deadline, CancellationToken ct)
        {
            var authClient = new AuthenticationService.AuthenticationServiceClient(channel);
            var loginData = new LoginData
            {
                Credentials = new LoginCredentials
                {
                    Username = _username,
                    Password = _password
                },
                ClientType = ClientType.Full
            };
            return authClient.LoginAsync(loginData, deadline: deadline, cancellationToken: ct).ResponseAsync;
        }

        private async Task SupervisorLoopAsync(CancellationToken ct)
        {
            // Records whether Connecting and Connected have already been reported. Errors clear
            // it, so the next attempt reports Connecting again; when both streams end normally it
            // stays true, and the reconnect reports no new state.
            bool wasConnected = false;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (!wasConnected)
                    {
                        _log.Info($"Attempting to connect to Hexagon Lidar gRPC stream at {_host}:{_port}...");
                        await SetConnectionStateAsync(SourceConnectionState.Connecting, "Attempting to connect...").ConfigureAwait(false);
                    }

                    var channelOptions = new GrpcChannelOptions
                    {
                        HttpHandler = new HttpClientHandler()
                    };

                    // Connect to service
                    using var channel = GrpcChannel.ForAddress($"http://{_host}:{_port}", channelOptions);
                    // Login
                    var tokenResponse = await LoginAsync(channel, null, ct).ConfigureAwait(false);
                    
                    // The login token goes as a "token" header on both stream calls below.
                    var metadata = new Metadata
                    {
                        { "token", tokenResponse.Token }
                    };

                    // Start stream
                    var mainClient = new MainService.MainServiceClient(channel);
                    
                    if (!wasConnected)
                    {
                        _log.Info("Successfully connected and authenticated to Hexagon Lidar gRPC stream.");
                        await SetConnectionStateAsync(SourceConnectionState.Connected, "Connected").ConfigureAwait(false);
                        wasConnected = true;
                    }

                    var streamRequest = new StartStreamRequest();
                    // The main and custom streams share the same channel and token, and leaving
                    // this scope disposes both calls.
                    using var streamCall = mainClient.StartStream(streamRequest, metadata, cancellationToken: ct);

                    // Start custom stream
                    var customStreamRequest = new CustomStreamRequest { Type = CustomStreamType.DetectedObject };
                    using var customStreamCall = mainClient.StartCustomStream(customStreamRequest, metadata, cancellationToken: ct);

                    // Stream items processing
                    var streamTask = ProcessMainStreamAsync(streamCall.ResponseStream, ct);
                    var customStreamTask = ProcessCustomStreamAsync(customStreamCall.ResponseStream, ct);

                    // Wait for both streams to end; a stream that fails ends the wait at once, so its
                    // error reconnects both.
                    await await Task.WhenAny(streamTask, customStreamTask).ConfigureAwait(false);
                    // If the first stream to finish ended normally, this still waits for the other
                    // stream to end or fail.
                    await Task.WhenAll(streamTask, customStreamTask).ConfigureAwait(false);
                    // Both ended normally: wait before logging in again, as after an error.
                    await Task.Delay(_reconnectIntervalMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // This also catches a stop that arrives while the loop is waiting between
                    // passes.
                    break;
                }
                catch (RpcException) when (ct.IsCancellationRequested)
                {
                    // A call cancelled by stop arrives as an RpcException (Cancelled); it ends
                    // the loop like any other cancellation.
                    break;
                }
                catch (RpcException rpcEx)
                {
                    wasConnected = false;
                    // The seconds shown come from integer division: 1500 ms logs "1s" and 500 ms
                    // logs "0s".
                    _log.Error($"gRPC RPC error: {rpcEx.Status.Detail}. Retrying in {_reconnectIntervalMs / 1000}s.");
                    await SetConnectionStateAsync(SourceConnectionState.Error, "RPC error: " + rpcEx.Status.Detail, rpcEx.Message).ConfigureAwait(false);
                    // If a stop arrives during this delay, the cancellation is thrown out of the
                    // handler and ends SupervisorLoopAsync without the final log line; OnStopAsync
                    // swallows it.
                    await Task.Delay(_reconnectIntervalMs, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    wasConnected = false;
                    _log.Error($"gRPC Connection error: {ex.Message}. Retrying in {_reconnectIntervalMs / 1000}s.");
                    await SetConnectionStateAsync(SourceConnectionState.Error, "Connection error: " + ex.Message, ex.Message).ConfigureAwait(false);
                    await Task.Delay(_reconnectIntervalMs, ct).ConfigureAwait(false);
                }
            }
            _log.Info("Supervised loop stopped.");
        }

        /// <summary>
        /// Reads the main stream and turns only ZoneAlarm items into values; other item kinds are
        /// read and dropped. Alarms with the same id share the ItemId "ZoneAlarm_{id}".
        /// </summary>
        private async Task ProcessMainStreamAsync(IAsyncStreamReader<Items> responseStream, CancellationToken ct)
        {
            await foreach (var response in responseStream.ReadAllAsync(ct).ConfigureAwait(false))
            {
                _log.Debug($"Received MainStream payload: {response}");
                var values = new List<SourceItemValue>();
                
                foreach (var item in response.Items_)
                {
                    if (item.DataCase == Item.DataOneofCase.ZoneAlarm)
                    {
                        var alarm = item.ZoneAlarm;
                        var dict = new Dictionary<string, object>
                        {
                            ["id"] = alarm.Id,
                            ["zone_id"] = alarm.ZoneId,
                            ["action"] = item.Action.ToString()
                        };
                        values.Add(new SourceItemValue
                        {
                            ItemId = $"ZoneAlarm_{alarm.Id}",
                            Timestamp = DateTimeOffset.UtcNow,
                            Value = SourceValueData.FromJson(JsonSerializer.Serialize(dict))
                        });
                    }
                }

                // A message with no zone alarms publishes nothing, and each snapshot is partial,
                // marked with FullSnapshot false.
                if (values.Count > 0)
                {
                    await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                    {
                        SourceId = SourceId,
                        Timestamp = DateTimeOffset.UtcNow,
                        Values = values,
                        FullSnapshot = false
                    }).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Handles only DetectedObjects messages, turning each object into one JSON value under
        /// ItemId "DetectedObject_{id}".
        /// </summary>
        private async Task ProcessCustomStreamAsync(IAsyncStreamReader<CustomStream> responseStream, CancellationToken ct)
        {
            await foreach (var response in responseStream.ReadAllAsync(ct).ConfigureAwait(false))
            {
                _log.Debug($"Received CustomStream payload: {response}");
                if (response.DataCase == CustomStream.DataOneofCase.DetectedObjects)
                {
                    var values = new List<SourceItemValue>();
                    foreach (var obj in response.DetectedObjects.DetectedObjects_)
                    {
                        var dict = new Dictionary<string, object>
                        {
                            ["id"] = obj.Id,
                            ["type"] = obj.Type.ToString(),
                            ["activity"] = obj.Activity,
                            ["points_count"] = obj.PointsCount,
                            ["zone_id"] = obj.ZoneId
                        };

                        // Position, extent and velocity are added only when the message carries
                        // them, so an absent key means the field was not sent.
                        if (obj.ScenePlacement != null && obj.ScenePlacement.Position != null)
                        {
                            dict["position"] = new float[] { obj.ScenePlacement.Position.X, obj.ScenePlacement.Position.Y, obj.ScenePlacement.Position.Z };
                        }
                        if (obj.Extent != null)
                        {
                            dict["extent"] = new float[] { obj.Extent.X, obj.Extent.Y, obj.Extent.Z };
                        }
                        if (obj.Velocity != null)
                        {
                            dict["velocity"] = new float[] { obj.Velocity.X, obj.Velocity.Y, obj.Velocity.Z };
                        }
                        // The class oneof sets either a class name or a numeric index; when
                        // neither is set, the value gets neither key.
                        if (obj.ObjectClassCase == DetectedObject.ObjectClassOneofCase.AiDetectedClass)
                        {
                            dict["ai_detected_class"] = obj.AiDetectedClass.ToString();
                        }
                        else if (obj.ObjectClassCase == DetectedObject.ObjectClassOneofCase.DetectedClassIndex)
                        {
                            dict["detected_class_index"] = obj.DetectedClassIndex;
                        }

                        values.Add(new SourceItemValue
                        {
                            ItemId = $"DetectedObject_{obj.Id}",
                            Timestamp = DateTimeOffset.UtcNow,
                            Value = SourceValueData.FromJson(JsonSerializer.Serialize(dict))
                        });
                    }

                    // An empty object list publishes nothing.
                    if (values.Count > 0)
                    {
                        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                        {
                            SourceId = SourceId,
                            Timestamp = DateTimeOffset.UtcNow,
                            Values = values,
                            FullSnapshot = false
                        }).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
