/*
 * A WPF user control that loads its XAML layout and binds it to an injected view model.
 */
using System.Windows.Controls;
using Norrelio.Plugin.BluetoothLe.Frontend.ViewModels;

namespace Norrelio.Plugin.BluetoothLe.Frontend.Views;

public partial class BleDeviceBrowserDialog : UserControl
{
    public BleDeviceBrowserDialog(BleDeviceBrowserViewModel viewModel)
    {
        InitializeComponent();
        // XAML bindings resolve against the supplied view model once it becomes the DataContext.
        DataContext = viewModel;
    }
}
