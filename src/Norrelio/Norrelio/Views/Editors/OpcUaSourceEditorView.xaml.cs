/*
 * Code-behind for the OPC UA source editor that replaces the grid's built-in sorting with sorting
 * done by the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors
{
    public partial class OpcUaSourceEditorView : UserControl
    {
        public OpcUaSourceEditorView()
        {
            InitializeComponent();
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            if (DataContext is OpcUaSourceEditorViewModel vm)
            {
                var column = e.Column;
                // Only an ascending column turns descending, while a descending or unsorted one
                // turns ascending, so the first click sorts ascending.
                var direction = column.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;

                column.SortDirection = direction;
                vm.SortNodes(column.SortMemberPath, direction);
            }
        }
    }
}
