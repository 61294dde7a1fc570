/*
 * Hosts the node selection view model and starts its data load when the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views
{
    public partial class OpcUaNodeSelectionDialog : UserControl
    {
        public OpcUaNodeSelectionDialog(OpcUaNodeSelectionViewModel viewModel)
        {
            // Assigned before InitializeComponent so bindings resolve against the view model.
            DataContext = viewModel;
            InitializeComponent();
            Loaded += async (s, e) => await viewModel.LoadDataAsync();
        }
    }
}
