/*
 * Keeps one outbound TCP connection to the definition's host and port alive on a background
 * worker, reconnecting after timeouts, errors or a remote close. Every chunk it reads is published
 * as two values: the raw bytes and their ASCII text. Start launches the worker under its own
 * cancellation source; Stop cancels it, waits for it, then releases the client and reports
 * Stopped. Writes and commands both go through SendPayloadAsync, which encodes a message as ASCII
 * or hex bytes and sends it over the client the worker currently holds.
 */
using System.Net.Sockets;
using System.Text;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace TalmeDor.Sources.Tcp;

/// <summary>
/// Capabilities are fixed at construction; of the three catalog items, only the send item accepts
/// writes or commands.
/// </summary>
public sealed class TcpClientSourceAdapter(SourceDto definition, IAviLogger log)
    : SourceAdapterBase(definition, new SourceCapabilities
    {
        CanBrowseCatalog = true,
        CanReadValues = true,
        CanWriteValues = true,
        CanExecuteCommands = true, // SendData can now be executed via command
        CanRefreshInBackground = true,
        CanNotifyValueChanges = true,
    })
{
    // These ids are shared by the catalog, the published values and the id checks in OnWriteAsync
    // and OnExecuteAsync, so callers must use the same strings.
    private const string DataReceivedItemId = "tcp:data_received";
    private const string LastReceivedItemId = "tcp:last_received";
    private const string SendDataItemId = "tcp:send_data";
    private const string WriteTypeParam = "write_type";
    
    // Falls back to the null logger when no logger is given or ForRegion yields null, so later
    // logging calls need no null checks.
    private readonly IAviLogger _log = log?.ForRegion("TcpClient") ?? NullAviLogger.Instance;

    // The worker replaces this on every connection attempt, and the send path reads it, possibly
    // from another thread; it is null after cleanup and after stop.
    private TcpClient? _client;
    private CancellationTokenSource? _runCts;
    private Task? _workerTask;

    // Read from settings on every use; a missing or non-integer value gives 3000 ms.
    private int ConnectTimeoutMs => int.TryParse(Definition.Settings.GetValueOrDefault("ConnectTimeoutMs"), out var val) ? val : 3000;
    // Read from settings on every use; a missing or non-integer value gives 5000 ms.
    private int ReconnectIntervalMs => int.TryParse(Definition.Settings.GetValueOrDefault("ReconnectIntervalMs"), out var val) ? val : 5000;

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // The worker gets its own token source rather than the start token, so it keeps running
        // after OnStartAsync returns and ends only through OnStopAsync.
        _runCts = new CancellationTokenSource();
        // Not awaited here; the task is kept so OnStopAsync can wait for it.
        _workerTask = Task.Run(() => RunWorkerAsync(_runCts.Token), _runCts.Token);
        await Task.CompletedTask;
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _runCts?.Cancel();
        if (_workerTask != null)
        {
            // Cancelling first ends the connect race, the read loop and the reconnect delay.
            // Waiting with every exception swallowed absorbs the OperationCanceledException a
            // cancelled delay or read throws.
            try { await _workerTask.ConfigureAwait(false); } catch { }
        }
        // Runs only after the worker has finished, so the worker cannot create a new client after
        // this cleanup.
        CleanupClient();
        _log.Info($"[{SourceName}] Stopped");
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.");
        // Disposed only after the worker has ended, because the worker holds its token until then;
        // nulling it lets a later start create a fresh source.
        _runCts?.Dispose();
        _runCts = null;
    }

    private void CleanupClient()
    {
        _client?.Close();
        _client?.Dispose();
        _client = null;
    }

    private bool CheckIsConnected()
    {
        // Connected reflects only the last socket operation, so a peer that has closed since then
        // is detected by the poll below.
        if (_client == null || !_client.Connected) return false;
        try
        {
            // Fast disconnect check: Poll returns true if data available OR socket is closed/reset
            if (_client.Client.Poll(0, SelectMode.SelectRead))
            {
                // Peek reads without consuming, so any pending byte stays in the socket for the
                // worker's read loop.
                var tempBuffer = new byte[1];
                // If Receive returns 0 bytes, the socket is gracefully closed
                if (_client.Client.Receive(tempBuffer, SocketFlags.Peek) == 0)
                {
                    return false;
                }
            }
            return true;
        }
        catch
        {
            // Any socket exception, including one from a disposed client, counts as disconnected.
            return false;
        }
    }

    private async Task RunWorkerAsync(CancellationToken ct)
    {
        var host = Definition.HostOrUrl;
        var port = Definition.Port;
        // One 4096-byte buffer is reused for every read. Each read returns whatever TCP has ready,
        // so a chunk may hold part of a message or several messages.
        byte[] buffer = new byte[4096];

        while (!ct.IsCancellationRequested)
        {
            // Ensure we have a fresh TcpClient
            CleanupClient();
            // A new client is used for every attempt, so no socket state carries over from a
            // failed or dropped connection.
            _client = new TcpClient();

            try
            {
                _log.Info($"[{SourceName}] Connecting to {host}:{port}...");
                // The ValueTask is turned into one Task, which is both raced and awaited.
                var connectTask = _client.ConnectAsync(host, port, ct).AsTask();
                // Races the connect against the timeout. If the delay wins, or cancellation ends
                // it first, the TimeoutException below is caught. Example: with ConnectTimeoutMs
                // 3000 and a host that never answers, the state becomes Error "Connection
                // timeout." after about 3 s.
                if (await Task.WhenAny(connectTask, Task.Delay(ConnectTimeoutMs, ct)).ConfigureAwait(false) != connectTask)
                {
                    throw new TimeoutException("Connection timeout.");
                }
                // Awaiting the finished task surfaces a refused or failed connect as an exception
                // for the catch below.
                await connectTask.ConfigureAwait(false);

                if (!_client.Connected) throw new InvalidOperationException("Could not connect.");
                _log.Info($"[{SourceName}] Connected successfully.");
                await SetConnectionStateAsync(SourceConnectionState.Connected, $"Connected to {host}:{port}.");
                await PublishCacheValuesAsync();

                using var stream = _client.GetStream();
                
                // Read Loop
                while (!ct.IsCancellationRequested)
                {
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                    // Zero bytes means the peer closed. The loop ends without setting Error and
                    // goes straight to Connecting and the reconnect delay.
                    if (bytesRead == 0)
                    {
                        break; // Remote closed gracefully
                    }

                    // Copied to an exact-size array because the next read overwrites the shared
                    // buffer, and the published values must keep their own bytes.
                    var payloadBytes = new byte[bytesRead];
                    Array.Copy(buffer, payloadBytes, bytesRead);
                    
                    var hexString = BitConverter.ToString(payloadBytes).Replace("-", " ");
                    // ASCII decoding turns any byte above 127 into '?', so only the byte value
                    // keeps the exact payload.
                    var textString = Encoding.ASCII.GetString(payloadBytes);

                    _log.Debug($"[{SourceName}] Received {bytesRead} bytes: Receiving (bytes hex): {hexString} - Receiving (string): {textString}");

                    var dataReceived = new SourceItemValue
                    {
                        ItemId = DataReceivedItemId,
                        Value = SourceValueData.FromBytes(payloadBytes),
                        Timestamp = DateTimeOffset.UtcNow
                    };

                    var lastReceived = new SourceItemValue
                    {
                        ItemId = LastReceivedItemId,
                        Value = SourceValueData.FromString(textString),
                        Timestamp = DateTimeOffset.UtcNow
                    };

                    // Both values are published for every chunk, bytes first, and each is awaited
                    // before the next read starts.
                    await PublishValueChangedAsync(DataReceivedItemId, dataReceived);
                    await PublishValueChangedAsync(LastReceivedItemId, lastReceived);
                }
            }
            catch (Exception ex)
            {
                // Skipped when the failure comes from stopping, so a stop never appears as an
                // Error state.
                if (!ct.IsCancellationRequested)
                {
                    _log.Warning($"[{SourceName}] Connection error: {ex.Message}. Retrying in {ReconnectIntervalMs}ms...");
                    await SetConnectionStateAsync(SourceConnectionState.Error, ex.Message);
                }
            }

            if (!ct.IsCancellationRequested)
            {
                CleanupClient();
                await SetConnectionStateAsync(SourceConnectionState.Connecting, "Reconnecting...");
                // Reached after both errors and remote closes; with 5000 ms, the next connect
                // starts about 5 s later. If cancellation arrives during this delay, it throws and
                // ends the worker, and OnStopAsync absorbs that.
                await Task.Delay(ReconnectIntervalMs, ct).ConfigureAwait(false);
            }
        }
    }

    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // The list is fixed and built fresh on each call, so forceRefresh makes no difference.
        var items = new List<SourceItemDescriptor>
        {
            new()
            {
                Id = DataReceivedItemId,
                DisplayName = "Data Received",
                Kind = SourceItemKind.Tag,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.String,
                IsCached = false,
                SupportsMonitoring = true,
            },
            new()
            {
                Id = LastReceivedItemId,
                DisplayName = "Last Received",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.String,
                IsCached = true,
                SupportsMonitoring = true,
            },
            new()
            {
                Id = SendDataItemId,
                DisplayName = "Send Data",
                Kind = SourceItemKind.Command, // A command, so the mappings dialog shows both its Commands and Write sections
                Access = SourceItemAccess.Execute, // Treated as Execute so it shows in command forms
                ValueType = SourceValueType.Json, // To accept multiple inputs
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.hideExecute"] = "true", // Hide standalone Execute block
                    ["graph.preferredAction"] = "write", // Write block is primary
                },
                Parameters =
                [
                    new SourceCommandParameterDescriptor 
                    { 
                        // These parameter names are the keys OnExecuteAsync reads and the JSON
                        // properties TryParseWritePayload reads.
                        Name = "message", 
                        DisplayName = "Message", 
                        ValueType = SourceValueType.String,
                        Required = true
                    },
                    new SourceCommandParameterDescriptor 
                    { 
                        Name = WriteTypeParam, 
                        DisplayName = "Write Type", 
                        ValueType = SourceValueType.String,
                        Required = true,
                        AllowedValues = ["String", "Byte"]
                    }
                ]
            }
        };

        return Task.FromResult(new SourceCatalogSnapshot { SourceId = SourceId, Items = items });
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // Only the send item is writable; any other id fails without touching the connection.
        if (request.ItemId != SendDataItemId)
            return new SourceWriteResult { Success = false, Error = "Unknown writable item." };

        if (!TryParseWritePayload(request.Value, out var message, out var writeType, out var error))
            return new SourceWriteResult { Success = false, Error = error ?? "Invalid write payload." };

        // The fallbacks cover nulls, though TryParseWritePayload has already rejected a blank
        // message.
        var (success, err, _) = await SendPayloadAsync(message ?? string.Empty, writeType ?? "String", ct).ConfigureAwait(false);
        if (!success)
            return new SourceWriteResult { Success = false, Error = err };

        // The read-back echoes the request as JSON with message and write_type, not the bytes that
        // went out.
        return new SourceWriteResult 
        { 
            Success = true,
            ReadBackValue = new SourceItemValue
            {
                ItemId = SendDataItemId,
                Timestamp = DateTimeOffset.UtcNow,
                Value = SourceValueData.FromJson(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> 
                { 
                    ["message"] = message ?? string.Empty, 
                    [WriteTypeParam] = writeType ?? "String" 
                }))
            }
        };
    }

    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        if (request.ItemId != SendDataItemId)
            return new SourceCommandResult { Success = false, Error = "Unknown command." };

        // Only a missing key is rejected; an empty or null message becomes an empty string and
        // sends zero bytes on a live connection.
        if (!request.Parameters.TryGetValue("message", out var msgValue))
            return new SourceCommandResult { Success = false, Error = "Parameter 'message' is missing." };

        // write_type is optional here and defaults to String; any value other than Byte, in any
        // letter case, is sent as ASCII.
        var writeType = "String";
        if (request.Parameters.TryGetValue(WriteTypeParam, out var wtValue))
            writeType = wtValue.StringValue ?? "String";

        var (success, err, msg) = await SendPayloadAsync(msgValue.StringValue ?? string.Empty, writeType, ct).ConfigureAwait(false);
        if (!success)
            return new SourceCommandResult { Success = false, Error = err };

        return new SourceCommandResult { Success = true, Message = msg };
    }

    private bool TryParseWritePayload(SourceValueData? value, out string? message, out string? writeType, out string? error)
    {
        message = null;
        // Every out parameter is assigned first because each return path needs them set, and
        // String stays the mode when the payload names none.
        writeType = "String";
        error = null;

        if (value == null)
        {
            error = "Write value is missing.";
            return false;
        }

        // A JSON object carries both parts, e.g. {"message":"16FF 00","write_type":"Byte"}.
        // GetString on a non-string property throws, and the catch reports that as invalid JSON. A
        // JSON value with blank text goes to the primitive branch instead.
        if (value.ValueType == SourceValueType.Json && !string.IsNullOrWhiteSpace(value.JsonValue))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(value.JsonValue);
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    error = "Write payload must be a JSON object.";
                    return false;
                }

                if (root.TryGetProperty("message", out var msgElem))
                    message = msgElem.GetString();
                
                if (root.TryGetProperty(WriteTypeParam, out var typeElem))
                    writeType = typeElem.GetString() ?? "String";
            }
            catch (Exception ex)
            {
                error = "Invalid JSON write payload: " + ex.Message;
                return false;
            }
        }
        else
        {
            // Direct value primitive write
            message = value.StringValue ?? value.ToObject()?.ToString();
        }

        // Rejects, in the same way, a JSON object without message, a JSON null message and a blank
        // primitive.
        if (string.IsNullOrWhiteSpace(message))
        {
            error = "Parameter 'message' is missing.";
            return false;
        }

        // Restores the default when the JSON gives an empty or whitespace write_type.
        if (string.IsNullOrWhiteSpace(writeType))
            writeType = "String";

        return true;
    }

    private async Task<(bool success, string? error, string? message)> SendPayloadAsync(string message, string writeType, CancellationToken ct)
    {
        byte[] bytesToSend;
        
        // Mode names match regardless of letter case. Example: "16FF 00" loses its spaces,
        // becoming "16FF00", and then the bytes 0x16, 0xFF, 0x00.
        if (string.Equals(writeType, "Byte", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Parse hex string like "16FF 00" into bytes
                var cleanHex = message.Replace(" ", "");
                // Each even offset starts a two-digit pair. With an odd length such as "ABC",
                // Substring throws at the last pair, and a non-hex pair makes Convert throw.
                // Either way, the catch sends the whole message as ASCII instead.
                bytesToSend = Enumerable.Range(0, cleanHex.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(cleanHex.Substring(x, 2), 16))
                                 .ToArray();
            }
            catch
            {
                // If hex parse fails, fallback to ASCII
                bytesToSend = Encoding.ASCII.GetBytes(message);
            }
        }
        else
        {
            bytesToSend = Encoding.ASCII.GetBytes(message);
        }

        // The connection is checked after encoding. While the worker is between attempts, the
        // client is null or closed and the call fails at once rather than waiting for a reconnect.
        if (!CheckIsConnected())
        {
            return (false, "Client is not connected.", null);
        }

        try
        {
            // Writes on the worker's client while the worker may be reading from the same stream;
            // a write failure is returned as an error rather than thrown.
            await _client!.GetStream().WriteAsync(bytesToSend, 0, bytesToSend.Length, ct).ConfigureAwait(false);
            
            // Log exactly what was sent to the server mappings
            if (string.Equals(writeType, "Byte", StringComparison.OrdinalIgnoreCase))
            {
                var hexBytes = BitConverter.ToString(bytesToSend).Replace("-", " ");
                _log.Debug($"[{SourceName}] Sent: {bytesToSend.Length} bytes (mode={writeType}) - Sending (bytes hex): {hexBytes}");
            }
            else
            {
                _log.Debug($"[{SourceName}] Sent: {bytesToSend.Length} bytes (mode={writeType}) - Sending (string): {message}");
            }
            
            // OnExecuteAsync passes this text on as the command message; OnWriteAsync discards it.
            return (true, null, $"Sent {bytesToSend.Length} bytes.");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to send data: {ex.Message}", null);
        }
    }

    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        try
        {
            // A separate, disposed client, so a test neither disturbs the running connection nor
            // changes its reported state.
            using var testClient = new TcpClient();
            var connectTask = testClient.ConnectAsync(Definition.HostOrUrl, Definition.Port, ct).AsTask();
            if (await Task.WhenAny(connectTask, Task.Delay(ConnectTimeoutMs, ct)).ConfigureAwait(false) != connectTask)
            {
                return new SourceTestResult { Success = false, Error = "Connection timeout." };
            }
            await connectTask.ConfigureAwait(false);
            return new SourceTestResult { Success = true };
        }
        catch (Exception ex)
        {
            // Refusal, name-resolution failure and cancellation all come back as a failed result
            // carrying the exception text.
            return new SourceTestResult { Success = false, Error = ex.Message };
        }
    }
}
