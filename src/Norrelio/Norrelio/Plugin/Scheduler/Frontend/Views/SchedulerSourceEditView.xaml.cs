/*
 * Code-behind for a WPF user control whose content is defined in its XAML markup.
 */
namespace Norrelio.Plugin.Scheduler.Frontend.Views {
    
    
    /// <summary>
    /// SchedulerSourceEditView
    /// </summary>
    public partial class SchedulerSourceEditView : System.Windows.Controls.UserControl {
        
        public SchedulerSourceEditView() {
            // Loads the XAML-defined content; without this call the control renders empty.
            InitializeComponent();
        }
    }
}
