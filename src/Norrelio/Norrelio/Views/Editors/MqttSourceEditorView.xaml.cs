/*
 * Sorts the topic grid through the view model instead of the DataGrid's built-in sort, and shows
 * the sort arrow only on the clicked column.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors;

public partial class MqttSourceEditorView : UserControl
{
    public MqttSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;

        var column = e.Column;
        // Ascending flips to Descending, and Descending or an unsorted (null) column becomes
        // Ascending.
        var direction = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        column.SortDirection = direction;

        var dataGrid = (DataGrid)sender;
        foreach (var col in dataGrid.Columns)
            if (col != column) col.SortDirection = null;

        if (DataContext is Norrelio.ViewModels.MqttSourceEditorViewModel vm)
            vm.SortTopics(column.SortMemberPath, direction);
    }
}
