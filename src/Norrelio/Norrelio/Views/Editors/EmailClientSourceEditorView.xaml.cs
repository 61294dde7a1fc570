using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class EmailClientSourceEditorView : UserControl
{
    public EmailClientSourceEditorView()
    {
        InitializeComponent();
    }

    // A PasswordBox cannot be bound, so the typed password is handed to the view model here.
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is Norrelio.ViewModels.EmailClientSourceEditorViewModel vm)
            vm.Password = ((PasswordBox)sender).Password;
    }
}
