/*
 * Themes the one-way options page on its first Loaded event and syncs the radio buttons rbDiffer,
 * rbForce, rbMirror and rbRecent with their bound sources on click. SubscribeToEvents attaches the
 * Loaded handler once, and m_ControlLoaded keeps the theming to a single run even when Loaded
 * fires again.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleOneWayOptionsControl.xaml
    /// </summary>
    public partial class RuleOneWayOptionsControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleOneWayOptionsControl() {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;
            this.Loaded += this.RuleDirectionOptionsControl_Loaded;
        }


        private void RuleDirectionOptionsControl_Loaded(object sender, RoutedEventArgs e) {

            try {
                if (this.m_ControlLoaded == false) {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                    this.m_ControlLoaded = true;
                }

            }
            catch (Exception ex) {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

        }

        /// <summary>
        /// If these buttons share a group, checking one unchecks the others. For that reason every
        /// button's IsChecked is written back, not just the clicked one's, so no source keeps true
        /// for an option that is no longer selected. All four buttons need IsChecked bound, because
        /// a null binding expression would throw.
        /// </summary>
        private void Radio_Click(object sender, RoutedEventArgs e) {

            this.rbDiffer.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
            this.rbForce.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
            this.rbMirror.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
            this.rbRecent.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty).UpdateSource();
        }
    }
}
