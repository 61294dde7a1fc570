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

        // A PasswordBox cannot be bound, so the typed password is handed to the view model here.
        private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is Norrelio.ViewModels.DbLinkSourceEditorViewModel vm)
                vm.Password = ((PasswordBox)sender).Password;
        }
    }
}
