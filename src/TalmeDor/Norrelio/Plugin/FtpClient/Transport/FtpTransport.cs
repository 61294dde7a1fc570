/*
 * Implements the transport interface over FluentFTP with a single control connection. A semaphore
 * makes connects, listings, uploads and downloads take turns. Each of these operations checks,
 * while holding the semaphore, that a connected client exists, so a reconnect cannot swap the
 * client out in the middle of a transfer. Listings keep only files, and are filtered by
 * semicolon-separated wildcard patterns.
 */
using System.Net.Security;
using System.Text.RegularExpressions;
using FluentFTP;

namespace Norrelio.Plugin.FtpClient.Transport;

public class FtpTransport : IFtpTransport
{
    private AsyncFtpClient? _client;
    // One control connection: polls, transfers and connects take turns on it.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public bool IsConnected => _client?.IsConnected ?? false;

    public async Task ConnectAsync(FtpClientOptions options, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try { await ConnectCoreAsync(options, ct).ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    private async Task ConnectCoreAsync(FtpClientOptions options, CancellationToken ct)
    {
        // Any earlier client is closed and disposed before a new one replaces it.
        await DisconnectAsync(ct).ConfigureAwait(false);

        _client = new AsyncFtpClient(options.Host, options.Username, options.Password, options.Port);
        // A timeout of 0 or less falls back to 10,000 ms, and the same value is used for reads.
        _client.Config.ConnectTimeout = options.ConnectTimeoutMs > 0 ? options.ConnectTimeoutMs : 10_000;
        _client.Config.ReadTimeout = options.ConnectTimeoutMs > 0 ? options.ConnectTimeoutMs : 10_000;

        if (options.PassiveMode)
            _client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        else
            _client.Config.DataConnectionType = FtpDataConnectionType.AutoActive;

        if (options.UseTls)
        {
            _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            // The server certificate is accepted only when the TLS check reports no policy errors.
            _client.ValidateCertificate += (control, e) => { e.Accept = e.PolicyErrors == SslPolicyErrors.None; };
        }

        try { await _client.Connect(ct).ConfigureAwait(false); }
        catch
        {
            // A refused login leaves the control connection open: end it, so the attempt counts
            // as failed and the transport reads as down.
            await DisconnectAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        if (_client != null)
        {
            // Disconnect errors are ignored so that the client is always disposed and cleared.
            try { await _client.Disconnect(ct).ConfigureAwait(false); }
            catch { /* best effort */ }
            _client.Dispose();
            _client = null;
        }
    }

    public async Task<List<RemoteFileInfo>> ListAsync(string remotePath, string filter, CancellationToken ct)
    {
        // Asks for modify times and sizes in the listing so that LastWriteTime and Size get
        // filled.
        var listing = await SerialAsync(client => client.GetListing(remotePath, FtpListOption.Modify | FtpListOption.Size, ct), ct).ConfigureAwait(false);
        var results = new List<RemoteFileInfo>();
        foreach (var item in listing)
        {
            // Directories and links are skipped.
            if (item.Type != FtpObjectType.File)
                continue;
            // An empty filter, "*" or "*.*" means all files. Without this check, "*.*" would
            // become ^.*\..*$ and would skip names with no dot.
            if (!string.IsNullOrWhiteSpace(filter) && filter != "*.*" && filter != "*")
            {
                if (!MatchesFilter(item.Name, filter))
                    continue;
            }

            results.Add(new RemoteFileInfo
            {
                Name = item.Name,
                Extension = Path.GetExtension(item.Name),
                Size = item.Size,
                Directory = remotePath,
                FullPath = item.FullName,
                LastWriteTime = item.Modified,
            });
        }

        return results;
    }

    public async Task UploadAsync(string localPath, string remotePath, CancellationToken ct)
    {
        // Overwrites an existing remote file and creates missing remote folders; the upload is not
        // verified afterwards.
        var status = await SerialAsync(client => client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, verifyOptions: FtpVerify.None, createRemoteDir: true, token: ct), ct)
            .ConfigureAwait(false);
        // Only the Failed status is treated as an error; other statuses return normally.
        if (status == FtpStatus.Failed)
            throw new IOException($"Upload of '{localPath}' to '{remotePath}' failed.");
    }

    public async Task DownloadAsync(string remotePath, string localPath, CancellationToken ct)
    {
        // The local folder is created outside the semaphore, before the download starts.
        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var status = await SerialAsync(client => client.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, verifyOptions: FtpVerify.None, token: ct), ct)
            .ConfigureAwait(false);
        if (status == FtpStatus.Failed)
            throw new IOException($"Download of '{remotePath}' to '{localPath}' failed.");
    }

    /// <summary>Runs one operation at a time on the connected client.</summary>
    private async Task<T> SerialAsync<T>(Func<AsyncFtpClient, Task<T>> operation, CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked inside the lock because ConnectAsync and the operations share it, so the
            // client cannot change between this check and the call.
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("FTP client is not connected.");
            return await operation(_client).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private static bool MatchesFilter(string fileName, string filter)
    {
        // For example "*.csv; *.txt" gives two patterns; empty pieces are dropped and spaces are
        // trimmed.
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
        // Regex.Escape turns * and ? into \* and \?, which are then replaced. For example
        // "data?.csv" becomes ^data.\.csv$, which matches "DATA1.csv" because matching ignores
        // case.
        string regex = "^" + Regex.Escape(pattern)
            .Replace(@"\*", ".*")
            .Replace(@"\?", ".") + "$";
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }
}
