using System;
using System.Windows;
using System.Windows.Controls;
using Norrelio.Plugin.BluetoothLe.Frontend.ViewModels;

namespace Norrelio.Plugin.BluetoothLe.Frontend.Views;

/// <summary>
/// Reusable user control containing the BLE point fields.
/// </summary>
public partial class BlePointEditDialog : UserControl
{
    public BlePointEditDialog(BlePointEditViewModel viewModel)
    {
        // Same version-less URI fallback as the source editor view.
        try
        {
            InitializeComponent();
        }
        catch
        {
            // Fall back to the version-less resource path in the assembly the view is built into.
            var resourceLocator = new Uri($"/{typeof(BlePointEditDialog).Assembly.GetName().Name};component/norrelio/plugin/bluetoothle/frontend/views/blepointeditdialog.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }
        // Assigned after either load path succeeds, so bindings resolve against the given view
        // model.
        DataContext = viewModel;
    }
}
