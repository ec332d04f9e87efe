/*
 * Themes a general folder settings page. The constructor hooks Loaded, and the first Loaded
 * applies the shared theme to the control and its page panel. A flag then makes later loads skip
 * theming. Theming errors go to DebugNotify instead of propagating.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerFolderGeneralControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #region Constructor(s)

        private void ServerFolderGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        public ServerFolderGeneralControl()
        {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            // Returning early stops a second call from attaching Loaded twice, which would run the
            // handler twice on every load.
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            Loaded += new RoutedEventHandler(ServerFolderGeneralControl_Loaded);
        }

        #endregion // Constructor(s)
    }
}
