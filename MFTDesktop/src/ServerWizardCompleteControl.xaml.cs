/*
 * Code-behind for a wizard completion page that themes itself and panelPage on first load,
 * reporting any theming error through DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {

    public partial class ServerWizardCompleteControl: UserControl
    {
        bool       m_ControlLoaded      ;

        private void ServerWizardCompleteControl_Loaded(object sender, RoutedEventArgs e)
        {
            try {
                // If a theming call throws, the flag stays false, so the next Loaded event tries
                // again.
                if (!m_ControlLoaded) {
                    Globals.g_WPFThemes.SetControlToTheme(this);

                    Globals.g_WPFThemes.SetPanelToTheme(panelPage,null,null,null,true,true);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
        }

        bool         EventsSubscribed    ;

        public ServerWizardCompleteControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            if (EventsSubscribed) {
                return;
            }

            EventsSubscribed = true;

            Loaded += ServerWizardCompleteControl_Loaded;
        }
    }
}
