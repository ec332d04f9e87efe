/*
 * Converts schedule and desktop-folder rows from an older source database into new DesktopFolder
 * and Schedule objects kept in MainWindow's member dictionaries. ConvertV8DesktopFolders either
 * reads the DesktopFolders table or, for source versions below 50, creates one default group. It
 * fills m_MigratedDesktopFolders, keyed by source folder id, and sets m_DefaultDesktopFolderList.
 * ConvertV8Schedules then reads the Schedules table and relies on those folder maps and on
 * m_MigratedIntervalSets being filled first, and it adds entries to m_DesktopFoldersFromSchedules
 * and m_MigratedSchedules. Both methods open the database through Globals.cAdoNet, pick SqlCommand
 * or OleDbCommand, resolve column ordinals by source version, and call ConvertV8SecurityForANode
 * for each converted record.
 */
using MFTDbHubLib;
using Microsoft.Win32;
using static SPIBaseSource;
using SPICryptoLib;
using LandaRia;
using SPIStdEnumLib;
using SPIWPFLib;
using SyncDBLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using TelerikBase;

namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Walks every row of Schedules and skips job-flow and SYSTEM_RESERVED rows. Each kept row
        /// gets a DesktopFolder placed under a per-folder "Monitors" or "Schedules" subfolder.
        /// Scheduler-type rows and rows folded into the shared Manual Start Schedule stop after
        /// that folder. Every other row also gets a new Schedule record with recurrence, timing,
        /// scripts and flags, and then its security is converted. Any exception is rethrown after
        /// it is attached, so one bad row aborts the whole conversion.
        /// </summary>
        private void ConvertV8Schedules()
        {
            // Starts at 0 so the finally block has a value to pass to SPIExit even if SPIEnter
            // itself throws.
            int iMELRADEXErrCookie = 0;
            // Declared outside the try so the finally block can close the reader on every exit
            // path, including a cancel or an exception thrown mid-loop.
            DbDataReader? recTable = null;
            try
            {
                iMELRADEXErrCookie = cSPI.SPIEnter("MainWindow.ConvertV8Schedules");

                BusyTaskMessage = "Copying Schedules...";
                Copy_ResetCounter();
                bool bConnectionPooling = false;
                // The branch below uses SQLDBConnection or OleDBConnection according to
                // IsSqlServer after this call.
                Globals.cAdoNet.OpenDatabase("", ref bConnectionPooling);
                var sqlStmt = "SELECT * from Schedules";
                if (Globals.cAdoNet.IsSqlServer)
                {
                    var Command = new SqlCommand(sqlStmt, Globals.cAdoNet.SQLDBConnection);
                    // CommandTimeout is in seconds, so the full-table read may run for up to five
                    // minutes. The desktop-folder query further down keeps the provider default.
                    Command.CommandTimeout = 300;
                    recTable = Command.ExecuteReader();
                }
                else
                {
                    var Command = new OleDbCommand(sqlStmt, Globals.cAdoNet.OleDBConnection);
                    Command.CommandTimeout = 300;
                    recTable = Command.ExecuteReader();
                }

                // These ordinals are looked up once, before the loop. GetOrdinal throws if a
                // column is absent, so every name in this block must exist in every source version
                // this method is run against.
                var ScheduleId_Index = recTable.GetOrdinal("ScheduleId");
                var ScheduleName_Index = recTable.GetOrdinal("ScheduleName");
                var Description_Index = recTable.GetOrdinal("Description");
                var ScriptOnStart_Index = recTable.GetOrdinal("ScriptOnStart");
                var ScriptOnFinish_Index = recTable.GetOrdinal("ScriptOnFinish");
                var MaxErrorForScript_Index = recTable.GetOrdinal("MaxErrorForScript");
                var ScheduleType_Index = recTable.GetOrdinal("ScheduleType");
                var Status_Index = recTable.GetOrdinal("Status");
                var ExecId_Index = recTable.GetOrdinal("ExecId");
                var UserId_Index = recTable.GetOrdinal("UserId");
                var LastNumFilesScanned_Index = recTable.GetOrdinal("LastNumFilesScanned");
                var LastNumFiles_Index = recTable.GetOrdinal("LastNumFiles");
                var LastBytesPerSecond_Index = recTable.GetOrdinal("LastBytesPerSecond");
                var WeekDays_Index = recTable.GetOrdinal("Weekdays");
                var Days_Index = recTable.GetOrdinal("Days");
                var Weeks_Index = recTable.GetOrdinal("Weeks");
                var Months_Index = recTable.GetOrdinal("Months");
                var Repeat_Index = recTable.GetOrdinal("Repeat");
                var RetryCount_Index = recTable.GetOrdinal("RetryCount");
                var FailCount_Index = recTable.GetOrdinal("FailCount");
                var FilterFileSize_Index = recTable.GetOrdinal("FilterFileSize");
                var PriorityId_Index = recTable.GetOrdinal("PriorityId");
                var BusyProcessId_Index = recTable.GetOrdinal("BusyProcessId");
                var NextExecution_Index = recTable.GetOrdinal("NextExecution");
                var SchedServer_Index = recTable.GetOrdinal("SchedServer");
                var SchedulerUsed_Index = recTable.GetOrdinal("SchedulerUsed");
                var BusyMachine_Index = recTable.GetOrdinal("BusyMachine");
                var Flags_Index = recTable.GetOrdinal("Flags");
                var RunTime_Index = recTable.GetOrdinal("RunTime");
                var Terminate_Index = recTable.GetOrdinal("Terminate");
                var LastStarted_Index = recTable.GetOrdinal("LastStarted");
                var LastCompleted_Index = recTable.GetOrdinal("LastCompleted");
                var LastDuration_Index = recTable.GetOrdinal("LastDuration");
                var RepeatInterval_Index = recTable.GetOrdinal("RepeatInterval");
                var RepeatUntil_Index = recTable.GetOrdinal("RepeatUntil");
                var ScriptWait_Index = recTable.GetOrdinal("ScriptWait");
                var RetryWait_Index = recTable.GetOrdinal("RetryWait");

                // These start at 0 and are set only for the source versions that carry each
                // column. For other versions they still refer to ordinal 0.
                var DesktopFolderId_Index = 0;
                var AlertUserId_Index = 0;
                var AlertThreshold_Index = 0;
                var StatsResetInterval_Index = 0;
                var LoggingLevel_Index = 0;
                var NextSchedExec_Index = 0;
                var EventLogLevel_Index = 0;
                var LogPath_Index = 0;
                var NextSecurityId_Index = 0;
                var SchedInterval_Index = 0;
                var AlterDate_Index = 0;
                var AlterUser_Index = 0;
                var LastAlterDate_Index = 0;
                var LastAlterUser_Index = 0;
                var Interval_Index = 0;
                var JobKey_Index = 0;

                // Version ladder, for example: source version 60 gets AlertUserId and
                // AlertThreshold (below 80), StatsResetInterval, LoggingLevel, the version 50+
                // set, and LastAlterDate and LastAlterUser, but not JobKey. Version 40 gets the
                // alert columns, StatsResetInterval, LoggingLevel, LastAlter and Interval. Version
                // 32 gets only the alert columns and Interval.
                if (m_SourceDBVersion < 80)
                {
                    AlertUserId_Index = recTable.GetOrdinal("AlertUserId");
                    AlertThreshold_Index = recTable.GetOrdinal("AlertThreshold");
                }
                if (m_SourceDBVersion > 32)
                {
                    StatsResetInterval_Index = recTable.GetOrdinal("StatsResetInterval");
                    LoggingLevel_Index = recTable.GetOrdinal("LoggingLevel");
                    if (m_SourceDBVersion >= 50)
                    {
                        NextSchedExec_Index = recTable.GetOrdinal("NextSchedExec");
                        EventLogLevel_Index = recTable.GetOrdinal("EventLogLevel");
                        LogPath_Index = recTable.GetOrdinal("LogPath");
                        DesktopFolderId_Index = recTable.GetOrdinal("DesktopFolderId");
                        NextSecurityId_Index = recTable.GetOrdinal("NextSecurityId");
                        SchedInterval_Index = recTable.GetOrdinal("SchedInterval");
                        if (m_SourceDBVersion >= 80)
                        {
                            AlterDate_Index = recTable.GetOrdinal("AlterDate");
                            AlterUser_Index = recTable.GetOrdinal("AlterUser");
                        }
                        else
                        {
                            LastAlterDate_Index = recTable.GetOrdinal("LastAlterDate");
                            LastAlterUser_Index = recTable.GetOrdinal("LastAlterUser");
                        }
                    }
                    else
                    {
                        // Before version 50 the date column is named LastAlter, but its ordinal is
                        // kept in the same LastAlterDate_Index variable.
                        LastAlterDate_Index = recTable.GetOrdinal("LastAlter");
                        LastAlterUser_Index = recTable.GetOrdinal("LastAlterUser");

                        Interval_Index = recTable.GetOrdinal("Interval");
                    }
                    // JobKey is looked up only for 70 and above, and this test sits inside the
                    // "above 32" branch.
                    if (m_SourceDBVersion >= 70)
                    {
                        JobKey_Index = recTable.GetOrdinal("JobKey");
                    }
                }
                else
                {
                    // Source version 32 and below carries only Interval among the
                    // version-dependent columns, apart from the alert columns set above.
                    Interval_Index = recTable.GetOrdinal("Interval");
                }
                while (recTable.Read())
                {
                    // Runs once per row before the row is examined, so rows that are later skipped
                    // still pass through it.
                    Copy_TestCancel();
                    var intScheduleId = recTable.GetInt32(ScheduleId_Index);
                    // The source folder id is read for every row. It is used below to find the
                    // folder set that ConvertV8DesktopFolders produced.
                    var intDesktopFolderId = recTable.GetInt32(DesktopFolderId_Index);
                    // The type column is stored as a byte and cast straight to the enum, so
                    // GetByte must match the column's stored type.
                    var ScheduleType = (SureSyncEnums.ScheduleTypes)recTable.GetByte(ScheduleType_Index);
                    if (ScheduleType == SureSyncEnums.ScheduleTypes.jobflow)
                    {
                        // Don't copy job flow overhead schedules
                        continue;
                    }

                    // Flags are read as an int for the bit tests. A SYSTEM_RESERVED row is dropped
                    // before any folder or schedule is recorded for it.
                    var intFlags = recTable.GetInt32(Flags_Index);
                    if ((intFlags & (int)SureSyncEnums.SchedulesFlags.SYSTEM_RESERVED) != 0) // SYSTEM_RESERVED
                    {
                        // Don't copy this guy
                        continue;
                    }
                    // The same Flags column is read again as the enum type. The masks further down
                    // cast it back to int.
                    var ScheduleFlags = (SureSyncEnums.SchedulesFlags)recTable.GetInt32(Flags_Index);
                    var Status = recTable.GetString(Status_Index);
                    var szName = recTable.GetString(ScheduleName_Index);
                    // Version 50+ reads the SchedInterval byte column. Older sources convert the
                    // boxed Interval value, where anything outside 0–255 makes Convert.ToByte
                    // throw OverflowException.
                    var SchedInterval = m_SourceDBVersion >= 50 ? recTable.GetByte(SchedInterval_Index) : Convert.ToByte(recTable.GetValue(Interval_Index));

                    // Null scripts become empty strings, so the IsNullOrEmpty test and the Length
                    // checks below see "" rather than DBNull.
                    var scriptOnStart = "";
                    if (!recTable.IsDBNull(ScriptOnStart_Index))
                    {
                        scriptOnStart = recTable.GetString(ScriptOnStart_Index);
                    }
                    var scriptOnFinish = "";
                    if (!recTable.IsDBNull(ScriptOnFinish_Index))
                    {
                        scriptOnFinish = recTable.GetString(ScriptOnFinish_Index);
                    }

                    // Every schedule folder starts with the Active flag. The source
                    // NO_DAILY_STATS_RESET bit is carried across as ExcludeFromSummary.
                    var bSrcDesktopFolderFlags = (Int32)SPIStdEnumLib.MFTEnums.DesktopFolders_Flags.Active;
                    if (((int)ScheduleFlags & (int)SureSyncEnums.SchedulesFlags.NO_DAILY_STATS_RESET) != 0)
                    {
                        bSrcDesktopFolderFlags |= (Int32)SPIStdEnumLib.MFTEnums.DesktopFolders_Flags.ExcludeFromSummary;
                    }

                    // The id is chosen three ways. A manual row with no interval and no scripts
                    // takes the shared Manual Start Schedule id. Any other manual row takes a
                    // fresh GUID, so each gets its own Schedule. Every other type takes the
                    // interval set migrated earlier for the same source ScheduleId.
                    var NewIntervalSetId = Guid.Empty;

                    if (ScheduleType == SureSyncEnums.ScheduleTypes.manual) // Job Schedule
                    {
                        bSrcDesktopFolderFlags |= (Int32)SPIStdEnumLib.MFTEnums.DesktopFolders_Flags.IsSchedule;
                        // A source status of Hold or Done puts the new folder into the JobOnHold
                        // state.
                        if (Status == SureSyncEnums.ScheduleStatus_Hold || Status == SureSyncEnums.ScheduleStatus_Done)
                        {
                            bSrcDesktopFolderFlags |= (Int32)SPIStdEnumLib.MFTEnums.DesktopFolders_Flags.JobOnHold;
                        }

                        // Only when the interval is 0 and both scripts are empty is the row folded
                        // into the shared schedule. The notice is written to the log only when
                        // logging is active, but always to the status line.
                        if (SchedInterval == 0 && String.IsNullOrEmpty(scriptOnStart) && String.IsNullOrEmpty(scriptOnFinish))
                        {
                            NewIntervalSetId = Globals.g_ManualStartSchedule.ScheduleId;

                            var Termination = String.Format("Jobs in Schedule '{0}' will be changed to use the Manual Start Schedule.", szName);
                            if(cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(Termination, true, true);
                            }
                            SetStatusMessage(Termination);
                        }
                        else
                        {
                            // need to map to a Schedule; we could have duplicates because job schedules don't have unique characteristics
                            NewIntervalSetId = Guid.NewGuid();
                        }
                    }
                    else // Schedule
                    {
                        // Non-manual rows need an entry in m_MigratedIntervalSets under their
                        // source ScheduleId. If the entry is missing, the ApplicationException
                        // propagates through the catch block and ends the whole schedule
                        // conversion.
                        if (m_MigratedIntervalSets.TryGetValue(intScheduleId, out var MigratedIntervalSet))
                        {
                            NewIntervalSetId = MigratedIntervalSet.IntervalSetId;
                        }
                        else
                        {
                            throw new ApplicationException("Failed to find Interval Set for Monitor.");
                        }
                    }
                    Dictionary<JobFolderTypes, DesktopFolder>? MigratedDesktopFolderList = null;
                    // An unknown or unconverted source folder id falls back to
                    // m_DefaultDesktopFolderList, the set that ConvertV8DesktopFolders chose as
                    // default.
                    if (!m_MigratedDesktopFolders.TryGetValue(intDesktopFolderId, out MigratedDesktopFolderList))
                    {
                        MigratedDesktopFolderList = m_DefaultDesktopFolderList;
                    }
                    // Manual rows go under a "Schedules" subfolder. All other kept types,
                    // including scheduler rows, go under "Monitors".
                    var DesktopFolderType = JobFolderTypes.Monitors;
                    if (ScheduleType == SureSyncEnums.ScheduleTypes.manual)
                    {
                        DesktopFolderType = JobFolderTypes.Schedules;
                    }
                    // The subfolder is created on first need and added to the shared per-folder
                    // dictionary, so later rows with the same source folder and type reuse it.
                    // Rows that fall back to the default list all share one object, and so share
                    // its subfolders. This path requires a Root entry, which both branches of
                    // ConvertV8DesktopFolders add.
                    if (!MigratedDesktopFolderList.TryGetValue(DesktopFolderType, out var SchedDesktopFolderRec))
                    {
                        SchedDesktopFolderRec = new DesktopFolder();
                        SchedDesktopFolderRec.AlterDate = DateTime.UtcNow;
                        SchedDesktopFolderRec.AlterUser = "Upgrade";
                        SchedDesktopFolderRec.DesktopFolderId = System.Guid.NewGuid();
                        SchedDesktopFolderRec.Flags = (Int32)SPIStdEnumLib.MFTEnums.DesktopFolders_Flags.Active;
                        SchedDesktopFolderRec.FolderDescription = "";
                        // The name is built from the root folder's name. For example, a root named
                        // "Sales" gives "Sales: Monitors", and the Schedules case overwrites this
                        // with "Sales: Schedules".
                        SchedDesktopFolderRec.FolderName = MigratedDesktopFolderList[JobFolderTypes.Root].FolderName + ": Monitors";
                        if (DesktopFolderType == JobFolderTypes.Schedules)
                        {
                            SchedDesktopFolderRec.FolderName = MigratedDesktopFolderList[JobFolderTypes.Root].FolderName + ": Schedules";
                        }
                        SchedDesktopFolderRec.ParentFolderId = MigratedDesktopFolderList[JobFolderTypes.Root].DesktopFolderId;
                        // Grouping subfolders carry no schedule. Only the per-row folder below
                        // points at a schedule id.
                        SchedDesktopFolderRec.ScheduleId = Guid.Empty;
                        MigratedDesktopFolderList.Add(DesktopFolderType, SchedDesktopFolderRec);
                    }
                    var parentDesktopFolderId = SchedDesktopFolderRec.DesktopFolderId;

                    // Each kept row gets its own folder, named after the source schedule, with the
                    // flags built above. Its ScheduleId links it to the shared Manual Start
                    // Schedule, a new GUID, or a migrated interval set.
                    var NewDesktopFolderRec = new DesktopFolder();
                    NewDesktopFolderRec.AlterDate = DateTime.UtcNow;
                    NewDesktopFolderRec.AlterUser = "Upgrade";
                    NewDesktopFolderRec.DesktopFolderId = System.Guid.NewGuid();
                    NewDesktopFolderRec.Flags = bSrcDesktopFolderFlags;
                    // A DBNull description is replaced with an empty string here, as in the
                    // Schedule record below.
                    NewDesktopFolderRec.FolderDescription = recTable.IsDBNull(Description_Index) ? "" : recTable.GetString(Description_Index);
                    NewDesktopFolderRec.FolderName = szName;
                    NewDesktopFolderRec.ParentFolderId = parentDesktopFolderId;
                    NewDesktopFolderRec.ScheduleId = NewIntervalSetId;

                    // Keyed by source ScheduleId. Dictionary.Add throws ArgumentException if the
                    // same id is added twice.
                    m_DesktopFoldersFromSchedules.Add(intScheduleId, NewDesktopFolderRec);

                    // Scheduler-type rows end here with only their folder. No Schedule record and
                    // no security conversion are produced for them.
                    if (ScheduleType == SureSyncEnums.ScheduleTypes.scheduler)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(String.Format("Monitor for ScheduleId={0:n0} for {1}", intScheduleId, szName), true, true);
                        }
                        continue;
                    }

                    // Rows mapped to the shared Manual Start Schedule also end here, so that
                    // schedule is never duplicated.
                    if (NewIntervalSetId == Globals.g_ManualStartSchedule.ScheduleId)
                    {
                        continue; // don't create a new Schedule since we're using the default(the Manual Start Schedule)
                    }
                    // 'Jobs' must be associated with a schedule
                    var rec = new Schedule();
                    // The new Schedule reuses the id already stored in the folder's ScheduleId,
                    // which is what ties the two records together.
                    rec.ScheduleId = NewIntervalSetId;
                    rec.ScheduleName = recTable.GetString(ScheduleName_Index);
                    if (recTable.IsDBNull(Description_Index))
                    {
                        rec.Description = "";
                    }
                    else
                    {
                        rec.Description = recTable.GetString(Description_Index);
                    }
                    rec.AlterUser = "Upgrade";
                    rec.AlterDate = DateTime.UtcNow;
                    rec.LocalScriptOnStart = "";
                    rec.RemoteScriptOnStart = "";
                    // RUN_SCRIPT_REMOTE decides whether the start script fills the remote slot or
                    // the local slot. The other slot stays empty. The text passes through
                    // MaxTextValue together with a label that names the schedule.
                    if ((scriptOnStart ?? string.Empty).Length > 0)
                    {
                        if ((intFlags & (Int32)SureSyncEnums.SchedulesFlags.RUN_SCRIPT_REMOTE) != 0)
                        {
                            rec.RemoteScriptOnStart = MaxTextValue(scriptOnStart, "Starting Script for: " + rec.ScheduleName, false);
                        }
                        else
                        {
                            rec.LocalScriptOnStart = MaxTextValue(scriptOnStart, "Starting Script for: " + rec.ScheduleName, false);
                        }
                    }
                    rec.LocalScriptOnFinish = "";
                    rec.RemoteScriptOnFinish = "";
                    // The finish script is placed the same way, using the same flag and an "Ending
                    // Script" label.
                    if ((scriptOnFinish ?? string.Empty).Length > 0)
                    {
                        if ((intFlags & (Int32)SureSyncEnums.SchedulesFlags.RUN_SCRIPT_REMOTE) != 0)
                        {
                            rec.RemoteScriptOnFinish = MaxTextValue(scriptOnFinish, "Ending Script for: " + rec.ScheduleName, false);
                        }
                        else
                        {
                            rec.LocalScriptOnFinish = MaxTextValue(scriptOnFinish, "Ending Script for: " + rec.ScheduleName, false);
                        }
                    }
                    // MaxErrorForScript is converted from its boxed value to Int16 and is set only
                    // as the local finish limit.
                    rec.LocalScriptOnFinishMaxError = Convert.ToInt16(recTable.GetValue(MaxErrorForScript_Index));

                    // For local scripts the finish script is also copied into the remote finish
                    // slot. The start script gets no such copy.
                    if ((intFlags & (Int32)SureSyncEnums.SchedulesFlags.RUN_SCRIPT_REMOTE) == 0)
                        rec.RemoteScriptOnFinish = rec.LocalScriptOnFinish;

                    // The four pattern strings are read without a DBNull check. When SchedInterval
                    // is above 0, weekDays needs at least seven characters, with positions 0–6
                    // read as Sunday through Saturday.
                    string days = recTable.GetString(Days_Index);
                    string weeks = recTable.GetString(Weeks_Index);
                    string months = recTable.GetString(Months_Index);
                    string weekDays = recTable.GetString(WeekDays_Index);

                    rec.Recurrence = "";
                    // A recurrence string is built only for a nonzero interval. Otherwise
                    // Recurrence stays empty.
                    if (SchedInterval > 0)
                    {
                        var RecurrenceDaysValue = Telerik.Windows.Controls.ScheduleView.RecurrenceDays.None;
                        if (weekDays[0] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Sunday;
                        if (weekDays[1] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Monday;
                        if (weekDays[2] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Tuesday;
                        if (weekDays[3] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Wednesday;
                        if (weekDays[4] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Thursday;
                        if (weekDays[5] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Friday;
                        if (weekDays[6] == '1') RecurrenceDaysValue |= Telerik.Windows.Controls.ScheduleView.RecurrenceDays.Saturday;

                        // A '1' at position x means day x+1, but only if the string also contains
                        // a '0'. For example, "1010000…" gives days 1 and 3, while a string of all
                        // ones gives no list and so a null array.
                        List<int> DaysListValue = new List<int>();
                        for (int x = 0; (x < days.Length); ++x)
                        {
                            if (days[x] == '1' && days.Contains("0"))
                            {
                                DaysListValue.Add(x + 1);
                            }
                        }
                        int[] RecurrenceDaysOfMonthValue = null;
                        if (DaysListValue.Count > 0) RecurrenceDaysOfMonthValue = DaysListValue.ToArray();
                        // Months use the same rule. For example, "001000000000" gives month 3, and
                        // twelve ones give null.
                        List<int> MonthsListValue = new List<int>();
                        for (int x = 0; (x < months.Length); ++x)
                        {
                            if (months[x] == '1' && months.Contains("0"))
                            {
                                MonthsListValue.Add(x + 1);
                            }
                        }
                        int[] RecurrenceMonthsListValue = null;
                        if (MonthsListValue.Count > 0) RecurrenceMonthsListValue = MonthsListValue.ToArray();

                        // The frequency is Daily when all seven weekdays are set and Weekly
                        // otherwise. Any day-of-month list overrides that with Monthly, and any
                        // month list overrides with Yearly. For example, weekDays "0100010" with
                        // months "100000000000" goes Weekly, then Yearly with month 1.
                        var FrequencyValue = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.None;
                        if (RecurrenceDaysValue == Telerik.Windows.Controls.ScheduleView.RecurrenceDays.EveryDay) FrequencyValue = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.Daily;
                        if (RecurrenceDaysValue != Telerik.Windows.Controls.ScheduleView.RecurrenceDays.EveryDay) FrequencyValue = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.Weekly;
                        if (RecurrenceDaysOfMonthValue != null) FrequencyValue = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.Monthly;
                        if (RecurrenceMonthsListValue != null) FrequencyValue = Telerik.Windows.Controls.ScheduleView.RecurrenceFrequency.Yearly;
                        var RecurrencePatternValue = new Telerik.Windows.Controls.ScheduleView.RecurrencePattern(RecurrenceDaysOfMonthValue, RecurrenceDaysValue, FrequencyValue, 1, RecurrenceMonthsListValue, 0, (int[])null, (int[])null);
                        // The pattern is serialised with Telerik's ICalendar helper, and that text
                        // is what the Schedule stores.
                        rec.Recurrence = Telerik.Windows.Controls.ScheduleView.ICalendar.RecurrencePatternHelper.RecurrencePatternToString(RecurrencePatternValue);
                    }

                    // The source Repeat value only decides whether the repeat interval and until
                    // values are copied. The new record's Repeat is always 0.
                    var SchedRepeat = recTable.GetByte(Repeat_Index);
                    rec.Repeat = (byte)0;
                    rec.RetryCount = recTable.GetInt16(RetryCount_Index);
                    // FilterFileSize is read as decimal and stored as float, so very large or very
                    // precise values can lose precision.
                    rec.FilterFileSize = (float)recTable.GetDecimal(FilterFileSize_Index);
                    // Repeat 0 clears both values. Version 50+ stores them as doubles, which
                    // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                    // number. Older sources store DateTime values that SPI_DBDuration turns into a
                    // number first.
                    if (SchedRepeat == 0)
                    {
                        rec.RepeatInterval = 0;
                        rec.RepeatUntil = 0;
                    }
                    else if (m_SourceDBVersion >= 50)
                    {
                        rec.RepeatInterval = Convert.ToInt32(recTable.GetDouble(RepeatInterval_Index));
                        rec.RepeatUntil = Convert.ToInt32(recTable.GetDouble(RepeatUntil_Index));
                    }
                    else
                    {
                        rec.RepeatInterval = Convert.ToInt32(cSPI.SPI_DBDuration(recTable.GetDateTime(RepeatInterval_Index)));
                        rec.RepeatUntil = Convert.ToInt32(cSPI.SPI_DBDuration(recTable.GetDateTime(RepeatUntil_Index)));
                    }
                    // Version 50+ columns hold plain numbers. Older columns hold DateTime values
                    // that are passed through SPI_DBDuration, or through SPI_UseDBDateZero for the
                    // terminate time.
                    if (m_SourceDBVersion >= 50)
                    {
                        rec.SchedInterval = recTable.GetByte(SchedInterval_Index);
                        rec.RunTime = Convert.ToInt32(recTable.GetDouble(RunTime_Index));
                        DateTime RecordTime = recTable.GetDateTime(Terminate_Index);
                        // Only the time of day of the terminate value is kept, as seconds since
                        // midnight. For example, 17:30:00 gives 63000.
                        rec.TermTime = Convert.ToInt32(RecordTime.TimeOfDay.TotalSeconds);
                        rec.LocalScriptWait = Convert.ToInt16(recTable.GetDouble(ScriptWait_Index));
                        // The remote script wait always mirrors the local one, in both version
                        // branches.
                        rec.RemoteScriptWait = rec.LocalScriptWait;
                        rec.RetryWait = Convert.ToInt32(recTable.GetDouble(RetryWait_Index));
                    }
                    else
                    {
                        rec.SchedInterval = Convert.ToByte(recTable.GetValue(Interval_Index));
                        rec.RunTime = Convert.ToInt32(cSPI.SPI_DBDuration(recTable.GetDateTime(RunTime_Index)));
                        DateTime RecordTime = SPI_UseDBDateZero(recTable.GetValue(Terminate_Index));
                        rec.TermTime = Convert.ToInt32(RecordTime.TimeOfDay.TotalSeconds);
                        // Every schedule from a source below version 50 gets bit 8 set, whatever
                        // its source flags say.
                        rec.Flags |= 8;
                        rec.LocalScriptWait = Convert.ToInt16(cSPI.SPI_DBDuration(recTable.GetDateTime(ScriptWait_Index)));
                        rec.RemoteScriptWait = rec.LocalScriptWait;
                        rec.RetryWait = Convert.ToInt32(cSPI.SPI_DBDuration(recTable.GetDateTime(RetryWait_Index)));
                    }

                    // the schedule option flags keep their bit values
                    if (((int)ScheduleFlags & 16) != 0)
                        rec.Flags |= 16;
                    // Each test copies one source flag bit to the same bit position. The bits
                    // tested run from 1 up to 268435456, and any source bit not tested in this run
                    // is not carried over.
                    if (((int)ScheduleFlags & 64) != 0)
                        rec.Flags |= 64;
                    if (((int)ScheduleFlags & 65536) != 0)
                        rec.Flags |= 65536;
                    if (((int)ScheduleFlags & 524288) != 0)
                        rec.Flags |= 524288;
                    if (((int)ScheduleFlags & 32) != 0)
                        rec.Flags |= 32;
                    if (((int)ScheduleFlags & 8) != 0)
                        rec.Flags |= 8;
                    if (((int)ScheduleFlags & 8192) != 0)
                        rec.Flags |= 8192;
                    if (((int)ScheduleFlags & 268435456) != 0)
                        rec.Flags |= 268435456;
                    if (((int)ScheduleFlags & 134217728) != 0)
                        rec.Flags |= 134217728;
                    if (((int)ScheduleFlags & 4) != 0)
                        rec.Flags |= 4;
                    if (((int)ScheduleFlags & 2) != 0)
                        rec.Flags |= 2;
                    if (((int)ScheduleFlags & 1) != 0)
                        rec.Flags |= 1;
                    if (((int)ScheduleFlags & 32768) != 0)
                        rec.Flags |= 32768;

                    // Keyed by source ScheduleId. A duplicate id makes Add throw.
                    m_MigratedSchedules.Add(intScheduleId, rec);
                    // Compared with the folder conversion's call, this one passes the source
                    // schedule id and the new schedule id, and leaves both folder GUIDs and the
                    // job id empty.
                    var DesktopRootFolderId = intDesktopFolderId;
                    var DesktopFolderMigrationId = 0;
                    var SourceScheduleId = intScheduleId;
                    var RootFolderFlags = SPIStdEnumLib.MFTEnums.DesktopRootNodeTypes.NoDesktopRoot;
                    var RootFolderGuid = Guid.Empty;
                    var NewDesktopFolderGuid = Guid.Empty;
                    var MigrateScheduleId = rec.ScheduleId;
                    var NewJobId = Guid.Empty;
                    ConvertV8SecurityForANode(DesktopRootFolderId, 
                                              DesktopFolderMigrationId, 
                                              SourceScheduleId, 
                                              RootFolderFlags, 
                                              RootFolderGuid, 
                                              NewDesktopFolderGuid, 
                                              0, 
                                              NewJobId, 
                                              MigrateScheduleId);
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg(String.Format("Converted Schedule for ScheduleId={0:n0} to ScheduleId={1} for {2}", intScheduleId, NewIntervalSetId, szName), true, true);
                    }

                    continue;
                }
                // Closing and nulling the reader here means the finally block finds null and does
                // not close it a second time. The finally block still covers the paths that leave
                // early.
                if(recTable != null)
                {
                    recTable.Close();
                    recTable = null;
                }

                // The reported count is m_RecCount, not the number of entries added to
                // m_MigratedSchedules.
                SetStatusMessage(String.Format("Converted {0:n0} Schedules.", m_RecCount));
            }
            catch (Exception ex)
            {
                // The error is attached and then rethrown with a bare throw, which keeps the
                // original exception and stack trace for the caller.
                SPI_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                if (recTable != null)
                {
                    recTable.Close();
                    recTable = null;
                }
                cSPI.SPIExit(iMELRADEXErrCookie);
            }
        }

        /// <summary>
        /// Builds the converted folder map. Each kept source folder becomes one DesktopFolder with
        /// a new GUID, held in a dictionary under JobFolderTypes.Root and stored in
        /// m_MigratedDesktopFolders by source id. The first folder kept becomes
        /// m_DefaultDesktopFolderList. ConvertV8Schedules later adds Monitors and Schedules
        /// subfolders to these same dictionaries, so it must run after this method.
        /// </summary>
        private void ConvertV8DesktopFolders()
        {
            /*
             * Monitors are a desktop folder, and not in the desktop folder list
             */

            int iMELRADEXErrCookie = 0;
            DbDataReader? recTable = null;
            try
            {
                iMELRADEXErrCookie = cSPI.SPIEnter("MainWindow.ConvertV8DesktopFolders");

                // A source below version 50 never opens the database. It registers one default
                // group under key 0, which also becomes the default list. After the return, the
                // finally block still runs and calls SPIExit.
                if (m_SourceDBVersion < 50)
                {
                    // desktop folders were not supported, so create one group called "(Default Group)"
                    var DefaultGroup = new DesktopFolder();
                    DefaultGroup.DesktopFolderId = System.Guid.NewGuid();
                    DefaultGroup.FolderName = "(Default Group)";
                    DefaultGroup.FolderDescription = "";
                    DefaultGroup.Flags = 0;
                    DefaultGroup.AlterDate = DateTime.UtcNow;
                    DefaultGroup.AlterUser = "Upgrade";

                    var DefaultGroupRefDict = new Dictionary<JobFolderTypes, DesktopFolder>();
                    DefaultGroupRefDict.Add(JobFolderTypes.Root, DefaultGroup);

                    // Schedule rows whose folder id is 0 find this group directly. Any other id
                    // falls back to the same dictionary through m_DefaultDesktopFolderList.
                    m_MigratedDesktopFolders.Add(0, DefaultGroupRefDict);

                    m_DefaultDesktopFolderList = DefaultGroupRefDict;
                    return;
                }

                BusyTaskMessage = "Converting DesktopFolders...";
                Copy_ResetCounter();

                bool bConnectionPooling = false;
                Globals.cAdoNet.OpenDatabase("", ref bConnectionPooling);

                if (Globals.cAdoNet.IsSqlServer)
                {
                    // The rows are ordered by DesktopFolderId, so the kept folder with the lowest
                    // id becomes the default list. No CommandTimeout is set, so the provider
                    // default applies.
                    var Command = new SqlCommand("SELECT * from DesktopFolders order by DesktopFolderId", Globals.cAdoNet.SQLDBConnection);
                    recTable = Command.ExecuteReader();
                }
                else
                {
                    var Command = new OleDbCommand("SELECT * from DesktopFolders order by DesktopFolderId", Globals.cAdoNet.OleDBConnection);
                    recTable = Command.ExecuteReader();
                }
                // Ordinals are resolved once. The alter-date and alter-user pairs are looked up by
                // version and otherwise stay at 0.
                var DesktopFolderId_Index = recTable.GetOrdinal("DesktopFolderId");

                var FolderName_Index = recTable.GetOrdinal("FolderName");
                var FolderDescription_Index = recTable.GetOrdinal("FolderDescription");
                var NextSecurityId_Index = recTable.GetOrdinal("NextSecurityId");
                var Flags_Index = recTable.GetOrdinal("Flags");
                var AlterDate_Index = 0;
                var AlterUser_Index = 0;
                var LastAlterDate_Index = 0;
                var LastAlterUser_Index = 0;

                // Version 80+ names the columns AlterDate and AlterUser. Older versions name them
                // LastAlterDate and LastAlterUser.
                if (m_SourceDBVersion >= 80)
                {
                    AlterDate_Index = recTable.GetOrdinal("AlterDate");
                    AlterUser_Index = recTable.GetOrdinal("AlterUser");
                }
                else
                {
                    LastAlterDate_Index = recTable.GetOrdinal("LastAlterDate");
                    LastAlterUser_Index = recTable.GetOrdinal("LastAlterUser");
                }

                while (recTable.Read())
                {
                    Copy_TestCancel();


                    var intFlags = recTable.GetInt32(Flags_Index);
                    // A row carrying either the INTERNAL_FOLDER_ONLY bit or the
                    // BATCH_SCHEDULE_ONLY bit is skipped, so it never appears in
                    // m_MigratedDesktopFolders. Schedules that point at such a folder fall back to
                    // the default list.
                    if ((intFlags & ((int)SureSyncEnums.DirLinkFlags.INTERNAL_FOLDER_ONLY + (int)SureSyncEnums.DirLinkFlags.BATCH_SCHEDULE_ONLY)) == 0) // we ignore monitors AND schedule (if the DesktopFolder is flagged as a schedule, then it is for an INI "Batch Definition" record which is a Job
                    {
                        var intSourceId = recTable.GetInt32(DesktopFolderId_Index);

                        var DesktopFolderRec = new DesktopFolder();
                        // Each kept folder gets a new GUID and flags of 0. After this, the source
                        // integer id survives only as the dictionary key.
                        DesktopFolderRec.DesktopFolderId = System.Guid.NewGuid();
                        DesktopFolderRec.FolderName = recTable.GetString(FolderName_Index);
                        DesktopFolderRec.FolderDescription = recTable.GetString(FolderDescription_Index);
                        DesktopFolderRec.Flags = 0;
                        DesktopFolderRec.AlterDate = DateTime.UtcNow;
                        DesktopFolderRec.AlterUser = "Upgrade";

                        var DesktopFolderRefDict = new Dictionary<JobFolderTypes, DesktopFolder>();
                        DesktopFolderRefDict.Add(JobFolderTypes.Root, DesktopFolderRec);

                        // Keyed by source folder id. Add throws on a duplicate id.
                        m_MigratedDesktopFolders.Add(intSourceId, DesktopFolderRefDict);
                        // Only the first kept folder is taken as the default. Later folders leave
                        // it unchanged.
                        if (m_DefaultDesktopFolderList == null)
                        {
                            m_DefaultDesktopFolderList = DesktopFolderRefDict;
                        }
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(String.Format("Converting FolderId={0:n0} to DesktopFolderId={1} for {2}", intSourceId, DesktopFolderRec.DesktopFolderId, DesktopFolderRec.FolderName), true, true);
                        }
                        // Security is converted with the source folder id and the new folder GUID.
                        // The schedule, job and migration arguments are left at zero or empty.
                        ConvertV8SecurityForANode(intSourceId, 0, 0, SPIStdEnumLib.MFTEnums.DesktopRootNodeTypes.NoDesktopRoot, DesktopFolderRec.DesktopFolderId, Guid.Empty, 0, Guid.Empty, Guid.Empty);
                    }
                    else
                    {
                        // Don't add schedule groups to the list of desktop folders
                        continue;
                    }
                }
                // Same closing pattern as in the schedule conversion: close the reader on success,
                // and leave the finally block to handle exceptions and cancels.
                if (recTable != null)
                {
                    recTable.Close();
                    recTable = null;
                }

                // The count reported here is m_RecCount, not the number of folders added to the
                // map.
                SetStatusMessage(String.Format("Converted {0:n0} Desktop Folder definitions.", m_RecCount));
            }
            catch (Exception ex)
            {
                // The error is attached and then rethrown unchanged, so the caller sees the
                // original exception.
                SPI_AssertErrAttach(ex, "", "");
                throw;
            }
            finally
            {
                if (recTable != null)
                {
                    recTable.Close();
                    recTable = null;
                }
                cSPI.SPIExit(iMELRADEXErrCookie);
            }
        }
    }
}
