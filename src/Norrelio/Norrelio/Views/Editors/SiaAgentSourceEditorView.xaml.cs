/*
 * Code-behind for the SIA agent source editor; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class SiaAgentSourceEditorView : UserControl
{
    public SiaAgentSourceEditorView()
    {
        InitializeComponent();
    }
}
