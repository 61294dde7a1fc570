/*
 * Receives SIA DC-09 alarm frames over TCP or UDP, checks their optional CRC header, decrypts them
 * when encryption is on, publishes each event as values and answers with an ACK. OnStartAsync
 * launches RunSupervisorAsync in the background, which runs the chosen listener and restarts it 10
 * seconds after it fails or returns. Both listeners hand each frame to ProcessRawMessageAsync and
 * send back the ACK it returns, or nothing when it returns null. _runCts and _listenerTask are set
 * by start and used by OnStopAsync to cancel and wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Sia;
using ElviZo.Logging;

namespace TalmeDor.Sources.Sia;

/// <summary>
/// Adapter providing SIA DC-09 receiver integration to the Norrelio core.
/// </summary>
public sealed class SiaSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger _log;
    private readonly SiaSourceOptions _options;
    /// <summary>
    /// Linked to the start token, so either the caller's token or OnStopAsync ends the listeners;
    /// it is null before start and after stop.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// OnStopAsync awaits this task, so the listening socket has been closed before Stopped is
    /// reported.
    /// </summary>
    private Task? _listenerTask;

    /// <summary>
    /// Id shared by the single catalog item and by the notif:EVENT item ids published for each
    /// event.
    /// </summary>
    private const string SiaEventItemId = "SiaEvent";

    public SiaSourceAdapter(SourceDto definition, IAviLogger log)
        : base(
            definition,
            new SourceCapabilities
            {
                CanBrowseCatalog = true,
                CanReadValues = true,
                CanWriteValues = false,
                CanExecuteCommands = false,
                CanRefreshInBackground = true,
                CanNotifyValueChanges = true
            })
    {
        // A null logger falls back to NullAviLogger, so later _log calls need no null checks; the
        // options are decoded once here and read by the listeners and the connection test.
        _log = log?.ForRegion("SIA") ?? NullAviLogger.Instance;
        _options = SiaSourceSettingsCodec.Decode(definition);
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Task.Run returns at once, so start completes before the port is bound; Connected is only
        // reported by the listener after it binds.
        _listenerTask = Task.Run(() => RunSupervisorAsync(_runCts.Token), _runCts.Token);
        await Task.CompletedTask;
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        if (_runCts is not null)
        {
            // Cancelling ends the polling delay, pending accepts and reads, the UDP wait and the
            // supervisor's retry wait.
            await _runCts.CancelAsync();
        }

        if (_listenerTask is not null)
        {
            // Any exception from the supervisor, including cancellation thrown out of its retry
            // delay, is dropped so stop always ends in Stopped.
            try { await _listenerTask; } catch { /* ignore */ }
        }

        // Set only after the supervisor has finished, so no Connected or Faulted from the loop can
        // replace it.
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.", null);

        _runCts?.Dispose();
        _runCts = null;
    }

    /// <summary>
    /// The catalog is fixed and forceRefresh is not used; graph.fields names the same six fields,
    /// with their types, that ProcessRawMessageAsync publishes for each event.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var items = new List<SourceItemDescriptor>
        {
            new()
            {
                Id = SiaEventItemId,
                DisplayName = "SIA Alarm Event",
                Kind = SourceItemKind.Object,
                Access = SourceItemAccess.Readable,
                ValueType = SourceValueType.Json,
                IsBrowsable = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.fields"] = "Account:string;EventCode:string;Qualifier:int;Zone:int;Text:string;Timestamp:datetime",
                    ["event.family"] = "EVENT"
                }
            }
        };

        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            Items = items
        });
    }

    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // A running listener answers for itself; otherwise the port is bound for a moment.
        if (ConnectionState == SourceConnectionState.Connected)
            return Task.FromResult(new SourceTestResult { Success = true, Detail = $"Receiver listening on {_options.Protocol} port {_options.Port}." });
        // Binding and releasing the port at once shows it can be listened on now; a
        // SocketException, such as a port already in use, becomes a failed result, while other
        // exceptions are not caught.
        try
        {
            if (_options.Protocol == SiaProtocol.TCP)
            {
                var listener = new TcpListener(IPAddress.Any, _options.Port);
                listener.Start();
                listener.Stop();
            }
            else
            {
                // Constructing UdpClient with a port binds it, and disposal at the end of this
                // block releases it.
                using var udpClient = new UdpClient(_options.Port);
            }
            return Task.FromResult(new SourceTestResult { Success = true, Detail = $"{_options.Protocol} port {_options.Port} can be listened on." });
        }
        catch (SocketException ex)
        {
            return Task.FromResult(new SourceTestResult { Success = false, Error = ex.Message });
        }
    }

    /// <summary>
    /// Runs until cancellation; only a listener exception sets Faulted, and
    /// OperationCanceledException from a listener ends the loop.
    /// </summary>
    private async Task RunSupervisorAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_options.Protocol == SiaProtocol.TCP)
                {
                    await RunTcpListenerAsync(ct);
                }
                else
                {
                    await RunUdpListenerAsync(ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"SIA Receiver supervisor: Listener failed on port {_options.Port} ({_options.Protocol}).");
                await SetConnectionStateAsync(SourceConnectionState.Faulted, "Listener error.", ex.Message);
            }

            if (!ct.IsCancellationRequested)
            {
                _log.Info("SIA Receiver supervisor: Retrying in 10 seconds...");
                // Cancellation during this wait throws out of the method instead of breaking;
                // OnStopAsync swallows that exception.
                await Task.Delay(10000, ct);
            }
        }
    }

    /// <summary>
    /// Binds on all interfaces and polls Pending every 500 ms rather than waiting in an accept, so
    /// cancellation is seen within that delay.
    /// </summary>
    private async Task RunTcpListenerAsync(CancellationToken ct)
    {
        TcpListener? listener = null;
        try
        {
            int port = _options.Port;
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _log.Info($"SIA Receiver supervisor: TCP Listener started on port {port}");
            await SetConnectionStateAsync(SourceConnectionState.Connected, $"Receiver listening on TCP port {port}.");

            while (!ct.IsCancellationRequested)
            {
                if (!listener.Pending())
                {
                    await Task.Delay(500, ct);
                    continue;
                }

                var client = await listener.AcceptTcpClientAsync(ct);
                // Each client runs on its own task without being awaited, so one slow sender does
                // not hold up accepting others; the handler catches its own errors and closes its
                // client.
                _ = HandleTcpClientAsync(client, ct);
            }
        }
        finally
        {
            // Stopping in finally frees the port on cancellation or error, so the supervisor can
            // bind it again after its wait.
            try { listener?.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Each datagram is taken as one whole frame; unlike the TCP path, nothing is split at CR.
    /// </summary>
    private async Task RunUdpListenerAsync(CancellationToken ct)
    {
        int port = _options.Port;
        using var udpClient = new UdpClient(port);
        _log.Info($"SIA Receiver supervisor: UDP Listener started on port {port}");
        await SetConnectionStateAsync(SourceConnectionState.Connected, $"Receiver listening on UDP port {port}.");

        while (!ct.IsCancellationRequested)
        {
            var receiveTask = udpClient.ReceiveAsync();
            UdpReceiveResult result;
            try
            {
                // WaitAsync lets cancellation end the wait while the receive itself keeps running.
                result = await receiveTask.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // The abandoned receive may fault later once the using disposes the client; this
                // continuation reads that exception so it does not surface as unobserved.
                _ = receiveTask.ContinueWith(t => { var ex = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                break;
            }
            catch (Exception)
            {
                _ = receiveTask.ContinueWith(t => { var ex = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                // Rethrowing hands the error to the supervisor, which reports Faulted and retries.
                throw;
            }

            var raw = System.Text.Encoding.ASCII.GetString(result.Buffer);
            var response = await ProcessRawMessageAsync(raw);
            if (response is not null)
            {
                var respBytes = System.Text.Encoding.ASCII.GetBytes(response);
                // The ACK goes back to the endpoint the datagram came from.
                await udpClient.SendAsync(respBytes, respBytes.Length, result.RemoteEndPoint);
            }
        }
    }

    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            using var stream = client.GetStream();
            var buffer = new byte[4096];
            // TCP carries a byte stream: a frame may arrive in pieces, or several in one read. Each
            // frame ends with its CR, so the text is taken frame by frame up to each CR.
            var pending = "";
            
            while (!ct.IsCancellationRequested && client.Connected)
            {
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                // Zero bytes means the peer closed the connection; any text after the last CR is
                // dropped.
                if (bytesRead == 0) break;

                pending += System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
                // With pending "ABC\rDE", the frame "ABC\r" is processed and "DE" waits for the
                // next read.
                for (int end; (end = pending.IndexOf('\r')) >= 0; )
                {
                    var raw = pending[..(end + 1)];
                    pending = pending[(end + 1)..];
                    var response = await ProcessRawMessageAsync(raw);
                    if (response is not null)
                    {
                        var responseBytes = System.Text.Encoding.ASCII.GetBytes(response);
                        // ACKs are written in the order frames arrive, each awaited before the
                        // next frame is processed.
                        await stream.WriteAsync(responseBytes, 0, responseBytes.Length, ct);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation at stop, ends only this client and is logged at
            // debug level.
            _log.Debug("Error handling SIA TCP client: " + ex.Message);
        }
        finally
        {
            try { client.Close(); } catch { }
        }
    }

    /// <summary>
    /// Returns the ACK frame for an accepted frame and null for a dropped one: bad header, CRC
    /// mismatch, failed decryption or unparsable event data; a NULL frame is acknowledged without
    /// publishing anything.
    /// </summary>
    private async Task<string?> ProcessRawMessageAsync(string raw)
    {
        // Removes the leading LF and trailing CR so the anchored pattern sees only the frame body.
        string working = raw.Trim('\n', '\r');
        _log.Debug("Received SIA (raw): " + working);

        // Regex to parse the SIA DC-09 message.
        // Format: [Optional CRC/Len][Frame Identifier]Seq[Prefix]#Account[Data]_Timestamp
        // e.g.: xvQB"SIA-DCS"0021L0#18306[|XA002]
        // An encrypted frame ("*SIA-DCS") carries only hex after the '[': its data, closing ']'
        // and timestamp are inside the encryption.
        var mainMatch = Regex.Match(working, @"^([0-9A-F]{4})?([0-9A-F]{4})?[""']?(?<id>\*?(?:SIA-DCS|NULL|ADM-CID))[""']?(?<seq>\d{4})(?<prefix>R(?<rcvr>\d+)L(?<line>\d+))?#(?<acc>[0-9a-zA-Z]{1,16})\[(?:(?<data>.*)\](?<ts>_.*)?|(?<data>[0-9A-Fa-f]+))$");
        if (!mainMatch.Success)
        {
            _log.Warn("Invalid SIA message format or unknown header: " + working);
            return null; // Ignore unparsable message
        }

        string seq = mainMatch.Groups["seq"].Value;
        string prefix = mainMatch.Groups["prefix"].Value;
        string account = mainMatch.Groups["acc"].Value;
        string data = mainMatch.Groups["data"].Value;
        string id = mainMatch.Groups["id"].Value;

        // Parse optional CRC and Length from header if present
        bool crcValid = false;
        bool isArc = false;
        bool crcFirst = false;
        bool crcIncludesLen = false;
        
        string? f1 = mainMatch.Groups[1].Success ? mainMatch.Groups[1].Value : null;
        string? f2 = mainMatch.Groups[2].Success ? mainMatch.Groups[2].Value : null;

        // The CRC is checked only when both 4-hex fields are present; a frame with one or none is
        // accepted without a check and answered with a CRC from SiaCrc.Calculate in length-first
        // order.
        if (f1 != null && f2 != null)
        {
            // After the trim, the first 8 characters are the two header fields and the rest is the
            // payload the CRC covers.
            string payloadToCrc = working.Substring(8); // Remove 8 hex chars (4 for Len, 4 for CRC)
            
            // Which field holds the CRC, which of the two algorithms made it, and whether it also
            // covers the other field are unknown, so a candidate is computed for each case.
            ushort ccitt_p = SiaCrc.Calculate(payloadToCrc);
            ushort arc_p = SiaCrc.CalculateArc(payloadToCrc);
            
            ushort ccitt_lenPayload = SiaCrc.Calculate(f1 + payloadToCrc);
            ushort arc_lenPayload = SiaCrc.CalculateArc(f1 + payloadToCrc);
            
            ushort ccitt_lenPayload_crcFirst = SiaCrc.Calculate(f2 + payloadToCrc);
            ushort arc_lenPayload_crcFirst = SiaCrc.CalculateArc(f2 + payloadToCrc);

            string ccitt_p_hex = SiaCrc.ToSiaFormat(ccitt_p);
            string arc_p_hex = SiaCrc.ToSiaFormat(arc_p);
            
            string ccitt_lp_hex = SiaCrc.ToSiaFormat(ccitt_lenPayload);
            string arc_lp_hex = SiaCrc.ToSiaFormat(arc_lenPayload);

            string ccitt_lpc_hex = SiaCrc.ToSiaFormat(ccitt_lenPayload_crcFirst);
            string arc_lpc_hex = SiaCrc.ToSiaFormat(arc_lenPayload_crcFirst);

            // The first match in this order fixes the layout, and crcFirst, isArc and
            // crcIncludesLen then shape the ACK the same way; for example f1 equal to arc_p_hex
            // means CRC first, ARC, with the length not covered.
            if (f1.Equals(arc_p_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = true; crcFirst = true;
            } else if (f1.Equals(ccitt_p_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = false; crcFirst = true;
            } else if (f1.Equals(arc_lpc_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = true; crcFirst = true; crcIncludesLen = true;
            } else if (f1.Equals(ccitt_lpc_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = false; crcFirst = true; crcIncludesLen = true;
            } else if (f2.Equals(arc_p_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = true; crcFirst = false;
            } else if (f2.Equals(ccitt_p_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = false; crcFirst = false;
            } else if (f2.Equals(arc_lp_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = true; crcFirst = false; crcIncludesLen = true;
            } else if (f2.Equals(ccitt_lp_hex, StringComparison.OrdinalIgnoreCase)) {
                crcValid = true; isArc = false; crcFirst = false; crcIncludesLen = true;
            }

            if (!crcValid)
            {
                // A mismatch drops the frame without an ACK.
                _log.Warn($"SIA CRC mismatch! Received: f1={f1}, f2={f2}. Calculated CCITT={ccitt_p_hex}, ARC={arc_p_hex}. Message ignored.");
                return null;
            }
        }

        // Handle Encryption
        if (_options.UseEncryption)
        {
            try
            {
                // For an encrypted frame the pattern captured only the hex after '['; a decryption
                // failure drops the frame without an ACK.
                data = SiaDecryptor.Decrypt(data, _options.EncryptionKey);
                _log.Debug("Decrypted SIA Data: " + data);
            }
            catch (Exception ex)
            {
                _log.Error("SIA Decryption failed for account " + account + ": " + ex.Message);
                return null;
            }
        }

        // Handle 'NULL' message (Polling / Heartbeat)
        if (string.Equals(id, "NULL", StringComparison.OrdinalIgnoreCase))
        {
            _log.Debug("SIA Keepalive (NULL) received for account " + account);
        }
        else
        {
            // Parse event data, e.g., |N1601^Alarm Message^ or ri1601^Alarm Message^. A two-letter
            // SIA code is taken first, so the digits after it are all zone ("1BA12" is BA, zone 12).
            var dataMatch = Regex.Match(data, @"(?:\|N)?(?:ri(?<ri>\d+))?(?<qual>\d)?(?<event>[A-Z]{2}|[A-Z0-9]{2,3})(?<zone>\d+)(?:\*(?<text>.*)\*)?");
            // The pattern is not anchored, so it takes the first fitting part of data:
            // "1BA12*Door*" gives qualifier 1, event BA, zone 12 and text Door.
            if (dataMatch.Success)
            {
                string qualStr = dataMatch.Groups["qual"].Value;
                string eventCode = dataMatch.Groups["event"].Value;
                string zoneStr = dataMatch.Groups["zone"].Value;
                string text = dataMatch.Groups["text"].Value;

                // A missing qualifier, or a zone too long for an int, becomes 0.
                int zone = int.TryParse(zoneStr, out var z) ? z : 0;
                int qual = int.TryParse(qualStr, out var q) ? q : 0;

                // Timestamp is the time of receipt in UTC; any timestamp carried in the frame is
                // not used.
                var values = new List<SourceItemValue>
                {
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:Account", Value = SourceValueData.FromObject(account) },
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:EventCode", Value = SourceValueData.FromObject(eventCode) },
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:Qualifier", Value = SourceValueData.FromObject(qual) },
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:Zone", Value = SourceValueData.FromObject(zone) },
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:Text", Value = SourceValueData.FromObject(text) },
                    new() { ItemId = $"notif:EVENT:{SiaEventItemId}:Timestamp", Value = SourceValueData.FromObject(DateTimeOffset.UtcNow) },
                    new() { ItemId = "notif:_meta:subscriptionType", Value = SourceValueData.FromObject(SiaEventItemId) },
                    new() { ItemId = "notif:_meta:family", Value = SourceValueData.FromObject("EVENT") }
                };

                // Marked as a partial snapshot holding only this event's values.
                await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                {
                    SourceId = SourceId,
                    Timestamp = DateTimeOffset.UtcNow,
                    FullSnapshot = false,
                    Values = values
                });
                _log.Info($"SIA Event: Acc={account}, Event={eventCode}, Zone={zone}, Text={text}");
            }
            else
            {
                // Nothing was published, so nothing is ACKed: the sender keeps the event and retries.
                _log.Warn("Unparsable SIA event data, not acknowledged: " + data);
                return null;
            }
        }

        // Build ACK: <LF>[CRC][LEN]"*ACK"SEQQ(0000)RRRR(0000)LLLL(0000)#AAAA[]<CR>
        // LEN counts the ACK payload, from its first quote to the character before the CR, as
        // the CRC does.
        
        // Example ACK payload:
        // "*ACK"0021L0#18306[]
        string ackPayload = $"\"*ACK\"{seq}{prefix}#{account}[]";
        // For the payload "*ACK"0021L0#18306[] with its quotes this is 20 characters, so LEN is
        // "0014"; seq and prefix are echoed from the incoming frame.
        int totalLen = ackPayload.Length;
        string ackLenHex = totalLen.ToString("X4");
        
        // The ACK's CRC covers LEN only when the incoming CRC covered its length field, and uses
        // the same algorithm as that CRC.
        string stringToCrc = crcIncludesLen ? ackLenHex + ackPayload : ackPayload;
        ushort ackCrc = isArc ? SiaCrc.CalculateArc(stringToCrc) : SiaCrc.Calculate(stringToCrc);
        string ackCrcHex = SiaCrc.ToSiaFormat(ackCrc);

        // The ACK puts CRC and LEN in the same order as the incoming header.
        if (f1 != null && f2 != null && crcFirst)
        {
            // CRC first: LF CRC LEN "*ACK"... CR
            return $"\n{ackCrcHex}{ackLenHex}{ackPayload}\r";
        }
        else
        {
            // Length first: LF LEN CRC "*ACK"... CR
            return $"\n{ackLenHex}{ackCrcHex}{ackPayload}\r";
        }
    }
}
