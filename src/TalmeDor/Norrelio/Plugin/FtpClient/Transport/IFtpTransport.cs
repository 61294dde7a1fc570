/*
 * Defines the operations the transfer code calls on either transport, and the file record that
 * listings return. FtpTransport and SftpTransport implement it; TransferQueue only calls
 * UploadAsync and DownloadAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Norrelio.Plugin.FtpClient.Transport
{
    public interface IFtpTransport : IAsyncDisposable
    {
        bool IsConnected { get; }
        Task ConnectAsync(FtpClientOptions options, CancellationToken ct);
        Task DisconnectAsync(CancellationToken ct);
        Task<List<RemoteFileInfo>> ListAsync(string remotePath, string filter, CancellationToken ct);
        Task UploadAsync(string localPath, string remotePath, CancellationToken ct);
        Task DownloadAsync(string remotePath, string localPath, CancellationToken ct);
    }

    /// <summary>
    /// Directory holds the path passed to ListAsync as given; FullPath comes from the server
    /// listing.
    /// </summary>
    public class RemoteFileInfo
    {
        public string Name { get; set; } = "";
        public string Extension { get; set; } = "";
        public long Size { get; set; }
        public DateTime LastWriteTime { get; set; }
        public string Directory { get; set; } = "";
        public string FullPath { get; set; } = "";
    }
}
