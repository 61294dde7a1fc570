using System.Windows;
using System.Windows.Controls;
using Norrelio.Plugin.Scheduler.Frontend.ViewModels;

namespace Norrelio.Plugin.Scheduler.Frontend.Views;

/// <summary>
/// Dialog for creating or editing a single scheduler point.
/// </summary>
public partial class SchedulerPointEditDialog : UserControl
{
    public SchedulerPointEditDialog(SchedulerPointEditViewModel viewModel)
    {
        InitializeComponent();
        // The view binds to the given view model directly; the dialog creates no state of its own.
        DataContext = viewModel;
    }
}
