/*
 * Code-behind for a WPF user control whose bindings read from the supplied view model.
 */
using System.Windows.Controls;

namespace Norrelio.Plugin.FtpClient;

public partial class FtpFolderEditDialog : UserControl
{
    public FtpFolderEditDialog(FtpFolderEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
