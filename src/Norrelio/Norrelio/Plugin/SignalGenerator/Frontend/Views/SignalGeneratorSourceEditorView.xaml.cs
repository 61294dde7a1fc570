/*
 * Redirects mouse-wheel scrolling to the nearest enclosing ScrollViewer at half speed, and
 * replaces DataGrid sorting with a direction toggle that the view model's SortPoints carries out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Norrelio.Plugin.SignalGenerator.Frontend.ViewModels;

namespace Norrelio.Plugin.SignalGenerator.Frontend.Views;

public partial class SignalGeneratorSourceEditorView : UserControl
{
    public SignalGeneratorSourceEditorView()
    {
        InitializeComponent();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!e.Handled)
        {
            var scrollViewer = FindParentScrollViewer(this);
            if (scrollViewer != null)
            {
                // A forward notch has a Delta of 120, so the offset falls by 60 and the content
                // scrolls up.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta * 0.5));
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// The walk starts at the parent, so the control itself never matches, and it returns null if
    /// the root is reached first.
    /// </summary>
    private static ScrollViewer? FindParentScrollViewer(DependencyObject child)
    {
        DependencyObject? parent = VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not ScrollViewer)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as ScrollViewer;
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        var column = e.Column;
        // An unsorted or descending column becomes ascending, and only an ascending one flips to
        // descending.
        var direction = column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        column.SortDirection = direction;

        var grid = (DataGrid)sender;
        foreach (var c in grid.Columns)
        {
            if (c != column)
            {
                c.SortDirection = null;
            }
        }

        // Without this view model the header arrow still changes, but no rows are reordered.
        if (DataContext is SignalGeneratorSourceEditorViewModel vm)
        {
            vm.SortPoints(column.SortMemberPath, direction);
        }
    }
}
