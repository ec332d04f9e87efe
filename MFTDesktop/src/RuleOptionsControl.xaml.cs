/*
 * Themes the general options page on its first Loaded event: first the control, panelPage,
 * panelOptions and panelOptions2, then the cbCopyAlternateStreams, cbFileMustExist and
 * cbFolderMustExist check boxes. The constructor attaches the Loaded handler through
 * SubscribeToEvents, whose flag blocks a second attachment. m_ControlLoaded skips the theming on
 * later Loaded events, which WPF raises whenever the control rejoins the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleOptionsControl.xaml
    /// </summary>
    public partial class RuleOptionsControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleOptionsControl() {
            this.InitializeComponent();

            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;

            this.Loaded += this.RuleOptionsControl_Loaded;
        }

        private void RuleOptionsControl_Loaded(object sender, RoutedEventArgs e) {
            try {
                if (this.m_ControlLoaded == false) {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions);
                    Globals.g_WPFThemes.SetPanelToTheme(this.panelOptions2);

                    Globals.g_WPFThemes.SetControlToTheme(this.cbCopyAlternateStreams, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.cbFileMustExist, null, null, null, false);
                    Globals.g_WPFThemes.SetControlToTheme(this.cbFolderMustExist, null, null, null, false);

                    this.m_ControlLoaded = true;
                }

            }
            catch (Exception ex) {
                // An exception here is reported through DebugNotify while m_ControlLoaded stays
                // false, so the next Loaded event tries the theming again.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

        }
    }
}
