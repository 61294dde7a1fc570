/*
 * Queues SIA event messages written by clients and forwards them one at a time, in order, to a
 * receiving centre as DC-09 frames over TCP or UDP. OnWriteAsync parses a JSON write into a
 * SiaAgentMessage, and EnqueueMessage adds it to a concurrent queue and releases a semaphore once
 * per message. A background supervisor started by OnStartAsync waits on that semaphore. It drops
 * the head message when it is too old; otherwise it builds the payload, wraps it with CRC and
 * length, sends it, and removes it only after an ACK reply. The queue length is published after
 * each change, and a fixed table of event codes is served as a JSON collection.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Sia;
using ElviZo.Logging;

namespace TalmeDor.Sources.Sia;

/// <summary>
/// OnStopAsync does not clear the queue or its semaphore, so messages still pending at stop remain
/// and are sent after a later start.
/// </summary>
public sealed class SiaAgentSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger _log;
    /// <summary>
    /// Decoded once in the constructor, so host, port, protocol, limits, timeouts and encryption
    /// settings stay fixed for the adapter's lifetime.
    /// </summary>
    private readonly SiaAgentSourceOptions _options;
    /// <summary>
    /// Linked to the start token, so either cancelling it in OnStopAsync or cancelling the caller's
    /// token ends the supervisor loop. It is null before the first start and after each stop.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Set on each start and awaited on stop; it is not cleared afterwards.
    /// </summary>
    private Task? _supervisorTask;

    /// <summary>
    /// These are item ids for the catalog. The last five also serve as the JSON keys OnWriteAsync
    /// reads, matched case-sensitively, and as the names in the SiaMessage parameter list.
    /// </summary>
    private const string ItemQueueCount = "QueueCount";
    private const string ItemAccount = "Account";
    private const string ItemEventCode = "EventCode";
    private const string ItemQualifier = "Qualifier";
    private const string ItemZone = "Zone";
    private const string ItemText = "Text";

    /// <summary>
    /// Static cache of the event-code table, shared by every adapter instance. GetSiaEventCodes
    /// builds it on first use and never rebuilds it.
    /// </summary>
    private static List<SiaEventCodeDto>? _siaEventCodes;

    /// <summary>
    /// One queued event. A write or the link test fills every field. Timestamp is the time of the
    /// write, so it drives both expiry in RunSupervisorAsync and the time stamp sent in the frame,
    /// even after many retries.
    /// </summary>
    public sealed class SiaAgentMessage
    {
        public string Account { get; set; } = "";
        public string EventCode { get; set; } = "";
        public int Qualifier { get; set; }
        public int Zone { get; set; }
        public string Text { get; set; } = "";
        public DateTimeOffset Timestamp { get; set; }
    }

    /// <summary>
    /// FIFO of pending messages. The head is only peeked while it is sent, and it is dequeued after
    /// an ACK or on expiry. So the count includes the message in flight, and the duplicate check
    /// sees it too.
    /// </summary>
    private readonly ConcurrentQueue<SiaAgentMessage> _queue = new();
    /// <summary>
    /// Starts at zero. It gets one Release per enqueued message and one per failed attempt, so each
    /// supervisor wait matches one pending attempt. Expiry and success consume a count without
    /// releasing one.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    /// <summary>
    /// This counter is shared by the supervisor loop and the link test. BuildSiaPayload is the only
    /// place it is incremented; it is not locked.
    /// </summary>
    private ushort _nextSeq = 1;

    public SiaAgentSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = false,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        })
    {
        // A null logger falls back to the null logger instance, so later calls need no null check.
        _log = log?.ForRegion("SIA-AGENT") ?? NullAviLogger.Instance;
        _options = SiaAgentSourceSettingsCodec.Decode(definition);
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _log.Info($"Starting agent on destination {_options.Host}:{_options.Port} ({_options.Protocol})");
        // The linked source lets OnStopAsync cancel the loop without touching the caller's token,
        // while a cancelled caller token stops it too.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop runs on the thread pool. If the token is already cancelled, Task.Run never
        // starts it and the task ends cancelled, which OnStopAsync tolerates.
        _supervisorTask = Task.Run(() => RunSupervisorAsync(_runCts.Token), _runCts.Token);
        // Connected here only means the agent is running. No contact with the receiver is made;
        // that waits for the first send or for OnTestConnectionAsync.
        await SetConnectionStateAsync(SourceConnectionState.Connected, "Agent started.");
        // Publishes the current count at once, so watchers see messages left over from an earlier
        // run.
        await PublishQueueCountAsync();
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info("Stopping agent.");
        if (_runCts is not null)
        {
            // Cancelling wakes the supervisor from its semaphore wait, its retry delay or a
            // pending network call.
            await _runCts.CancelAsync();
        }
        if (_supervisorTask is not null)
        {
            // The loop may end with a cancellation or any other exception. Every exception is
            // swallowed here so that stopping always reaches the Disconnected state.
            try { await _supervisorTask; } catch { }
        }
        await SetConnectionStateAsync(SourceConnectionState.Disconnected, "Stopped.");
        // Disposed only after the supervisor has finished, so the loop never reads a token from a
        // disposed source.
        _runCts?.Dispose();
        _runCts = null;
    }

    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // The catalog is a fixed list of three items, the same whether forceRefresh is set or not.
        // SiaMessage is write-only; its writeFields metadata and parameter list name the same five
        // keys OnWriteAsync reads. The event-code item is a JSON collection whose fields Code and
        // Description match the property names System.Text.Json writes for SiaEventCodeDto.
        var items = new List<SourceItemDescriptor>
        {
            new()
            {
                // Readable and monitorable. Its values come from OnRefreshValuesAsync and
                // PublishQueueCountAsync, since OnReadAsync does not answer this id.
                Id = ItemQueueCount,
                DisplayName = "Queue Count",
                Kind = SourceItemKind.Metric,
                Access = SourceItemAccess.Read,
                ValueType = SourceValueType.Int32,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true
            },
            new()
            {
                Id = "SiaMessage",
                DisplayName = "SIA Message",
                Kind = SourceItemKind.Metric,
                Access = SourceItemAccess.Write,
                ValueType = SourceValueType.Json,
                IsBrowsable = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.writeFields"] = $"Account:string;EventCode:string;Qualifier:int;Zone:int;Text:string"
                },
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new() { Name = ItemAccount, DisplayName = ItemAccount, ValueType = SourceValueType.String },
                    new() { Name = ItemEventCode, DisplayName = "Event Code", ValueType = SourceValueType.String },
                    new() { Name = ItemQualifier, DisplayName = ItemQualifier, ValueType = SourceValueType.Int32 },
                    new() { Name = ItemZone, DisplayName = ItemZone, ValueType = SourceValueType.Int32 },
                    new() { Name = ItemText, DisplayName = ItemText, ValueType = SourceValueType.String }
                }
            },
            new()
            {
                Id = "sia:eventCodes",
                DisplayName = "SIA Event Codes",
                Path = "Collections/EventCodes",
                Category = "Collections",
                Kind = SourceItemKind.Metric,
                Access = SourceItemAccess.Read,
                ValueType = SourceValueType.Json,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.shape"] = "collection",
                    ["graph.elementType"] = "SiaEventCode",
                    ["graph.fields"] = "Code:string;Description:string"
                }
            }
        };

        // SourceId comes from the base class, and the item list is built anew for each call.
        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            Items = items
        });
    }

    protected override Task<SourceReadResult> OnReadAsync(SourceReadRequest request, CancellationToken ct)
    {
        // Cancellation is checked only on entry, because the read itself is synchronous.
        ct.ThrowIfCancellationRequested();

        // The id match ignores case, unlike the write path, which requires exactly "SiaMessage".
        if (string.Equals(request.ItemId, "sia:eventCodes", StringComparison.OrdinalIgnoreCase))
        {
            var item = BuildEventCodesItem();
            return Task.FromResult(new SourceReadResult { Success = true, ItemValue = item });
        }

        // Every other id, QueueCount and SiaMessage included, returns a failed result rather than
        // throwing.
        return Task.FromResult(new SourceReadResult
        {
            Success = false,
            Error = $"Unknown item '{request.ItemId}'."
        });
    }

    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var values = new List<SourceItemValue>();
        // A null or empty list means all values: the event codes and the queue count. With itemIds
        // null, itemIds?.Count is null and the comparison is false, which selects the defaults.
        var itemsToFetch = (itemIds?.Count > 0) ? itemIds : new[] { "sia:eventCodes", ItemQueueCount };

        // Ids that match neither item are skipped silently, so the snapshot may hold fewer values
        // than were asked for, or none at all.
        foreach (var itemId in itemsToFetch)
        {
            if (string.Equals(itemId, "sia:eventCodes", StringComparison.OrdinalIgnoreCase))
            {
                values.Add(BuildEventCodesItem());
            }
            else if (string.Equals(itemId, ItemQueueCount, StringComparison.OrdinalIgnoreCase))
            {
                // The count is read at this moment and may change right after, because the
                // supervisor and writes run concurrently.
                values.Add(new SourceItemValue
                {
                    ItemId = ItemQueueCount,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromInt32(_queue.Count)
                });
            }
        }

        // FullSnapshot mirrors the default case above: it is true only when no ids were passed.
        return Task.FromResult(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = itemIds is null || itemIds.Count == 0,
            Values = values
        });
    }

    /// <summary>
    /// Serializes the cached table on every call. With default options the JSON is an array of
    /// objects with Code and Description properties, in table order.
    /// </summary>
    private SourceItemValue BuildEventCodesItem()
    {
        var codes = GetSiaEventCodes();
        var json = System.Text.Json.JsonSerializer.Serialize(codes);
        return new SourceItemValue
        {
            ItemId = "sia:eventCodes",
            Timestamp = DateTimeOffset.UtcNow,
            Value = SourceValueData.FromJson(json)
        };
    }

    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // A DC-09 link test (NULL message) through the send path: ok once the receiving centre
        // ACKs it.
        try
        {
            // The link test draws a sequence number from the same counter as queued messages and
            // uses the same encryption setting. With encryption off and the counter at 7, the
            // payload is "NULL"0007#0000[] followed by the time stamp. The NULL id empties the
            // content and Text is empty.
            byte[] packet = WrapInDc09(BuildSiaPayload(new SiaAgentMessage { Account = "0000", Timestamp = DateTimeOffset.UtcNow }, "NULL"));
            // The test sends directly without the queue, so it can run while the supervisor is
            // sending. Timeouts and connection errors raise exceptions that are caught below.
            bool acked = _options.Protocol == SiaProtocol.TCP ? await SendTcpAsync(packet, ct) : await SendUdpAsync(packet, ct);
            return acked
                ? new SourceTestResult { Success = true, Detail = $"Link test ACKed by {_options.Host}:{_options.Port} ({_options.Protocol})." }
                : new SourceTestResult { Success = false, Error = "The receiver did not ACK the link test." };
        }
        catch (Exception ex)
        {
            // The exception text, such as a timeout from WaitAsync or a socket error, becomes the
            // test error.
            return new SourceTestResult { Success = false, Error = ex.Message };
        }
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        _log.Info("Received write/send request: " + request.ItemId);
        
        // Ordinal, case-sensitive match. Any other id, including this one in a different case, is
        // reported as not writable.
        if (request.ItemId == "SiaMessage")
        {
            try
            {
                // Only a JSON value is accepted. A missing Value or a blank string fails before
                // parsing.
                var json = request.Value?.JsonValue;
                if (string.IsNullOrWhiteSpace(json))
                    return new SourceWriteResult { Success = false, Error = "JSON payload expected for SiaMessage." };

                // Values deserialize as boxed JsonElement, or as null for a JSON null. JSON that
                // is not an object, such as an array, throws and is reported by the catch below,
                // while the literal null gives a null dictionary.
                var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                if (dict == null)
                    return new SourceWriteResult { Success = false, Error = "Invalid JSON payload." };

                // Missing keys or null values fall back to account "0000", event code "UA",
                // qualifier 0, zone 0 and empty text. Numbers are parsed from the element's text,
                // so 5 and "5" both give 5, while 5.5 or "x" give 0. For
                // {"Account":"1234","EventCode":"BA","Zone":5} the message is account 1234, code
                // BA, qualifier 0, zone 5, no text. The event code is not checked against the
                // table.
                var msg = new SiaAgentMessage
                {
                    Account = dict.TryGetValue(ItemAccount, out var acc) ? (acc?.ToString() ?? "0000") : "0000",
                    EventCode = dict.TryGetValue(ItemEventCode, out var ec) ? (ec?.ToString() ?? "UA") : "UA",
                    Qualifier = dict.TryGetValue(ItemQualifier, out var q) && int.TryParse(q?.ToString(), out var qual) ? qual : 0,
                    Zone = dict.TryGetValue(ItemZone, out var z) && int.TryParse(z?.ToString(), out var zone) ? zone : 0,
                    Text = dict.TryGetValue(ItemText, out var txt) ? (txt?.ToString() ?? "") : "",
                    Timestamp = DateTimeOffset.UtcNow
                };

                // The count is published only when the queue actually grew.
                if (EnqueueMessage(msg))
                {
                    await PublishQueueCountAsync();
                    return new SourceWriteResult { Success = true };
                }
                else
                {
                    // A rejected message is not kept anywhere; the caller must write it again.
                    return new SourceWriteResult { Success = false, Error = "Queue limit reached or message is a duplicate." };
                }
            }
            catch (Exception ex)
            {
                // This also catches failures from publishing the count after a successful enqueue.
                // In that case the message stays queued even though this error is returned.
                return new SourceWriteResult { Success = false, Error = "Failed to parse SIA message: " + ex.Message };
            }
        }

        return new SourceWriteResult { Success = false, Error = $"Item '{request.ItemId}' is not writable." };
    }

    /// <summary>
    /// Returns false for a duplicate or a full queue, and true once the message is queued and the
    /// supervisor has been signalled.
    /// </summary>
    private bool EnqueueMessage(SiaAgentMessage msg)
    {
        // Duplicates are detected by account, event code, qualifier, zone and text; the timestamp
        // is ignored. The check scans the whole queue, so its cost grows with the queue length.
        if (_queue.Any(m => m.Account == msg.Account && m.EventCode == msg.EventCode && m.Qualifier == msg.Qualifier && m.Zone == msg.Zone && m.Text == msg.Text))
        {
            _log.Info("Duplicate message ignored: " + msg.EventCode + " for Acc " + msg.Account);
            return false;
        }

        // With QueueLimit 100 and 100 messages pending, the next distinct message is dropped. The
        // head being sent still counts toward the limit.
        if (_queue.Count >= _options.QueueLimit)
        {
            _log.Warn($"Queue limit reached ({_options.QueueLimit}). Message dropped.");
            return false;
        }

        // Enqueue comes before Release so that TryPeek finds the message when the supervisor
        // wakes.
        _queue.Enqueue(msg);
        _queueSignal.Release();
        return true;
    }

    /// <summary>
    /// Publishes a partial snapshot holding only the queue count, read while the snapshot is built.
    /// It is called on start and after each enqueue, successful send and expiry.
    /// </summary>
    private async Task PublishQueueCountAsync()
    {
        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Values = new List<SourceItemValue>
            {
                new()
                {
                    ItemId = ItemQueueCount,
                    Value = SourceValueData.FromObject(_queue.Count)
                }
            }
        });
    }

    /// <summary>
    /// Only the head of the queue is processed, so messages go out strictly in order. A head that
    /// is never ACKed holds back the rest until it expires.
    /// </summary>
    private async Task RunSupervisorAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Blocks until an enqueue or a retry releases the semaphore. Cancellation throws
                // OperationCanceledException, which ends the loop.
                await _queueSignal.WaitAsync(ct);

                // If the queue is empty, the consumed signal is simply dropped and the loop waits
                // again.
                if (_queue.TryPeek(out var msg))
                {
                    // Age counts from the write, including time spent behind other messages and in
                    // earlier failed attempts. With MessageTimeoutMs 30000 and RetryIntervalMs
                    // 5000, a message written at t=0 that keeps failing is retried about every 5 s
                    // plus send time. It is dropped at the first check after t=30 s.
                    var age = DateTimeOffset.UtcNow - msg.Timestamp;
                    if (age.TotalMilliseconds > _options.MessageTimeoutMs)
                    {
                        // No Release follows, since this removed message already used its count.
                        // The next message still holds its own count from its enqueue.
                        _queue.TryDequeue(out _);
                        _log.Warn($"Message expired after {age.TotalSeconds:F1}s and was dropped. Account: {msg.Account}, Event: {msg.EventCode}. Remaining queue: {_queue.Count}");
                        await PublishQueueCountAsync();
                        // Goes straight back to the wait, so the message behind is checked and
                        // tried without delay.
                        continue;
                    }

                    int currentQueueSize = _queue.Count;
                    _log.Info($"Attempting to send message. Account: {msg.Account}, Event: {msg.EventCode}. (Queue Size: {currentQueueSize})");
                    
                    // TrySendMessageAsync catches exceptions from building or sending and turns
                    // them into false, so every send failure takes the retry path below.
                    bool success = await TrySendMessageAsync(msg, ct);
                    if (success)
                    {
                        // Dequeues the head, which is still the message that was sent, because
                        // only this loop removes items.
                        _queue.TryDequeue(out _);
                        _log.Info($"Message sent and ACKed successfully. Remaining queue: {_queue.Count}");
                        await PublishQueueCountAsync();
                    }
                    else
                    {
                        _log.Warn($"Failed to receive ACK. Message will remain in queue. Retrying in {_options.RetryIntervalMs}ms...");
                        // Waiting first spaces out the retries. A cancellation during the wait
                        // ends the loop with the message still queued.
                        await Task.Delay(_options.RetryIntervalMs, ct);
                        // Restores the count this attempt consumed, so the same head is tried
                        // again on the next pass.
                        _queueSignal.Release();
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Unexpected errors, such as a failure publishing the count, are logged and
                // followed by a fixed five-second pause before the loop waits again.
                _log.Error(ex, "SiaAgent supervisor error.");
                // A cancellation during this delay is thrown from inside the catch block, so the
                // earlier catch clause does not handle it and it leaves the method. OnStopAsync
                // swallows it.
                await Task.Delay(5000, ct);
            }
        }
    }

    /// <summary>
    /// Builds, frames and sends one message; the result is true only for an ACK reply. Any
    /// exception, including timeouts and cancellation, is logged and returned as false. After a
    /// cancellation, the supervisor's retry delay then throws and ends the loop.
    /// </summary>
    private async Task<bool> TrySendMessageAsync(SiaAgentMessage msg, CancellationToken ct)
    {
        try
        {
            string payload = BuildSiaPayload(msg);
            byte[] packet = WrapInDc09(payload);

            // Any protocol value other than TCP sends over UDP.
            if (_options.Protocol == SiaProtocol.TCP)
            {
                return await SendTcpAsync(packet, ct);
            }
            else
            {
                return await SendUdpAsync(packet, ct);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Failed to send SIA message: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// id defaults to the event identifier; the link test passes NULL.
    /// </summary>
    private string BuildSiaPayload(SiaAgentMessage msg, string id = "SIA-DCS")
    {
        // Format: "SIA-DCS" + Seq + #Account[Content] + _TimeDateStamp, or encrypted:
        // "*SIA-DCS" + Seq + #Account[EncryptedHex of "Content]_TimeDateStamp"
        string seq = (_nextSeq++ % 10000).ToString("D4");
        // The underscore is literal, and the colon takes the current culture's time separator.
        // Hours are the offset's own clock time. Writes and the link test stamp messages with
        // UtcNow, so the time sent is UTC.
        string ts = msg.Timestamp.ToString("_HH:mm:ss,MM-dd-yyyy");
        // Qualifier and zone are written with no padding, so qualifier 1, code BA and zone 5 give
        // "1BA5". Receivers that expect fixed widths must get them from the values passed in.
        // A link test (NULL) carries no content.
        string rawContent = id == "NULL" ? "" : $"{msg.Qualifier}{msg.EventCode}{msg.Zone}";
        // Text is wrapped in asterisks after the code. Qualifier 1, code BA, zone 5 and text Door
        // give 1BA5*Door*.
        if (!string.IsNullOrWhiteSpace(msg.Text))
            rawContent += $"*{msg.Text}*";

        if (_options.UseEncryption)
        {
            // When encryption is enabled, the identifier is marked with '*' and everything after
            // the '[' (the content, its closing ']' and the timestamp) is sent as encrypted hex.
            // Sequence and account stay in clear text.
            string hex = SiaEncryptor.Encrypt($"{rawContent}]{ts}", _options.EncryptionKey);
            // SiaEncryptor.Encrypt receives the text and the configured key. Its output follows
            // the '[' with no clear closing bracket or time stamp after it.
            return $"\"*{id}\"{seq}#{msg.Account}[{hex}";
        }
        else
        {
            // With sequence 0001, account 1234 and content 1BA5, the payload is
            // "SIA-DCS"0001#1234[1BA5] followed by the time stamp.
            return $"\"{id}\"{seq}#{msg.Account}[{rawContent}]{ts}";
        }
    }

    private byte[] WrapInDc09(string payload)
    {
        // The CRC (CRC-16/ARC) and the length field count the payload only, from its first quote
        // to the character before the trailing carriage return. For a 40-character payload the
        // length is 40, written as 0028.
        ushort crc = SiaCrc.CalculateArc(payload);
        // Length counts UTF-16 characters of the payload string.
        int length = payload.Length;

        // The frame is a line feed, four uppercase hex digits of CRC, four of length ("0LLL"), the
        // payload and a carriage return. ASCII encoding turns any non-ASCII character in the
        // account or text into '?', so the CRC and length are computed over characters that may
        // differ from the bytes actually sent.
        string packet = $"\n{crc:X4}{length:X4}{payload}\r";
        // Both senders transmit these bytes unchanged.
        return Encoding.ASCII.GetBytes(packet);
    }

    /// <summary>
    /// Opens a new connection per call, writes one frame and reads one reply. The connection closes
    /// when the client and stream are disposed at the end.
    /// </summary>
    private async Task<bool> SendTcpAsync(byte[] packet, CancellationToken ct)
    {
        using var client = new TcpClient();
        var connectTask = client.ConnectAsync(_options.Host, _options.Port, ct).AsTask();
        try
        {
            // Connecting is limited to five seconds. A timeout throws TimeoutException and
            // cancellation throws OperationCanceledException; both pass to the caller.
            await connectTask.WaitAsync(TimeSpan.FromSeconds(5), ct);
        }
        catch
        {
            // The abandoned connect may still fault later. Reading its Exception in a continuation
            // marks that exception observed, so it is not reported as unobserved.
            _ = connectTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }

        using var stream = client.GetStream();
        // The write has no timeout of its own; only the token limits it.
        await stream.WriteAsync(packet, ct);

        var buffer = new byte[1024];
        // Only one read is made, so only the first chunk of the reply, at most 1024 bytes, is
        // checked for an ACK.
        var readTask = stream.ReadAsync(buffer, ct).AsTask();
        int bytesRead;
        try
        {
            // Like the connect, the read waits at most five seconds, so a receiver that never
            // answers fails the attempt with TimeoutException.
            bytesRead = await readTask.WaitAsync(TimeSpan.FromSeconds(5), ct);
        }
        catch
        {
            // The abandoned read's later fault is observed the same way as the connect's.
            _ = readTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }
        if (bytesRead > 0)
        {
            // A closed connection with zero bytes counts as failure.
            if (IsAck(Encoding.ASCII.GetString(buffer, 0, bytesRead))) return true;
        }
        return false;
    }

    /// <summary>
    /// Sends one datagram and waits up to five seconds for one reply datagram on the same socket.
    /// The client is disposed after each call.
    /// </summary>
    private async Task<bool> SendUdpAsync(byte[] packet, CancellationToken ct)
    {
        using var client = new UdpClient();
        // The send is not given the token; only the receive and its wait observe cancellation.
        await client.SendAsync(packet, packet.Length, _options.Host, _options.Port);

        var resultTask = client.ReceiveAsync(ct).AsTask();
        UdpReceiveResult result;
        try
        {
            result = await resultTask.WaitAsync(TimeSpan.FromSeconds(5), ct);
        }
        catch
        {
            _ = resultTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }
        // An empty datagram counts as failure, as does any reply that IsAck rejects.
        if (result.Buffer.Length > 0)
        {
            if (IsAck(Encoding.ASCII.GetString(result.Buffer))) return true;
        }
        return false;
    }

    /// <summary>
    /// Any reply containing the plain "ACK" or the encrypted "*ACK" counts as success. A reply
    /// without either, such as a negative acknowledgement, counts as failure.
    /// </summary>
    private static bool IsAck(string resp) => resp.Contains("\"ACK\"") || resp.Contains("*ACK");

    /// <summary>
    /// Shape of each table entry. With default serializer options its property names appear
    /// unchanged in the JSON.
    /// </summary>
    private class SiaEventCodeDto
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Builds the table on the first call and returns the cached list afterwards. Two first calls
    /// at the same time may each build a list, and either result holds the same entries. The
    /// returned list is the shared instance, and callers here only read it.
    /// </summary>
    private static List<SiaEventCodeDto> GetSiaEventCodes()
    {
        if (_siaEventCodes != null)
            return _siaEventCodes;

        var codes = new List<SiaEventCodeDto>();
        // Entries are in alphabetical order of code, and each code appears once. Some descriptions
        // repeat: CA and CP both read Automatic Closing, DQ and DV both Access Denied
        // Unauthorized, and NR and XZ both Network Restoral. A description therefore does not
        // identify a code.
        codes.Add(new SiaEventCodeDto { Code = "AA", Description = "Alarm – Panel Substitution" });
        codes.Add(new SiaEventCodeDto { Code = "AB", Description = "Abort" });
        codes.Add(new SiaEventCodeDto { Code = "AN", Description = "Analog Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "AR", Description = "AC Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "AS", Description = "Analog Service" });
        codes.Add(new SiaEventCodeDto { Code = "AT", Description = "AC Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "AU", Description = "Unknown Card" });
        codes.Add(new SiaEventCodeDto { Code = "BA", Description = "Burglary Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "BB", Description = "Burglary Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "BC", Description = "Burglary Cancel" });
        codes.Add(new SiaEventCodeDto { Code = "BD", Description = "Swinger Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "BE", Description = "Swinger Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "BG", Description = "Unverified Event - Burglary" });
        codes.Add(new SiaEventCodeDto { Code = "BH", Description = "Burglary Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "BJ", Description = "Burglary Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "BM", Description = "Burglary Alarm - Cross Point" });
        codes.Add(new SiaEventCodeDto { Code = "BR", Description = "Burglary Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "BS", Description = "Burglary Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "BT", Description = "Burglary Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "BU", Description = "Burglary Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "BV", Description = "Burglary Verified" });
        codes.Add(new SiaEventCodeDto { Code = "BX", Description = "Burglary Test" });
        codes.Add(new SiaEventCodeDto { Code = "BZ", Description = "Missing Supervision" });
        codes.Add(new SiaEventCodeDto { Code = "CA", Description = "Automatic Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CD", Description = "Closing Delinquent" });
        codes.Add(new SiaEventCodeDto { Code = "CE", Description = "Closing Extend" });
        codes.Add(new SiaEventCodeDto { Code = "CF", Description = "Forced Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CG", Description = "Close Area" });
        codes.Add(new SiaEventCodeDto { Code = "CI", Description = "Fail to Close" });
        codes.Add(new SiaEventCodeDto { Code = "CJ", Description = "Late Close" });
        codes.Add(new SiaEventCodeDto { Code = "CK", Description = "Early Close" });
        codes.Add(new SiaEventCodeDto { Code = "CL", Description = "Closing Report" });
        codes.Add(new SiaEventCodeDto { Code = "CM", Description = "Missing Alarm - Recent Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CO", Description = "Command Sent" });
        codes.Add(new SiaEventCodeDto { Code = "CP", Description = "Automatic Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CQ", Description = "Remote Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CR", Description = "Recent Closing" });
        codes.Add(new SiaEventCodeDto { Code = "CS", Description = "Closing Keyswitch" });
        codes.Add(new SiaEventCodeDto { Code = "CT", Description = "Late to Open" });
        codes.Add(new SiaEventCodeDto { Code = "CU", Description = "Camera online" });
        codes.Add(new SiaEventCodeDto { Code = "CV", Description = "Camera offline" });
        codes.Add(new SiaEventCodeDto { Code = "CW", Description = "Was Force Armed" });
        codes.Add(new SiaEventCodeDto { Code = "CX", Description = "Custom Function Executed" });
        codes.Add(new SiaEventCodeDto { Code = "CZ", Description = "Point Closing" });
        codes.Add(new SiaEventCodeDto { Code = "DA", Description = "Card Assigned" });
        codes.Add(new SiaEventCodeDto { Code = "DB", Description = "Card Deleted" });
        codes.Add(new SiaEventCodeDto { Code = "DC", Description = "Access Closed" });
        codes.Add(new SiaEventCodeDto { Code = "DD", Description = "Access Denied" });
        codes.Add(new SiaEventCodeDto { Code = "DE", Description = "Request to Enter" });
        codes.Add(new SiaEventCodeDto { Code = "DF", Description = "Door Forced" });
        codes.Add(new SiaEventCodeDto { Code = "DG", Description = "Access Granted" });
        codes.Add(new SiaEventCodeDto { Code = "DH", Description = "Door Left Open - Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "DI", Description = "Access Denied – Passback" });
        codes.Add(new SiaEventCodeDto { Code = "DJ", Description = "Door Forced - Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "DK", Description = "Access Lockout" });
        codes.Add(new SiaEventCodeDto { Code = "DL", Description = "Door Left Open - Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "DM", Description = "Door Left Open - Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "DN", Description = "Door Left Open" });
        codes.Add(new SiaEventCodeDto { Code = "DO", Description = "Access Open" });
        codes.Add(new SiaEventCodeDto { Code = "DP", Description = "Access Denied - Unauthorized Time" });
        codes.Add(new SiaEventCodeDto { Code = "DQ", Description = "Access Denied Unauthorized" });
        codes.Add(new SiaEventCodeDto { Code = "DR", Description = "Door Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "DS", Description = "Door Station" });
        codes.Add(new SiaEventCodeDto { Code = "DT", Description = "Access Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "DU", Description = "Dealer ID" });
        codes.Add(new SiaEventCodeDto { Code = "DV", Description = "Access Denied Unauthorized" });
        codes.Add(new SiaEventCodeDto { Code = "DW", Description = "Access Denied - Interlock" });
        codes.Add(new SiaEventCodeDto { Code = "DX", Description = "Request to Exit" });
        codes.Add(new SiaEventCodeDto { Code = "DY", Description = "Door Locked" });
        codes.Add(new SiaEventCodeDto { Code = "DZ", Description = "Access Denied - Door Secured" });
        codes.Add(new SiaEventCodeDto { Code = "EA", Description = "Exit Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "EE", Description = "Exit Error" });
        codes.Add(new SiaEventCodeDto { Code = "EJ", Description = "Expansion Tamper Restore" });
        codes.Add(new SiaEventCodeDto { Code = "EM", Description = "Expansion Device Missing" });
        codes.Add(new SiaEventCodeDto { Code = "EN", Description = "Expansion Missing Restore" });
        codes.Add(new SiaEventCodeDto { Code = "ER", Description = "Expansion Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "ES", Description = "Expansion Device Tamper" });
        codes.Add(new SiaEventCodeDto { Code = "ET", Description = "Expansion Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "EX", Description = "External Device Condition" });
        codes.Add(new SiaEventCodeDto { Code = "EZ", Description = "Missing Alarm - Exit Error" });
        codes.Add(new SiaEventCodeDto { Code = "FA", Description = "Fire Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "FB", Description = "Fire Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "FC", Description = "Fire Cancel" });
        codes.Add(new SiaEventCodeDto { Code = "FG", Description = "Unverified Event – Fire" });
        codes.Add(new SiaEventCodeDto { Code = "FH", Description = "Fire Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "FI", Description = "Fire Test Begin" });
        codes.Add(new SiaEventCodeDto { Code = "FJ", Description = "Fire Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "FK", Description = "Fire Test End" });
        codes.Add(new SiaEventCodeDto { Code = "FL", Description = "Fire Alarm Silenced" });
        codes.Add(new SiaEventCodeDto { Code = "FM", Description = "Fire Alarm - Cross Point" });
        codes.Add(new SiaEventCodeDto { Code = "FQ", Description = "Fire Supervisory Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "FR", Description = "Fire Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "FS", Description = "Fire Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "FT", Description = "Fire Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "FU", Description = "Fire Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "FV", Description = "Fire Supervision Restore" });
        codes.Add(new SiaEventCodeDto { Code = "FW", Description = "Fire Supervisory Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "FX", Description = "Fire Test" });
        codes.Add(new SiaEventCodeDto { Code = "FY", Description = "Missing Fire Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "FZ", Description = "Missing Fire Supervision" });
        codes.Add(new SiaEventCodeDto { Code = "GA", Description = "Gas Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "GB", Description = "Gas Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "GH", Description = "Gas Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "GJ", Description = "Gas Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "GR", Description = "Gas Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "GS", Description = "Gas Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "GT", Description = "Gas Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "GU", Description = "Gas Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "GX", Description = "Gas Test" });
        codes.Add(new SiaEventCodeDto { Code = "HA", Description = "Holdup Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "HB", Description = "Holdup Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "HF", Description = "Hardware Fault" });
        codes.Add(new SiaEventCodeDto { Code = "HH", Description = "Holdup Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "HJ", Description = "Holdup Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "HR", Description = "Holdup Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "HS", Description = "Holdup Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "HT", Description = "Holdup Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "HU", Description = "Holdup Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "IA", Description = "Equipment Failure Condition" });
        codes.Add(new SiaEventCodeDto { Code = "IR", Description = "Equipment Fail - Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "JA", Description = "User Code Tamper" });
        codes.Add(new SiaEventCodeDto { Code = "JD", Description = "Date Changed" });
        codes.Add(new SiaEventCodeDto { Code = "JH", Description = "Holiday Changed" });
        codes.Add(new SiaEventCodeDto { Code = "JK", Description = "Latchkey Alert" });
        codes.Add(new SiaEventCodeDto { Code = "JL", Description = "Log Threshold" });
        codes.Add(new SiaEventCodeDto { Code = "JO", Description = "Log Overflow" });
        codes.Add(new SiaEventCodeDto { Code = "JP", Description = "User On Premises" });
        codes.Add(new SiaEventCodeDto { Code = "JR", Description = "Schedule Executed" });
        codes.Add(new SiaEventCodeDto { Code = "JS", Description = "Schedule Changed" });
        codes.Add(new SiaEventCodeDto { Code = "JT", Description = "Time Changed" });
        codes.Add(new SiaEventCodeDto { Code = "JV", Description = "User Code Changed" });
        codes.Add(new SiaEventCodeDto { Code = "JX", Description = "User Code Deleted" });
        codes.Add(new SiaEventCodeDto { Code = "JY", Description = "User Code Added" });
        codes.Add(new SiaEventCodeDto { Code = "JZ", Description = "User Level Set" });
        codes.Add(new SiaEventCodeDto { Code = "KA", Description = "Heat Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "KB", Description = "Heat Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "KH", Description = "Heat Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "KJ", Description = "Heat Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "KR", Description = "Heat Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "KS", Description = "Heat Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "KT", Description = "Heat Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "KU", Description = "Heat Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "LA", Description = "Lift Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "LB", Description = "Local Program" });
        codes.Add(new SiaEventCodeDto { Code = "LD", Description = "Local Program Denied" });
        codes.Add(new SiaEventCodeDto { Code = "LE", Description = "Listen-in Ended" });
        codes.Add(new SiaEventCodeDto { Code = "LF", Description = "Listen-in Begin" });
        codes.Add(new SiaEventCodeDto { Code = "LR", Description = "Phone Line Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "LS", Description = "Local Program Success" });
        codes.Add(new SiaEventCodeDto { Code = "LT", Description = "Phone Line Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "LU", Description = "Local Program Fail" });
        codes.Add(new SiaEventCodeDto { Code = "LX", Description = "Local Programming Ended" });
        codes.Add(new SiaEventCodeDto { Code = "MA", Description = "Medical Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "MB", Description = "Medical Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "MH", Description = "Medical Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "MI", Description = "Message" });
        codes.Add(new SiaEventCodeDto { Code = "MJ", Description = "Medical Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "MR", Description = "Medical Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "MS", Description = "Medical Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "MT", Description = "Medical Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "MU", Description = "Medical Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "NA", Description = "No Activity" });
        codes.Add(new SiaEventCodeDto { Code = "NB", Description = "Alert Close Node" });
        codes.Add(new SiaEventCodeDto { Code = "NC", Description = "Network Condition" });
        codes.Add(new SiaEventCodeDto { Code = "NF", Description = "Forced Perimeter Arm" });
        codes.Add(new SiaEventCodeDto { Code = "NL", Description = "Perimeter Armed" });
        codes.Add(new SiaEventCodeDto { Code = "NM", Description = "Perimeter Armed, User Defined" });
        codes.Add(new SiaEventCodeDto { Code = "NO", Description = "Alert Reopen Node" });
        codes.Add(new SiaEventCodeDto { Code = "NR", Description = "Network Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "NS", Description = "Activity Resumed" });
        codes.Add(new SiaEventCodeDto { Code = "NT", Description = "Network Failure" });
        codes.Add(new SiaEventCodeDto { Code = "OA", Description = "Automatic Opening" });
        codes.Add(new SiaEventCodeDto { Code = "OC", Description = "Cancel Report" });
        codes.Add(new SiaEventCodeDto { Code = "OG", Description = "Open Area" });
        codes.Add(new SiaEventCodeDto { Code = "OH", Description = "Early to Open from Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "OI", Description = "Fail to Open" });
        codes.Add(new SiaEventCodeDto { Code = "OJ", Description = "Late Open" });
        codes.Add(new SiaEventCodeDto { Code = "OK", Description = "Early Open" });
        codes.Add(new SiaEventCodeDto { Code = "OL", Description = "Late to Open from Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "OP", Description = "Opening Report" });
        codes.Add(new SiaEventCodeDto { Code = "OQ", Description = "Remote Opening" });
        codes.Add(new SiaEventCodeDto { Code = "OR", Description = "Disarm From Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "OS", Description = "Opening Keyswitch" });
        codes.Add(new SiaEventCodeDto { Code = "OT", Description = "Late To Close" });
        codes.Add(new SiaEventCodeDto { Code = "OU", Description = "Output State – Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "OV", Description = "Output State – Restore" });
        codes.Add(new SiaEventCodeDto { Code = "OZ", Description = "Point Opening" });
        codes.Add(new SiaEventCodeDto { Code = "PA", Description = "Panic Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "PB", Description = "Panic Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "PH", Description = "Panic Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "PJ", Description = "Panic Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "PR", Description = "Panic Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "PS", Description = "Panic Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "PT", Description = "Panic Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "PU", Description = "Panic Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "QA", Description = "Emergency Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "QB", Description = "Emergency Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "QC", Description = "Operational Alarm A (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QD", Description = "Operational Alarm B (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QE", Description = "Operational Alarm C (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QH", Description = "Emergency Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "QJ", Description = "Emergency Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "QK", Description = "Motor Lock Failure (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QO", Description = "Motor Lock Unlocked (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QP", Description = "Motor Lock Failure Restored (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QR", Description = "Emergency Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "QS", Description = "Emergency Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "QT", Description = "Emergency Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "QU", Description = "Emergency Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "QV", Description = "Operational Alarm A restored (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QX", Description = "Operational Alarm B restored (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "QY", Description = "Operational Alarm C restored (ARX)" });
        codes.Add(new SiaEventCodeDto { Code = "RA", Description = "Remote Programmer Call Failed" });
        codes.Add(new SiaEventCodeDto { Code = "RB", Description = "Remote Program Begin" });
        codes.Add(new SiaEventCodeDto { Code = "RC", Description = "Relay Close" });
        codes.Add(new SiaEventCodeDto { Code = "RD", Description = "Remote Program Denied" });
        codes.Add(new SiaEventCodeDto { Code = "RN", Description = "Remote Reset" });
        codes.Add(new SiaEventCodeDto { Code = "RO", Description = "Relay Open" });
        codes.Add(new SiaEventCodeDto { Code = "RP", Description = "Automatic Test" });
        codes.Add(new SiaEventCodeDto { Code = "RR", Description = "Power Up" });
        codes.Add(new SiaEventCodeDto { Code = "RS", Description = "Remote Program Success" });
        codes.Add(new SiaEventCodeDto { Code = "RT", Description = "Data Lost" });
        codes.Add(new SiaEventCodeDto { Code = "RU", Description = "Remote Program Fail" });
        codes.Add(new SiaEventCodeDto { Code = "RX", Description = "Manual Test" });
        codes.Add(new SiaEventCodeDto { Code = "RY", Description = "Test Off Normal" });
        codes.Add(new SiaEventCodeDto { Code = "SA", Description = "Sprinkler Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "SB", Description = "Sprinkler Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "SC", Description = "Change of State" });
        codes.Add(new SiaEventCodeDto { Code = "SD", Description = "Alert Close" });
        codes.Add(new SiaEventCodeDto { Code = "SH", Description = "Sprinkler Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "SJ", Description = "Sprinkler Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "SO", Description = "Alert Reopen" });
        codes.Add(new SiaEventCodeDto { Code = "SR", Description = "Sprinkler Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "SS", Description = "Sprinkler Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "ST", Description = "Sprinkler Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "SU", Description = "Sprinkler Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "TA", Description = "Tamper Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "TB", Description = "Tamper Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "TC", Description = "All Points Tested" });
        codes.Add(new SiaEventCodeDto { Code = "TE", Description = "Test End" });
        codes.Add(new SiaEventCodeDto { Code = "TH", Description = "Tamper Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "TJ", Description = "Tamper Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "TP", Description = "Walk Test Point" });
        codes.Add(new SiaEventCodeDto { Code = "TR", Description = "Tamper Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "TS", Description = "Test Start" });
        codes.Add(new SiaEventCodeDto { Code = "TT", Description = "Tamper Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "TU", Description = "Tamper Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "TW", Description = "Area Watch Start" });
        codes.Add(new SiaEventCodeDto { Code = "TX", Description = "Test Report" });
        codes.Add(new SiaEventCodeDto { Code = "TZ", Description = "Area Watch End" });
        // UA is the code OnWriteAsync uses when a write gives none, so that default is present in
        // this table.
        codes.Add(new SiaEventCodeDto { Code = "UA", Description = "Untyped Zone Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "UB", Description = "Untyped Zone Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "UG", Description = "Unverified Event – Untyped" });
        codes.Add(new SiaEventCodeDto { Code = "UH", Description = "Untyped Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "UJ", Description = "Untyped Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "UR", Description = "Untyped Zone Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "US", Description = "Untyped Zone Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "UT", Description = "Untyped Zone Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "UU", Description = "Untyped Zone Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "UX", Description = "Undefined" });
        codes.Add(new SiaEventCodeDto { Code = "UY", Description = "Untyped Missing Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "UZ", Description = "Untyped Missing Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "VI", Description = "Printer Paper In" });
        codes.Add(new SiaEventCodeDto { Code = "VO", Description = "Printer Paper Out" });
        codes.Add(new SiaEventCodeDto { Code = "VR", Description = "Printer Restore" });
        codes.Add(new SiaEventCodeDto { Code = "VT", Description = "Printer Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "VX", Description = "Printer Test" });
        codes.Add(new SiaEventCodeDto { Code = "VY", Description = "Printer Online" });
        codes.Add(new SiaEventCodeDto { Code = "VZ", Description = "Printer Offline" });
        codes.Add(new SiaEventCodeDto { Code = "WA", Description = "Water Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "WB", Description = "Water Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "WH", Description = "Water Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "WJ", Description = "Water Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "WR", Description = "Water Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "WS", Description = "Water Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "WT", Description = "Water Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "WU", Description = "Water Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "WW", Description = "Web Locked" });
        codes.Add(new SiaEventCodeDto { Code = "WX", Description = "Web Unlocked" });
        codes.Add(new SiaEventCodeDto { Code = "XA", Description = "Extra Account Report CS" });
        codes.Add(new SiaEventCodeDto { Code = "XB", Description = "PSU Output LV Open" });
        codes.Add(new SiaEventCodeDto { Code = "XC", Description = "PSU Output LV Close" });
        codes.Add(new SiaEventCodeDto { Code = "XD", Description = "PSU Battery Low" });
        codes.Add(new SiaEventCodeDto { Code = "XE", Description = "Extra Point" });
        codes.Add(new SiaEventCodeDto { Code = "XF", Description = "Extra RF Point" });
        codes.Add(new SiaEventCodeDto { Code = "XG", Description = "PSU Battery Low Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "XH", Description = "RF Interference Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "XI", Description = "Sensor Reset" });
        codes.Add(new SiaEventCodeDto { Code = "XJ", Description = "RF Receiver Tamper Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "XK", Description = "PSU Battery Discharged" });
        codes.Add(new SiaEventCodeDto { Code = "XL", Description = "Low Received Signal Strength" });
        codes.Add(new SiaEventCodeDto { Code = "XM", Description = "Missing Alarm - Cross Point" });
        codes.Add(new SiaEventCodeDto { Code = "XQ", Description = "RF Interference" });
        codes.Add(new SiaEventCodeDto { Code = "XR", Description = "Transmitter Battery Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "XS", Description = "RF Receiver Tamper" });
        codes.Add(new SiaEventCodeDto { Code = "XT", Description = "Transmitter Battery Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "XW", Description = "Forced Point" });
        codes.Add(new SiaEventCodeDto { Code = "XX", Description = "Fail to Test" });
        codes.Add(new SiaEventCodeDto { Code = "XY", Description = "Network Fault" });
        codes.Add(new SiaEventCodeDto { Code = "XZ", Description = "Network Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "YA", Description = "Bell Fault" });
        codes.Add(new SiaEventCodeDto { Code = "YB", Description = "Busy Seconds Percent of time receiver" });
        codes.Add(new SiaEventCodeDto { Code = "YC", Description = "Communications Fail" });
        codes.Add(new SiaEventCodeDto { Code = "YD", Description = "Receiver Line Card Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "YE", Description = "Receiver Line Card Restored" });
        codes.Add(new SiaEventCodeDto { Code = "YF", Description = "Parameter Checksum Fail" });
        codes.Add(new SiaEventCodeDto { Code = "YG", Description = "Parameter Changed" });
        codes.Add(new SiaEventCodeDto { Code = "YH", Description = "Bell Restored" });
        codes.Add(new SiaEventCodeDto { Code = "YI", Description = "Overcurrent Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "YJ", Description = "Overcurrent Restore" });
        codes.Add(new SiaEventCodeDto { Code = "YK", Description = "Communications Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "YM", Description = "System Battery Missing" });
        codes.Add(new SiaEventCodeDto { Code = "YN", Description = "Invalid Report" });
        codes.Add(new SiaEventCodeDto { Code = "YO", Description = "Unknown Message" });
        codes.Add(new SiaEventCodeDto { Code = "YP", Description = "Power Supply Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "YQ", Description = "Power Supply Restored" });
        codes.Add(new SiaEventCodeDto { Code = "YR", Description = "System Battery Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "YS", Description = "Communications Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "YT", Description = "System Battery Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "YU", Description = "Diagnostic Error" });
        codes.Add(new SiaEventCodeDto { Code = "YW", Description = "Watchdog Reset" });
        codes.Add(new SiaEventCodeDto { Code = "YX", Description = "Service Required" });
        codes.Add(new SiaEventCodeDto { Code = "YY", Description = "Status Report" });
        codes.Add(new SiaEventCodeDto { Code = "YZ", Description = "Service Completed" });
        codes.Add(new SiaEventCodeDto { Code = "ZA", Description = "Freeze Alarm" });
        codes.Add(new SiaEventCodeDto { Code = "ZB", Description = "Freeze Bypass" });
        codes.Add(new SiaEventCodeDto { Code = "ZC", Description = "Zone Close" });
        codes.Add(new SiaEventCodeDto { Code = "ZD", Description = "Zone Disconnect" });
        codes.Add(new SiaEventCodeDto { Code = "ZE", Description = "Keypad Locked" });
        codes.Add(new SiaEventCodeDto { Code = "ZF", Description = "Zone Fault" });
        codes.Add(new SiaEventCodeDto { Code = "ZG", Description = "User accessing end" });
        codes.Add(new SiaEventCodeDto { Code = "ZH", Description = "Freeze Alarm Restore" });
        codes.Add(new SiaEventCodeDto { Code = "ZI", Description = "Zone Out Of Bounds" });
        codes.Add(new SiaEventCodeDto { Code = "ZJ", Description = "Freeze Trouble Restore" });
        codes.Add(new SiaEventCodeDto { Code = "ZK", Description = "Walktest Start" });
        codes.Add(new SiaEventCodeDto { Code = "ZL", Description = "Keypad Unlocked" });
        codes.Add(new SiaEventCodeDto { Code = "ZM", Description = "Zone Masked" });
        codes.Add(new SiaEventCodeDto { Code = "ZN", Description = "Zone Unstable" });
        codes.Add(new SiaEventCodeDto { Code = "ZO", Description = "Zone Open" });
        codes.Add(new SiaEventCodeDto { Code = "ZR", Description = "Freeze Restoral" });
        codes.Add(new SiaEventCodeDto { Code = "ZS", Description = "Freeze Supervisory" });
        codes.Add(new SiaEventCodeDto { Code = "ZT", Description = "Freeze Trouble" });
        codes.Add(new SiaEventCodeDto { Code = "ZU", Description = "Freeze Unbypass" });
        codes.Add(new SiaEventCodeDto { Code = "ZX", Description = "Zone Short" });

        // The cache is set only after every entry has been added.
        _siaEventCodes = codes;
        return _siaEventCodes;
    }
}
