/*
 * Shows a connection's server settings and runs a connection test on request. The test button's
 * handler calls TestThisConnection on the bound ConnectionObject, wrapped in SPIEnter and SPIExit
 * trace calls that name the handler by ModuleName plus the method name. On first load the control,
 * its connections tab panel, access-name panel and test panel are themed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32 ;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ConnectionServersControl.xaml
    /// </summary>
    public partial class ConnectionServersControl : System.Windows.Controls.UserControl
    {
        #region //// <-- Constants  ----------------------------------------------------->

        /// <summary>
        /// Prefix for trace entry names, giving "ConnectionServersControl.btnTestConnection_Click"
        /// in the test handler.
        /// </summary>
        private const string ModuleName = "ConnectionServersControl";

        #endregion
        #region //// <-- Members On/Off ReadOnly - Class Access Only --------------------->

        private bool m_ControlLoaded = false;
        private bool EventsSubscribed = false;

        #endregion

        #region //// <-- Click Event handlers ------------------------------------------>

        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {       
            // Starts at zero so the finally block has a value to pass to SPIExit even when
            // SPIEnter itself throws.
            int spiExitTrace = 0;
            try
            {
                // The value SPIEnter returns is kept only to be handed back to SPIExit.
                spiExitTrace = SPIBaseSource.cSPI.SPIEnter(ConnectionServersControl.ModuleName + ".btnTestConnection_Click", LandaRia.SPIBase.EnterExitTraceLevels.LEVEL1);

                ((ConnectionObject)DataContext).TestThisConnection();
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Sits in finally so the trace exit is recorded whether the test succeeds or its
                // exception is caught above.
                SPIBaseSource.cSPI.SPIExit(spiExitTrace);
            }
        }

        #endregion

        #region //// <-- Form/Dialog events --------------------------------------------->

        private void ConnectionServersControl_Loaded(object sender, RoutedEventArgs e)
        {
            if ( !m_ControlLoaded )
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(panelTabConnections, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelAccessName, null, null, null, true, true, false);
                Globals.g_WPFThemes.SetPanelToTheme(panelTest, null, null, null, true, true, false);

                // Set after all four theme calls, so later Loaded events skip them.
                m_ControlLoaded = true;
            }
        }

        #endregion

        #region //// <-- class constructors -------------------------------------------->

        public ConnectionServersControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            btnTestConnection.Click += new RoutedEventHandler(btnTestConnection_Click);

            this.Loaded += new RoutedEventHandler(ConnectionServersControl_Loaded);
        }

        #endregion
    }
}
