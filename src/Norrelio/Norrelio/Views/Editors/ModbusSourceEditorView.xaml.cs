/*
 * Hosts the Modbus source editor: a header click is handled by DataGridSort.Toggle, and the view
 * model then reorders its points by the column's SortMemberPath.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors;

public partial class ModbusSourceEditorView : UserControl
{
    public ModbusSourceEditorView()
    {
        InitializeComponent();
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var direction = DataGridSort.Toggle((DataGrid)sender, e);
        // The arrows have already toggled by this point, so with any other DataContext they change
        // but no rows move.
        if (DataContext is Norrelio.ViewModels.ModbusSourceEditorViewModel vm)
            vm.SortPoints(e.Column.SortMemberPath, direction);
    }
}
