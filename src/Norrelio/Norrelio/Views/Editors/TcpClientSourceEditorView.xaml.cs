/*
 * Code-behind for the TCP client editor view, which only loads its markup.
 */
namespace Norrelio.Views.Editors;

public partial class TcpClientSourceEditorView : System.Windows.Controls.UserControl
{
    public TcpClientSourceEditorView()
    {
        InitializeComponent();
    }
}
