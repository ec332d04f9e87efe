/*
 * Code-behind for a WPF user control whose buttons act on the ServerObject in DataContext: send
 * the configuration with a confirmed restart, send it without asking, or test the destination
 * connection. The constructor wires Loaded and the three Click handlers once, and the Loaded
 * handler themes the control and its five panels on first load only. Each button handler is
 * wrapped in SPIEnter/SPIExit tracing and sends any exception to DebugNotify instead of letting it
 * leave the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;

using MFTDbHubLib;


namespace MFTDesktop {
    public partial class ServerOptionsControl: UserControl
    {
        private const string ModuleName = "";
        
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control is re-attached to the
        /// visual tree, so this flag keeps theming to one pass.
        /// </summary>
        bool       m_ControlLoaded      ;

        private void ServerOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try {
                if (!m_ControlLoaded) {
                    Globals.g_WPFThemes.SetControlToTheme(this);

                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions,null,null,null,true,true);
                    Globals.g_WPFThemes.SetPanelToTheme(panelHistory,null,null,null,true,true);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPublish,null,null,null,true,true);
                    Globals.g_WPFThemes.SetPanelToTheme(panelTest,null,null,null,true,true);
                    Globals.g_WPFThemes.SetPanelToTheme(panelSendIP,null,null,null,true,true);
                    // The flag is set only after every panel call succeeds, so if one throws, the
                    // next Loaded event retries the whole theming pass.
                    m_ControlLoaded = true;
                }
            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // lTrace starts at 0 so the finally block still has a value to pass to SPIExit if
            // SPIEnter itself throws.
            int lTrace = 0;

            try {
                lTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnUpdate_Click", LandaRia.SPIBase.EnterExitTraceLevels.mptlHigh);

                // Declining returns before any send, but the finally block still closes the trace.
                if (!Globals.g_WPFThemes.DisplayConfirm("Are you sure you want to restart the agent service? Any active jobs will generate errors until the restart completes. ", this)) {
                    return ;                
                }

                // A DataContext that is not a ServerObject fails this cast, and a null one fails
                // on the next call; both land in the catch.
                var lvmSchema = (ServerObject)DataContext;
                // Passing true is the only difference from btnUpdateConfig_Click, which passes
                // false and asks for no confirmation.
                lvmSchema.SendConfigurationToAgent(true);
            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(lTrace);
            }

        }

        private void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            int lTrace = 0;

            try {
                lTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".btnTestConnection_Click", LandaRia.SPIBase.EnterExitTraceLevels.mptlHigh);

                var lvmSchema = (ServerObject)DataContext;
                lvmSchema.TestDestConnection();

            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(lTrace);
            }
        }

        private void btnUpdateConfig_Click(object sender, RoutedEventArgs e)
        {
            int lTrace = 0;

            try {
                // This handler builds its trace name from the running method's name by reflection,
                // while the other two handlers use a fixed string.
                lTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.mptlHigh);

                var lvmSchema = (ServerObject)DataContext;
                lvmSchema.SendConfigurationToAgent(false);

            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
            finally {
                SPIBaseSource.cSPI.SPIExit(lTrace);
            }
        }

        bool         EventsSubscribed    ;

        public ServerOptionsControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            // The guard keeps a second call from attaching every handler twice, which would run
            // each click action twice.
            if (EventsSubscribed) {
                return;
            }

            EventsSubscribed = true;

            Loaded += ServerOptionsControl_Loaded;
            btnUpdate.Click += btnUpdate_Click;
            btnTestConnection.Click += btnTestConnection_Click;
            btnUpdateConfig.Click += btnUpdateConfig_Click;
        }
    }

}
