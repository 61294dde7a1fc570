/*
 * Code-behind for the Milestone source editor, loading its XAML markup.
 */
using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class MilestoneSourceEditorView : UserControl
{
    public MilestoneSourceEditorView()
    {
        InitializeComponent();
    }
}
