namespace Norrelio.Plugin.FtpClient;

/// <summary>
/// Represents a single monitored remote folder within an FTP or SFTP source.
/// Each folder can have its own path and filter pattern, allowing a single
/// connection to watch multiple directories simultaneously.
/// </summary>
public class RemoteFolder
{
    /// <summary>
    /// Compact 32-character hex id by default, so each folder has one even when the settings omit
    /// it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Remote directory path to monitor, e.g. "/incoming/images".
    /// </summary>
    public string Path { get; set; } = "/";

    /// <summary>
    /// File filter pattern, e.g. "*.*" or "*.pdf".
    /// </summary>
    public string Filter { get; set; } = "*.*";

    /// <summary>
    /// Optional display label.
    /// </summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Polling interval in seconds. Default 0.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 0;
}
