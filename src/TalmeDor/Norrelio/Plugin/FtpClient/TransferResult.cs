/*
 * Records the outcome of one transfer and turns it into a JSON record.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Norrelio.Plugin.FtpClient
{
    public class TransferResult
    {
        public string Operation { get; set; } = "";
        public string LocalPath { get; set; } = "";
        public string RemotePath { get; set; } = "";
        public bool Success { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Defaults to creation time; TransferQueue sets it again when the attempt ends.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
        public string? Error { get; set; }

        public string ToJson()
        {
            // Operation is upper-cased, for example "upload" becomes "UPLOAD". Date uses the
            // round-trip "o" format in UTC. Filename is the last part of LocalPath. Size is not
            // written.
            var obj = new
            {
                Operation = Operation.ToUpperInvariant(),
                Date = Timestamp.UtcDateTime.ToString("o"),
                Filename = Path.GetFileName(LocalPath),
                Path = LocalPath,
                RemotePath = RemotePath,
                Success = Success,
                Error = Error
            };
            return JsonSerializer.Serialize(obj);
        }
    }
}
