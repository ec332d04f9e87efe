/*
 * Backs a server's general page, bound to a ServerObject through DataContext. The constructor
 * hooks Loaded and the Click events of the credentials and test-connections buttons. The first
 * Loaded themes the control plus its page, version and credentials panels. The credentials button
 * hands off to the ServerObject's SetServerCredentials, and the test button calls TestConnections
 * between an SPI enter and exit trace. Handler exceptions are reported through DebugNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class ServerGeneralControl : UserControl
    {
        private const string ModuleName = "ServerGeneralControl";
        private bool m_ControlLoaded = false;
        /// <summary>
        /// True while a connection test runs, so a repeated click that arrives before it finishes
        /// returns at once instead of starting a second test.
        /// </summary>
        private bool btnTestConnections_Click_RoutineBusy = false;
        private bool EventsSubscribed = false;

        #region Constructor(s)

        private void ServerGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                    Globals.g_WPFThemes.SetPanelToTheme(panelVersion, null, null, null, true, true, false);
                    Globals.g_WPFThemes.SetPanelToTheme(panelCredentials, null, null, null, true, true, false);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void cmdSetServerCredentials_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null)
                    return;
                ServerObject serverInfo = (ServerObject)DataContext;
                serverInfo.SetServerCredentials();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        private void btnTestConnections_Click(object sender, RoutedEventArgs e)
        {
            // Starts at zero, so the finally block still has a value to pass to SPIExit if
            // SPIEnter throws.
            int hTrace = 0;
            if (btnTestConnections_Click_RoutineBusy) return;
            btnTestConnections_Click_RoutineBusy = true;
            try
            {
                // The trace name joins the module constant with the reflected method name, giving
                // "ServerGeneralControl.btnTestConnections_Click".
                hTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Normal);
                ServerObject serverInfo = (ServerObject)DataContext;
                serverInfo.TestConnections();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
                btnTestConnections_Click_RoutineBusy = false;
            }
        }

        public ServerGeneralControl()
        {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            Loaded += new RoutedEventHandler(ServerGeneralControl_Loaded);
            cmdSetServerCredentials.Click += new RoutedEventHandler(cmdSetServerCredentials_Click);
            btnTestConnections.Click += new RoutedEventHandler(btnTestConnections_Click);
        }

        #endregion // Constructor(s)
    }
}
