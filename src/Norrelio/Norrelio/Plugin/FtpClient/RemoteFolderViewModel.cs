namespace Norrelio.Plugin.FtpClient;

/// <summary>
/// One remote folder as the editor lists and edits it; ToModel gives the RemoteFolder the settings
/// store, with the RemoteFolder defaults for blank fields.
/// </summary>
public class RemoteFolderViewModel
{
    public string? Id { get; set; }
    public string? Path { get; set; }
    public string? Filter { get; set; }
    public string? Label { get; set; }
    public int PollIntervalSeconds { get; set; }

    public RemoteFolder ToModel()
    {
        var model = new RemoteFolder { PollIntervalSeconds = PollIntervalSeconds };
        if (!string.IsNullOrWhiteSpace(Id)) model.Id = Id;
        if (!string.IsNullOrWhiteSpace(Path)) model.Path = Path;
        if (!string.IsNullOrWhiteSpace(Filter)) model.Filter = Filter;
        model.Label = Label ?? "";
        return model;
    }
}
