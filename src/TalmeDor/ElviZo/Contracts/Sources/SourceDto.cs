namespace ElviZo.Contracts.Sources;

/// <summary>
/// A configured source: its type, where it connects and its plugin-specific settings.
/// </summary>
public class SourceDto
{
    /// <summary>A new DTO gets its own id, so an editor saving a fresh source creates one.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string? HostOrUrl { get; set; }
    public int Port { get; set; }
    public string? Notes { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class SourceCapabilities
{
    public bool CanBrowseCatalog { get; set; }
    public bool CanReadValues { get; set; }
    public bool CanWriteValues { get; set; }
    public bool CanExecuteCommands { get; set; }
    public bool CanRefreshInBackground { get; set; }
    public bool CanNotifyValueChanges { get; set; }
}
