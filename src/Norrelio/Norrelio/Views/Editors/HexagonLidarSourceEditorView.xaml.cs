/*
 * Code-behind for a WPF user control; its constructor only loads the control's markup-defined
 * content.
 */
using System.Windows.Controls;

namespace Norrelio.Views.Editors
{
    /// <summary>
    /// HexagonLidarSourceEditorView
    /// </summary>
    public partial class HexagonLidarSourceEditorView : UserControl
    {
        public HexagonLidarSourceEditorView()
        {
            InitializeComponent();
        }
    }
}
