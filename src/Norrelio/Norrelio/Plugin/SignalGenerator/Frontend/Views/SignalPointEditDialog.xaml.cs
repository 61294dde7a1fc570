/*
 * Hosts the signal-point edit form and binds it to the view model passed to its constructor.
 */
using System.Windows.Controls;
using System.Windows;
using Norrelio.Plugin.SignalGenerator.Frontend.ViewModels;

namespace Norrelio.Plugin.SignalGenerator.Frontend.Views;

public partial class SignalPointEditDialog : UserControl
{
    public SignalPointEditDialog(SignalPointEditViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
