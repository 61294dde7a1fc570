/*
 * Code-behind for the editor view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace Norrelio.Plugin.Onvif.Frontend;

public partial class OnvifSourceEditorView : UserControl
{
    public OnvifSourceEditorView()
    {
        InitializeComponent();
    }
}
