/*
 * Code-behind of the SNMP walker source editor; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class SnmpWalkerSourceEditorView : UserControl
{
    public SnmpWalkerSourceEditorView()
    {
        InitializeComponent();
    }
}
