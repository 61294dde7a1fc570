using System.Windows.Controls;

namespace Norrelio.Plugin.DbLink.Frontend
{
    /// <summary>
    /// DbLinkSourceEditorView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DbLinkSourceEditorView : UserControl
    {
        public DbLinkSourceEditorView()
        {
            // Loads the markup layout; without this call the panel stays empty.
            InitializeComponent();
        }
    }
}
