/*
 * Dialog that binds the view model handed in by its caller and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;

namespace Norrelio.Views;

/// <summary>
/// SNMP 点位编辑弹窗
/// </summary>
public partial class SnmpPointEditDialog : UserControl
{
    public SnmpPointEditDialog(Norrelio.ViewModels.SnmpPointEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
