/*
 * Code-behind for the HTTP source editor that takes over column-header sorting from the DataGrid,
 * so the view model reorders the points while the grid only shows the arrow.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class HttpSourceEditorView : UserControl
{
    public HttpSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the grid's built-in sort of its items view.
        e.Handled = true;

        var column = e.Column;
        // An unsorted column (null) and a descending one both go to Ascending, so the first click
        // always sorts ascending.
        var dir = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        column.SortDirection = dir;

        // Clear sort indicators on other columns
        var dataGrid = (DataGrid)sender;
        foreach (var col in dataGrid.Columns)
        {
            if (col != column)
                col.SortDirection = null;
        }

        // With any other DataContext, only the header arrows change.
        if (DataContext is Norrelio.ViewModels.HttpSourceEditorViewModel vm)
        {
            vm.SortPoints(column.SortMemberPath, dir);
        }
    }
}
