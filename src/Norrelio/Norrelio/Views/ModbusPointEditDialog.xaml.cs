/*
 * Dialog content for editing one Modbus point, bound to whatever view model the caller passes in.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views;

public partial class ModbusPointEditDialog : UserControl
{
    public ModbusPointEditDialog(ModbusPointEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
