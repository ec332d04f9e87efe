/*
 * Themes a user control holding the gvAttributes grid. The grid is themed in the constructor, and
 * the control and panelPage are themed on the first Loaded event only. The Loaded handler is
 * attached once, and any exception during theming goes to DebugNotify instead of escaping the
 * event.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    /// <summary>
    /// Interaction logic for RuleFolderAttributesControl.xaml
    /// </summary>
    public partial class RuleFolderAttributesControl : UserControl {

        private bool m_ControlLoaded = false;

        private bool EventsSubscribed = false;

        public RuleFolderAttributesControl() {
            this.InitializeComponent();

            Globals.g_WPFThemes.SetRadGridviewTheme(this.gvAttributes);
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents() {
            if (this.EventsSubscribed == true) return;
            this.EventsSubscribed = true;

            this.Loaded += this.RuleFolderAttributesControl_Loaded;

        }

        private void RuleFolderAttributesControl_Loaded(object sender, RoutedEventArgs e) {
            try {

                // WPF can raise Loaded again each time the control re-enters the visual tree, so
                // this flag limits the theming to the first time.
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
