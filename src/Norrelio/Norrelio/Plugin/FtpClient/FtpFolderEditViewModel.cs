/*
 * Holds an editable copy of a remote folder's settings as observable properties, so a dialog can
 * bind to them. The second constructor copies an existing folder and fills null values with
 * defaults. GetFolder builds a new RemoteFolderViewModel from the current values and leaves the
 * source object untouched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Norrelio.Plugin.FtpClient;

namespace Norrelio.Plugin.FtpClient;

public partial class FtpFolderEditViewModel : ObservableObject
{
    public string Id { get; }

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// with change notification, such as Label from _label.
    /// </summary>
    [ObservableProperty]
    private string _label = "";

    [ObservableProperty]
    private string _path = "/";

    [ObservableProperty]
    private string _filter = "*.*";

    [ObservableProperty]
    private int _pollIntervalSeconds = 0;

    public FtpFolderEditViewModel()
    {
        // Format "N" gives 32 hex digits with no hyphens.
        Id = Guid.NewGuid().ToString("N");
    }

    public FtpFolderEditViewModel(RemoteFolderViewModel folder)
    {
        // A folder with no Id gets a fresh one here.
        Id = folder.Id ?? Guid.NewGuid().ToString("N");
        Label = folder.Label ?? "";
        Path = folder.Path ?? "/";
        Filter = folder.Filter ?? "*.*";
        PollIntervalSeconds = folder.PollIntervalSeconds;
    }

    public RemoteFolderViewModel GetFolder()
    {
        return new RemoteFolderViewModel
        {
            Id = Id,
            Label = Label,
            Path = Path,
            Filter = Filter,
            PollIntervalSeconds = PollIntervalSeconds,
        };
    }
}
