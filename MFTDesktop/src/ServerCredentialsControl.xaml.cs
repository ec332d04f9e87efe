/*
 * Sets up a credentials panel. The constructor hooks the Loaded event and the password box's
 * PasswordChanged event. On the first load, the control and its page panel get the shared theme.
 * Any theming exception goes to the theme helper's DebugNotify instead of propagating.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerCredentialsControl : UserControl
    {
        /// <summary>
        /// Set after the first theming pass so later Loaded events skip theming. WPF raises Loaded
        /// again whenever the control re-enters the visual tree.
        /// </summary>
        private bool m_ControlLoaded = false;
        private const string DummyPassword = "*12345678*";
        private bool m_SkipEvents = false;
        private bool EventsSubscribed = false;

        #region Constructor(s)

        private void ServerCredentialsControl_Loaded(object sender, RoutedEventArgs e)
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

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (m_SkipEvents) return;
        }

        public ServerCredentialsControl()
        {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            Loaded += new RoutedEventHandler(ServerCredentialsControl_Loaded);
            txtPassword.PasswordChanged += new RoutedEventHandler(txtPassword_PasswordChanged);
        }

        #endregion // Constructor(s)
    }
}
