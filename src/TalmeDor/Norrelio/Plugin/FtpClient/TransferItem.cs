/*
 * Describes one queued transfer and the possible outcomes of enqueueing one.
 */
namespace Norrelio.Plugin.FtpClient
{
    public class TransferItem
    {
        public string LocalPath { get; set; } = "";
        public string RemotePath { get; set; } = "";
        public TransferDirection Direction { get; set; }
        /// <summary>
        /// TransferQueue increments this each time it processes the item, and compares it with its
        /// retry limit.
        /// </summary>
        public int Attempts { get; set; } = 0;
        public string ResultTagId { get; set; } = "";

        /// <summary>
        /// The key is made only of direction and remote path, for example "Upload:/in/a.csv", so
        /// two local files aimed at the same remote path count as duplicates.
        /// </summary>
        public string DeduplicationKey => $"{Direction}:{RemotePath}";
    }

    public enum TransferDirection
    {
        Upload,
        Download
    }

    public enum EnqueueResult
    {
        Success,
        Duplicate,
        QueueFull
    }
}
