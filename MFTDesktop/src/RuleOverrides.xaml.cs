/*
 * Themes the overrides page. gridRoots is themed in the constructor, while the control and
 * panelPage are themed once, on the first Loaded event. The Loaded handler is attached once
 * through SubscribeToEvents, and any theming error is sent to DebugNotify.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleOverrides.xaml
    /// </summary>
    public partial class RuleOverrides : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleOverrides() {
            this.InitializeComponent();

            // The grid is themed at construction rather than in Loaded, so it is already styled
            // before the control first loads.
            Globals.g_WPFThemes.SetRadGridviewTheme(this.gridRoots);
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;

            this.Loaded += this.RuleOverrides_Loaded;

        }

        private void RuleOverrides_Loaded(object sender, RoutedEventArgs e) {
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

    }
}
