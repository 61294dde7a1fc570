/*
 * Code-behind for the SNMP source editor that replaces the DataGrid's built-in sorting. Each
 * header click flips that column's direction, clears the other columns' arrows, and asks the bound
 * view model to reorder its points.
 */
using System.Windows;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors;

/// <summary>
/// SNMP 数据点表数据源的编辑界面
/// </summary>
public partial class SnmpSourceEditorView : UserControl
{
    public SnmpSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;

        var column = e.Column;
        // A column with no direction or a descending one becomes ascending, and only an ascending
        // one flips to descending.
        var direction = column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;

        column.SortDirection = direction;

        // 清除其他列的排序指示
        var grid = (DataGrid)sender;
        foreach (var col in grid.Columns)
        {
            if (col != column)
                col.SortDirection = null;
        }

        // 执行排序
        if (DataContext is SnmpSourceEditorViewModel vm)
        {
            vm.SortPoints(column.SortMemberPath, direction);
        }
    }
}
