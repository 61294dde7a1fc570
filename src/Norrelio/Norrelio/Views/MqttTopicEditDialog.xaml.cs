/*
 * Shows the topic edit view model it is given as its data context.
 */
using System.Windows.Controls;
using Norrelio.ViewModels;

namespace Norrelio.Views;

public partial class MqttTopicEditDialog : UserControl
{
    public MqttTopicEditDialog(MqttTopicEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
