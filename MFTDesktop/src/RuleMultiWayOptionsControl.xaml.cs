/*
 * Themes the multi-way options page and pushes check box states back to their bound sources when a
 * method option is clicked. On the first Loaded event the control, both panels and the chkExch,
 * chkTwoWay and chkMultiWay check boxes are themed. The flag then stops the theming from repeating
 * on later Loaded events, and errors while theming go to DebugNotify.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleMultiWayOptionsControl.xaml
    /// </summary>
    public partial class RuleMultiWayOptionsControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleMultiWayOptionsControl() {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;

            this.Loaded += this.RuleMultiWayOptionsControl_Loaded;
        }

        private void RuleMultiWayOptionsControl_Loaded(object sender, RoutedEventArgs e) {
            try {
                if (this.m_ControlLoaded == false) {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions);
                    Globals.g_WPFThemes.SetControlToTheme(this.chkExch, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.chkTwoWay, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.chkMultiWay, null, null, null, false);
                    this.m_ControlLoaded = true;
                }

            }
            catch (System.Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

        }

        /// <summary>
        /// Writes the IsChecked values of chkMultiWay and chkExch to their bound sources right
        /// away; chkTwoWay is not updated here. Both check boxes must have IsChecked bound, because
        /// GetBindingExpression returns null for an unbound property.
        /// </summary>
        private void MethodGroup_Click(object sender, RoutedEventArgs e) {
            this.chkMultiWay.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
            this.chkExch.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
        }
    }
}
