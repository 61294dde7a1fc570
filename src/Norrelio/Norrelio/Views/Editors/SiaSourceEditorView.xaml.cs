using System.Windows.Controls;

namespace Norrelio.Views.Editors
{
    /// <summary>
    /// View for configuring SIA receiver source.
    /// </summary>
    public partial class SiaSourceEditorView : UserControl
    {
        public SiaSourceEditorView()
        {
            // Only loads the XAML layout; this class has no other logic.
            InitializeComponent();
        }
    }
}
