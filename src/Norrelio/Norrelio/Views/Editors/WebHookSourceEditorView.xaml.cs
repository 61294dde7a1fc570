/*
 * Hosts the WebHook source editor and passes grid sorting to the view model.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views.Editors
{
    public partial class WebHookSourceEditorView : UserControl
    {
        public WebHookSourceEditorView()
        {
            InitializeComponent();
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (DataContext is WebHookSourceEditorViewModel vm)
            {
                // Marking the event handled stops the grid's own sort from overriding the view
                // model's order.
                e.Handled = true;
                // Unsorted or descending columns become ascending; ascending ones become
                // descending.
                var direction = e.Column.SortDirection != System.ComponentModel.ListSortDirection.Ascending
                    ? System.ComponentModel.ListSortDirection.Ascending
                    : System.ComponentModel.ListSortDirection.Descending;

                e.Column.SortDirection = direction;
                vm.SortPoints(e.Column.SortMemberPath, direction);
            }
        }
    }
}
