/*
 * Themes a connection throttling page on its first load. The control and its page panel get the
 * same settings as in the other controls, and cbCompression gets false as its final argument
 * instead of true. The constructor attaches the Loaded handler once.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ConnectionThrottlingControl.xaml
    /// </summary>
    public partial class ConnectionThrottlingControl : UserControl
    {
        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        /// <summary>
        /// Keeps the three theme calls to the first Loaded event, even if WPF raises Loaded again.
        /// </summary>
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void ConnectionThrottlingControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true); 
                Globals.g_WPFThemes.SetPanelToTheme( panelPage, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetControlToTheme(cbCompression, null, null, null, false);

                m_ControlLoaded = true;
            }
        }
        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public ConnectionThrottlingControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            // The flag is set before attaching, so a repeated call cannot add a second Loaded
            // handler.
            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(ConnectionThrottlingControl_Loaded);
        }

        #endregion
    }
}
