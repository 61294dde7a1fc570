/*
 * Code-behind for the FTP source editor view. It forwards folder-grid sorting and the contents of
 * the two password boxes to the view model in DataContext. Each handler checks the view model's
 * type first and skips that hand-over for any other DataContext.
 */
using System.Windows.Controls;

namespace Norrelio.Plugin.FtpClient;

public partial class FtpClientSourceEditorView : UserControl
{
    public FtpClientSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // The grid's sort direction is toggled even when no matching view model is present; the
        // folders are re-sorted only when one is.
        var direction = Norrelio.Views.DataGridSort.Toggle((DataGrid)sender, e);
        if (DataContext is FtpClientSourceEditorViewModel vm)
            vm.SortFolders(e.Column.SortMemberPath, direction);
    }

    // Password boxes cannot be bound, so what is typed is handed to the view model here.
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is FtpClientSourceEditorViewModel vm) vm.Password = ((PasswordBox)sender).Password;
    }

    private void OnPassphraseChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same hand-over as the password box, for the private key passphrase.
        if (DataContext is FtpClientSourceEditorViewModel vm) vm.PrivateKeyPassphrase = ((PasswordBox)sender).Password;
    }
}
