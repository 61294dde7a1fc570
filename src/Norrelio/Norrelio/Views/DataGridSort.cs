using System.ComponentModel;
using System.Windows.Controls;

namespace Norrelio.Views;

/// <summary>Sorting of editor grids whose view model orders the rows itself.</summary>
public static class DataGridSort
{
    /// <summary>
    /// Takes over the grid's sort: marks the event handled so the built-in sort does not run,
    /// toggles the clicked column (anything other than ascending, including unsorted, becomes
    /// ascending; ascending becomes descending), clears the other columns' arrows and returns the
    /// new direction.
    /// </summary>
    public static ListSortDirection Toggle(DataGrid grid, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        var column = e.Column;
        var direction = column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        column.SortDirection = direction;
        foreach (var col in grid.Columns)
            if (col != column) col.SortDirection = null;
        return direction;
    }
}
