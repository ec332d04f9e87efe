/*
 * Copies an older V9 sync database into the MFT database. The source is read with plain SqlClient
 * readers over SyncSQLDB.DBProviderConnectionString, and the target is reached through Entity
 * Framework wrappers from Globals.g_cMFTDb. ConvertV9Database drives the run: it deletes the
 * default desktop group, converts desktop folders, and loads the hub server and other globals from
 * the target. It then calls each ConvertV9* step in turn and only at the end adds every collected
 * entity and saves. Each shown step reads one source table row by row and builds new entities into
 * member collections such as m_MigratedServers, keyed by source id so later steps can remap
 * references. Steps log and rethrow, so one error ends the whole run in ConvertV9Database's catch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MFTDbHubLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using SyncDBLib;
using SyncSQLDB = SyncSQLDBLib.SyncSQLDB;
using Telerik.Windows.Controls;
using static SPIStdEnumLib.MFTEnums;
using static LandaRia.SPIBase;

namespace MFTUtil
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the whole migration and reports the outcome from the finally block, so exactly one
        /// of the completion or failure alerts is shown on every exit, including the early return
        /// when the hub server is missing. The shown converters only fill member collections; the
        /// target gets their rows in the final block, where each collection is added and saved in a
        /// fixed order on one context.
        /// </summary>
        private void ConvertV9Database()
        {
            int SPIProcessToken = 0;
            // Set only after the last save returns; the finally block uses it to choose between
            // the completion and failure alerts.
            bool IsComplete = false;
            try
            {
                // The token from SPIEnter is handed back to SPIExit in the finally block; it stays
                // 0 if SPIEnter itself throws.
                SPIProcessToken = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9Database", EnterExitTraceLevels.MethodTimingsOnly);
                SetStatusMessage("Database conversion started.");

                // Code is written to migrate a V9 SureSync database into a new MFT MtfDB database.
                using (var ctx = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    // The delete below passes the folder name as the @P0 parameter, so every
                    // existing desktop folder with that exact name is removed before the converted
                    // folders are added.
                    var mftEnt = ctx.MFTEntities;
                    // Remove old default groups. For now, we'll just delete.
                    Globals.g_cMFTDb.ExecuteSqlCommand(mftEnt, "Delete DesktopFolders Where FolderName=@P0", "(Default Group)");
                }
                // Fills m_MigratedDesktopFolders and m_DefaultDesktopFolderList and converts
                // folder security; the folders themselves are added to the target only in the
                // final block.
                ConvertV9DesktopFolders();
                using (var ctx = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    var mftEnt = ctx.MFTEntities;
                    // The schedule with RunTime 0 is read from the target; its ScheduleId is used
                    // later to keep a migrated schedule with the same id from being added again.
                    // FirstOrDefault leaves it null when no such schedule exists.
                    Globals.g_ManualStartSchedule = mftEnt.Schedules.Where(fn => fn.RunTime == 0).FirstOrDefault();
                    // The hub's own Server row must already exist in the target under HubId; the
                    // agent config and adapter converters map every source reference to the local
                    // machine onto this entity.
                    Globals.g_Hubserver = mftEnt.Servers.Where(fn => fn.HubId == Globals.g_cMFTDb.HubId).FirstOrDefault();
                    if (Globals.g_Hubserver == null)
                    {
                        Globals.g_WPFThemes.DisplayAlert("Could not find the Server entity for the Hub.  Database conversion canceled.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                        // Returning here still runs the finally block, so the failure alert
                        // follows this one.
                        return;
                    }
                    // Takes the first interval set with a non-empty id; when none exists
                    // g_AlwaysOnIntervalSetId keeps whatever value it held before.
                    var intervalSet = mftEnt.IntervalSets.Where(fn => fn.IntervalSetId != Guid.Empty).FirstOrDefault();
                    if (intervalSet != null)
                    {
                        Globals.g_AlwaysOnIntervalSetId = intervalSet.IntervalSetId;
                    }
                }
                // Must run before ConvertV9AgentConfigs and ConvertV9AgentAdapters, because it
                // sets g_OldServerIdOfNewHubServer and fills m_MigratedServers, which both use to
                // resolve the source AgentId.
                ConvertV9Servers();
                ConvertV9AgentConfigs();
                ConvertV9AgentAdapters();
                ConvertV9AgentConnections();
                ConvertV9ArchiveRules();
                ConvertV9ArchiveRuleIntervals();
                ConvertV9SmtpProfiles();
                ConvertV9AlertDefns();
                ConvertV9FtpProfiles();
                ConvertV9MonitorIntervals();
                ConvertV9Schedules();
                ConvertV9RelationJobs();
                ConvertV9RootPaths();
                ConvertV9Rules();
                ConvertV9RootSecurity();
                ConvertV9ControlTable();
                BusyTaskMessage = "Saving MFT database records...";
                BusyProgressMessage = "";

                // Each non-empty collection is added and saved with its own SaveChanges call.
                // Collections are saved ahead of those that carry their new keys; for example
                // Servers come before AgentConfigs and AgentAdapters, whose AgentId holds a new
                // ServerId.
                using (var ctx = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, false))
                {
                    var mftEnt = ctx.MFTEntities;
                    if (m_MigratedDesktopFolders.Count != 0)
                    {
                        // m_MigratedDesktopFolders maps each source folder id to a dictionary of
                        // folders by JobFolderTypes, so the values of every inner dictionary are
                        // added.
                        foreach (var val in m_MigratedDesktopFolders.Values)
                        {
                            mftEnt.DesktopFolders.AddRange(val.Values);
                        }
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedSchedules.Count != 0)
                    {
                        // Leaves out the schedule whose id equals the manual-start schedule read
                        // from the target at the start, because that row is already there.
                        var sched = m_MigratedSchedules.Values.Where(s => s.ScheduleId != Globals.g_ManualStartSchedule.ScheduleId).ToList();
                        if (sched.Count > 0)
                        {
                            mftEnt.Schedules.AddRange(sched);
                            Globals.g_cMFTDb.SaveChanges(mftEnt);
                        }
                    }
                    if (m_MigratedIntervalSets.Count != 0)
                    {
                        mftEnt.IntervalSets.AddRange(m_MigratedIntervalSets.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedIntervals.Count != 0)
                    {
                        mftEnt.Intervals.AddRange(m_MigratedIntervals.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedIntervalSizeFilters.Count != 0)
                    {
                        mftEnt.IntervalSizeFilters.AddRange(m_MigratedIntervalSizeFilters);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_DesktopFoldersFromSchedules.Count != 0)
                    {
                        // Folders collected in m_DesktopFoldersFromSchedules are saved only after
                        // schedules, interval sets, intervals and size filters.
                        mftEnt.DesktopFolders.AddRange(m_DesktopFoldersFromSchedules.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedServers.Count != 0)
                    {
                        mftEnt.Servers.AddRange(m_MigratedServers.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedV9AgentConfigs.Count != 0)
                    {
                        mftEnt.AgentConfigs.AddRange(m_MigratedV9AgentConfigs.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_ConvertedAgentAdapters.Count != 0)
                    {
                        mftEnt.AgentAdapters.AddRange(m_ConvertedAgentAdapters);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedV9AgentConnections.Count != 0)
                    {
                        mftEnt.AgentConnections.AddRange(m_MigratedV9AgentConnections);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedV9ArchiveRules.Count != 0)
                    {
                        mftEnt.ArchiveRules.AddRange(m_MigratedV9ArchiveRules.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedArchiveRuleIntervals.Count != 0)
                    {
                        mftEnt.ArchiveRuleIntervals.AddRange(m_MigratedArchiveRuleIntervals);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }

                    // Both SMTP collections share one SaveChanges, which runs even when both are
                    // empty; the alert definitions that follow are likewise saved unconditionally,
                    // after the profiles.
                    if (m_MigratedSmtpProfiles.Count != 0)
                    {
                        mftEnt.SmtpProfiles.AddRange(m_MigratedSmtpProfiles.Values);
                    }
                    if (m_MigratedV8V9SmtpProfiles.Count != 0)
                    {
                        mftEnt.SmtpProfiles.AddRange(m_MigratedV8V9SmtpProfiles.Values);
                    }
                    Globals.g_cMFTDb.SaveChanges(mftEnt);
                    if (m_MigratedV8V9AlertDefns.Count != 0)
                    {
                        mftEnt.AlertDefns.AddRange(m_MigratedV8V9AlertDefns.Values);
                    }
                    Globals.g_cMFTDb.SaveChanges(mftEnt);

                    if (m_MigratedFtpProfiles.Count != 0)
                    {
                        mftEnt.FtpProfiles.AddRange(m_MigratedFtpProfiles.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedRelationRoots.Count != 0)
                    {
                        // Converted relation roots are stored as RuleSets entities.
                        mftEnt.RuleSets.AddRange(m_MigratedRelationRoots.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedVolumes.Count != 0)
                    {
                        mftEnt.Volumes.AddRange(m_MigratedVolumes.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedV9RootPaths.Count != 0)
                    {
                        mftEnt.RootPaths.AddRange(m_MigratedV9RootPaths.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedRelationRules.Count != 0)
                    {
                        mftEnt.Rules.AddRange(m_MigratedRelationRules.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedRulePaths.Count != 0)
                    {
                        mftEnt.RulePaths.AddRange(m_MigratedRulePaths);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedSecurity.Count != 0)
                    {
                        mftEnt.Securities.AddRange(m_MigratedSecurity);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                    if (m_MigratedControlRows.Count != 0)
                    {
                        // Control rows go last, into SPI_Controls.
                        mftEnt.SPI_Controls.AddRange(m_MigratedControlRows.Values);
                        Globals.g_cMFTDb.SaveChanges(mftEnt);
                    }
                }
                SetStatusMessage("Database conversion Complete.");
                IsComplete = true;
                return;
            }
            catch (Exception ex)
            {
                // Errors from any converter end up here after each has logged and rethrown; this
                // method returns without rethrowing, and the finally block then shows the failure
                // alert.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                return;
            }
            finally
            {
                // Clears the busy text on every exit path before the alert is shown.
                BusyTaskMessage = "";
                if (IsComplete)
                    Globals.g_WPFThemes.DisplayAlert("Your SureSync MFT database upgrade completed.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                else
                    Globals.g_WPFThemes.DisplayAlert("Your upgrade failed. The MFT database that was created is empty. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
                // Pairs with SPIEnter even on the early return or an error.
                SPIBaseSource.cSPI.SPIExit(SPIProcessToken);
            }
        }

        /// <summary>
        /// Reads every source DesktopFolders row in DesktopFolderId order and turns each eligible
        /// row into a new DesktopFolder with a fresh Guid, stored in m_MigratedDesktopFolders under
        /// the source id. Because of that ordering, the first eligible row, the one with the lowest
        /// id, becomes m_DefaultDesktopFolderList if that field was still null. Each converted
        /// folder's security is carried over through ConvertV9SecurityForANode, using the source id
        /// and the new Guid.
        /// </summary>
        private void ConvertV9DesktopFolders()
        {
            int SPIProcessToken = 0;
            DbDataReader rs = null;
            // The connection is created before the try so that the finally block can dispose it on
            // every path out of the try.
            SqlConnection conn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cm = null;
            try
            {
                SPIProcessToken = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9DesktopFolders", EnterExitTraceLevels.MethodTimingsOnly);
                BusyTaskMessage = "Converting DesktopFolders...";
                Copy_ResetCounter();

                conn.Open();
                cm = new SqlCommand("SELECT * from DesktopFolders order by DesktopFolderId", conn);
                rs = cm.ExecuteReader();
                // Ordinals are looked up once from the reader; a column missing from the source
                // table throws here before any row is read.
                int orderId = rs.GetOrdinal("DesktopFolderId");
                int orderParent = rs.GetOrdinal("ParentDesktopFolderId");
                int orderFolder = rs.GetOrdinal("FolderName");
                int orderDesc = rs.GetOrdinal("FolderDescription");
                int orderNextSecurityId = rs.GetOrdinal("NextSecurityId");
                int orderFlags = rs.GetOrdinal("Flags");
                int orderAlterDate = rs.GetOrdinal("AlterDate");
                int orderAlterUser = rs.GetOrdinal("AlterUser");
                while (rs.Read())
                {
                    Copy_TestCancel(100);

                    int unusedFlags = rs.GetInt32(orderFlags);
                    // 65 is 1 | 64, so a row is converted only when neither of those flag bits is
                    // set. For example Flags 0 or 2 passes, while 1, 64 or 65 skips the row, which
                    // then gets no DesktopFolder and no security conversion.
                    if ((unusedFlags & 65) == 0)
                    {
                        // Despite its name, ParentFolderId holds this row's own DesktopFolderId,
                        // which becomes the key in m_MigratedDesktopFolders.
                        int ParentFolderId = rs.GetInt32(orderId);
                        var desf = new DesktopFolder();
                        desf.DesktopFolderId = Guid.NewGuid();
                        // GetString is called without an IsDBNull check, so a NULL FolderName or
                        // FolderDescription throws and ends the whole conversion.
                        desf.FolderName = rs.GetString(orderFolder);
                        desf.FolderDescription = rs.GetString(orderDesc);
                        // Source flags are not carried over; each new folder starts with Flags 0
                        // and is stamped with the current UTC time and the user "Upgrade".
                        desf.Flags = 0;
                        desf.AlterDate = DateTime.UtcNow;
                        desf.AlterUser = "Upgrade";

                        // Each source folder gets its own dictionary, holding only the Root entry
                        // here.
                        var migratedDesf = new Dictionary<JobFolderTypes, DesktopFolder>();
                        migratedDesf.Add(JobFolderTypes.Root, desf);

                        // Add throws if the same source id is read twice, which would end the run.
                        m_MigratedDesktopFolders.Add(ParentFolderId, migratedDesf);
                        if (m_DefaultDesktopFolderList == null)
                        {
                            m_DefaultDesktopFolderList = migratedDesf;
                        }
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Converting FolderId={0:n0} to DesktopFolderId={1} for {2}", ParentFolderId, desf.DesktopFolderId, desf.FolderName), true, true);
                        }
                        // Converts the security entries of this source folder onto the new
                        // folder's Guid, with NoSpecialNode as the node type and zero or
                        // Guid.Empty for the remaining ids.
                        ConvertV9SecurityForANode(
                            ParentFolderId,
                            0,
                            0,
                            DesktopRootNodeTypes.NoSpecialNode,
                            desf.DesktopFolderId,
                            Guid.Empty,
                            0,
                            Guid.Empty,
                            Guid.Empty
                            );
                    }
                }
                // Setting rs to null after closing lets the finally block skip a second Close on
                // success, while still closing the reader when an exception leaves the loop.
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} Desktop Folder definitions.", m_RecCount));

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                // Rethrows so that ConvertV9Database stops and shows the failure alert.
                throw;
            }
            finally
            {
                // Releases the reader, command and connection in that order on every exit; each is
                // nulled so nothing is closed twice.
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                if (cm != null)
                {
                    cm.Dispose();
                    cm = null;
                }

                if (conn != null)
                {
                    conn.Dispose();
                    conn = null;
                }

                SPIBaseSource.cSPI.SPIExit(SPIProcessToken);

            }
        }

        /// <summary>
        /// Converts every source Servers row except the local machine into a new Server with a
        /// fresh ServerId from HubManager.GetNewServerId(). Each result is stored in
        /// m_MigratedServers under the source ServerId, so agent configs and adapters can remap
        /// their AgentId. Source flags are masked and extended, storage and certificate values are
        /// adjusted, and the old security settings are cleared.
        /// </summary>
        private void ConvertV9Servers()
        {
            int SPIProcessToken = 0;
            DbDataReader rs = null;
            int ParentId = 0;
            SqlConnection conn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cm = null;
            try
            {
                SPIProcessToken = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9Servers", EnterExitTraceLevels.MethodTimingsOnly);
                BusyTaskMessage = "Converting Servers...";
                Copy_ResetCounter();
                Copy_ResetCounter();

                conn.Open();
                cm = new SqlCommand("SELECT * from Servers", conn);
                // 300 seconds instead of SqlCommand's default of 30, applied while executing the
                // query.
                cm.CommandTimeout = 300;
                rs = cm.ExecuteReader();
                int orderId = rs.GetOrdinal("ServerId");
                int orderName = rs.GetOrdinal("ServerName");
                int orderEnabled = rs.GetOrdinal("IsEnabled");
                int orderSVType = rs.GetOrdinal("SV_Type");
                int orderVerMajor = rs.GetOrdinal("VersionMajor");
                int orderVerMinor = rs.GetOrdinal("VersionMinor");
                int orderProvider = rs.GetOrdinal("Provider");
                int orderPriAdj = rs.GetOrdinal("PriorityAdjust");
                int orderNetType = rs.GetOrdinal("NetType");
                int orderNetSub = rs.GetOrdinal("NetSubType");
                int orderFlags = rs.GetOrdinal("SV_Flags");
                int orderSecurity = rs.GetOrdinal("Security2");

                int orderChecked = rs.GetOrdinal("DateChecked");
                int orderAgentReg1 = rs.GetOrdinal("AgentReg1");
                int orderAgentReg2 = rs.GetOrdinal("AgentReg2");
                int orderDBReg1 = rs.GetOrdinal("DBReg1");
                int orderDBReg2 = rs.GetOrdinal("DBReg2");
                int orderDomain = rs.GetOrdinal("DomainName");
                int orderSID = rs.GetOrdinal("SID");

                int orderCertFind = rs.GetOrdinal("CertFindType");
                int orderCertMatchValue = rs.GetOrdinal("CertMatchValue");
                int orderClientId = rs.GetOrdinal("ClientId");
                int orderServiceConfigFlags = rs.GetOrdinal("ServiceConfigFlags");
                int orderLicensedUse = rs.GetOrdinal("LicensedUse");
                int orderProductUse = rs.GetOrdinal("ProductUse");
                int orderMaxCopy = rs.GetOrdinal("MaxFileCopies");
                int orderMaxDiskBusy = rs.GetOrdinal("MaxDiskBusy");
                int orderSysLimitBytes = rs.GetOrdinal("SystemLimitBytesPerMS");
                int orderSysLimitPct = rs.GetOrdinal("SystemLimitPercentOfNet");
                int orderTracePath = rs.GetOrdinal("AgentTracePath");
                int orderOptions = rs.GetOrdinal("AgentOptions");
                int orderServiceVersion = rs.GetOrdinal("ServiceVersion");
                int orderStorageType = rs.GetOrdinal("StorageType");
                int orderStorageAccess = rs.GetOrdinal("StorageAccessName");
                int orderSendIPAddress = rs.GetOrdinal("SendIPAddress");
                int orderHasScheduler = rs.GetOrdinal("HasScheduler");
                int orderSchedBusyId = rs.GetOrdinal("SchedBusyProcessId");
                int orderMonitorId = rs.GetOrdinal("MonitorId");
                int orderTimeoutSeconds = rs.GetOrdinal("TimeoutSeconds");

                int orderDbFlags = rs.GetOrdinal("Flags");
                int orderDbAlterDate = rs.GetOrdinal("AlterDate");
                int orderDbAlterUser = rs.GetOrdinal("AlterUser");
                Server ser = null;
                while (rs.Read())
                {
                    Copy_TestCancel(100);

                    // ParentId is the source ServerId and becomes the key under which the new
                    // Server is stored.
                    ParentId = rs.GetInt32(orderId);
                    var serverName = rs.GetString(orderName);

                    // Skip the current machine we're logged into. We'll update it later.
                    if (MachineName.LocalMachine.ComputerNameUpper == serverName.ToUpperInvariant())
                    {
                        // The local machine is matched by name, compared in upper-invariant form,
                        // so case differences do not matter. Its old id is kept so that the agent
                        // config and adapter converters map it onto Globals.g_Hubserver.
                        Globals.g_OldServerIdOfNewHubServer = (int)ParentId;
                        continue;
                    }

                    // HubId is 0 for every migrated server; the hub's own row is the one already
                    // loaded into Globals.g_Hubserver.
                    ser = new Server()
                    {
                        HubId = 0,
                        ServerId = HubManager.GetNewServerId(),
                        ServerName = serverName,
                        Flags = rs.GetInt32(orderDbFlags),
                        Provider = rs.GetString(orderProvider),
                        NetType = rs.GetInt16(orderNetType),
                        NetSubType = rs.GetInt32(orderNetSub),
                        SV_Type = rs.GetInt32(orderSVType),
                        VersionMajor = rs.GetInt32(orderVerMajor),
                        VersionMinor = rs.GetInt32(orderVerMinor),
                        DateChecked = SPI_UseDBDateZero(rs.GetValue(orderChecked), false),
                        AgentReg1 = (rs.IsDBNull(orderAgentReg1) || (rs.GetString(orderAgentReg1) ?? string.Empty).Length == 0) ? "" : UpgradeTranslations(rs.GetString(orderAgentReg1), 1),
                        AgentReg2 = (rs.IsDBNull(orderAgentReg2) || (rs.GetString(orderAgentReg2) ?? string.Empty).Length == 0) ? "" : UpgradeTranslations(rs.GetString(orderAgentReg2), 2),
                        DomainName = rs.GetString(orderDomain),

                        SV_Flags = rs.GetInt32(orderFlags),
                        AgentTracePath = rs.GetString(orderTracePath),
                        ServiceConfigFlags = rs.GetInt32(orderServiceConfigFlags),
                        ServiceVersion = rs.GetString(orderServiceVersion),
                        ClientId = rs.GetString(orderClientId)
                    };
                    // LicensedUse is reset to 0 rather than copied, while ProductUse is copied.
                    ser.LicensedUse = 0;
                    ser.ProductUse = rs.GetInt32(orderProductUse);
                    // The mask keeps only bits 2, 32, 64, 512, 1024, 2048, 4096, 8192 and 8388608
                    // of the source Flags, and then 257 forces bits 1 and 256 on. Example: source
                    // Flags 1029 becomes 1024 and then 1281. Bit 1024 survives the mask, so the
                    // next test adds 16777216 to ServiceConfigFlags, and the later |= 4 makes
                    // Flags 1285.
                    ser.Flags &= 8404578;
                    ser.Flags |= 257;
                    if ((ser.Flags & 1024) != 0)
                    {
                        // Alwayon was never turned off unless V7.
                        ser.ServiceConfigFlags |= 16777216;
                    }
                    // SqlDataReader's GetFloat and GetInt16 do not convert, so these columns must
                    // hold real and smallint values; any other SQL type throws
                    // InvalidCastException.
                    ser.SystemLimitBytesPerMS = rs.GetFloat(orderSysLimitBytes);
                    ser.SystemLimitPercentOfNet = rs.GetFloat(orderSysLimitPct);
                    ser.TimeoutSeconds = rs.GetInt16(orderTimeoutSeconds);
                    ser.StorageType = rs.GetInt16(orderStorageType);
                    ser.StorageAccessName = rs.GetString(orderStorageAccess);
                    ser.SendIPAddress = rs.GetString(orderSendIPAddress);
                    ser.AgentOptions = rs.GetInt32(orderOptions);
                    ser.AlterDate = DateTime.UtcNow;
                    ser.AlterUser = "Upgrade";
                    ser.IsEnabled = rs.GetBoolean(orderEnabled);
                    ser.PriorityAdjust = rs.GetInt16(orderPriAdj);
                    ser.DBReg1 = rs.GetString(orderDBReg1);
                    ser.DBReg2 = rs.GetString(orderDBReg2);
                    ser.CertFindType = rs.GetInt32(orderCertFind);
                    // Handle from 8.5.x upgrade where there is no Windows Certificate reference.
                    if (m_SourceDBVersion < 90 && ser.CertFindType == 0)
                    {
                        ser.CertFindType = 7;
                    }
                    ser.CertMatchValue = rs.GetString(orderCertMatchValue);
                    ser.MaxFileCopies = rs.GetInt16(orderMaxCopy);
                    ser.MaxDiskBusy = rs.GetFloat(orderMaxDiskBusy);
                    // Bit 64 survives the mask above, so when it is set StorageType becomes 1. An
                    // empty or null StorageAccessName then takes the server name, and the default
                    // is logged.
                    if ((ser.Flags & 64) != 0)
                    {
                        // V9 fix. Make sure there is an access name.
                        ser.StorageType = 1;
                        if (String.IsNullOrEmpty(ser.StorageAccessName))
                        {
                            ser.StorageAccessName = ser.ServerName;
                            string msg = string.Format("Access Name for FTP Server '{0}' defaulted to '{0}'.", ser.ServerName);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                            }
                        }
                    }
                    // Runs after IsEnabled was copied, so when m_CheckedDisabledServersIsChecked
                    // is set it overrides the source value for every server whose new ServerId
                    // differs from HubId.
                    if (m_CheckedDisabledServersIsChecked)
                    {
                        if (ser.ServerId != Globals.g_cMFTDb.HubId)
                        {
                            ser.IsEnabled = false;
                        }
                    }

                    // Bit 4 is set only after all the flag tests above, so none of them see it.
                    ser.Flags |= 4;

                    ser.AlterDate = DateTime.UtcNow;
                    // V9.1 migration clears the old cloud security and uses a new setting.
                    ser.Security = "";
                    ser.Security2 = 0;
                    // Add throws on a repeated source ServerId. The local machine never enters
                    // this dictionary, which is why later steps test g_OldServerIdOfNewHubServer
                    // first.
                    m_MigratedServers.Add(ParentId, ser);

                }
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} Machine definitions.", m_RecCount));

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                // Rejects pending changes on Globals.cSyncDBAccess.Tables.Servers before the
                // exception goes back to ConvertV9Database.
                Globals.cSyncDBAccess.Tables.Servers.RejectChanges();
                throw;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                if (cm != null)
                {
                    cm.Dispose();
                    cm = null;
                }

                if (conn != null)
                {
                    conn.Dispose();
                    conn = null;
                }

                SPIBaseSource.cSPI.SPIExit(SPIProcessToken);
            }
        }

        /// <summary>
        /// Copies each source AgentConfigs row under its original Guid, with AgentId remapped to
        /// the new ServerId of the matching migrated server. Rows for the local machine's old id
        /// map to Globals.g_Hubserver instead. Local-machine rows with flag bit 32 set are skipped,
        /// as are rows whose agent is not found, and each skip is logged when logging is active.
        /// </summary>
        private void ConvertV9AgentConfigs()
        {
            int SPIProcessToken = 0;
            DbDataReader rs = null;
            SqlConnection conn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cm = null;
            try
            {
                SPIProcessToken = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9AgentConfigs", EnterExitTraceLevels.MethodTimingsOnly);
                BusyTaskMessage = "Converting AgentConfigs...";
                Copy_ResetCounter();

                conn.Open();

                cm = new SqlCommand("SELECT * from AgentConfigs", conn);
                cm.CommandTimeout = 300;
                rs = cm.ExecuteReader();
                int orderId = rs.GetOrdinal("AgentConfigId");
                int orderAgentId = rs.GetOrdinal("AgentId");
                int orderPort = rs.GetOrdinal("PortNumber");
                int orderBindType = rs.GetOrdinal("BindingType");
                int orderEncryptType = rs.GetOrdinal("EncryptionType");
                int orderAccessName = rs.GetOrdinal("ListenAccessName");
                int orderFlags = rs.GetOrdinal("Flags");
                int orderAlterDate = rs.GetOrdinal("AlterDate");
                int orderAlterUser = rs.GetOrdinal("AlterUser");
                AgentConfig ac = null;
                while (rs.Read())
                {
                    Copy_TestCancel(100);

                    // The entity is built before the skip checks; a skipped row simply discards
                    // it.
                    ac = new AgentConfig()
                    {
                        AgentConfigId = rs.GetGuid(orderId),
                    };
                    int agentId = rs.GetInt32(orderAgentId);
                    int agentFlags = rs.GetInt32(orderFlags);
                    Server agent = null;
                    if (agentId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        // Enabled is true by default for the hub server.
                        if ((agentFlags & 32) != 0)
                        {
                            string msg = "Skipping default AgentConfigs defined for hub server.";
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                            }
                            continue;
                        }
                        // Only the local machine's old id reaches this line; because agent is now
                        // set, the dictionary lookup below is skipped.
                        agent = Globals.g_Hubserver;
                    }
                    // The short-circuit stops TryGetValue from overwriting the hub entity; for
                    // other ids a failed lookup leaves agent null, and the row is logged and
                    // skipped.
                    if (agent == null && !m_MigratedServers.TryGetValue(agentId, out agent))
                    {
                        string msg = string.Format("Could not find MFT agent for SureSync AgentId={0}.  Agent skipped.", agentId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        continue;
                    }
                    ac.AgentId = agent.ServerId;
                    ac.PortNumber = rs.GetInt32(orderPort);
                    // Change default port 9033 to use of the service port number.
                    if (ac.PortNumber == 9033)
                    {
                        ac.PortNumber = 0;
                    }
                    ac.BindingType = rs.GetInt32(orderBindType);
                    ac.EncryptionType = rs.GetInt32(orderEncryptType);
                    // Flags are copied unmasked here, unlike the server flags.
                    ac.Flags = rs.GetInt32(orderFlags);
                    ac.ListenAccessName = rs.GetString(orderAccessName);
                    ac.AlterDate = DateTime.UtcNow;
                    ac.AlterUser = "Upgrade";

                    // Keyed by the source Guid; Add throws if two source rows share an
                    // AgentConfigId.
                    m_MigratedV9AgentConfigs.Add(ac.AgentConfigId, ac);

                }
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} Agent Configurations.", m_RecCount));

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                // Same cleanup order as the other converters: reader, command, then connection,
                // each nulled after release.
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                if (cm != null)
                {
                    cm.Dispose();
                    cm = null;
                }

                if (conn != null)
                {
                    conn.Dispose();
                    conn = null;
                }

                SPIBaseSource.cSPI.SPIExit(SPIProcessToken);

            }
        }

        /// <summary>
        /// Copies adapters with their source Guid. AgentId is remapped to the new ServerId values
        /// assigned in ConvertV9Servers, and rows whose agent was not migrated are skipped and logged.
        /// </summary>
        private void ConvertV9AgentAdapters()
        {
            int SPIProcessToken = 0;
            DbDataReader rs = null;
            SqlConnection conn = new SqlConnection(SyncSQLDB.DBProviderConnectionString);
            SqlCommand cm = null;
            try
            {
                SPIProcessToken = SPIBaseSource.cSPI.SPIEnter("MainWindow.ConvertV9AgentAdapters", EnterExitTraceLevels.MethodTimingsOnly);
                BusyTaskMessage = "Converting AgentAdapters...";
                Copy_ResetCounter();

                conn.Open();
                cm = new SqlCommand("SELECT * from AgentAdapters", conn);
                cm.CommandTimeout = 300;
                rs = cm.ExecuteReader();
                int orderId = rs.GetOrdinal("AgentAdapterId");
                int orderAdapterId = rs.GetOrdinal("AdapterId");
                int orderAdapterName = rs.GetOrdinal("AdapterName");
                int orderAgentId = rs.GetOrdinal("AgentId");
                int orderInterfaceType = rs.GetOrdinal("NetworkInterfaceType");
                int orderFlags = rs.GetOrdinal("Flags");
                int orderAlterDate = rs.GetOrdinal("AlterDate");
                int orderAlterUser = rs.GetOrdinal("AlterUser");
                while (rs.Read())
                {
                    Copy_TestCancel(100);

                    // Resolves the agent the same way as ConvertV9AgentConfigs, except that rows
                    // for the local machine are never skipped on their flags.
                    int agentId = rs.GetInt32(orderAgentId);
                    Server agent = null;
                    if (agentId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        agent = Globals.g_Hubserver;
                    }
                    if (agent == null && !m_MigratedServers.TryGetValue(agentId, out agent))
                    {
                        string msg = string.Format("Could not find MFT agent for SureSync AgentId={0}.  Adapter skipped.", agentId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        continue;
                    }
                    // The adapter keeps its source Guid, and AdapterId is read as a string, not a
                    // Guid; only AgentId is rewritten.
                    var agadp = new AgentAdapter()
                    {
                        AgentAdapterId = rs.GetGuid(orderId),
                        AdapterId = rs.GetString(orderAdapterId),
                        AdapterName = rs.GetString(orderAdapterName),
                        AgentId = agent.ServerId,
                        NetworkInterfaceType = rs.GetInt32(orderInterfaceType),
                        Flags = rs.GetInt32(orderFlags)
                    };
                    agadp.AlterDate = DateTime.UtcNow;
                    agadp.AlterUser = "Upgrade";

                    // Stored in a list rather than a dictionary, so a repeated AgentAdapterId is
                    // not caught here.
                    m_ConvertedAgentAdapters.Add(agadp);

                }
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                SetStatusMessage(string.Format("Converted {0:n0} Agent Adapters.", m_RecCount));

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                // Releases the reader, command and connection on every exit, matching the success
                // path's early Close.
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }

                if (cm != null)
                {
                    cm.Dispose();
                    cm = null;
                }

                if (conn != null)
                {
                    conn.Dispose();
                    conn = null;
                }

                SPIBaseSource.cSPI.SPIExit(SPIProcessToken);
            }
        }
    }
}
