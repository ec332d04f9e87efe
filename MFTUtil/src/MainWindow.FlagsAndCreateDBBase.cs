using System;
using System.Data;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using MFTDbHubLib;
using System.Reflection;
using System.Runtime.InteropServices; // DllImport
using System.Security.Principal;
using LandaRia;
using SPIWPFLib;
using MFTCommonLib;
using SyncSQLDBLib;
using System.Windows.Controls.Primitives;
using SPIStdEnumLib;
using VelvaTec;
using System.ComponentModel;
using System.Windows.Forms;
using MFTObjSecurityLib;
using SPIStdBaseWLib;
using Telerik.Windows.Controls.ScheduleView;


namespace MFTUtil
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private enum JobFolderTypes
        {
            Root = 0,
            StandAlone,
            Monitors,
            Schedules
        };

        #region ServerFlags
        
        /// <summary>
        /// Bit values match the stored server flags; bits left out here belong to the older layout
        /// below and must not be reused.
        /// </summary>
        [Flags]
        public enum ServersFlags
        {
            Workstation = (1 << 1),
            DFS_Root = (1 << 5),
            FTP = (1 << 6),
            LockingDriverInstalled = (1 << 9),
            SyncEndpointClient = (1 << 10),  // This server is a SyncEndpoint Client
            SyncEndpointClientEnabled = (1 << 11), // The server will register as a SyncEP Client.
            CompressTransmissions = (1 << 14),
            IsLogReceiver = (1 << 15),
            RequiresActivation = (1 << 23),
        }
        [Flags]
        private enum ServersFlags_Before71
        {
            ValidStdLic = (1 << 0),
            Workstation = (1 << 1),
            ValidBlockLevel = (1 << 2),
            AgentRunning = (1 << 3),
            ValidMProLic = (1 << 4),
            DFS_Root = (1 << 5),
            FTP = (1 << 6),
            ValidAgentLic = (1 << 7),
            ValidArchiveLic = (1 << 8),
            LockingDriverInstalled = (1 << 9),
            ValidSQLProtect = (1 << 10),
            ValidSQLProtectPro = (1 << 11),
            ArchiveSource = (1 << 14),
            ValidLocking = (1 << 19),

            UsesBlockLevel = (1 << 20),   // Server has the block level feature enabled.
            UsesLocking = (1 << 21),  // Server has the locking feature enabled.
            UsesAgent = (1 << 22),  // Server has the deploy/monitor agent feature enabled.
            RequiresActivation = (1 << 23), // When an unregistered instance is installed (via the deployment tool) the servers are flagged as RequiresActivation
            UsesSQLProtect = (1 << 24),  // Server has the SQLProtect feature enabled.
            /// <summary>
            /// Combination of every license bit, used to test that all licenses are valid at once.
            /// </summary>
            ValidAllLicenses = (ValidStdLic | ValidBlockLevel | ValidMProLic | ValidAgentLic | ValidArchiveLic | ValidLocking | ValidSQLProtect | ValidSQLProtectPro) // when all are valid
        };
        #endregion

        #region Load_Utilities

        private async void btnCreateDBBase_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int nScopeID = SPIBaseSource.cSPI.SPIEnter("MainWindow." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Info);
            try
            {
                // If no dB active create and activate a new dB
                SPIComConfigLib.SPIComConfig cSPIComConfig = new SPIComConfigLib.SPIComConfig(SPIBaseSource.cSPI);

                Globals.g_cMFTDb = new MFTDbHubLib.MFTDbHub(SPIBaseSource.cSPI, cSPIComConfig, Globals.g_WPFThemes, "");
                // A non-null result from ValidateDBAsync means validation or creation did not
                // succeed, so the handler stops before touching the entities or the hub. With no
                // database configured on this machine, the database dialog opens or creates one
                // first, and the validation runs again.
                MFTDbHubLib.MFTDbHub.MftDbClientStatus cStatus = await Globals.g_cMFTDb.ValidateDBAsync(MFTDbHubLib.MFTDbHub.ValidateDB_Options.ValidateOrCreateBase);
                if (cStatus != null && Globals.g_cMFTDb.DbMRUList.Count == 0 &&
                    (await new MFTDbUILib.MFTDbUI(SPIBaseSource.cSPI, Globals.g_WPFThemes, Globals.g_cMFTDb).DisplayOpenDatabaseDialogAsync(MFTDbUILib.MFTDbUI.OpenDatabaseOptions.UpdateMRUList, this)).HubDBOpened)
                {
                    cStatus = await Globals.g_cMFTDb.ValidateDBAsync(MFTDbHubLib.MFTDbHub.ValidateDB_Options.ValidateOrCreateBase);
                }
                if (cStatus != null)
                {
                    return;
                }

                // Check for existing configuration data
                Globals.g_cMFTDb.BuildDBConfigDataset(false, 0);
                using (MFTEntitiesWrapper oMFTEntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities dbEntities = oMFTEntitiesWrapper.MFTEntities;
                    // Projecting to true with FirstOrDefault yields false on an empty set, so any
                    // rule set with a non-empty id counts as an existing job.
                    bool bHasLocalJob = dbEntities.RuleSets.Where(rs => rs.RuleSetId != Guid.Empty).Select(rs => true).FirstOrDefault();
                    if (bHasLocalJob)
                    {
                        Globals.g_WPFThemes.DisplayAlert("Your MFT database already contains a Job and cannot be used. ");
                        return;
                    }

                    // Servers belonging to the current hub, and rows with ServerId 0, are ignored;
                    // any other server row blocks creation.
                    bool bMachineRefExists = dbEntities.Servers.Where(rs => rs.HubId != Globals.g_cMFTDb.HubId && rs.ServerId != 0).Select(rs => true).FirstOrDefault();
                    if (bMachineRefExists)
                    {
                        Globals.g_WPFThemes.DisplayAlert("Your MFT database already contains a machine reference other than the Hub And cannot be used. ");
                        return;
                    }
                };

                // The hub is set up only after both emptiness checks pass, so a database holding
                // jobs or other machines is left unchanged.
                HubManager.InitializeHub();

                // Raised after InitializeHub so bindings to MFTHubName read the newly set-up hub.
                WindowPropertyChanged("MFTHubName");
                this.panelCreateMFTDB.Visibility = Visibility.Collapsed;

                // Conversion is enabled only after a usable base database and hub exist; the
                // disable-servers option follows the same state.
                cmdConvert.IsEnabled = true;
                chkDisableServers.IsEnabled = cmdConvert.IsEnabled;
            }
            catch (Exception ex)
            {
                // Any failure, including from the database or hub setup, is reported here and
                // leaves the create panel visible and conversion disabled.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Runs on every path, including the early returns, so each SPIEnter scope is
                // always closed.
                SPIBaseSource.cSPI.SPIExit(nScopeID);
            }
        }
        #endregion
    }
}
