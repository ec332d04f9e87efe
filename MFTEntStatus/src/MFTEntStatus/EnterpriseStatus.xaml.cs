using JalmeDor;
using LandaRia;
using SPIComServiceSetLib;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace MFTEntStatus
{
    /// <summary>
    /// The status console's main window: the configured hubs, each hub's status totals and the
    /// total of the hubs' system alerts; Trace Options asks the selected hub to start or stop
    /// tracing.
    /// </summary>
    public partial class EnterpriseStatus : Window, INotifyPropertyChanged
    {
        const string ModuleName = "EnterpriseStatus";

        public event PropertyChangedEventHandler PropertyChanged;

        private int m_NumSystemAlerts = 0;
        /// <summary>The total of the system alerts of all hubs (SyncStatusGlobals keeps it).</summary>
        public int NumSystemAlerts
        {
            get { return m_NumSystemAlerts; }
            set
            {
                m_NumSystemAlerts = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NumSystemAlerts"));
            }
        }

        /// <summary>
        /// Order matters here. The SPIBase instance must exist before the theme, the theme before
        /// InitializeComponent, and this window must be g_frmEntStatus before the status monitor
        /// raises its first alert count.
        /// </summary>
        public EnterpriseStatus()
        {
            // The product name names the registry key shared with MFTDesktop and MFTFileStatus.
            SPIBaseSource.cSPI = new SPIBase("SureSync MFT", SPIBase.ProductIds.MFT, SPIBaseSource.SPI_ProductVersion(),
                SPIBaseSource.SPI_AssemblyFileVersion(), true, SPIBase.SPIProgramIds.MFTStatus);
            SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
            SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = SPIBaseSource.cSPI.ProductTracePrefix + "EntStatus";
            SyncStatusGlobals.g_WPFThemes = new SPIWPFLib.WPFTheme(SPIBaseSource.cSPI, Application.Current, "");
            InitializeComponent();
            SyncStatusGlobals.g_frmEntStatus = this;
            DataContext = this;

            Loaded += EnterpriseStatus_Loaded;
            Closed += EnterpriseStatus_Closed;
            SizeChanged += (s, e) => this.FitOntoScreen(e);
            btnTraceOptions.Click += btnTraceOptions_Click;
        }

        /// <summary>
        /// Runs the start-up (command line, status monitor, hubs, connector set); the window
        /// closes when it fails.
        /// </summary>
        private void EnterpriseStatus_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("EnterpriseStatus.EnterpriseStatus_Loaded");

                SyncStatusGlobals.g_WPFThemes.SetWindowToTheme(this);
                SyncStatusGlobals.g_WPFThemes.SetPanelToTheme(panelPage);
                SyncStatusGlobals.g_WPFThemes.SetRadGridviewTheme(gridHubStatus);

                if (new AppInitialize().AppInit() == false)
                {
                    Close();
                    return;
                }

                // Status packages arrive on the communication threads.
                BindingOperations.EnableCollectionSynchronization(SyncStatusGlobals.g_cStatusMon.HubList, SyncStatusGlobals.g_cStatusMon.HubList);
                listHubs.ItemsSource = SyncStatusGlobals.g_cStatusMon.ServiceSet.Values;
                gridHubStatus.ItemsSource = SyncStatusGlobals.g_cStatusMon.HubList;

                // Each hub's status service is connected and subscribed to, so its status packages
                // (and alert counts) come to the status monitor. A hub that cannot be reached is
                // only logged.
                foreach (ComServiceItem Hub in SyncStatusGlobals.g_cStatusMon.ServiceSet.Values)
                {
                    SPIBaseSource.cSPI.StartNewTask(() =>
                    {
                        SPIException ExConnect = null;
                        if (!Hub.StatusConnectToService(ref ExConnect) && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(Hub.DisplayName(true) + ": " + SPIException.SPI_ExceptionMessage(ExConnect), true, true);
                    });
                }
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Opens the trace options for the selected hub with a trace command for its status
        /// service.
        /// </summary>
        private void btnTraceOptions_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("EnterpriseStatus.btnTraceOptions_Click");

                ComServiceItem StatusServer = listHubs.SelectedItem as ComServiceItem;
                if (StatusServer == null)
                    return;

                CommandRequest Command = new CommandRequest
                {
                    CommandType = CommandRequest.CommandTypes.Trace,
                    ProgramType = SPIBase.SPIProgramIds.MFTStatus,
                    RequestId = Guid.NewGuid(),
                    RequestorMachine = MachineName.LocalMachine.ComputerName,
                    ComServiceId = StatusServer.ComServerGuid,
                    RequestTrace = new RequestTrace()
                };
                TraceOptions Form = new TraceOptions();
                Form.Owner = this;
                Form.ShowForm(StatusServer, Command);
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// The status monitor (with its service sets) is disposed before the shared SPIBase.
        /// </summary>
        private void EnterpriseStatus_Closed(object sender, EventArgs e)
        {
            if (SyncStatusGlobals.g_cStatusMon != null)
            {
                SyncStatusGlobals.g_cStatusMon.Dispose();
                SyncStatusGlobals.g_cStatusMon = null;
            }
            SPIBaseSource.cSPI.Dispose();
        }
    }
}
