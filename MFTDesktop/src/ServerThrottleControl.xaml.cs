/*
 * Code-behind for a throttle settings control that only applies the current theme to itself and
 * three panels the first time it loads. It has no button logic, and its Loaded handler has no
 * try/catch, so a theming error escapes the event.
 */
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop {
    public partial class ServerThrottleContol: UserControl
    {
        bool       m_ControlLoaded      ;

        private void ListenThrottleContol_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded may fire again on re-attach; the flag stops the theme being reapplied.
            if (!m_ControlLoaded) {
                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(panelPage,null,null,null,true,true);
                Globals.g_WPFThemes.SetPanelToTheme(panelOptions,null,null,null,true,true);
                Globals.g_WPFThemes.SetPanelToTheme(panelOptions2,null,null,null,true,true);
                m_ControlLoaded = true;
            }
        }

        bool         EventsSubscribed    ;

        public ServerThrottleContol()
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

            Loaded += ListenThrottleContol_Loaded;
        }
    }

}
