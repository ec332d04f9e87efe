/*
 * Converts the old v9 relation jobs and their root paths, read straight from the old SQL database,
 * into new RuleSet and RootPath objects held in member collections. ConvertV9RelationJobs streams
 * RelationJobs and skips SQL protection and restore jobs and relations with a never-method rule,
 * adding them to m_SkippedRelations. It files every other relation under a desktop folder and
 * records it in m_MigratedRelationRoots by its old RelationId. ConvertV9RootPaths must run
 * afterwards, because it reads both of those collections while streaming RootPaths and resolving
 * servers, FTP profiles and volumes through maps from earlier steps. Each method first loads
 * lookup lists through a short-lived entity context. On failure it attaches the error and
 * rethrows, releasing the reader, command and connection in finally.
 */
using Microsoft.VisualBasic;
using Microsoft.Win32;
using MFTDbHubLib;
using static SPIStdEnumLib.MFTEnums;
using MFTObjSecurityLib;
using SPIComConfigLib;
using SPICryptoLib;
using WelreRix;
using VelvaTec;
using LandaRia;
using SPIStdEnumLib;
using SPIWPFLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using static SPIBaseSource;
using MFTEntitiesWrapper = MFTDbHubLib.MFTEntitiesWrapper; 


namespace MFTUtil
{
    public partial class MainWindow
    {
        //*****************************************************************************
        //* Commit: None
        //*****************************************************************************
        private void ConvertV9RelationJobs()
        {
            // enterId, rdr and cmd start as 0 or null so the finally block can tell which
            // resources were actually created before a failure.
            int enterId = 0;
            DbDataReader rdr = null;
            // The connection is created before the try so finally can dispose it whichever step
            // fails; it is opened only after the entity context below has been read and closed.
            SqlConnection ssdb = new SqlConnection(SyncSQLDBLib.SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;

            try
            {
                // The id from SPIEnter is handed to SPIExit in finally, so the pair stays balanced
                // even when the conversion throws.
                enterId = cSPI.SPIEnter("MainWindow.ConvertV9RelationJobs");
                this.BusyTaskMessage = "Converting RelationJobs...";
                this.Copy_ResetCounter();

                List<SyncSQLDBLib.Schedule> oldSchedules = null;
                List<SyncSQLDBLib.JobDefinition> oldJobs = null;

                // Schedules and JobDefinitions are loaded completely into lists inside a
                // short-lived context, so the per-row lookups below run in memory while the reader
                // streams RelationJobs.
                using (SyncSQLDBLib.SureSyncEntities entities = Globals.g_Sync9DBAccess.CreateDBContext(IsolationLevel.ReadCommitted, 0, false))
                {
                    oldSchedules = entities.Schedules
                                        .Select(s => s)
                                        .ToList<SyncSQLDBLib.Schedule>();

                    oldJobs = entities.JobDefinitions
                                        .Select(s => s)
                                        .ToList<SyncSQLDBLib.JobDefinition>();
                }

                ssdb.Open();
                cmd = new SqlCommand("SELECT * from RelationJobs", ssdb);
                rdr = cmd.ExecuteReader();

                // Ordinals are resolved once, before the loop; GetOrdinal throws if a column is
                // missing, so a table lacking any of these columns fails before a single row is
                // converted.
                int rj_RelationId = rdr.GetOrdinal("RelationId");
                int rj_DesktopFolderId = rdr.GetOrdinal("DesktopFolderId");
                int rj_RelationName = rdr.GetOrdinal("RelationName");
                int rj_RelationDesc = rdr.GetOrdinal("RelationDesc");
                int rj_LastExecuted = rdr.GetOrdinal("LastExecuted");
                int rj_BusyMachine = rdr.GetOrdinal("BusyMachine");
                int rj_LastScheduleId = rdr.GetOrdinal("LastScheduleId");
                int rj_BusyScheduleId = rdr.GetOrdinal("BusyScheduleId");
                int rj_BusyExecId = rdr.GetOrdinal("BusyExecId");
                int rj_BusyProcessId = rdr.GetOrdinal("BusyProcessId");
                int rj_BusyAgentId = rdr.GetOrdinal("BusyAgentId");
                int rj_BusyJobId = rdr.GetOrdinal("BusyJobId");
                int rj_UserId = rdr.GetOrdinal("UserId");
                int rj_SchedulerUsed = rdr.GetOrdinal("SchedulerUsed");
                int rj_LastDuration = rdr.GetOrdinal("LastDuration");
                int rj_LastBlocksize = rdr.GetOrdinal("LastBlocksize");
                int rj_LastNumFiles = rdr.GetOrdinal("LastNumFiles");
                int rj_LastNumScanned = rdr.GetOrdinal("LastNumScanned");
                int rj_LastBytesPerSecond = rdr.GetOrdinal("LastBytesPerSecond");
                int rj_RetryFileCount = rdr.GetOrdinal("RetryFileCount");
                int rj_RetryFileWait = rdr.GetOrdinal("RetryFileWait");
                int rj_PriorityId = rdr.GetOrdinal("PriorityId");
                int rj_Compression = rdr.GetOrdinal("Compression");
                int rj_Encryption = rdr.GetOrdinal("Encryption");
                int rj_MaxDeletesWarning = rdr.GetOrdinal("MaxDeletesWarning");
                int rj_MaxDeletesCancel = rdr.GetOrdinal("MaxDeletesCancel");
                int rj_ScanSecurDate = rdr.GetOrdinal("ScanSecurDate");
                int rj_NextSecurityId = rdr.GetOrdinal("NextSecurityId");
                int rj_LastCompleted = rdr.GetOrdinal("LastCompleted");
                int rj_LastFullScanDate = rdr.GetOrdinal("LastFullScanDate");
                int rj_LastFullScanFiles = rdr.GetOrdinal("LastFullScanFiles");
                int rj_LastFullScanDuration = rdr.GetOrdinal("LastFullScanDuration");
                int rj_IsEndpointJob = rdr.GetOrdinal("IsEndpointJob");
                int rj_Flags = rdr.GetOrdinal("Flags");
                int rj_AlterDate = rdr.GetOrdinal("AlterDate");
                int rj_AlterUser = rdr.GetOrdinal("AlterUser");

                // Each row becomes one RuleSet unless it is skipped; skipped relation ids are
                // remembered so ConvertV9RootPaths can drop their root paths.
                while (rdr.Read())
                {
                    this.Copy_TestCancel(100);

                    // RelationId, RelationName, Flags, DesktopFolderId and IsEndpointJob are read
                    // with no DBNull check, so these columns must be non-NULL or the whole
                    // conversion aborts through the catch block.
                    int OldRelationId = rdr.GetInt32(rj_RelationId);

                    string RelationName = rdr.GetString(rj_RelationName);
                    int BcFlags = rdr.GetInt32(rj_Flags);

                    int DesktopFolderId = rdr.GetInt32(rj_DesktopFolderId);

                    bool IsEndpointJob = rdr.GetBoolean(rj_IsEndpointJob);

                    // Either SQL bit alone is enough; for example a row whose Flags has only
                    // isSQLRestore set takes this skip branch.
                    if ((BcFlags & (int)JobDefinitionFlags.isSQLRestore) != 0 ||
                        (BcFlags & (int)JobDefinitionFlags.isSQLProtection) != 0)
                    {
                        string msg = string.Format("Skipping SQL Protection or Restore job. Name={0}", RelationName);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        this.SetStatusMessage(msg);

                        // Adding the id before continue is what keeps this relation's root paths
                        // out of ConvertV9RootPaths.
                        this.m_SkippedRelations.Add(OldRelationId);
                        continue; //skip these job types
                    }

                    // A new context is opened per relation; the query yields true for each
                    // RelationRules row of this relation whose Method is MethodChoices.never, so
                    // FirstOrDefault gives true when at least one exists and false when none do.
                    using (SyncSQLDBLib.SureSyncEntities entities = Globals.g_Sync9DBAccess.CreateDBContext(IsolationLevel.ReadCommitted, 0, false))
                    {
                        var existingRuleXX = entities.RelationRules.Where(r => r.RelationId == OldRelationId && r.Method == (int)MethodChoices.never).Select(r => true);

                        if (existingRuleXX.FirstOrDefault<bool>())
                        {
                            string msg = string.Format("Skipping job with a Compare Rule. Name={0}", RelationName);
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(msg, true, true);
                            }
                            this.SetStatusMessage(msg);

                            this.m_SkippedRelations.Add(OldRelationId);
                            continue;
                        }
                    }

                    // The new RuleSet gets a fresh Guid; the old integer RelationId survives only
                    // as its key in m_MigratedRelationRoots.
                    RuleSet targetRelRoot = new RuleSet();
                    targetRelRoot.RuleSetId = Guid.NewGuid();
                    targetRelRoot.RuleSetName = RelationName;

                    targetRelRoot.RuleSetDesc = "";

                    // RelationDesc is the only column checked for DBNull here; a NULL description
                    // keeps the empty string.
                    if (!rdr.IsDBNull(rj_RelationDesc))
                        targetRelRoot.RuleSetDesc = rdr.GetString(rj_RelationDesc);

                    targetRelRoot.AlterDate = DateTime.UtcNow;
                    targetRelRoot.AlterUser = "Upgrade";
                    targetRelRoot.AlterHubId = 0;
                    targetRelRoot.PriorityAdjust = 0;
                    targetRelRoot.ScheduleId = Guid.Empty;
                    // Flags start as enabled and hub-used, then each v9 job bit is copied to its
                    // RuleSetFlags counterpart; for example a job with isBackup and isCompressed
                    // ends with isEnabled, isHubUsed, isBackup and compressFiles.
                    targetRelRoot.Flags = (int)(RuleSetFlags.isEnabled | RuleSetFlags.isHubUsed);

                    if ((BcFlags & (int)JobDefinitionFlags.isBackup) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.isBackup;
                    if ((BcFlags & (int)JobDefinitionFlags.isSyncronizeRenamed) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.skipOnFilterChange;
                    if ((BcFlags & (int)JobDefinitionFlags.checkOpenFiles) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.checkOpenFiles;
                    if ((BcFlags & (int)JobDefinitionFlags.holdFiles) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.holdFiles;
                    if ((BcFlags & (int)JobDefinitionFlags.isSourceFileRetention) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.sourceFileRetention;
                    if ((BcFlags & (int)JobDefinitionFlags.isServerSync) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.onlyRunOnSync;
                    if ((BcFlags & (int)JobDefinitionFlags.isEncrypted) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.encryptFiles;
                    if ((BcFlags & (int)JobDefinitionFlags.isCompressed) != 0)
                        targetRelRoot.Flags |= (int)RuleSetFlags.compressFiles;

                    // 100 is the sequence kept when the relation has no JobDefinition; otherwise
                    // the JobStep of the first definition replaces it.
                    targetRelRoot.RuleSetSeq = 100;
                    targetRelRoot.DesktopFolderId = Guid.Empty;

                    // A relation may appear in several JobDefinitions; only the first one in list
                    // order, with no ordering applied to the query, supplies the step, the
                    // schedule and the folder.
                    var existingJobs = oldJobs.Where(j => j.RelationId == OldRelationId).ToList();
                    SyncSQLDBLib.Schedule existingSchedule = null;

                    if (existingJobs.Count > 0)
                    {
                        var oldJobDef = existingJobs[0];

                        existingSchedule = oldSchedules.Where(fn => fn.ScheduleId == oldJobDef.ScheduleId).FirstOrDefault();
                        targetRelRoot.RuleSetSeq = oldJobDef.JobStep;

                        DesktopFolder dFolder = null;

                        // When the schedule was turned into a desktop folder earlier, the job goes
                        // into that folder. A schedule that is missing, or has no migrated folder,
                        // is only logged and leaves DesktopFolderId empty for the fallback below.
                        if (existingSchedule != null && this.m_DesktopFoldersFromSchedules.TryGetValue(existingSchedule.ScheduleId, out dFolder))
                        {
                            targetRelRoot.DesktopFolderId = dFolder.DesktopFolderId;
                            targetRelRoot.ScheduleId = Guid.Empty; //monitors and schedules are assigned through a folder. Do not assign schedule to job.
                        }
                        else
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(String.Format("Failed to find DesktopFolder for ScheduleId={0:n0}", oldJobDef.ScheduleId), true, true);
                            }
                        }
                    }

                    // Reached by relations with no JobDefinition and by those whose schedule has
                    // no migrated folder.
                    if (targetRelRoot.DesktopFolderId == Guid.Empty)
                    {
                        Dictionary<JobFolderTypes, DesktopFolder> upgradedStructure = null;

                        //find an existing upgraded structure
                        if (!this.m_MigratedDesktopFolders.TryGetValue(DesktopFolderId, out upgradedStructure))
                        {
                            // When the old DesktopFolderId was not migrated, the shared default
                            // structure is used, so a StandAlone folder added to it below is
                            // reused by every later job that falls back to it.
                            upgradedStructure = this.m_DefaultDesktopFolderList;
                        }

                        DesktopFolder jobsFolder = null;
                        // The StandAlone jobs folder is made at most once per structure because it
                        // is added to the dictionary; building it needs a Root entry, whose
                        // indexer throws KeyNotFoundException if absent. A root folder named
                        // "Sales" gives "Sales: Jobs".
                        if (!upgradedStructure.TryGetValue(JobFolderTypes.StandAlone, out jobsFolder))
                        {
                            jobsFolder = new DesktopFolder();
                            jobsFolder.AlterDate = DateTime.UtcNow;
                            jobsFolder.AlterUser = "Upgrade";
                            jobsFolder.DesktopFolderId = Guid.NewGuid();
                            jobsFolder.Flags = (int)DesktopFolderFlags.isSaveResetRelations;
                            jobsFolder.FolderDescription = "";
                            jobsFolder.FolderName = upgradedStructure[JobFolderTypes.Root].FolderName + ": Jobs";
                            jobsFolder.ParentFolderId = upgradedStructure[JobFolderTypes.Root].DesktopFolderId; ;
                            jobsFolder.ScheduleId = Guid.Empty;
                            upgradedStructure.Add(JobFolderTypes.StandAlone, jobsFolder);

                            // The security of the old desktop folder is carried onto the newly
                            // created jobs folder, passed in the folder position with no rule set.
                            this.ConvertV9SecurityForANode(DesktopFolderId, 0, 0, MFTEnums.DesktopRootNodeTypes.undefined,
                                                                jobsFolder.DesktopFolderId, Guid.Empty, 0, Guid.Empty, Guid.Empty);
                        }

                        // Jobs placed here have no folder schedule to inherit, so they get the
                        // manual-start schedule directly and isProtectDisabled.
                        targetRelRoot.DesktopFolderId = jobsFolder.DesktopFolderId;
                        targetRelRoot.ScheduleId = Globals.g_ManualStartSchedule.ScheduleId;
                        targetRelRoot.Flags |= (int)RuleSetFlags.isProtectDisabled;
                    }

                    // Only a warning: with two or more definitions the first one's schedule drives
                    // the logging bits below, and a schedule that was not found is shown as
                    // "Unknown".
                    if (existingJobs.Count > 1)
                    {
                        string scheduleName = "Unknown";
                        if (existingSchedule != null)
                        {
                            scheduleName = existingSchedule.ScheduleName;
                        }
                        string msg = $"Job '{RelationName}' is used in more than one monitor or schedule. Schedule/Monitor '{scheduleName}' will be used to set tracing in New Job '{targetRelRoot.RuleSetName}'. " +
                                      "Double check the logging settings. ";
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }

                        this.SetStatusMessage(msg);
                    }

                    // Schedule logging bits map onto Flags2, except SaveReadonlyForward, which
                    // sets saveRollRoForward in Flags. With no definition or no schedule, Flags2
                    // keeps the value a new RuleSet starts with.
                    if (existingJobs.Count > 0 && existingSchedule != null)
                    {
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.Debug) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.debugLogging;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.LogMissing) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.logReadOnlyLastSeenOnly;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.LogSummary) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.logDetailChanges;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.LogActivity) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.logScanDetailChanges;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.LogFilteredItems) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.logFullFilteredItems;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.ShortLog) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.logScansMinimal;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.LogReadonlyItems) != 0)
                            targetRelRoot.Flags2 |= (int)RuleSetFlags2.luaReadOnlyItemActivity;
                        if ((existingSchedule.Flags & (int)SureSyncEnums.SchedulesFlags.SaveReadonlyForward) != 0)
                            targetRelRoot.Flags |= (int)RuleSetFlags.saveRollRoForward;
                    }

