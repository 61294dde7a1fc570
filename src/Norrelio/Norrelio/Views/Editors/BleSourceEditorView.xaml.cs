using System;
using System.Windows;
using System.Windows.Controls;
using ElviZo.Contracts.Plugins;

namespace Norrelio.Views.Editors;

/// <summary>
/// Editor view for BLE sources.
/// </summary>
public partial class BleSourceEditorView : UserControl
{
    public BleSourceEditorView()
    {
        // If the generated loader throws, load the markup by its version-less pack URI so the view
        // still builds.
        try
        {
            InitializeComponent();
        }
        catch
        {
            // Fall back to the version-less resource path in the assembly the view is built into.
            var resourceLocator = new Uri($"/{typeof(BleSourceEditorView).Assembly.GetName().Name};component/norrelio/views/editors/blesourceeditorview.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }
    }
}
