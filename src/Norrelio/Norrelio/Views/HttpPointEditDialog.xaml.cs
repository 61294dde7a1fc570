/*
 * Shows the point edit form bound to the view model the caller passes in.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views;

public partial class HttpPointEditDialog : UserControl
{
    public HttpPointEditDialog(HttpPointEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
