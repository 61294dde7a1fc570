using System.ComponentModel;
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
        // Marks the event handled so the grid's built-in sort does not also run.
        e.Handled = true;

        var column = e.Column;
        // Anything other than ascending, including unsorted, becomes ascending; ascending toggles
        // to descending.
        var direction = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        column.SortDirection = direction;

        var dataGrid = (DataGrid)sender;
        // Clears the other columns' arrows so only the clicked column shows a sort direction.
        foreach (var col in dataGrid.Columns)
            if (col != column) col.SortDirection = null;

        if (DataContext is FtpClientSourceEditorViewModel vm)
            vm.SortFolders(column.SortMemberPath, direction);
    }

    // Password boxes cannot be bound, so what is typed is handed to the view model here.
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is FtpClientSourceEditorViewModel vm) vm.Password = ((PasswordBox)sender).Password;
    }

    private void OnPassphraseChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is FtpClientSourceEditorViewModel vm) vm.PrivateKeyPassphrase = ((PasswordBox)sender).Password;
    }
}
