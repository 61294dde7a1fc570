/*
 * Implements the transport interface over SSH.NET with one SFTP session. The methods return
 * completed tasks: their work, connecting included, runs synchronously on the caller's thread. A
 * lock object makes session calls take turns. The connected check happens before the lock is
 * taken, and local files are opened before it. Listing filters behave the same as in the FTP
 * transport.
 */
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Norrelio.Plugin.FtpClient.Transport;

public class SftpTransport : IFtpTransport
{
    private SftpClient? _client;
    // One session: polls, transfers and connects take turns on it.
    private readonly object _gate = new();

    public bool IsConnected => _client?.IsConnected ?? false;

    public Task ConnectAsync(FtpClientOptions options, CancellationToken ct)
    {
        // The previous session is ended before new connection details are built.
        DisconnectInternal();

        ConnectionInfo connectionInfo;
        // A key is used only in PrivateKey mode with a non-blank path; otherwise the password is
        // used, even in PrivateKey mode.
        if (options.AuthMode == SftpAuthMode.PrivateKey && !string.IsNullOrWhiteSpace(options.PrivateKeyPath))
        {
            PrivateKeyFile keyFile;
            // A blank passphrase loads the key as unencrypted.
            if (!string.IsNullOrWhiteSpace(options.PrivateKeyPassphrase))
                keyFile = new PrivateKeyFile(options.PrivateKeyPath, options.PrivateKeyPassphrase);
            else
                keyFile = new PrivateKeyFile(options.PrivateKeyPath);

            connectionInfo = new ConnectionInfo(
                options.Host, options.Port, options.Username,
                new PrivateKeyAuthenticationMethod(options.Username, keyFile)
            );
        }
        else
        {
            connectionInfo = new ConnectionInfo(
                options.Host, options.Port, options.Username,
                new PasswordAuthenticationMethod(options.Username, options.Password)
            );
        }
        // A timeout of 0 or less falls back to 10 seconds.
        connectionInfo.Timeout = TimeSpan.FromMilliseconds(options.ConnectTimeoutMs > 0 ? options.ConnectTimeoutMs : 10_000);

        lock (_gate)
        {
            _client = new SftpClient(connectionInfo);
            _client.Connect();
        }
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken ct)
    {
        DisconnectInternal();
        return Task.CompletedTask;
    }

    public Task<List<RemoteFileInfo>> ListAsync(string remotePath, string filter, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("SFTP client is not connected.");

        IEnumerable<ISftpFile> items;
        // ToList runs inside the lock, so the whole directory read finishes before another call
        // can use the session.
        lock (_gate) items = _client.ListDirectory(remotePath).ToList();
        var results = new List<RemoteFileInfo>();
        foreach (var item in items)
        {
            // Only regular files are kept.
            if (!item.IsRegularFile)
                continue;
            if (item.Name == "." || item.Name == "..")
                continue;
            // An empty filter, "*" or "*.*" keeps every file name, as in the FTP transport.
            if (!string.IsNullOrWhiteSpace(filter) && filter != "*.*" && filter != "*")
            {
                if (!MatchesFilter(item.Name, filter))
                    continue;
            }

            results.Add(new RemoteFileInfo
            {
                Name = item.Name,
                Extension = Path.GetExtension(item.Name),
                Size = item.Length,
                Directory = remotePath,
                FullPath = item.FullName,
                LastWriteTime = item.LastWriteTime,
            });
        }

        return Task.FromResult(results);
    }

    public Task UploadAsync(string localPath, string remotePath, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("SFTP client is not connected.");

        // The local file is opened before taking the lock and is closed when the method returns.
        using var stream = File.OpenRead(localPath);
        // The true argument allows an existing remote file to be replaced.
        lock (_gate) _client.UploadFile(stream, remotePath, true);
        return Task.CompletedTask;
    }

    public Task DownloadAsync(string remotePath, string localPath, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("SFTP client is not connected.");

        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // File.Create empties an existing local file before the download writes to it.
        using var stream = File.Create(localPath);
        lock (_gate) _client.DownloadFile(remotePath, stream);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        DisconnectInternal();
        return ValueTask.CompletedTask;
    }

    private void DisconnectInternal()
    {
        if (_client != null)
        {
            try
            {
                // Disconnect is called only on a live session; its errors are ignored so that
                // Dispose always runs.
                if (_client.IsConnected)
                    _client.Disconnect();
            }
            catch { /* best effort */ }
            _client.Dispose();
            _client = null;
        }
    }

    private static bool MatchesFilter(string fileName, string filter)
    {
        // The pattern is split and matched the same way as in FtpTransport: for example,
        // "*.csv;*.txt" matches any .csv or .txt name, ignoring case.
        var filters = filter.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var f in filters)
        {
            if (MatchesWildcard(fileName, f))
                return true;
        }
        return false;
    }

    private static bool MatchesWildcard(string input, string pattern)
    {
        string regex = "^" + Regex.Escape(pattern)
            .Replace(@"\*", ".*")
            .Replace(@"\?", ".") + "$";
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }
}
