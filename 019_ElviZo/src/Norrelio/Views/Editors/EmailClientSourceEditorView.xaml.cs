using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class EmailClientSourceEditorView : UserControl
{
    public EmailClientSourceEditorView()
    {
        InitializeComponent();
    }
}
