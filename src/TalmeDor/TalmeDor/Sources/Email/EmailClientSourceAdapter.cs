/*
 * Connects one configured mailbox to the source framework, either reading incoming mail (IMAP or
 * POP3) or only checking an SMTP server, while also sending mail through SMTP on request.
 * OnStartAsync launches two background loops that share one linked cancellation token: a
 * supervisor that polls on a fixed interval, and a queue processor that sends queued messages one
 * at a time. Each received message overwrites four last-mail fields, which are pushed as a partial
 * snapshot and served by OnRefreshValuesAsync. Write and execute requests only enqueue mail
 * through QueueEmail, whose deduplication key stays pending until the processor has tried to send
 * it.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace TalmeDor.Sources.Email;

/// <summary>
/// Email client source adapter supporting IMAP, POP3, and SMTP protocol modes on the server.
/// </summary>
public sealed class EmailClientSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Parsed once in the constructor from the source definition; every connection, poll and send
    /// reads its host, port, encryption and credential settings from here.
    /// </summary>
    private readonly EmailClientSourceOptions _options;
    private readonly IAviLogger _log;
    /// <summary>
    /// Non-null only between OnStartAsync and OnStopAsync, so it doubles as the "already running"
    /// flag; its token is linked to the start token, so cancelling either one stops both loops.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _supervisorTask;
    private Task? _queueProcessorTask;
    
    /// <summary>
    /// Messages waiting for the queue processor; producers are QueueEmail callers, the single
    /// consumer is ProcessSendQueueLoopAsync.
    /// </summary>
    private readonly ConcurrentQueue<EmailQueueItem> _sendQueue = new();
    /// <summary>
    /// Keys of mail queued or being sent; the comparer is case-insensitive, so two requests that
    /// differ only in the letter case of subject or body also count as duplicates.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Released once per enqueued item, so its count tracks how many dequeues the processor loop
    /// should attempt.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);

    /// <summary>
    /// The four last-mail fields hold the most recently read message and are overwritten per
    /// message; they stay empty strings until the first message is read, and in SMTP mode they are
    /// never filled.
    /// </summary>
    private string _lastMailSubject = "";
    private string _lastMailFrom = "";
    private string _lastMailBody = "";
    private string _lastMailDate = "";
    // POP3 has no seen flag: the UIDs of messages already published are kept, so a mailbox that is
    // not emptied is not published again on every poll.
    private readonly HashSet<string> _seenPop3Uids = new(StringComparer.Ordinal);

    /// <summary>
    /// Declares browse, read, write, execute, background refresh and change notification; the
    /// logger falls back to a null logger when none is given.
    /// </summary>
    public EmailClientSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        })
    {
        _log = log?.ForRegion("EmailClient") ?? NullAviLogger.Instance;
        _options = EmailClientSourceOptions.From(definition);
    }

    /// <summary>
    /// Opens one throwaway client for the configured protocol, authenticates and disconnects. IMAP
    /// and POP3 use Host/Port/Encryption, while SMTP uses the separate
    /// SmtpHost/SmtpPort/SmtpEncryption settings. Any exception, including cancellation, becomes a
    /// failed result carrying the exception message rather than propagating.
    /// </summary>
    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            if (_options.Protocol == EmailProtocol.Imap)
            {
                using var client = new ImapClient();
                ConfigureSsl(client);
                await client.ConnectAsync(_options.Host, _options.Port, GetSecureSocketOptions(_options.Encryption), ct);
                await client.AuthenticateAsync(_options.Username, _options.Password, ct);
                await client.DisconnectAsync(true, ct);
            }
            else if (_options.Protocol == EmailProtocol.Pop3)
            {
                using var client = new Pop3Client();
                ConfigureSsl(client);
                await client.ConnectAsync(_options.Host, _options.Port, GetSecureSocketOptions(_options.Encryption), ct);
                await client.AuthenticateAsync(_options.Username, _options.Password, ct);
                await client.DisconnectAsync(true, ct);
            }
            else if (_options.Protocol == EmailProtocol.Smtp)
            {
                using var client = new SmtpClient();
                ConfigureSsl(client);
                await client.ConnectAsync(_options.SmtpHost, _options.SmtpPort, GetSecureSocketOptions(_options.SmtpEncryption), ct);
                await client.AuthenticateAsync(_options.Username, _options.Password, ct);
                await client.DisconnectAsync(true, ct);
            }

            return new SourceTestResult
            {
                Success = true,
                Detail = $"Successfully connected and authenticated via {_options.Protocol}.",
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                Capabilities = Capabilities
            };
        }
        catch (Exception ex)
        {
            return new SourceTestResult
            {
                Success = false,
                Error = ex.Message,
                Detail = $"Connection test failed for {_options.Protocol} on {_options.Host}:{_options.Port}.",
                RoundTripMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds,
                Timestamp = DateTimeOffset.UtcNow,
                Capabilities = Capabilities
            };
        }
    }

    /// <summary>
    /// Returns at once; the work runs on two Task.Run loops started with CancellationToken.None, so
    /// both tasks always begin and rely on the linked token to end.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting Email supervisor for {_options.Username}@{_options.Host}");
        // A second start while running is ignored, keeping exactly one supervisor and one queue
        // processor.
        if (_runCts != null) return;

        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _supervisorTask = Task.Run(() => RunSupervisorLoopAsync(_runCts.Token), CancellationToken.None);
        _queueProcessorTask = Task.Run(() => ProcessSendQueueLoopAsync(_runCts.Token), CancellationToken.None);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Cancels first, then waits for both loops before clearing shared state, so neither loop can
    /// dequeue or remove keys while the collections are being cleared.
    /// </summary>
    protected override async Task OnStopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Stopping supervisor and send queue...");
        _runCts?.Cancel();
        if (_supervisorTask != null)
        {
            // The supervisor ends by throwing from its cancelled Task.Delay, so waiting on it is
            // expected to raise; the exception is swallowed here.
            try { await _supervisorTask.ConfigureAwait(false); } catch { }
        }
        if (_queueProcessorTask != null)
        {
            try { await _queueProcessorTask.ConfigureAwait(false); } catch { }
        }
        
        // Anything still queued is dropped without being sent; the pending keys go too, so the
        // same mail can be queued again after a restart.
        _sendQueue.Clear();
        _pendingKeys.Clear();
        
        // Disposed only after both loops have finished, since they are still reading its token
        // until then.
        _runCts?.Dispose();
        _runCts = null;
        _supervisorTask = null;
        _queueProcessorTask = null;
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.").ConfigureAwait(false);
    }

    /// <summary>
    /// Static catalog: four read-only string properties for the last received mail, plus a writable
    /// and executable send item whose To, Subject and Body parameters match what OnWriteAsync and
    /// OnExecuteAsync read.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var items = new List<SourceItemDescriptor>
        {
            new() { Id = "mail:subject", DisplayName = "Subject", Path = "/mail/subject", Category = "Email", Kind = SourceItemKind.Property, Access = SourceItemAccess.Read, ValueType = SourceValueType.String, IsBrowsable = true, IsCached = true, SupportsMonitoring = true },
            new() { Id = "mail:from", DisplayName = "From", Path = "/mail/from", Category = "Email", Kind = SourceItemKind.Property, Access = SourceItemAccess.Read, ValueType = SourceValueType.String, IsBrowsable = true, IsCached = true, SupportsMonitoring = true },
            new() { Id = "mail:body", DisplayName = "Body", Path = "/mail/body", Category = "Email", Kind = SourceItemKind.Property, Access = SourceItemAccess.Read, ValueType = SourceValueType.String, IsBrowsable = true, IsCached = true, SupportsMonitoring = true },
            new() { Id = "mail:date", DisplayName = "Date", Path = "/mail/date", Category = "Email", Kind = SourceItemKind.Property, Access = SourceItemAccess.Read, ValueType = SourceValueType.String, IsBrowsable = true, IsCached = true, SupportsMonitoring = true },
            new SourceItemDescriptor
            {
                Id = "mail:send",
                DisplayName = "Send Email",
                Path = "/mail/send",
                Category = "Commands",
                Kind = SourceItemKind.Property,
                Access = SourceItemAccess.Write | SourceItemAccess.Execute,
                Notes = "Sends an email via SMTP. Accepts a JSON payload with To, Subject, and Body.",
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.hideExecute"] = "true",
                    ["graph.preferredAction"] = "write"
                },
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new() { Name = "To", DisplayName = "To", Required = true, Notes = "Recipient email address" },
                    new() { Name = "Subject", DisplayName = "Subject", Required = true },
                    new() { Name = "Body", DisplayName = "Body", Required = true }
                }
            }
        };

        return Task.FromResult(new SourceCatalogSnapshot { SourceId = SourceId, RefreshedAt = DateTimeOffset.UtcNow, Items = items });
    }

    /// <summary>
    /// Serves the cached last-mail fields without contacting the server. A null list means all four
    /// mail items; unknown ids, including mail:send, are skipped silently. An empty list returns no
    /// values yet is still flagged as a full snapshot.
    /// </summary>
    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var values = new List<SourceItemValue>();
        var targetIds = itemIds ?? new[] { "mail:subject", "mail:from", "mail:body", "mail:date" };

        foreach (var id in targetIds)
        {
            if (id == "mail:subject") values.Add(new SourceItemValue { ItemId = id, Value = SourceValueData.FromString(_lastMailSubject), Timestamp = DateTimeOffset.UtcNow });
            else if (id == "mail:from") values.Add(new SourceItemValue { ItemId = id, Value = SourceValueData.FromString(_lastMailFrom), Timestamp = DateTimeOffset.UtcNow });
            else if (id == "mail:body") values.Add(new SourceItemValue { ItemId = id, Value = SourceValueData.FromString(_lastMailBody), Timestamp = DateTimeOffset.UtcNow });
            else if (id == "mail:date") values.Add(new SourceItemValue { ItemId = id, Value = SourceValueData.FromString(_lastMailDate), Timestamp = DateTimeOffset.UtcNow });
        }

        return Task.FromResult(new SourceValuesSnapshot { SourceId = SourceId, Timestamp = DateTimeOffset.UtcNow, FullSnapshot = itemIds == null || itemIds.Count == 0, Values = values });
    }

    /// <summary>
    /// Success here means only that the mail was queued; the actual SMTP result is logged later by
    /// the queue processor and never reported back to the caller.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        if (request.ItemId != "mail:send")
        {
            return new SourceWriteResult { Success = false, Error = $"Unsupported write item '{request.ItemId}'." };
        }

        string to = "";
        string subject = "";
        string body = "";

        try
        {
            // JsonValue takes precedence over StringValue; an empty or whitespace payload skips
            // parsing and then fails the To check below.
            string json = request.Value.JsonValue ?? request.Value.StringValue ?? "";
            if (!string.IsNullOrWhiteSpace(json))
            {
                // A malformed document, a root that is not an object, or a property that is not a
                // string or null all throw here and end in the invalid-payload result.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Property names are matched exactly, so "to" in lower case is not found and
                // leaves To empty.
                if (root.TryGetProperty("To", out var toProp)) to = toProp.GetString() ?? "";
                if (root.TryGetProperty("Subject", out var subProp)) subject = subProp.GetString() ?? "";
                if (root.TryGetProperty("Body", out var bodyProp)) body = bodyProp.GetString() ?? "";
            }
        }
        catch
        {
            return new SourceWriteResult { Success = false, Error = "Invalid JSON payload for Send Email." };
        }

        if (string.IsNullOrWhiteSpace(to))
        {
            return new SourceWriteResult { Success = false, Error = "Recipient 'To' is required." };
        }

        // A duplicate of mail already pending is reported as a failed write with the deduplication
        // message.
        if (!QueueEmail(to, subject, body, out var statusMessage))
            return new SourceWriteResult { Success = false, Error = statusMessage };

        return new SourceWriteResult
        {
            Success = true,
            Error = null,
            ReadBackValue = new SourceItemValue { ItemId = request.ItemId, Timestamp = DateTimeOffset.UtcNow, Value = request.Value }
        };
    }

    /// <summary>
    /// Reads To, Subject and Body as string parameters, treating missing or null ones as empty, and
    /// queues the mail rather than sending it directly.
    /// </summary>
    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        if (request.ItemId == "mail:send")
        {
            var to = request.Parameters.TryGetValue("To", out var toVal) ? (toVal.StringValue ?? "") : "";
            var subject = request.Parameters.TryGetValue("Subject", out var subVal) ? (subVal.StringValue ?? "") : "";
            var body = request.Parameters.TryGetValue("Body", out var bodyVal) ? (bodyVal.StringValue ?? "") : "";

            if (string.IsNullOrWhiteSpace(to)) return new SourceCommandResult { Success = false, Error = "Recipient 'To' is required." };
            QueueEmail(to, subject, body, out var statusMessage);
            return new SourceCommandResult { Success = true, Message = statusMessage };
        }

        return new SourceCommandResult { Success = false, Error = $"Unknown command: {request.ItemId}" };
    }

    /// <summary>
    /// Builds one MIME message and sends it over a fresh SMTP connection per call. The sender uses
    /// SourceName as display name and Username as address. Every failure, including an unparsable
    /// recipient from MailboxAddress.Parse, is caught and returned as an "SMTP Error" result
    /// instead of thrown.
    /// </summary>
    private async Task<SourceCommandResult> SendEmailInternalAsync(string to, string subject, string body, CancellationToken ct)
    {
        try
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(SourceName, _options.Username));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;

            // Auto-detect HTML content if the body is clearly designed for HTML
            bool isHtml = body.TrimStart().StartsWith("<") && (body.Contains(">") || body.Contains("&")) 
                          || body.Contains("<html>") || body.Contains("<body>") 
                          || body.Contains("<p>") || body.Contains("<br>");

            message.Body = new TextPart(isHtml ? "html" : "plain") { Text = body };

            using var client = new SmtpClient();
            ConfigureSsl(client);

            _log.Debug($"[{SourceName}] SMTP: Connecting to {_options.SmtpHost}:{_options.SmtpPort} (Encryption={_options.SmtpEncryption})...");
            await client.ConnectAsync(_options.SmtpHost, _options.SmtpPort, GetSecureSocketOptions(_options.SmtpEncryption), ct);

            // IsSecure and SslProtocol reflect what the connect step actually negotiated, which
            // can differ from the requested option when that option is Auto.
            string secureInfo = client.IsSecure ? $"Secure (SSL/TLS Protocol: {client.SslProtocol})" : "Insecure";
            string authMechanisms = string.Join(", ", client.AuthenticationMechanisms);
            _log.Debug($"[{SourceName}] SMTP: Connected successfully. Connection is {secureInfo}. Supported Authentication Mechanisms: [{authMechanisms}]");

            _log.Debug($"[{SourceName}] SMTP: Authenticating as {_options.Username}...");
            await client.AuthenticateAsync(_options.Username, _options.Password, ct);
            _log.Debug($"[{SourceName}] SMTP: Authentication successful. Sending email to {to}. Subject: {subject}. Body length: {body.Length}");
            _log.Debug($"[{SourceName}] SMTP: Email content: {body}");

            await client.SendAsync(message, ct);
            _log.Debug($"[{SourceName}] SMTP: Email sent successfully. Disconnecting...");
            await client.DisconnectAsync(true, ct);

            return new SourceCommandResult { Success = true, Message = "Email sent successfully." };
        }
        catch (Exception ex)
        {
            _log.Error(ex, $"[{SourceName}] Failed to send email to {to}");
            return new SourceCommandResult { Success = false, Error = $"SMTP Error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Runs until cancelled, one poll per interval. Exceptions from a poll are logged and set the
    /// Error state, and the next iteration retries from a fresh connection.
    /// </summary>
    private async Task RunSupervisorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With polling off, the loop still wakes every interval and keeps reporting
                // Connected without contacting the server.
                if (!_options.PollEnabled)
                {
                    _log.Debug($"[{SourceName}] Polling is disabled by user configuration.");
                    await SetConnectionStateAsync(SourceConnectionState.Connected, "Polling disabled by configuration.").ConfigureAwait(false);
                }
                else
                {
                    _log.Debug($"[{SourceName}] Starting poll cycle ({_options.Protocol})");
                    if (_options.Protocol == EmailProtocol.Imap)
                    {
                        await PollImapAsync(ct);
                    }
                    else if (_options.Protocol == EmailProtocol.Pop3)
                    {
                        await PollPop3Async(ct);
                    }
                    else if (_options.Protocol == EmailProtocol.Smtp)
                    {
                        await PollSmtpAsync(ct);
                    }
                    _log.Debug($"[{SourceName}] Poll cycle completed successfully. Waiting {_options.PollIntervalMs}ms");
                    await SetConnectionStateAsync(SourceConnectionState.Connected, "Connected and polling.").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Poll error");
                await SetConnectionStateAsync(SourceConnectionState.Error, "Polling error", ex.Message).ConfigureAwait(false);
            }

            // Sits outside the try, so cancellation during the wait throws out of the loop and
            // ends the task; OnStopAsync absorbs that exception.
            await Task.Delay(_options.PollIntervalMs, ct);
        }
    }

    /// <summary>
    /// Connects, opens the inbox read-write and fetches each unseen message. Seen or Deleted flags
    /// make the next NotSeen search skip it. A burst of three unread messages gives three separate
    /// published snapshots, and the fields end up holding the last one.
    /// </summary>
    private async Task PollImapAsync(CancellationToken ct)
    {
        using var client = new ImapClient();
        ConfigureSsl(client);
        
        _log.Debug($"[{SourceName}] IMAP: Connecting to {_options.Host}:{_options.Port} (Encryption={_options.Encryption})...");
        await client.ConnectAsync(_options.Host, _options.Port, GetSecureSocketOptions(_options.Encryption), ct);
        
        string secureInfo = client.IsSecure ? $"Secure (SSL/TLS Protocol: {client.SslProtocol})" : "Insecure";
        string authMechanisms = string.Join(", ", client.AuthenticationMechanisms);
        _log.Debug($"[{SourceName}] IMAP: Connected successfully. Connection is {secureInfo}. Supported Authentication Mechanisms: [{authMechanisms}]");
        
        _log.Debug($"[{SourceName}] IMAP: Authenticating as {_options.Username}...");
        await client.AuthenticateAsync(_options.Username, _options.Password, ct);
        _log.Debug($"[{SourceName}] IMAP: Authentication successful.");
        
        var inbox = client.Inbox;
        // Read-write access is required because flags are added and messages may be expunged
        // below.
        await inbox.OpenAsync(FolderAccess.ReadWrite, ct);
        
        var uids = await inbox.SearchAsync(SearchQuery.NotSeen, ct);
        _log.Debug($"[{SourceName}] IMAP: Inbox opened. Total messages: {inbox.Count}. Unread messages: {uids.Count}.");

        if (uids.Count > 0)
        {
            _log.Info($"[{SourceName}] Found {uids.Count} unread emails. Processing burst...");
            foreach (var uid in uids)
            {
                if (ct.IsCancellationRequested) break;

                var message = await inbox.GetMessageAsync(uid, ct);
                _lastMailSubject = message.Subject ?? "";
                _lastMailFrom = message.From?.ToString() ?? "";
                // Prefers the plain-text part and falls back to the HTML part, then to an empty
                // string.
                _lastMailBody = message.TextBody ?? message.HtmlBody ?? "";
                // Formatted in the message's own offset, not converted to UTC.
                _lastMailDate = message.Date.ToString("yyyy-MM-dd HH:mm:ss");

                _log.Debug($"[{SourceName}] Received email from {_lastMailFrom}. Subject: {_lastMailSubject}");
                _log.Debug($"[{SourceName}] Content: {_lastMailBody}");

                if (_options.DeleteAfterRead)
                {
                    // Added silently, so the server does not echo flag updates; messages are only
                    // removed by the expunge after the loop.
                    await inbox.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct);
                }
                else
                {
                    await inbox.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
                }

                await PublishUpdatesAsync();
            }

            if (_options.DeleteAfterRead)
            {
                await inbox.ExpungeAsync(ct);
            }
        }

        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// POP3 has no flags. With DeleteAfterRead each message is marked for deletion, and the server
    /// applies those deletions when DisconnectAsync sends QUIT. Without it, the UID set below
    /// prevents republishing.
    /// </summary>
    private async Task PollPop3Async(CancellationToken ct)
    {
        using var client = new Pop3Client();
        ConfigureSsl(client);
        
        _log.Debug($"[{SourceName}] POP3: Connecting to {_options.Host}:{_options.Port} (Encryption={_options.Encryption})...");
        await client.ConnectAsync(_options.Host, _options.Port, GetSecureSocketOptions(_options.Encryption), ct);

        string secureInfo = client.IsSecure ? $"Secure (SSL/TLS Protocol: {client.SslProtocol})" : "Insecure";
        string authMechanisms = string.Join(", ", client.AuthenticationMechanisms);
        _log.Debug($"[{SourceName}] POP3: Connected successfully. Connection is {secureInfo}. Supported Authentication Mechanisms: [{authMechanisms}]");

        _log.Debug($"[{SourceName}] POP3: Authenticating as {_options.Username}...");
        await client.AuthenticateAsync(_options.Username, _options.Password, ct);
        _log.Debug($"[{SourceName}] POP3: Authentication successful. Total inbox messages: {client.Count}");

        if (client.Count > 0)
        {
            _log.Info($"[{SourceName}] Found {client.Count} emails in POP3 inbox. Processing burst...");
            for (int i = 0; i < client.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                // The UID check runs only when keeping messages and the server supports UIDs; if
                // the server lacks UID support, every message left in the mailbox is published
                // again on each poll.
                if (!_options.DeleteAfterRead && client.SupportsUids && !_seenPop3Uids.Add(await client.GetMessageUidAsync(i, ct)))
                    continue;

                var message = await client.GetMessageAsync(i, ct);
                _lastMailSubject = message.Subject ?? "";
                _lastMailFrom = message.From?.ToString() ?? "";
                _lastMailBody = message.TextBody ?? message.HtmlBody ?? "";
                _lastMailDate = message.Date.ToString("yyyy-MM-dd HH:mm:ss");

                _log.Debug($"[{SourceName}] Received POP3 email from {_lastMailFrom}. Subject: {_lastMailSubject}");
                _log.Debug($"[{SourceName}] Content: {_lastMailBody}");

                if (_options.DeleteAfterRead)
                {
                    // Deleting by index inside the loop is fine because marked messages keep their
                    // indices until the session ends.
                    await client.DeleteMessageAsync(i, ct);
                }

                await PublishUpdatesAsync();
            }
        }

        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Only connects and authenticates as a health check; no mail is read, so the last-mail values
    /// stay empty in SMTP mode.
    /// </summary>
    private async Task PollSmtpAsync(CancellationToken ct)
    {
        using var client = new SmtpClient();
        ConfigureSsl(client);

        _log.Debug($"[{SourceName}] SMTP: Connecting to {_options.SmtpHost}:{_options.SmtpPort} (Encryption={_options.SmtpEncryption})...");
        await client.ConnectAsync(_options.SmtpHost, _options.SmtpPort, GetSecureSocketOptions(_options.SmtpEncryption), ct);
        
        string secureInfo = client.IsSecure ? $"Secure (SSL/TLS Protocol: {client.SslProtocol})" : "Insecure";
        string authMechanisms = string.Join(", ", client.AuthenticationMechanisms);
        _log.Debug($"[{SourceName}] SMTP: Connected successfully. Connection is {secureInfo}. Supported Authentication Mechanisms: [{authMechanisms}]");

        _log.Debug($"[{SourceName}] SMTP: Authenticating as {_options.Username}...");
        await client.AuthenticateAsync(_options.Username, _options.Password, ct);
        _log.Debug($"[{SourceName}] SMTP: Authentication successful. Server is healthy.");
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Pushes all four last-mail fields as a partial change notification; called once per received
    /// message, right after the fields are overwritten.
    /// </summary>
    private async Task PublishUpdatesAsync()
    {
        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = false,
            Values = new List<SourceItemValue>
            {
                new() { ItemId = "mail:subject", Value = SourceValueData.FromString(_lastMailSubject), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "mail:from", Value = SourceValueData.FromString(_lastMailFrom), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "mail:body", Value = SourceValueData.FromString(_lastMailBody), Timestamp = DateTimeOffset.UtcNow },
                new() { ItemId = "mail:date", Value = SourceValueData.FromString(_lastMailDate), Timestamp = DateTimeOffset.UtcNow }
            }
        });
    }

    /// <summary>
    /// Takes the shared IMailService interface so the IMAP, POP3 and SMTP clients all use one path;
    /// it must run before ConnectAsync to affect the handshake.
    /// </summary>
    private void ConfigureSsl(IMailService service)
    {
        if (_options.SkipCertificateValidation)
        {
            service.ServerCertificateValidationCallback = (s, c, h, e) => true;
        }
    }

    /// <summary>
    /// Maps the configured encryption to MailKit options; any value outside the three known cases
    /// falls back to Auto, which lets MailKit choose by port.
    /// </summary>
    private SecureSocketOptions GetSecureSocketOptions(EmailEncryption encryption)
    {
        return encryption switch
        {
            EmailEncryption.None => SecureSocketOptions.None,
            EmailEncryption.SslTls => SecureSocketOptions.SslOnConnect,
            EmailEncryption.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.Auto
        };
    }

    /// <summary>
    /// Builds a deduplication key and enqueues only if that key is not already pending, releasing
    /// the semaphore once per enqueued item.
    /// </summary>
    private bool QueueEmail(string to, string subject, string body, out string statusMessage)
    {
        // The recipient is trimmed and lower-cased, so the same address with surrounding spaces or
        // different letter case gives the same key; subject and body stay as given, though the
        // dictionary compares them case-insensitively.
        var key = $"To:{to.Trim().ToLowerInvariant()}|Subject:{subject ?? ""}|Body:{body ?? ""}";
        if (_pendingKeys.TryAdd(key, 0))
        {
            _sendQueue.Enqueue(new EmailQueueItem { To = to, Subject = subject, Body = body, DeduplicationKey = key });
            _queueSignal.Release();
            _log.Debug($"[{SourceName}] Email to {to} queued for sending. Queue size: {_sendQueue.Count}");
            statusMessage = "Email queued for sending.";
            return true;
        }
        else
        {
            _log.Info($"[{SourceName}] Duplicate email to {to} detected. Discarded by deduplication.");
            statusMessage = "Email deduplicated (already queued).";
            return false;
        }
    }

    /// <summary>
    /// The single consumer of the send queue: waits for a signal, sends one message, frees its key,
    /// then throttles. Cancellation ends the loop; other exceptions are logged and the loop keeps
    /// going.
    /// </summary>
    private async Task ProcessSendQueueLoopAsync(CancellationToken ct)
    {
        _log.Info($"[{SourceName}] Starting Send Queue processor loop.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _queueSignal.WaitAsync(ct);

                // Can find nothing when the semaphore still holds releases for items OnStopAsync
                // already cleared; the loop then simply waits again.
                if (_sendQueue.TryDequeue(out var item))
                {
                    var startedAt = DateTimeOffset.UtcNow;
                    _log.Info($"[{SourceName}] Processing email from queue to {item.To}. Queue size remaining: {_sendQueue.Count}");

                    var result = await SendEmailInternalAsync(item.To, item.Subject, item.Body, ct);

                    // Removed after both success and failure, so a failed mail can be queued again
                    // by a later identical request.
                    _pendingKeys.TryRemove(item.DeduplicationKey, out _);

                    if (result.Success)
                    {
                        _log.Info($"[{SourceName}] Queued email to {item.To} sent successfully.");
                    }
                    else
                    {
                        _log.Error($"[{SourceName}] Queued email to {item.To} failed: {result.Error}");
                    }

                    // Spaces sends at least one second apart: a 300 ms send waits 700 ms more,
                    // while a 1500 ms send goes straight to the next item.
                    var elapsedMs = (int)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds;
                    var delayMs = 1000 - elapsedMs;
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs, ct);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"[{SourceName}] Error in Send Queue processor");
            }
        }

        _log.Info($"[{SourceName}] Send Queue processor loop stopped.");
    }

    /// <summary>
    /// Snapshot of one queued send; DeduplicationKey travels with the item so the processor can
    /// release the exact key QueueEmail stored.
    /// </summary>
    private sealed class EmailQueueItem
    {
        public string To { get; init; } = "";
        public string Subject { get; init; } = "";
        public string Body { get; init; } = "";
        public string DeduplicationKey { get; init; } = "";
    }
}
