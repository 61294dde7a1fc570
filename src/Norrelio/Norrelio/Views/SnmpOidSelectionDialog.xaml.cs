/*
 * Dialog that binds the view model its caller passes in and starts that model's asynchronous data
 * load whenever the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace Norrelio.Views;

/// <summary>
/// SNMP OID 选择弹窗
/// </summary>
public partial class SnmpOidSelectionDialog : UserControl
{
    public SnmpOidSelectionDialog(Norrelio.ViewModels.SnmpOidSelectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (s, e) =>
        {
            await viewModel.LoadDataAsync();
        };
    }
}
