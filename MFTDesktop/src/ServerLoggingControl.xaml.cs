/*
 * Themes a server logging page. The constructor hooks Loaded, and the first Loaded applies the
 * shared theme to the control, its page panel and its options panel. A flag stops the theming from
 * repeating on later loads. Any exception is passed to DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerLoggingControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #region Constructor(s)

        private void ServerLoggingControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Once the flag is set, later Loaded events, raised when the control is shown
                // again, skip this block.
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null, true, true, false);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        public ServerLoggingControl()
        {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            Loaded += new RoutedEventHandler(ServerLoggingControl_Loaded);
        }

        #endregion // Constructor(s)
    }
}
