/*
 * Runs the FTP client source through the test host against a Python FTP server that each test
 * launches, and against an SFTP server. A storage source registered alongside it receives transfer
 * results. StartFtp lays out files under a temp root, starts the server on a port kept for the
 * whole test, and waits for its startup line on stderr; later assertions search that log for FTP
 * commands. Upsert registers the storage source, then the "ftp" source with a folder list, and
 * waits for a chosen state. The helpers poll folder listings, which the source publishes as JSON
 * arrays under the folder's id.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// Part 001, FTP/FTPS/SFTP client, run through the host against Debian's pyftpdlib (started by
/// each test) and sshd on 127.0.0.1:12222 (started by .ci/test), with the host's storage source
/// for transfer results.
/// </summary>
public sealed class FtpClientTests : HostTests
{
    /// <summary>
    /// Fresh temp directory served as the FTP root, deleted in DisposeAsync.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ftp").FullName;
    /// <summary>
    /// Stderr lines arrive on another thread, so every read and write of the log takes this lock.
    /// </summary>
    private readonly StringBuilder _serverLog = new();
    private Process? _server;
    private int _port;

    private void StartFtp(params string[] tls)
    {
        // The port is chosen only once, so a restarted server listens where the source reconnects.
        if (_port == 0) _port = TestHost.FreeTcpPort();
        Directory.CreateDirectory(Path.Combine(_root, "in"));
        File.WriteAllText(Path.Combine(_root, "in", "a.txt"), "hello");
        File.WriteAllText(Path.Combine(_root, "in", "b.csv"), "x");
        // Any TLS arguments (certificate and key paths) follow the port and root on the server's
        // command line.
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", [Path.Combine(AppContext.BaseDirectory, "ftp_server.py"), $"{_port}", _root, .. tls]) { RedirectStandardError = true })!;
        _server.ErrorDataReceived += (_, e) => { lock (_serverLog) _serverLog.AppendLine(e.Data); };
        _server.BeginErrorReadLine();
        // Returns only after the server has logged its startup marker.
        TestHost.WaitFor(() => { lock (_serverLog) return _serverLog.ToString().Contains(">>> starting FTP") ? "" : null; });
    }

    private async Task<ISourceAdapter> Upsert(string protocol, int port, string user = "u", string folder = "/in", Dictionary<string, string>? extra = null, int pollSeconds = 1, SourceConnectionState state = SourceConnectionState.Connected)
    {
        // Two storage tags, "lastTransfer" and "other", separated by ';', which transfers name as
        // their resultTag.
        await _host.UpsertAsync(new SourceDto { Name = "store", SourceType = "norrelio.system.storage", Settings = { ["storage.tags"] = "lastTransfer;other" } });
        // FTPS connects to "localhost" so the host name matches the certificate issued for it. The
        // one folder lists only *.txt, so b.csv never appears.
        var source = new SourceDto
        {
            Name = "ftp", SourceType = "norrelio.plugin.ftpclient",
            Settings =
            {
                ["Host"] = protocol == "FTPS" ? "localhost" : "127.0.0.1", ["Port"] = $"{port}", ["Protocol"] = protocol == "SFTP" ? "SFTP" : "FTP",
                ["UseTls"] = $"{protocol == "FTPS"}", ["Username"] = user, ["Password"] = "secret", ["ConnectTimeoutMs"] = "3000",
                ["FoldersJson"] = JsonSerializer.Serialize(new[] { new { Id = "inbox", Path = folder, Filter = "*.txt", Label = "Inbox", PollIntervalSeconds = pollSeconds } }),
            },
        };
        foreach (var (k, v) in extra ?? []) source.Settings[k] = v;
        var adapter = await _host.UpsertAsync(source);
        _host.WaitForState("ftp", state);
        return adapter;
    }

    private void AssertListed(params string[] names) => AssertListedIn("inbox", names);

    /// <summary>
    /// Passes once any published value of the folder item lists exactly these names. The listed
    /// names are sorted before comparing, so callers must pass them sorted. With no match
    /// LastOrDefault gives an undefined element, and polling continues.
    /// </summary>
    private void AssertListedIn(string folder, params string[] names) =>
        TestHost.WaitFor(() => _host.Values.Where(v => v.Value.ItemId == folder).Select(v => JsonDocument.Parse(v.Value.Value.JsonValue!).RootElement)
            .LastOrDefault(files => files.EnumerateArray().Select(f => f.GetProperty("Name").GetString()).Order().SequenceEqual(names)).ValueKind == JsonValueKind.Array ? "" : null);

    [Fact]
    public async Task Ftp_lists_the_folders_and_reconnects()
    {
        StartFtp();
        var adapter = await Upsert("FTP", _port);
        AssertListed("a.txt");
        Assert.Equal("[{\"Id\":\"inbox\",\"Name\":\"Inbox\"}]", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "ftp:remote_folders" })).ItemValue!.Value.JsonValue);

        // Killing the server forces the source to reconnect. The state and log are then cleared,
        // so the next waits see only new entries.
        _server!.Kill();
        await _server.WaitForExitAsync();
        _host.WaitForState("ftp", SourceConnectionState.Connecting, 2);
        _host.States.Clear();
        _serverLog.Clear();
        StartFtp();
        _host.WaitForState("ftp", SourceConnectionState.Connected);
    }

    [Fact]
    public async Task Ftps_connects_to_a_trusted_server_and_passive_mode_off_is_active()
    {
        await using var ca = await TestCa.StartAsync();
        using var cert = ca.Issue("CN=localhost", "localhost");
        var (certPem, keyPem) = (Path.Combine(_root, "cert.pem"), Path.Combine(_root, "key.pem"));
        File.WriteAllText(certPem, cert.ExportCertificatePem());
        // The server gets the issued certificate and its private key as PEM files.
        File.WriteAllText(keyPem, cert.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        StartFtp(certPem, keyPem);
        await Upsert("FTPS", _port, extra: new() { ["PassiveMode"] = "False" });
        AssertListed("a.txt");
        // With passive mode off, the client sends EPRT or PORT, which shows in the server log.
        lock (_serverLog) Assert.Matches("<- (EPRT|PORT) ", _serverLog.ToString());
    }

    [Fact]
    public async Task Sftp_lists_the_folder_over_ssh()
    {
        // A unique folder under the SFTP user's home, deleted when the test ends.
        var folder = $"/home/norrelio-sftp/{Guid.NewGuid():N}";
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "s.txt"), "sftp");
        await Upsert("SFTP", 12222, "norrelio-sftp", folder);
        AssertListed("s.txt");
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Uploads_and_downloads_store_their_result_in_a_storage_tag()
    {
        StartFtp();
        Directory.CreateDirectory(Path.Combine(_root, "out"));
        File.WriteAllText(Path.Combine(_root, "out", "o.txt"), "o");
        // Two folders polled every second while the uploads run: all share the one FTP connection.
        var folders = JsonSerializer.Serialize(new[] { new { Id = "inbox", Path = "/in", Filter = "*.txt", PollIntervalSeconds = 1 }, new { Id = "outbox", Path = "/out", Filter = "*.txt", PollIntervalSeconds = 1 } });
        // MaxRetries lowers the retry count for the failing upload below.
        var adapter = await Upsert("FTP", _port, extra: new() { ["FoldersJson"] = folders, ["MaxRetries"] = "1" });
        AssertListedIn("outbox", "o.txt");
        for (var i = 0; i < 4; i++)
        {
            var local = Path.Combine(_root, $"up{i}.txt");
            File.WriteAllText(local, "local");
            Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ftp:upload", Value = SourceValueData.FromJson(JsonSerializer.Serialize(new { path = local, folder = "inbox", resultTag = "lastTransfer" })) })).Success);
            // Waits for the lastTransfer value that names this upload's file; the loop covers up0
            // to up3.
            var stored = JsonDocument.Parse(_host.WaitForValue("store", "lastTransfer", v => v.Value.JsonValue!.Contains($"up{i}.txt")).Value.JsonValue!).RootElement;
            Assert.Equal(("UPLOAD", true, $"/in/up{i}.txt"), (stored.GetProperty("Operation").GetString(), stored.GetProperty("Success").GetBoolean(), stored.GetProperty("RemotePath").GetString()));
        }
        Assert.Equal("local", File.ReadAllText(Path.Combine(_root, "in", "up3.txt")));
        AssertListed("a.txt", "up0.txt", "up1.txt", "up2.txt", "up3.txt");
        // Every outbox listing, taken while the uploads ran, must still show o.txt.
        Assert.All(_host.Values.Where(v => v.Value.ItemId == "outbox"), v => Assert.Contains("o.txt", v.Value.Value.JsonValue));
        // Exactly four STOR commands, one per upload; the missing-file upload is checked only
        // through its stored result.
        lock (_serverLog) Assert.Equal(4, System.Text.RegularExpressions.Regex.Count(_serverLog.ToString(), "<- STOR "));

        await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ftp:upload", Value = SourceValueData.FromJson(JsonSerializer.Serialize(new { path = Path.Combine(_root, "missing.txt"), folder = "inbox", resultTag = "lastTransfer" })) });
        // A missing local file still stores a result, with Success false.
        Assert.Contains("\"Success\":false", _host.WaitForValue("store", "lastTransfer", v => v.Value.JsonValue!.Contains("missing.txt")).Value.JsonValue);

        var download = Path.Combine(_root, "down.txt");
        // The local file starts longer than the remote one. It must end as exactly "hello", with
        // no leftover bytes.
        File.WriteAllText(download, "old copy, longer than the remote file");
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ftp:download", Value = SourceValueData.FromJson(JsonSerializer.Serialize(new { remotePath = "/in/a.txt", localPath = download, resultTag = "other" })) })).Success);
        _host.WaitForValue("store", "other");
        Assert.Equal("hello", File.ReadAllText(download));

        var tags = (await adapter.RefreshValuesAsync(["ftp:storage_tags"]))!.Values.Single().Value.JsonValue;
        // Lists each storage tag with the storage source name as its State.
        Assert.Equal("[{\"Id\":\"lastTransfer\",\"Name\":\"lastTransfer\",\"State\":\"store\"},{\"Id\":\"other\",\"Name\":\"other\",\"State\":\"store\"}]", tags);
        Assert.Equal("Invalid folder ID: nope", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "ftp:upload", Value = SourceValueData.FromJson("{\"path\":\"/tmp/x\",\"folder\":\"nope\"}") })).Error);
    }

    [Fact]
    public async Task Test_connection_checks_the_configuration()
    {
        StartFtp();
        var adapter = await Upsert("FTP", _port);
        Assert.True((await adapter.TestConnectionAsync()).Success);
        // Tests a definition that was never saved. It fails before connecting because no folders
        // are configured.
        var none = await _host.SendAsync<ElviZo.Contracts.Ipc.TestSourceConnectionResponse>(ElviZo.Contracts.Ipc.IpcCommand.TestSourceConnection,
            new ElviZo.Contracts.Ipc.TestSourceConnectionRequest { Source = new SourceDto { SourceType = "norrelio.plugin.ftpclient", Settings = { ["Host"] = "127.0.0.1" } } });
        Assert.Equal("No remote folders configured.", none.Error);

        // A wrong password must leave the source in the Error state.
        await Upsert("FTP", _port, extra: new() { ["Password"] = "wrong", ["ReconnectIntervalMs"] = "100" }, state: SourceConnectionState.Error);
    }

    public override async Task DisposeAsync()
    {
        // The server process is killed after host cleanup, then the temp root is removed.
        await base.DisposeAsync();
        _server?.Kill();
        Directory.Delete(_root, true);
    }
}