                    // Every converted job is stored with IsEnabled false.
                    targetRelRoot.IsEnabled = false;

                    // ConvertV9RootPaths finds jobs by the old RelationId in this map, so this
                    // method has to finish first.
                    this.m_MigratedRelationRoots.Add(OldRelationId, targetRelRoot);

                    // Security is converted again, this time for the relation itself and aimed at
                    // the new RuleSetId rather than a folder.
                    this.ConvertV9SecurityForANode(DesktopFolderId, OldRelationId, 0, MFTEnums.DesktopRootNodeTypes.undefined,
                                                          Guid.Empty, targetRelRoot.RuleSetId, 0, Guid.Empty, Guid.Empty);

                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg(String.Format("Converted RelationId={0:n0} to RuleSetId={1} for {2}",
                                                            OldRelationId, targetRelRoot.RuleSetId, RelationName), true, true);
                    }
                }

                // Closing and nulling on success makes the check in finally skip a second Close.
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }

                // m_RecCount is what gets reported as the number of converted jobs.
                this.SetStatusMessage(String.Format("Converted {0:n0} SureSync jobs.", m_RecCount));
            }
            catch (Exception ex)
            {
                // The error is attached for logging and rethrown with throw, keeping the original
                // stack trace; finally still runs.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Reader, command and connection are released in that order, each only if it was
                // created.
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (ssdb != null)
                {
                    ssdb.Dispose();
                    ssdb = null;
                }

                // SPIExit runs last, after the database objects are released, also when an
                // exception is propagating.
                cSPI.SPIExit(enterId);
            }
        }


        //*****************************************************************************
        //*****************************************************************************
        //*****************************************************************************
        private void ConvertV9RootPaths()
        {
            int enterId = 0;
            DbDataReader rdr = null;
            // Same resource pattern as ConvertV9RelationJobs: created before the try and released
            // in finally.
            SqlConnection ssdb = new SqlConnection(SyncSQLDBLib.SyncSQLDB.DBProviderConnectionString);
            SqlCommand cmd = null;

            try
            {
                enterId = cSPI.SPIEnter("MainWindow.ConvertV9RootPaths");
                this.BusyTaskMessage = "Converting RootPaths...";
                this.Copy_ResetCounter();

                List<SyncSQLDBLib.JobDefinition> oldJobDef = null;

                using (SyncSQLDBLib.SureSyncEntities entities = Globals.g_Sync9DBAccess.CreateDBContext(IsolationLevel.ReadCommitted, 0, false))
                {
                    oldJobDef = entities.JobDefinitions
                                        .Select(s => s)
                                        .ToList<SyncSQLDBLib.JobDefinition>();


                }

                int checkInterval = 100; // check for cancel every 100 recs

                ssdb.Open();
                cmd = new SqlCommand("SELECT * from RootPaths", ssdb);
                cmd.CommandTimeout = 300;  //in seconds. Default is 30 sec.
                rdr = cmd.ExecuteReader();

                // Ordinals are looked up once; a missing column throws here, before any row is
                // processed.
                int rp_RootPathId = rdr.GetOrdinal("RootPathId");
                int rp_RelationId = rdr.GetOrdinal("RelationId");
                int rp_Path = rdr.GetOrdinal("Path");
                int rp_SQLInstance = rdr.GetOrdinal("SQLInstance");
                int rp_SQLDatabase = rdr.GetOrdinal("SQLDatabase");
                int rp_FTPRegister1 = rdr.GetOrdinal("FtpRegister1");
                int rp_FTPRegister2 = rdr.GetOrdinal("FtpRegister2");
                int rp_LastVolumeSerial = rdr.GetOrdinal("LastVolumeSerial");
                int rp_LastVolumeName = rdr.GetOrdinal("LastVolumeName");
                int rp_EnableMonitoring = rdr.GetOrdinal("EnableMonitoring");
                int rp_FtpProfileID = rdr.GetOrdinal("FtpProfileID");
                int rp_AgentId = rdr.GetOrdinal("AgentId");
                int rp_ServerId = rdr.GetOrdinal("ServerId");
                int rp_DateChecked = rdr.GetOrdinal("DateChecked");
                int rp_Security = rdr.GetOrdinal("Security");
                int rp_ZoneAdj = rdr.GetOrdinal("ZoneAdj");
                int rp_IsSource = rdr.GetOrdinal("IsSource");
                int rp_IsBackupRoot = rdr.GetOrdinal("IsBackupRoot");
                int rp_PriorityAdjust = rdr.GetOrdinal("PriorityAdjust");
                int rp_BackupRootPathId = rdr.GetOrdinal("BackupRootPathId");
                int rp_AlertDefnId = rdr.GetOrdinal("AlertDefnId");
                int rp_AlertFilter = rdr.GetOrdinal("AlertFilter");
                int rp_BackupRetention = rdr.GetOrdinal("BackupRetention");
                int rp_LastBackupPurgeDate = rdr.GetOrdinal("LastBackupPurgeDate");
                int rp_StorageType = rdr.GetOrdinal("StorageType");
                int rp_AltRootPath = rdr.GetOrdinal("AltRootPath");
                int rp_Flags = rdr.GetOrdinal("Flags");
                int rp_AlterDate = rdr.GetOrdinal("AlterDate");
                int rp_AlterUser = rdr.GetOrdinal("AlterUser");

                // Each RootPaths row is converted or skipped; the skip checks run in a fixed
                // order: skipped relation, SQL protection flag, missing converted job, unresolved
                // storage account, unresolved agent, then missing volume.
                while (rdr.Read())
                {
                    this.Copy_TestCancel(checkInterval);

                    // Flags, RelationId, RootPathId and the other columns below are read without
                    // DBNull checks, so they must hold values.
                    int BcFlags = rdr.GetInt32(rp_Flags);

                    int OldRelationId = rdr.GetInt32(rp_RelationId);
                    Guid OldRootPathId = rdr.GetGuid(rp_RootPathId);

                    // Relies on m_SkippedRelations from ConvertV9RelationJobs; such rows are
                    // dropped without any log or status message.
                    if (this.m_SkippedRelations.Contains(OldRelationId))
                        continue;  //If the relation was not converted, do not convert the root path


                    bool IsBackupRoot = rdr.GetBoolean(rp_IsBackupRoot);

                    // SQL protection root paths are skipped with a log entry only, even when their
                    // relation was converted.
                    if ((BcFlags & (int)RootpathFlags.isSqlProtection) != 0)
                    {
                        string msg = string.Format("Skipping root path for SQL Protection. RelationId={0}, RootPathId={1}, Flags={2}",
                                                   OldRelationId, OldRootPathId, BcFlags);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        continue;
                    }

                    var targetRootPath = new RootPath();

                    RuleSet existingJob = null;

                    // A relation that is neither skipped nor in this map has no converted job, so
                    // its root path is logged and skipped.
                    if (!this.m_MigratedRelationRoots.TryGetValue(OldRelationId, out existingJob))
                    {
                        string msg = String.Format("Could not find the converted Job for RelationId={0}.  Root path skipped.", OldRelationId);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }

                        this.SetStatusMessage(msg);

                        continue;
                    }

                    // The v9 RootPathId Guid is kept as the new id, so a BackupRootPathId copied
                    // from another row still matches that row's id.
                    targetRootPath.RootPathId = OldRootPathId;
                    targetRootPath.RuleSetId = existingJob.RuleSetId;

                    targetRootPath.FileId = -1;
                    targetRootPath.IsEnabled = true;
                    targetRootPath.AlterDate = DateTime.UtcNow;
                    targetRootPath.AlterUser = "Upgrade";
                    targetRootPath.AlterHubId = 0;
                    targetRootPath.LastBackupPurgeDate = SPIBase.DBDateZero;

                    targetRootPath.IsSource = rdr.GetBoolean(rp_IsSource);

                    targetRootPath.Path = rdr.GetString(rp_Path);

                    string driveShare = "";
                    // The path is parsed up front; its Directory, FileNameAndExt and drive or
                    // share are used only for non-FTP paths.
                    MELRADEXPathInfo spi = new MELRADEXPathInfo(targetRootPath.Path, false, false, 0, false, 0, "");
                    // Any path starting with "ftp" in any letter case counts as FTP and sets the
                    // storage type to ftp instead of local.
                    bool isFTP = targetRootPath.Path.StartsWith("ftp", StringComparison.InvariantCultureIgnoreCase);

                    targetRootPath.StorageType = (short)MFTEnums.StorageTypes.local;

                    if (isFTP)
                        targetRootPath.StorageType = (short)MFTEnums.StorageTypes.ftp;

                    // OldServerId is read from the AgentId column and OldAgentId from the ServerId
                    // column; the first resolves to targetStorageAct and the second to
                    // targetAgent.
                    int OldServerId = rdr.GetInt32(rp_AgentId);
                    int OldAgentId = rdr.GetInt32(rp_ServerId);

                    Server targetStorageAct = null;
                    Server targetAgent = null;

                    // The storage account is resolved in order from the hub's old id, then 0, then
                    // m_MigratedServers; an id matching none skips the root path. For example
                    // OldServerId 0 resolves to g_Hubserver and logs the change.
                    if (OldServerId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        //no need to lookup the upgraded object. It is in memory.  ServerId not changed on upgrade of this type.
                        targetStorageAct = Globals.g_Hubserver;
                    }
                    else if (OldServerId == 0)
                    {
                        //This allowed in SureSync 9 to mean locally visible
                        targetStorageAct = Globals.g_Hubserver;

                        string msg = string.Format("Local agent reference for root path {0} was changed to reference {1}",
                                                         targetRootPath.Path, targetStorageAct.ServerName);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        this.SetStatusMessage(msg);
                    }
                    else if (!m_MigratedServers.TryGetValue(OldServerId, out targetStorageAct))
                    {
                        string msg = String.Format("Could not find the Agent for root path {0}, AgentId={1}.  Root path skipped.",
                                                    targetRootPath.Path, OldServerId);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }

                        this.SetStatusMessage(msg);

                        continue;
                    }
                
                    // The agent is resolved in order from the storage account's id, 0, the hub's
                    // old id, then m_MigratedServers. Because equality is tested first, when both
                    // ids are the hub's old id the agent is the hub server and nothing is logged.
                    if (OldServerId == OldAgentId)
                    {
                        targetAgent = targetStorageAct;
                    }
                    else if (OldAgentId == 0)
                    {
                        //This allowed in SureSync 9 to mean locally visible
                        targetAgent = targetStorageAct;
                    }
                    else if (OldAgentId == Globals.g_OldServerIdOfNewHubServer)
                    {
                        //no need to lookup the upgraded object. It is in memory.   ServerId not changed on upgrade of this type.
                        targetAgent = Globals.g_Hubserver;

                        string msg = string.Format("Local machine reference for root path {0} was changed to reference {1}",
                                                     targetRootPath.Path, targetAgent.ServerName);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }
                        this.SetStatusMessage(msg);
                    }
                    else if (!m_MigratedServers.TryGetValue(OldAgentId, out targetAgent))
                    {
                        string msg = String.Format("Could not find the Server for root path {0}, AgentId={1}.  Root path skipped.",
                                                   targetRootPath.Path, OldAgentId);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }

                        this.SetStatusMessage(msg);

                        continue;
                    }

                    // Local and UNC paths are rebuilt from the parsed directory and name, and
                    // their drive or share feeds the volume lookup; FTP paths keep driveShare
                    // empty.
                    if (!isFTP)
                    {
                        targetRootPath.Path = cSPI.SPI_BackslashAtEnd(spi.Directory + spi.FileNameAndExt);
                        driveShare = spi.DriveOrShare(false);
                    }
                    else
                    {
                        //like: ftp://<IPOrName>/DirName/NextDir

                        int n = targetRootPath.Path.IndexOf("/", 6);
                        if (n == -1)
                        {
                            string profile = targetRootPath.Path.Substring(6); // after ftp://
                            targetRootPath.Path = @"\";
                        }
                        else
                        {
                            string profile = targetRootPath.Path.Substring(6, n - 6); // after ftp://   up to the first /
                            targetRootPath.Path = targetRootPath.Path.Substring(n); //copy from after the first //
                            targetRootPath.Path = targetRootPath.Path.Replace(@"/", @"\"); //backslashes only in UNC paths
                        }

                        driveShare = "";

                        // Both branches end in SPI_BackslashAtEnd; the else branch also prefixes a
                        // backslash so each FTP path starts with one.
                        if (targetRootPath.Path.StartsWith(@"\"))
                            targetRootPath.Path = cSPI.SPI_BackslashAtEnd(targetRootPath.Path);
                        else
                            targetRootPath.Path = @"\" + cSPI.SPI_BackslashAtEnd(targetRootPath.Path);
                    }



                    int ftpProfileId = rdr.GetInt32(rp_FtpProfileID);

                    FtpProfile migratedFtpProfile = null;

                    // The root path's own FtpRegister fields are always empty; the row's register
                    // values, passed through UpgradeTranslations, go only onto a Server object
                    // below.
                    targetRootPath.FtpRegister1 = "";
                    targetRootPath.FtpRegister2 = "";
                    if (ftpProfileId != 0)
                    {
                        // An unmapped profile is only logged; migratedFtpProfile stays null, the
                        // server changes below are skipped, and the root path is still converted.
                        if (!m_MigratedFtpProfiles.TryGetValue(ftpProfileId, out migratedFtpProfile))
                        {
                            string msg = String.Format("Could not find FTP profile for root path {0}, ProfileId={1}.  Value not set in storage account.",
                                                       targetRootPath.Path, ftpProfileId);
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(msg, true, true);
                            }
                            this.SetStatusMessage(msg);
                        }

                        Server targetSA = null;

                        // Profile settings are applied only when the resolved agent server has the
                        // ftp storage type.
                        if (targetAgent.StorageType == (int)MFTEnums.StorageTypes.ftp)
                            targetSA = targetAgent;

                        if (targetSA != null && migratedFtpProfile != null)
                        {
                            // A server with no profile yet takes this one and fills its registers
                            // from the row when either is empty; the Server object is shared
                            // through m_MigratedServers, so later root paths on it see the profile
                            // already set.
                            if (targetSA.FtpProfileId == Guid.Empty)
                            {
                                targetSA.FtpProfileId = migratedFtpProfile.FtpProfileId;
                                if (String.IsNullOrEmpty(targetSA.AgentReg1) || String.IsNullOrEmpty(targetSA.AgentReg2))
                                {
                                    targetSA.AgentReg1 = UpgradeTranslations(rdr.GetString(rp_FTPRegister1), 1);
                                    targetSA.AgentReg2 = UpgradeTranslations(rdr.GetString(rp_FTPRegister2), 2);
                                }
                            }
                            else if (targetSA.FtpProfileId != migratedFtpProfile.FtpProfileId)
                            {
                                //look for an existing Storage Act to accommodate a different FTP profile with the same ServerName hosting the same FTP Root
                                var existingFtpStorageAct = this.m_MigratedServers.Values.Where(fn => fn.StorageAccessName.ToUpper() == targetSA.StorageAccessName.ToUpper() &&
                                                                                                        fn.FtpProfileId == migratedFtpProfile.FtpProfileId).FirstOrDefault();

                                // A server already bound to another profile cannot take this one,
                                // so all migrated servers are searched for the same
                                // StorageAccessName, compared in upper case, with this profile id;
                                // a match replaces targetAgent.
                                if (existingFtpStorageAct == null)
                                {
                                    //clone the storage account so it can accommodate the other FTP profile
                                    var newFtpStorageAct = targetSA.Clone();

                                    // The clone gets a new ServerId from HubManager.GetNewServerId
                                    // inside a newly opened MFT entities wrapper.
                                    using (MFTEntitiesWrapper entities = Globals.g_cMFTDb.CreateMftEntitiesWrapper(IsolationLevel.ReadCommitted, false))
                                    {
                                        MftEntities mftDb = entities.MFTEntities;
                                        var hubId = Globals.g_cMFTDb.HubId;
                                        newFtpStorageAct.ServerId = HubManager.GetNewServerId();
                                    }

                                    // The clone is bound to the new profile and renamed after it,
                                    // so a server "Files" with profile "Backup" becomes "Files
                                    // Backup"; it replaces targetAgent for this root path while
                                    // targetStorageAct stays the original.
                                    newFtpStorageAct.FtpProfileId = migratedFtpProfile.FtpProfileId;
                                    newFtpStorageAct.ServerName = newFtpStorageAct.ServerName + " " + migratedFtpProfile.ProfileName;
                                    targetAgent = newFtpStorageAct;

                                    newFtpStorageAct.AgentReg1 = UpgradeTranslations(rdr.GetString(rp_FTPRegister1), 1);
                                    newFtpStorageAct.AgentReg2 = UpgradeTranslations(rdr.GetString(rp_FTPRegister2), 2);

                                    // The key is decremented after each add so every clone gets
                                    // its own key, and the search above finds the clone for later
                                    // root paths with the same name and profile.
                                    this.m_MigratedServers.Add(ConvertV9RootPaths_NextStorageAcctId, newFtpStorageAct);
                                    --ConvertV9RootPaths_NextStorageAcctId;
                                }
                                else
                                {
                                    targetAgent = existingFtpStorageAct;
                                }
                            }
                        }
                    }

                    // Need to tie upgraded Volume information together to map to the RootFolder.
                    // The volume information is complicated because SerialNumber was 0 for any local volume in v9,
                    // so the relationship to the upgraded volume is not direct.

                    int volumeId = 0;

                    // Volumes are matched on the drive or share, storage account id, agent id and
                    // the storage type computed above; failure skips the root path.
                    if (!FindOrCreateVolume( driveShare, targetStorageAct.ServerId, targetAgent.ServerId, (MFTEnums.StorageTypes)targetRootPath.StorageType, ref volumeId))
                    {
                        string msg = String.Format("Could not find Volume for root path {0}, ServerId={1}\\{2}.  Root path skipped",
                                                    targetRootPath.Path, targetAgent.ServerId, targetAgent.ServerName);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(msg, true, true);
                        }

                        this.SetStatusMessage(msg);

                        continue;
                    }

                    targetRootPath.VolumeId = volumeId;

                    // Every root path starts locked and with isLastRunOpInSourceScope, then gains
                    // one RootPathFlags bit per BaseCamp bit set in the v9 Flags;
                    // RootpathFlagsRootFilter maps to noSubDirRecursion, and
                    // RootpathIsBackupDestination sets IsDestination instead of a flag.
                    targetRootPath.Flags = (int)(RootPathFlags.isLocked | RootPathFlags.isLastRunOpInSourceScope);

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsIncludeSubdirs) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.subDirsAreIncluded;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsIncludeFiles) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.filesAreIncluded;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsCheckForOpenFiles) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.checkOpenFiles;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsIsMissing) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.isMissing;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsPassive) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.isPassive;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsRootFilter) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.noSubDirRecursion;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsUseReplica) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.useReplica;

                    if ((BcFlags & (int)BaseCamp.RootpathFlagsHoldFiles) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.holdFiles;

                    if ((BcFlags & (int)BaseCamp.RootpathIsDataReplicated) != 0)
                        targetRootPath.Flags |= (int)RootPathFlags.isDataReplicated;

                    if ((BcFlags & (int)BaseCamp.RootpathIsBackupDestination) != 0)
                        targetRootPath.IsDestination = true;

                    // Example: a local path where agent and storage account are the same hub
                    // server gets no flag, but "\\srv\share\" on that same server does, because of
                    // the UNC prefix.
                    if (targetAgent.ServerId != targetStorageAct.ServerId || targetStorageAct.StorageType != (int)MFTEnums.StorageTypes.local ||
                        targetRootPath.Path.StartsWith(@"\\"))
                    {
                        //backup roots for SQL restores are often UNC with the same resolved server because the source for the DB restore is a mapped share.
                        //This means that the cl app cannot properly identify the SQL Instance to use for tracking and FS Restore on a SQL protection job.
                        //If such a path was detected in v990 FH, we cannot set the ServerId in the MssInstance table.  Since the SQL cl app uses
                        //The ServerId to decide whether to track the SQL database or translate the path to a UNC accessible by the protection Agent, 
                        //we set the EndpointAccess flag and clear the ServerId.  The SQL out ot path translation will take care of supplying the ServerId 
                        //for the storage account when the database is outside the SQL protection job configuration.

                        targetRootPath.Flags |= (int)RootPathFlags.isEndpointUploadAccess;
                    }




                    // The following columns are copied as stored; the StorageType read from the
                    // row replaces the local or ftp value, which was used only for the volume
                    // lookup.
                    targetRootPath.IsBackupRoot = rdr.GetBoolean(rp_IsBackupRoot);

                    targetRootPath.PriorityAdjust = rdr.GetInt16(rp_PriorityAdjust);
                    targetRootPath.BackupRootPathId = rdr.GetGuid(rp_BackupRootPathId);

                    Guid mssInstanceId = rdr.GetGuid(rp_AlertDefnId); //now an MssId

                    targetRootPath.BackupRetention = rdr.GetInt32(rp_BackupRetention);
                    targetRootPath.LastBackupPurgeDate = rdr.GetDateTime(rp_LastBackupPurgeDate);

                    targetRootPath.StorageType = rdr.GetInt16(rp_StorageType);
                    targetRootPath.AltRootPath = rdr.GetString(rp_AltRootPath);

                    targetRootPath.ScheduleId = Guid.Empty;
                    targetRootPath.IntervalSetId = Guid.Empty;
                    targetRootPath.LastStopped = SPIBase.DBDateZero;
                    targetRootPath.LastRootScanDate = SPIBase.DBDateZero;

                    // Converted root paths are keyed by their kept v9 RootPathId.
                    this.m_MigratedV9RootPaths.Add(targetRootPath.RootPathId, targetRootPath);
                }

                // Closing and nulling on success makes the check in finally skip a second Close.
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }

                // m_RecCount is what gets reported as the number of converted root paths.
                this.SetStatusMessage(String.Format("Converted {0:n0} Root Paths.", m_RecCount));
            }
            catch (Exception ex)
            {
                // The error is attached for logging and rethrown with throw, keeping the stack
                // trace; finally still releases the resources.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Reader, command and connection are released in that order, each only if it was
                // created.
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (ssdb != null)
                {
                    ssdb.Dispose();
                    ssdb = null;
                }

                // SPIExit closes the SPIEnter scope last, whether the method returns or throws.
                cSPI.SPIExit(enterId);
            }
        }
        //*****************************************************************************
        //*****************************************************************************
        //*****************************************************************************
    }
}
