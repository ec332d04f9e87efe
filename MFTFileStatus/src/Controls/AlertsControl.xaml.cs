using System.Windows.Controls;

namespace MFTFileStatus
{
    /// <summary>
    /// The Alerts tab: the alerts of the selected alert query.
    /// </summary>
    public partial class AlertsControl : UserControl
    {
        public AlertsControl()
        {
            InitializeComponent();
        }
    }
}
