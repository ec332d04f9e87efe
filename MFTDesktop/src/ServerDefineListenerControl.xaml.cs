/*
 * Hosts a listener-definition wizard step bound to a ServerObject through DataContext.
 * Construction subscribes to Loaded and the wizard button's Click, and the first Loaded themes the
 * control and its page panel once. Clicking the button runs the ServerObject's
 * WizardDefineListener. When that returns true, the document viewer and the button collapse and
 * the completion border appears. Exceptions in either handler go to DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerDefineListenerControl : UserControl
    {
        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #region Constructor(s)

        private void ServerDefineListenerControl_Loaded(object sender, RoutedEventArgs e)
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

        private void btnWizListen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no bound ServerObject there is nothing to define, so the click does
                // nothing.
                if (DataContext == null)
                    return;
                ServerObject ServerInfo = (ServerObject)DataContext;
                // A false result leaves the view unchanged, so the user can press the button
                // again.
                if (ServerInfo.WizardDefineListener())
                {
                    docViewer.Visibility = Visibility.Collapsed;
                    borderComplete.Visibility = Visibility.Visible;
                    btnWizListen.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        public ServerDefineListenerControl()
        {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            Loaded += new RoutedEventHandler(ServerDefineListenerControl_Loaded);
            btnWizListen.Click += new RoutedEventHandler(btnWizListen_Click);
        }

        #endregion // Constructor(s)
    }
}
