/*
 * Runs the email client source through the test host against an IMAP/POP3 server, plus an SMTP
 * server that the constructor starts in-process on a free loopback port. Inbox sets up mailbox
 * state over its own IMAP connection. Upsert then configures the "mail" source with the chosen
 * protocol, port and encryption. Tests read the published mail:* values or inspect the mailbox
 * afterwards. Sent mail lands in the shared _smtpReceived queue through Store, and the SMTP server
 * runs until DisposeAsync cancels _smtpStop.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Email;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Norrelio.ViewModels;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// Part 019, email client, run through the host against Dovecot on 127.0.0.1 (IMAP 10143/10993,
/// POP3 10110/10995, started by .ci/test) and an SMTP server with AUTH run by the test.
/// </summary>
public sealed class EmailTests : HostTests
{
    /// <summary>
    /// The one account name, used for IMAP login and SMTP auth, and expected as the sender address
    /// of sent mail.
    /// </summary>
    private const string User = "u@test.local";
    /// <summary>
    /// Store fills this from the SMTP server's tasks while the test thread reads it, so it must be
    /// a concurrent queue. It keeps arrival order.
    /// </summary>
    private readonly ConcurrentQueue<MimeMessage> _smtpReceived = new();
    private readonly CancellationTokenSource _smtpStop = new();
    /// <summary>
    /// Picked per instance, so the SMTP server needs no fixed port; Upsert passes it as
    /// email.smtpPort.
    /// </summary>
    private readonly int _smtpPort;

    public EmailTests()
    {
        _smtpPort = TestHost.FreeTcpPort();
        // Authentication is required but allowed without TLS. The source's plain SMTP, with
        // encryption None, must therefore log in before it can deliver.
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _smtpPort)).AllowUnsecureAuthentication().AuthenticationRequired())
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(_smtpReceived));
        services.Add(new Authenticator());
        // Not awaited: StartAsync keeps running in the background until _smtpStop is cancelled.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_smtpStop.Token);
    }

    private sealed class Store(ConcurrentQueue<MimeMessage> received) : MessageStore
    {
        /// <summary>
        /// Copies the raw DATA bytes into a stream, parses them as a MimeMessage and accepts every
        /// message.
        /// </summary>
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken ct)
        {
            received.Enqueue(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    private sealed class Authenticator : IUserAuthenticator
    {
        /// <summary>
        /// Only the User account with its one fixed password passes; any other pair is refused.
        /// </summary>
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken ct) =>
            Task.FromResult(user == User && password == "secret");
    }

    /// <summary>Empties the inbox and appends the given mails to it.</summary>
    private static async Task<IMailFolder> Inbox(params string[] subjects)
    {
        // Each call opens a new client and returns its open inbox, so the test can later call
        // Fetch and Check on that connection.
        var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 10143, SecureSocketOptions.None);
        await imap.AuthenticateAsync(User, "secret");
        await imap.Inbox.OpenAsync(FolderAccess.ReadWrite);
        if (imap.Inbox.Count > 0)
        {
            // Flags every message Deleted and expunges them, leaving only the mails appended
            // below.
            await imap.Inbox.AddFlagsAsync(UniqueIdRange.All, MessageFlags.Deleted, true);
            await imap.Inbox.ExpungeAsync();
        }
        foreach (var subject in subjects)
        {
            var mail = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = $"Body of {subject}" } };
            mail.From.Add(new MailboxAddress("Ada", "ada@test.local"));
            mail.To.Add(MailboxAddress.Parse(User));
            await imap.Inbox.AppendAsync(mail);
        }
        return imap.Inbox;
    }

    /// <summary>
    /// Replaces the "mail" source on each call. Certificate checks are skipped, and a 300 ms poll
    /// keeps waits short. deleteAfterRead is formatted as "True" or "False".
    /// </summary>
    private Task<ISourceAdapter> Upsert(string protocol, int port, string encryption, string password = "secret", bool deleteAfterRead = false) =>
        _host.UpsertAsync(new SourceDto
        {
            Name = "mail", SourceType = "norrelio.plugin.emailclient", HostOrUrl = "127.0.0.1", Port = port,
            Settings =
            {
                ["email.protocol"] = protocol, ["email.encryption"] = encryption, ["email.username"] = User, ["email.password"] = password,
                ["email.skipCertificateValidation"] = "true", ["email.deleteAfterRead"] = $"{deleteAfterRead}", ["email.pollIntervalMs"] = "300",
                ["email.smtpHost"] = "127.0.0.1", ["email.smtpPort"] = $"{_smtpPort}", ["email.smtpEncryption"] = "None",
            },
        });

    [Fact]
    public async Task Imap_publishes_the_unseen_mail_and_marks_it_seen_or_deletes_it()
    {
        var inbox = await Inbox("Door open");
        await Upsert("Imap", 10993, "SslTls");
        Assert.Equal("Door open", _host.WaitForValue("mail", "mail:subject").Value.StringValue);
        Assert.Contains("ada@test.local", _host.WaitForValue("mail", "mail:from").Value.StringValue);
        Assert.Contains("Body of Door open", _host.WaitForValue("mail", "mail:body").Value.StringValue);
        // Polls until the single message carries the Seen flag: the source marked it read without
        // deleting it.
        TestHost.WaitFor(() => inbox.Fetch(0, -1, MessageSummaryItems.Flags).Single().Flags!.Value.HasFlag(MessageFlags.Seen) ? "" : null);

        inbox = await Inbox("Window open");
        // The mailbox is reset to one new mail and the source switches to StartTls with
        // delete-after-read on.
        await Upsert("Imap", 10143, "StartTls", deleteAfterRead: true);
        _host.WaitForValue("mail", "mail:subject", v => v.Value.StringValue == "Window open");
        // Check refreshes the folder from the server, so Count drops to 0 once the source has
        // deleted the message.
        TestHost.WaitFor(() => { inbox.Check(); return inbox.Count == 0 ? "" : null; });
    }

    [Fact]
    public async Task Pop3_publishes_the_mail_and_deletes_it_when_asked()
    {
        var inbox = await Inbox("Pump stopped");
        var pop = await Upsert("Pop3", 10110, "StartTls", deleteAfterRead: true);
        Assert.Equal("Pump stopped", _host.WaitForValue("mail", "mail:subject").Value.StringValue);
        TestHost.WaitFor(() => { inbox.Check(); return inbox.Count == 0 ? "" : null; });

        // Kept on the server, a mail is published once, not again on every poll.
        pop.Definition.Settings["email.deleteAfterRead"] = "False";
        await _host.UpsertAsync(pop.Definition);
        await Inbox("Pump running");
        _host.WaitForValue("mail", "mail:subject", v => v.Value.StringValue == "Pump running");
        // Waits for several 300 ms polls. Exactly one published subject value "Pump running" must
        // exist across all of them.
        await Task.Delay(1500);
        Assert.Single(_host.Values, v => v.Value.ItemId == "mail:subject" && v.Value.Value.StringValue == "Pump running");
    }

    [Fact]
    public async Task Smtp_protocol_checks_the_server_and_test_connection_needs_the_password()
    {
        // Port 0 because SMTP mode connects to email.smtpPort instead. Reaching Connected shows
        // the SMTP check passed.
        var adapter = await Upsert("Smtp", 0, "None");
        _host.WaitForState("mail", SourceConnectionState.Connected);
        Assert.True((await adapter.TestConnectionAsync()).Success);
        Assert.True((await (await Upsert("Imap", 10143, "None")).TestConnectionAsync()).Success);
        Assert.True((await (await Upsert("Pop3", 10995, "SslTls")).TestConnectionAsync()).Success);
        // The same server with a wrong password must fail the connection test.
        Assert.False((await (await Upsert("Imap", 10993, "SslTls", password: "wrong")).TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task Sent_mail_is_queued_deduplicated_and_arrives()
    {
        var adapter = await Upsert("Smtp", 0, "None");
        var first = await adapter.ExecuteAsync(new SourceCommandRequest
        {
            ItemId = "mail:send",
            Parameters = { ["To"] = SourceValueData.FromString("ops@test.local"), ["Subject"] = SourceValueData.FromString("Alarm"), ["Body"] = SourceValueData.FromString("Zone 3") },
        });
        // The command form takes To, Subject and Body parameters and reports the mail as queued.
        Assert.Equal("Email queued for sending.", first.Message);
        var write = SourceValueData.FromJson("{\"To\":\"boss@test.local\",\"Subject\":\"Report\",\"Body\":\"All fine\"}");
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "mail:send", Value = write })).Success);
        // This matches the mail written just before except that the address is in capitals. It
        // must count as a duplicate, so duplicate matching ignores address case.
        var again = await adapter.ExecuteAsync(new SourceCommandRequest
        {
            ItemId = "mail:send",
            Parameters = { ["To"] = SourceValueData.FromString("BOSS@test.local"), ["Subject"] = SourceValueData.FromString("Report"), ["Body"] = SourceValueData.FromString("All fine") },
        });
        Assert.Equal("Email deduplicated (already queued).", again.Message);
        Assert.Equal("Email deduplicated (already queued).", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "mail:send", Value = write })).Error);
        // A written object without To must be rejected.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "mail:send", Value = SourceValueData.FromJson("{\"Subject\":\"x\"}") })).Success);

        // Only two mails arrive, because both duplicates were dropped before sending.
        TestHost.WaitFor(() => _smtpReceived.Count == 2 ? "" : null);
        var mails = _smtpReceived.ToArray();
        Assert.Equal(["Alarm", "Report"], mails.Select(m => m.Subject));
        // The sender's display name is the source name "mail" and its address is the account user.
        Assert.Equal(("mail", User, "ops@test.local"), (mails[0].From.Mailboxes.Single().Name, mails[0].From.Mailboxes.Single().Address, mails[0].To.Mailboxes.Single().Address));
        Assert.Equal("All fine", mails[1].TextBody.Trim());
    }

    [Fact]
    public async Task Editor_save_upserts_the_mail_account()
    {
        await Inbox("Saved");
        var vm = (EmailClientSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.emailclient").CreateEditorViewModel(_host.Host, null)!;
        // A new editor starts with these default name and host values.
        Assert.Equal(("New Email Source", "imap.gmail.com"), (vm.Name, vm.Host));
        (vm.Name, vm.Host, vm.Port, vm.Encryption, vm.Username, vm.Password, vm.SkipCertificateValidation, vm.PollInterval) =
            ("mail", "127.0.0.1", 10993, "SslTls", User, "secret", true, 300);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Saved", _host.WaitForValue("mail", "mail:subject").Value.StringValue);
        // The stored settings must decode back to the Imap protocol.
        Assert.Equal("Imap", EmailSourceSettingsCodec.ToEditorModel(_host.Host.Sources.GetDefinitions().Single()).Protocol);

        // Settings the editor does not show survive an edit and save.
        var saved = _host.Host.Sources.GetDefinitions().Single();
        // Adds a key the editor has no field for, then saves through an editor opened on this
        // definition.
        saved.Settings["custom.key"] = "kept";
        await ((EmailClientSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.emailclient").CreateEditorViewModel(_host.Host, saved)!).SaveCommand.ExecuteAsync(null);
        Assert.Equal("kept", _host.Host.Sources.GetDefinitions().Single().Settings["custom.key"]);
    }

    public override async Task DisposeAsync()
    {
        // Host resources are released first, then the SMTP server is stopped through its token.
        await base.DisposeAsync();
        await _smtpStop.CancelAsync();
    }
}
