/*
 * Dialog for editing one WebHook point, bound to the view model it is given.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views
{
    public partial class WebHookPointEditDialog : UserControl
    {
        public WebHookPointEditDialog(WebHookPointEditViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
