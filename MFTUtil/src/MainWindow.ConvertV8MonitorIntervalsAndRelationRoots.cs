/*
 * Migrates monitor intervals and relation roots from an older source database into in-memory
 * objects of the new model. Each method reads a whole source table with a data reader, checks that
 * the expected columns exist for m_SourceDBVersion, and builds new objects with fresh Guids. It
 * files them in dictionaries keyed by the old integer ids. Both methods reload the Schedules table
 * into Globals.cSyncDBAccess and use it to name interval sets and to find a job's old schedule.
 * ConvertV8RelationRoots also needs the desktop folder maps to be filled before it runs, records
 * skipped jobs in m_SkippedRelations, and converts relation-level security for each job it keeps.
 */
using MFTDbHubLib;
using Microsoft.VisualBasic;
using MFTObjSecurityLib;
using IxlaLia;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using MFTCommonLib;
using VelvaTec;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using static SPIBaseSource;
using DBTables = SyncDBLib.DBTables;
using MFTEnums = SPIStdEnumLib.MFTEnums;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;

namespace MFTUtil
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one Interval per MonitorIntervals row and one IntervalSet per distinct old
        /// ScheduleId. When a row has a non-zero FilterFileSize it also builds an
        /// IntervalSizeFilter. Results go into m_MigratedIntervals, m_MigratedIntervalSets and
        /// m_MigratedIntervalSizeFilters.
        /// </summary>
        private void ConvertV8MonitorIntervals()
        {
            // Added to manage object lifetimes
            int lRefSpi = 0;
            // Held outside the try so that the finally block can close the reader if reading
            // throws partway through.
            DbDataReader ocreader = null;
            try
            {
                // Paired with cSPI.SPIExit in the finally block, so the exit runs on both the
                // normal and the exception path.
                lRefSpi = cSPI.SPIEnter("MainWindow.ConvertV8MonitorIntervals");
                BusyTaskMessage = "Converting MonitorIntervals...";

                // Restarts the progress counting before this table's loop calls Copy_TestCancel
                // for each row.
                Copy_ResetCounter();

                // Get schedules to we can make sure we don't bring in any "orphaned" monitor intervals.
                Globals.cSyncDBAccess.Tables.Schedules.Clear();
                // Clears and refills the Schedules table, so each row's old ScheduleId can be
                // matched to a schedule name further down.
                Globals.cSyncDBAccess.DataAdapterInit(Globals.cSyncDBAccess.Tables.Schedules, true, false);
                int lRecs = 0;
                Globals.cSyncDBAccess.DataAdapterFill(Globals.cSyncDBAccess.Tables.Schedules, false, ref lRecs);


                // Delete the orphaned data in the source db.
                if (m_SourceDBVersion < 70)
                {
                    // Receives the number of rows the delete removed, so the log line is written
                    // only when something was actually deleted.
                    int lCount = 0;
                    if (Globals.cAdoNet.IsSqlServer)
                    {
                        // The SQL Server branch uses T-SQL delete syntax, while the OleDb branch
                        // below uses the Access form "Delete * from".
                        lCount = new SqlCommand("Delete MonitorIntervals where ScheduleId not in (Select ScheduleId from Schedules)", Globals.cAdoNet.SQLDBConnection).ExecuteNonQuery();
                    }
                    else
                    {
                        lCount = new OleDbCommand("Delete * from MonitorIntervals where ScheduleId not in (Select ScheduleId from Schedules)", Globals.cAdoNet.OleDBConnection).ExecuteNonQuery();
                    }

                    // No log entry is written when nothing was deleted.
                    if (lCount > 0)
                    {
                        string lMsg = string.Format("Deleted {0:n0} orphaned MonitorIntervals records due to ScheduleId.", lCount);
                        cSPI.cSPILog.InsertMsg(lMsg, true);
                    }
                }

                // Read as much as we can without regard to version (columns may or may not exist).
                var lOpenAlready = default(bool);
                // Makes sure the source connection is open before the reader command runs.
                Globals.cAdoNet.OpenDatabase("", ref lOpenAlready);
                string lCmd = "SELECT * from MonitorIntervals";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    // A 300-second timeout allows large MonitorIntervals tables to be read.
                    ocreader = new SqlCommand(lCmd, Globals.cAdoNet.SQLDBConnection) { CommandTimeout = 300 }.ExecuteReader();
                }
                else
                {
                    ocreader = new OleDbCommand(lCmd, Globals.cAdoNet.OleDBConnection) { CommandTimeout = 300 }.ExecuteReader();
                }

                // Each GetOrdinal call throws if its column is missing, so a source without these
                // columns stops the conversion before any row is read.
                int lordInterval = ocreader.GetOrdinal("IntervalId");
                int lordPriority = ocreader.GetOrdinal("PriorityId");
                int lordSchedule = ocreader.GetOrdinal("ScheduleId");
                int lordWeekdays = ocreader.GetOrdinal("Weekdays");
                int lordSizeFilter = ocreader.GetOrdinal("FilterFileSize");
                int lordFlags = ocreader.GetOrdinal("Flags");
                int lordStart = ocreader.GetOrdinal("StartTime");
                int lordEnd = ocreader.GetOrdinal("EndTime");

                // New in 50
                if (m_SourceDBVersion >= 50)
                {
                    // Versions 50 to 79 name the audit columns LastAlterDate/LastAlterUser, and 80
                    // and above use AlterDate/AlterUser. The ordinals are discarded, so these
                    // calls only confirm the columns exist.
                    if (m_SourceDBVersion < 80)
                    {
                        ocreader.GetOrdinal("LastAlterDate");
                        ocreader.GetOrdinal("LastAlterUser");
                    }
                    else
                    {
                        ocreader.GetOrdinal("AlterDate");
                        ocreader.GetOrdinal("AlterUser");
                    }
                }

                // The whole reader is read in one pass; nothing is written back to the source, and
                // results build up in the member collections.
                while (ocreader.Read())
                {
                    // Monitor interval 
                    Copy_TestCancel(100); // 100 is just a number, no specific meaning. Used for a delay in showing Delete Dialog

                    var lnewinterval = new Interval();
                    // The old integer id becomes the key in m_MigratedIntervals, while the new
                    // interval gets a new Guid.
                    int lOld_Interval = ocreader.GetInt32(lordInterval);
                    lnewinterval.IntervalId = Guid.NewGuid();
                    lnewinterval.PriorityAdjust = 0;

                    // Weekdays string, text is always 7 chars '1' == Sunday
                    string lWeekdays = ocreader.GetString(lordWeekdays);
                    // Character positions 0 to 6 map Sunday through Saturday, so "1000001" enables
                    // only Sunday and Saturday. A null column or a string shorter than seven
                    // characters throws here, and the catch block records and rethrows it.
                    lnewinterval.UseOnSunday = lWeekdays[0] == '1';
                    lnewinterval.UseOnMonday = lWeekdays[1] == '1';
                    lnewinterval.UseOnTuesday = lWeekdays[2] == '1';
                    lnewinterval.UseOnWednesday = lWeekdays[3] == '1';
                    lnewinterval.UseOnThursday = lWeekdays[4] == '1';
                    lnewinterval.UseOnFriday = lWeekdays[5] == '1';
                    lnewinterval.UseOnSaturday = lWeekdays[6] == '1';
                    lnewinterval.Flags = 0;
                    lnewinterval.AlterDate = DateTime.UtcNow;
                    lnewinterval.AlterUser = "Upgrade";
                    if (m_SourceDBVersion >= 50)
                    {
                        // From version 50 onward start and end times are stored as doubles and are
                        // only narrowed to float.
                        lnewinterval.StartTime = Convert.ToSingle(ocreader.GetDouble(lordStart));
                        lnewinterval.EndTime = Convert.ToSingle(ocreader.GetDouble(lordEnd));
                    }
                    else
                    {
                        // Version 30 stored times as datetime, durations were used. C# Date.Now.TimeOfDay.TotalSeconds is same as Access interval such as Duration("s",Now()).
                        lnewinterval.StartTime = Convert.ToSingle(cSPI.SPI_DBDuration(ocreader.GetDateTime(lordStart)));
                        // Older sources store a DateTime, and SPI_DBDuration turns it into a
                        // duration number before it is narrowed to float.
                        lnewinterval.EndTime = Convert.ToSingle(cSPI.SPI_DBDuration(ocreader.GetDateTime(lordEnd)));
                    }

                    // The sign of the stored size chooses the filter type and its absolute value
                    // is the size. For example, -1048576 gives a minimum filter of 1048576, 500
                    // gives a maximum filter of 500, and zero creates no filter at all.
                    decimal lSizeFilter = ocreader.GetDecimal(lordSizeFilter);
                    if (lSizeFilter != decimal.Zero)
                    {
                        // Convert.ToInt64 rounds any fractional part of the decimal to the nearest
                        // whole number.
                        long x = Convert.ToInt64(Math.Abs(lSizeFilter));
                        var isfflags = MFTEnums.IntervalSizeFilter_Flags.SetSizeMaximumFilterOn;
                        if (Math.Sign(lSizeFilter) == -1)
                            isfflags = MFTEnums.IntervalSizeFilter_Flags.SetSizeMinimumFilterOn;
                        var lsizefilter = new IntervalSizeFilter();
                        lsizefilter.AlterDate = DateTime.UtcNow;
                        lsizefilter.AlterUser = "Upgrade";
                        lsizefilter.FilterFileSize = x;
                        // Links the filter to the new interval through the interval's new Guid,
                        // not the old integer id.
                        lsizefilter.IntervalId = lnewinterval.IntervalId;
                        lsizefilter.IntervalSizeId = Guid.NewGuid();
                        lsizefilter.PriorityAdjust = 0;
                        lsizefilter.Flags = (int)isfflags;
                        m_MigratedIntervalSizeFilters.Add(lsizefilter);
                    }

                    // Now link to schedule
                    int OldScheduleId = ocreader.GetInt32(lordSchedule);
                    // Each old ScheduleId produces at most one IntervalSet. Later rows with the
                    // same ScheduleId reuse the cached set from m_MigratedIntervalSets.
                    IntervalSet lschedule = null;
                    if (!m_MigratedIntervalSets.TryGetValue(OldScheduleId, out lschedule))
                    {
                        // Looks up the schedule row loaded at the start of the method, only to
                        // build a readable set name.
                        var ssch = Globals.cSyncDBAccess.Tables.Schedules.Where(fn => fn.ScheduleId == OldScheduleId).FirstOrDefault();
                        // A matching schedule named "Nightly" gives "Nightly Intervals". With no
                        // match, old id 42 gives "ForSchedule42".
                        var lname = "";
                        if (ssch != null)
                        {
                            lname = ssch.ScheduleName + " Intervals";
                        }
                        else
                        {
                            // However, if the monitors were kept, the J2600/S2600 monitoring had an untracked "schedule" that we will reconstruct but not on the UI.
                            lname = string.Format("ForSchedule{0}", OldScheduleId);
                        }

                        lschedule = new IntervalSet();
                        lschedule.AlterDate = DateTime.UtcNow;
                        lschedule.AlterHubId = 0;
                        lschedule.AlterUser = "Upgrade";
                        lschedule.Flags = 0;
                        lschedule.IntervalSetId = Guid.NewGuid();
                        lschedule.IntervalSetName = lname;
                        m_MigratedIntervalSets.Add(OldScheduleId, lschedule);
                    }

                    // Every interval from the same old schedule shares this IntervalSetId.
                    lnewinterval.IntervalSetId = lschedule.IntervalSetId;
                    m_MigratedIntervals.Add(lOld_Interval, lnewinterval);
                }

                // Closes the reader on the success path. Setting it to null stops the finally
                // block from closing it a second time.
                if (ocreader != null)
                {
                    ocreader.Close();
                    ocreader = null;
                }

                // The count shown comes from m_RecCount and not from the size of the migrated
                // collections.
                SetStatusMessage(string.Format("Converted {0:n0} Monitor Intervals.", m_RecCount));
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                if (ocreader != null)
                {
                    ocreader.Close();
                    ocreader = null;
                }

                cSPI.SPIExit(lRefSpi);
            }
        }

        /// <summary>
        /// Turns each RelationRoots row into a RuleSet stored in m_MigratedRelationRoots under its
        /// old RelationId. It skips SQL protection or restore jobs and jobs with a compare rule,
        /// and adds the skipped ids to m_SkippedRelations. It places each kept job in a desktop
        /// folder, maps job and schedule flag bits, and converts relation-level security.
        /// </summary>
        private void ConvertV8RelationRoots()
        {
            // Added to manage object lifetimes
            int lRefSpi = 0;
            DbDataReader ocreader = null;
            try
            {
                lRefSpi = cSPI.SPIEnter("MainWindow.ConvertV8RelationRoots");
                BusyTaskMessage = "Converting RelationRoots...";

                Copy_ResetCounter();

                // Get schedules to we can make sure we don't bring in schedules. They should have all been included from Monitor Intervals.
                Globals.cSyncDBAccess.Tables.Schedules.Clear();
                // Schedules are reloaded here because lOldSchedule is looked up from this table
                // for each job.
                Globals.cSyncDBAccess.DataAdapterInit(Globals.cSyncDBAccess.Tables.Schedules, true, false);
                int lRecs = 0;
                Globals.cSyncDBAccess.DataAdapterFill(Globals.cSyncDBAccess.Tables.Schedules, false, ref lRecs);

                // Relationships is only in SureSync 2 and 3
                Globals.cSyncDBAccess.Tables.JobDefinitions.Clear();
                // JobDefinitions links old relations to schedules. Both the folder choice and the
                // multi-schedule warning read it.
                Globals.cSyncDBAccess.DataAdapterInit(Globals.cSyncDBAccess.Tables.JobDefinitions, true, false);
                Globals.cSyncDBAccess.DataAdapterFill(Globals.cSyncDBAccess.Tables.JobDefinitions, false, ref lRecs);

                var lOpenAlready = default(bool);
                Globals.cAdoNet.OpenDatabase("", ref lOpenAlready);
                string lCmd = "SELECT * from RelationRoots";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var oc = new SqlCommand(lCmd, Globals.cAdoNet.SQLDBConnection);
                    ocreader = oc.ExecuteReader();
                }
                else
                {
                    var oc = new OleDbCommand(lCmd, Globals.cAdoNet.OleDBConnection);
                    ocreader = oc.ExecuteReader();
                }

                // Only RelationId, RelationName, RelationDesc, Flags and, by version,
                // DesktopFolderId and IsLPJob are kept. The other GetOrdinal calls throw if their
                // column is missing, so they only check that the source schema fits the expected
                // version.
                int lordIdx = ocreader.GetOrdinal("RelationId");
                int lordName = ocreader.GetOrdinal("RelationName");
                int lordDesc = ocreader.GetOrdinal("RelationDesc");
                ocreader.GetOrdinal("SchedulerUsed");
                ocreader.GetOrdinal("LastScheduleId");
                ocreader.GetOrdinal("BusyScheduleId");
                ocreader.GetOrdinal("BusyExecId");
                ocreader.GetOrdinal("BusyProcessId");
                ocreader.GetOrdinal("UserId");
                ocreader.GetOrdinal("LastBlocksize");
                ocreader.GetOrdinal("LastNumFiles");
                ocreader.GetOrdinal("LastNumScanned");
                ocreader.GetOrdinal("LastBytesPerSecond");
                ocreader.GetOrdinal("RetryFileCount");
                ocreader.GetOrdinal("PriorityId");
                ocreader.GetOrdinal("BusyMachine");
                int lordFlags = ocreader.GetOrdinal("Flags");
                ocreader.GetOrdinal("LastExecuted");
                ocreader.GetOrdinal("LastDuration");
                ocreader.GetOrdinal("RetryFileWait");
                // Stays zero unless the version check further down reads its real ordinal. It is
                // read in the loop only under the same version condition.
                int lordDesktopFolderId = 0;
                int lordIsLPJob = 0;

                // Added in v4.02 / DB55 / Feature 196
                if (m_SourceDBVersion > 32)
                {
                    ocreader.GetOrdinal("Compression");
                    ocreader.GetOrdinal("Encryption");
                    ocreader.GetOrdinal("MaxDeletesCancel");
                    ocreader.GetOrdinal("MaxDeletesWarning");
                }

                if (m_SourceDBVersion >= 50)
                {
                    if (m_SourceDBVersion < 80)
                    {
                        ocreader.GetOrdinal("LastAlterDate");
                        ocreader.GetOrdinal("LastAlterUser");
                    }
                    else
                    {
                        ocreader.GetOrdinal("AlterDate");
                        ocreader.GetOrdinal("AlterUser");
                    }

                    lordDesktopFolderId = ocreader.GetOrdinal("DesktopFolderId");
                    ocreader.GetOrdinal("ScanSecurDate");
                    ocreader.GetOrdinal("NextSecurityId");
                    ocreader.GetOrdinal("NextNodeId");
                    ocreader.GetOrdinal("NextFileId");
                    ocreader.GetOrdinal("LastCompleted");
                }
                else
                {
                    // Sources older than 50 have LastAlter rather than LastAlterDate, together
                    // with LastAlterUser.
                    ocreader.GetOrdinal("LastAlter");
                    ocreader.GetOrdinal("LastAlterUser");
                }

                if (m_SourceDBVersion >= 60)
                {
                    ocreader.GetOrdinal("LastFullScanDate");
                    ocreader.GetOrdinal("LastFullScanFiles");
                    ocreader.GetOrdinal("LastFullScanDuration");
                }

                // v7.1 / DB71
                if (m_SourceDBVersion >= 71)
                    lordIsLPJob = ocreader.GetOrdinal("IsLPJob");
                while (ocreader.Read())
                {
                    Copy_TestCancel(100); // 100 Is just a number, no specific meaning. Used for a delay in showing Delete Dialog
                    // RelationName and Flags are read with GetString and GetInt32, so a null value
                    // in either throws. RelationDesc is checked for null further down.
                    int OldRelationId = ocreader.GetInt32(lordIdx);
                    string sourceName = ocreader.GetString(lordName);
                    int Flags = ocreader.GetInt32(lordFlags);
                    int DesktopFolderId = 0;
                    // Migrating?
                    if (m_SourceDBVersion >= 50)
                        DesktopFolderId = ocreader.GetInt32(lordDesktopFolderId);
                    // Added in 10.2 of SureSync, ignore
                    if (m_SourceDBVersion >= 71)
                        ocreader.GetBoolean(lordIsLPJob);
                    // Skip sql protection, cancel restore
                    if ((Flags & 16384) != 0 || (Flags & 256) != 0)
                    {
                        string lmsg = string.Format("Skipping SQL Protection or Restore job. Name={0}", sourceName);
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(lmsg, true);
                        SetStatusMessage(lmsg);

                        // Signal DB import to not bring in SQLdbconfig related items for this job
                        m_SkippedRelations.Add(OldRelationId);
                        // Skipped jobs get no RuleSet and no security conversion, and later
                        // imports can check m_SkippedRelations to leave out their related rows.
                        continue;
                    }

                    // Compare rules are CreateDuplicateRule in v4, deprecate
                    object ltest = null;
                    // Runs a separate query against the source for each relation, checking for any
                    // RelationRules row whose Method is CreateDuplicateRule. A non-null ltest
                    // means such a row was found.
                    Globals.cAdoNet.ExecuteCmd("Select top 1 RelationId from RelationRules Where RelationId=" + OldRelationId.ToString() + " and Method=" + Convert.ToInt32(SureSyncEnums.RuleMethods.CreateDuplicateRule).ToString(), CommandType.Text, 90, null, null, ref ltest);
                    if (ltest != null)
                    {
                        string lmsg = "Skipping job with a Compare Rule. Name=" + sourceName;
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(lmsg, true);
                        SetStatusMessage(lmsg);
                        // Signal DB import to not bring in items for this job
                        m_SkippedRelations.Add(OldRelationId);
                        continue;
                    }

                    // The new RuleSet takes the old relation's name. It gets a fresh RuleSetId,
                    // which later imports can reach through m_MigratedRelationRoots.
                    var lrs = new RuleSet();
                    lrs.RuleSetId = Guid.NewGuid();
                    lrs.RuleSetName = sourceName;
                    lrs.RuleSetDesc = "";
                    if (!ocreader.IsDBNull(lordDesc))
                    {
                        lrs.RuleSetDesc = ocreader.GetString(lordDesc);
                    }

                    lrs.AlterDate = DateTime.UtcNow;
                    lrs.AlterUser = "Upgrade";
                    lrs.AlterHubId = 0;
                    lrs.PriorityAdjust = 0;
                    lrs.ScheduleId = Guid.Empty;
                    // The new flags start at 1024, and single old bits are mapped onto new bits.
                    // For example, old Flags 64|2048 = 2112 gives 1024|2|32 = 1058.
                    lrs.Flags = 1024;

                    if ((Flags & 16) != 0)
                        lrs.Flags |= 16;
                    if ((Flags & 64) != 0)
                        lrs.Flags |= 2;
                    if ((Flags & 16) != 0)
                        lrs.Flags |= 16;
                    if ((Flags & 2048) != 0)
                        lrs.Flags |= 32;
                    if ((Flags & 4096) != 0)
                        lrs.Flags |= 4;
                    if ((Flags & 32768) != 0)
                        lrs.Flags |= 8;
                    if ((Flags & 131072) != 0)
                        lrs.Flags |= 128;
                    if ((Flags & 262144) != 0)
                        lrs.Flags |= 256;
                    // The default sequence is 100, used when no JobDefinitions row exists.
                    // Otherwise it is replaced by the job's JobStep.
                    lrs.RuleSetSeq = 100;
                    lrs.DesktopFolderId = Guid.Empty;

                    // v7 and v5 of SureSync had one JobDefinition per schedule, v4 was a many:many.
                    var lJobQuery = Globals.cSyncDBAccess.Tables.JobDefinitions.Where(fn => fn.RelationId == OldRelationId);
                    DBTables.JobDefinitionsRow lOldJobDef = null;
                    DBTables.SchedulesRow lOldSchedule = null;
                    // Only the first matching JobDefinitions row is used, so a relation linked to
                    // several schedules takes its folder and tracing from that one schedule.
                    if (lJobQuery.Count() != 0)
                    {
                        lOldJobDef = lJobQuery.First();
                        lOldSchedule = Globals.cSyncDBAccess.Tables.Schedules.Where(fn => fn.ScheduleId == lOldJobDef.ScheduleId).FirstOrDefault();
                        lrs.RuleSetSeq = lOldJobDef.JobStep;
                        if (lOldSchedule != null)
                        {
                            DesktopFolder lndfFolder = null;
                            // m_DesktopFoldersFromSchedules must already map the old schedule id
                            // to a folder. If no entry is found, only a log line is written and
                            // the job falls through to the manual-start folder handling below.
                            if (m_DesktopFoldersFromSchedules.TryGetValue(lOldSchedule.ScheduleId, out lndfFolder))
                            {
                                lrs.DesktopFolderId = lndfFolder.DesktopFolderId;
                                lrs.ScheduleId = Guid.Empty;
                            }
                            else
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                    cSPI.cSPILog.InsertMsg(string.Format("Failed to find DesktopFolder for ScheduleId={0:n0}", lOldSchedule.ScheduleId), true);
                            }
                        }
                    }

                    // If we didn't have a scheduled job definition, then this is a manual start job. Place it into a folder anyway.
                    if (lrs.DesktopFolderId == Guid.Empty)
                    {
                        Dictionary<JobFolderTypes, DesktopFolder> lfolderlist = null;
                        if (!m_MigratedDesktopFolders.TryGetValue(DesktopFolderId, out lfolderlist))
                        {
                            // Jobs whose old DesktopFolderId has no migrated folder list go into
                            // the default list. This includes id 0 from sources older than 50.
                            lfolderlist = m_DefaultDesktopFolderList;
                        }

                        DesktopFolder lsolojobfolder = null;
                        // The stand-alone "Jobs" subfolder is created once per folder list and
                        // added to that list, so later jobs in the same list reuse it. The list
                        // must already have a Root entry, because the indexer below throws
                        // KeyNotFoundException without one.
                        if (!lfolderlist.TryGetValue(JobFolderTypes.StandAlone, out lsolojobfolder))
                        {
                            lsolojobfolder = new DesktopFolder();
                            lsolojobfolder.AlterDate = DateTime.UtcNow;
                            lsolojobfolder.AlterUser = "Upgrade";
                            lsolojobfolder.DesktopFolderId = Guid.NewGuid();
                            lsolojobfolder.Flags = 1;
                            lsolojobfolder.FolderDescription = "";
                            // A root folder named "Sales" gives a child folder named "Sales: Jobs"
                            // whose parent is that root.
                            lsolojobfolder.FolderName = lfolderlist[JobFolderTypes.Root].FolderName + ": Jobs";
                            lsolojobfolder.ParentFolderId = lfolderlist[JobFolderTypes.Root].DesktopFolderId;
                            lsolojobfolder.ScheduleId = Guid.Empty;
                            lfolderlist.Add(JobFolderTypes.StandAlone, lsolojobfolder);
                            // Copy across the permissions that should have been within this Jobs folder also, i.e. parent securities
                            ConvertV8SecurityForANode(DesktopFolderId, 0, 0, MFTEnums.DesktopRootNodeTypes.JobOrNotSet, lsolojobfolder.DesktopFolderId, Guid.Empty, 0, Guid.Empty, Guid.Empty);
                        }

                        lrs.DesktopFolderId = lsolojobfolder.DesktopFolderId;
                        // The job is tied to the global manual-start schedule, and 24576 (bits
                        // 8192 and 16384) is ORed into its flags.
                        lrs.ScheduleId = Globals.g_ManualStartSchedule.ScheduleId;
                        lrs.Flags |= 24576;
                    }

                    // Is the old job used by more than one schedule?
                    if (Globals.cSyncDBAccess.Tables.JobDefinitions.Where(fn => fn.RelationId == OldRelationId).Count() > 1)
                    {
                        string lScheduleNameInUse = "Unknown";
                        if (lOldSchedule != null)
                        {
                            lScheduleNameInUse = lOldSchedule.ScheduleName;
                        }

                        string limportmsg = string.Format("Job '{0}' is used in more than one monitor or schedule. Schedule/Monitor '{1}' will be used to set tracing in New Job '{2}'. Double check the logging settings. ", sourceName, lScheduleNameInUse, lrs.RuleSetName);
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(limportmsg, true);
                        SetStatusMessage(limportmsg);
                    }

                    // Tracing, e-mail and verify bits come only from the chosen old schedule. Jobs
                    // without one keep Flags2 unchanged. For example, schedule Flags 256|131072
                    // gives Flags2 1|10752 = 10753.
                    if (lOldJobDef != null && lOldSchedule != null)
                    {
                        // Set Details Logging
                        if ((lOldSchedule.Flags & 256) != 0)
                            lrs.Flags2 |= 1;
                        if ((lOldSchedule.Flags & 512) != 0)
                            lrs.Flags2 |= 64;
                        if ((lOldSchedule.Flags & 1024) != 0)
                            lrs.Flags2 |= 128;
                        if ((lOldSchedule.Flags & 2097152) != 0)
                            lrs.Flags2 |= 256;
                        // Archive Job Trace
                        if ((lOldSchedule.Flags & 131072) != 0)
                            lrs.Flags2 |= 10752;
                        if ((lOldSchedule.Flags & 2048) != 0)
                            lrs.Flags2 |= 1024;
                        // Send Email
                        if ((lOldSchedule.Flags & 1048576) != 0)
                            lrs.Flags2 |= 4096;

                        // Verify
                        if ((lOldSchedule.Flags & 8192) != 0)
                            lrs.Flags |= 1;
                    }

                    lrs.IsEnabled = false; // old job was disabled, always so that we don't auto-enable an unscheduled/unmonitored job on upgrade that customer didn't intend

                    // Now add to list
                    m_MigratedRelationRoots.Add(OldRelationId, lrs);

                    // Any relationship level permissions?
                    ConvertV8SecurityForANode(DesktopFolderId, OldRelationId, 0, MFTEnums.DesktopRootNodeTypes.JobOrNotSet, Guid.Empty, lrs.RuleSetId, 0, Guid.Empty, Guid.Empty);

                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Converted RelationId={0:n0} to RuleSetId={1} for {2}", OldRelationId, lrs.RuleSetId, sourceName), true);
                }

                // Closes the reader on the success path and sets it to null, so the finally block
                // does not close it again.
                if (ocreader != null)
                {
                    ocreader.Close();
                    ocreader = null;
                }

                // As in the interval conversion, the number reported comes from m_RecCount and
                // includes jobs that were skipped.
                SetStatusMessage(string.Format("Converted {0:n0} SureSync jobs.", m_RecCount));
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Closes the reader only if an exception left it open. SPIExit then always runs
                // with the reference from SPIEnter.
                if (ocreader != null)
                {
                    ocreader.Close();
                    ocreader = null;
                }

                cSPI.SPIExit(lRefSpi);
            }
        }
    }
}
