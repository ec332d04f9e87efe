/*
 * Converts each row of the Schedules table, read from the database that SyncSQLDB's connection
 * string names, into new entity objects: one DesktopFolder for every row kept, and also one
 * Schedule for rows that carry their own timing or scripts. CopyNow rows and rows flagged
 * DeletedJob are skipped. It depends on maps filled before it runs: m_MigratedIntervalSets, where
 * a non-Schedule row that has no entry aborts the whole run, plus m_MigratedDesktopFolders,
 * m_DefaultDesktopFolderList and Globals.g_ManualStartSchedule. Its results go into
 * m_DesktopFoldersFromSchedules and m_MigratedSchedules, keyed by the old integer ScheduleId, and
 * into ConvertV9SecurityForANode for each Schedule it creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SqlClient;
using System.Windows;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls.ScheduleView.ICalendar;
using SPIStdEnumLib;
using EntityClass = MFTDbHubLib;


namespace MFTUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs as one pass over a forward-only reader, so every row is fully converted before the
        /// next is read. Any exception stops the pass midway, and entries already added to the
        /// shared maps stay in them.
        /// </summary>
        void ConvertV9Schedules()
        {
            // Handle returned by SPIEnter. The finally block hands it back to SPIExit, so the
            // enter and exit calls stay paired even when the conversion throws.
            int _Thid = 0;
            DbDataReader _DbReader = null;
            // Created before the try so that the finally block can dispose it. It is opened inside
            // the try, so a failed Open still passes through the cleanup.
            SqlConnection _DbConnection = new SqlConnection(SyncSQLDBLib.SyncSQLDB.DBProviderConnectionString);
            SqlCommand _DbCommand = null;
            try
            {
                _Thid = SPIBaseSource.cSPI.SPIEnter(nameof(MainWindow) + "." + nameof(ConvertV9Schedules));

                BusyTaskMessage = "Copying Schedules...";
                Copy_ResetCounter();
                _DbConnection.Open();
                // Reads all columns of every row. The filtering by type and flags happens in the
                // loop, not in SQL.
                _DbCommand = new SqlCommand(@"SELECT * from Schedules", _DbConnection);
                // SqlCommand counts this in seconds, so the query gets five minutes instead of the
                // default 30 seconds.
                _DbCommand.CommandTimeout = 300;
                _DbReader = _DbCommand.ExecuteReader();


                // Ordinals are resolved once, before the first Read, so each row reads columns by
                // index. SqlDataReader.GetOrdinal throws when a name is absent, so a source table
                // missing any of these columns fails before a single row is converted.
                int _FO_ScheduleId = _DbReader.GetOrdinal("ScheduleId");
                int _FO_DesktopFolderId = _DbReader.GetOrdinal("DesktopFolderId");
                int _FO_ScheduleName = _DbReader.GetOrdinal("ScheduleName");
                int _FO_ScheduleType = _DbReader.GetOrdinal("ScheduleType");
                int _FO_Description = _DbReader.GetOrdinal("Description");
                int _FO_Status = _DbReader.GetOrdinal("Status");
                int _FO_NextExecution = _DbReader.GetOrdinal("NextExecution");
                int _FO_NextSchedExec = _DbReader.GetOrdinal("NextSchedExec");
                int _FO_RunTime = _DbReader.GetOrdinal("RunTime");
                int _FO_Terminate = _DbReader.GetOrdinal("Terminate");
                int _FO_SchedServer = _DbReader.GetOrdinal("SchedServer");
                int _FO_ExecId = _DbReader.GetOrdinal("ExecId");
                int _FO_UserId = _DbReader.GetOrdinal("UserId");
                int _FO_SchedulerUsed = _DbReader.GetOrdinal("SchedulerUsed");
                int _FO_LastStarted = _DbReader.GetOrdinal("LastStarted");
                int _FO_LastCompleted = _DbReader.GetOrdinal("LastCompleted");
                int _FO_LastDuration = _DbReader.GetOrdinal("LastDuration");
                int _FO_LastNumFilesScanned = _DbReader.GetOrdinal("LastNumFilesScanned");
                int _FO_LastNumFiles = _DbReader.GetOrdinal("LastNumFiles");
                int _FO_LastBytesPerSecond = _DbReader.GetOrdinal("LastBytesPerSecond");
                int _FO_SchedInterval = _DbReader.GetOrdinal("SchedInterval");
                int _FO_Weekdays = _DbReader.GetOrdinal("Weekdays");
                int _FO_Days = _DbReader.GetOrdinal("Days");
                int _FO_Weeks = _DbReader.GetOrdinal("Weeks");
                int _FO_Months = _DbReader.GetOrdinal("Months");
                int _FO_Repeat = _DbReader.GetOrdinal("Repeat");
                int _FO_RepeatInterval = _DbReader.GetOrdinal("RepeatInterval");
                int _FO_RepeatUntil = _DbReader.GetOrdinal("RepeatUntil");
                int _FO_ScriptOnStart = _DbReader.GetOrdinal("ScriptOnStart");
                int _FO_ScriptWait = _DbReader.GetOrdinal("ScriptWait");
                int _FO_ScriptOnFinish = _DbReader.GetOrdinal("ScriptOnFinish");
                int _FO_RetryCount = _DbReader.GetOrdinal("RetryCount");
                int _FO_FailCount = _DbReader.GetOrdinal("FailCount");
                int _FO_RetryWait = _DbReader.GetOrdinal("RetryWait");
                int _FO_FilterFileSize = _DbReader.GetOrdinal("FilterFileSize");
                int _FO_PriorityId = _DbReader.GetOrdinal("PriorityId");
                int _FO_BusyMachine = _DbReader.GetOrdinal("BusyMachine");
                int _FO_BusyProcessId = _DbReader.GetOrdinal("BusyProcessId");
                int _FO_BusyAgentId = _DbReader.GetOrdinal("BusyAgentId");
                int _FO_BusyJobId = _DbReader.GetOrdinal("BusyJobId");
                int _FO_MaxErrorForScript = _DbReader.GetOrdinal("MaxErrorForScript");
                int _FO_StatsResetInterval = _DbReader.GetOrdinal("StatsResetInterval");
                int _FO_EventLogLevel = _DbReader.GetOrdinal("EventLogLevel");
                int _FO_LoggingLevel = _DbReader.GetOrdinal("LoggingLevel");
                int _FO_LogPath = _DbReader.GetOrdinal("LogPath");
                int _FO_NextSecurityId = _DbReader.GetOrdinal("NextSecurityId");
                int _FO_PrimaryScheduleId = _DbReader.GetOrdinal("PrimaryScheduleId");
                int _FO_JobKey = _DbReader.GetOrdinal("JobKey");
                int _FO_Flags = _DbReader.GetOrdinal("Flags");
                int _FO_AlterDate = _DbReader.GetOrdinal("AlterDate");
                int _FO_AlterUser = _DbReader.GetOrdinal("AlterUser");
                while (_DbReader.Read())
                {
                    // Called on every row before anything else, including rows that are skipped
                    // just below.
                    Copy_TestCancel(100);
                    Int32 _OldScheduleId = _DbReader.GetInt32(_FO_ScheduleId);
                    Int32 _OldDesktopFolderId = _DbReader.GetInt32(_FO_DesktopFolderId);
                    // The type is stored as a byte and cast straight to the enum. A CopyNow row
                    // produces neither a folder nor a schedule.
                    SureSyncEnums.ScheduleTypes _ScheduleType = (SureSyncEnums.ScheduleTypes)_DbReader.GetByte(_FO_ScheduleType);
                    if (_ScheduleType == SureSyncEnums.ScheduleTypes.CopyNow)
                    {
                        continue;
                    }
                    // A row marked as a deleted job is dropped in the same way, before any lookups
                    // or map insertions.
                    Int32 _OldFlags = _DbReader.GetInt32(_FO_Flags);
                    if ((_OldFlags & (int)SureSyncEnums.SchedulesFlags.DeletedJob) != 0)
                    {
                        continue;
                    }
                    // The same column is read again as the typed enum, so the tests further down
                    // can use enum operators.
                    SureSyncEnums.SchedulesFlags _Flags = (SureSyncEnums.SchedulesFlags)_DbReader.GetInt32(_FO_Flags);
                    // SqlDataReader.GetString throws on a NULL value, so Status, ScheduleName and
                    // SchedInterval must be non-null in every row that gets this far.
                    String _Status = _DbReader.GetString(_FO_Status);
                    String _Name = _DbReader.GetString(_FO_ScheduleName);
                    Byte _SchedInterval = _DbReader.GetByte(_FO_SchedInterval);
                    // A NULL script column becomes an empty string. Later tests treat empty and
                    // absent scripts alike.
                    String _ScriptOnStart = "";
                    if (!_DbReader.IsDBNull(_FO_ScriptOnStart))
                    {
                        _ScriptOnStart = _DbReader.GetString(_FO_ScriptOnStart);
                    }
                    String _ScriptOnFinish = "";
                    if (!_DbReader.IsDBNull(_FO_ScriptOnFinish))
                    {
                        _ScriptOnFinish = _DbReader.GetString(_FO_ScriptOnFinish);
                    }
                    // Every new folder starts as Active. A schedule meant to delete itself after
                    // running is marked OneTimeTask on the folder, because DeleteOnCompletion is
                    // not among the flags copied to the new Schedule.
                    MFTEnums.DesktopFolders_Flags _DF_Flags = MFTEnums.DesktopFolders_Flags.Active;
                    if ((_Flags & SureSyncEnums.SchedulesFlags.DeleteOnCompletion) != 0)
                    {
                        _DF_Flags |= MFTEnums.DesktopFolders_Flags.OneTimeTask;
                    }
                    // Both branches below either assign a real id or throw, so no row gets past
                    // them with Guid.Empty.
                    Guid _ScheduleId = Guid.Empty;
                    // A Schedule folder gets HasSchedule. A row whose status matches the hold or
                    // done value is also marked JobOnHold.
                    if (_ScheduleType == SureSyncEnums.ScheduleTypes.Schedule)
                    {
                        _DF_Flags |= MFTEnums.DesktopFolders_Flags.HasSchedule;
                        if (_Status == SureSyncEnums.ScheduleStatus_Hold || _Status == SureSyncEnums.ScheduleStatus_Done)
                        {
                            _DF_Flags |= MFTEnums.DesktopFolders_Flags.JobOnHold;
                        }
                        // A row with interval 0 and no start or finish script has nothing of its
                        // own to keep. It points at the shared manual-start schedule, and no
                        // Schedule entity is created for it. For example, interval 0 with only a
                        // finish script gets a fresh Guid and a Schedule with an empty Recurrence.
                        if (_SchedInterval == 0 && string.IsNullOrEmpty(_ScriptOnStart) && string.IsNullOrEmpty(_ScriptOnFinish))
                        {
                            //this is just to activate off this manual schedule, so just map it to the manual schedule
                            _ScheduleId = Globals.g_ManualStartSchedule.ScheduleId;

                            // This notice goes to the log when logging is active and is always
                            // shown in the status line.
                            String _MsgStrM1 = String.Format("Jobs in Schedule '{0}' will be changed to use the Manual Start Schedule.", _Name);
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(_MsgStrM1, true, true);
                            }
                            this.SetStatusMessage(_MsgStrM1);
                        }
                        else
                        {
                            _ScheduleId = Guid.NewGuid();
                        }
                    }
                    else
                    {
                        // Every type other than Schedule lands here, which in practice means
                        // monitors, because CopyNow rows were skipped above. Their interval set
                        // must already be migrated under the old ScheduleId. A missing one throws,
                        // and the exception propagates out of the whole conversion.
                        EntityClass.IntervalSet _OutISV;
                        if (m_MigratedIntervalSets.TryGetValue(_OldScheduleId, out _OutISV))
                        {
                            _ScheduleId = _OutISV.IntervalSetId; //now has new ID since upgrade
                        }
                        else
                        {
                            throw new ApplicationException("Failed to find Interval Set for Monitor.");
                        }
                    }
                    // Lookup uses the old folder id. Rows whose folder was not migrated fall back
                    // to the shared default list, so subfolders created for them are reused by
                    // every later unmatched row.
                    Dictionary<JobFolderTypes, EntityClass.DesktopFolder> _DesktopFolderList = null;
                    if (!m_MigratedDesktopFolders.TryGetValue(_OldDesktopFolderId, out _DesktopFolderList))
                    {
                        _DesktopFolderList = m_DefaultDesktopFolderList;
                    }
                    // Every row that is not a Schedule is filed under Monitors.
                    JobFolderTypes _Type = JobFolderTypes.Monitors;
                    if (_ScheduleType == SureSyncEnums.ScheduleTypes.Schedule)
                    {
                        _Type = JobFolderTypes.Schedules;
                    }
                    EntityClass.DesktopFolder _DesktopFolder = null;
                    // A Monitors or Schedules subfolder is created under the root the first time
                    // it is needed. It is added to the list in place, so later rows with the same
                    // old folder reuse it. The list must contain a Root entry, or the indexer
                    // lookup throws. For example, a root named "Sales" gets the subfolder "Sales:
                    // Schedules".
                    if (!_DesktopFolderList.TryGetValue(_Type, out _DesktopFolder))
                    {
                        _DesktopFolder = new EntityClass.DesktopFolder();
                        _DesktopFolder.AlterDate = DateTime.UtcNow;
                        _DesktopFolder.AlterUser = "Upgrade";
                        _DesktopFolder.DesktopFolderId = Guid.NewGuid();
                        _DesktopFolder.Flags = (Int32)MFTEnums.DesktopFolders_Flags.Active;
                        _DesktopFolder.FolderDescription = "";
                        _DesktopFolder.FolderName = _DesktopFolderList[JobFolderTypes.Root].FolderName + ": Monitors";
                        if (_Type == JobFolderTypes.Schedules)
                        {
                            _DesktopFolder.FolderName = _DesktopFolderList[JobFolderTypes.Root].FolderName + ": Schedules";
                        }
                        _DesktopFolder.ParentFolderId = _DesktopFolderList[JobFolderTypes.Root].DesktopFolderId;
                        _DesktopFolder.ScheduleId = Guid.Empty;
                        _DesktopFolderList.Add(_Type, _DesktopFolder);
                    }
                    Guid _ParentFolderId = _DesktopFolder.DesktopFolderId;
                    // Each surviving row gets its own folder under the subfolder. The folder
                    // carries the flags built above and the schedule or interval-set id, including
                    // manual-start and monitor rows.
                    EntityClass.DesktopFolder _NDF = new EntityClass.DesktopFolder();
                    _NDF.AlterDate = DateTime.UtcNow;
                    _NDF.AlterUser = "Upgrade";
                    _NDF.DesktopFolderId = Guid.NewGuid();
                    _NDF.Flags = (Int32)_DF_Flags;
                    // A NULL description is stored as an empty string rather than null.
                    _NDF.FolderDescription = _DbReader.IsDBNull(_FO_Description) ? "" : _DbReader.GetString(_FO_Description);
                    _NDF.FolderName = _Name;
                    _NDF.ParentFolderId = _ParentFolderId;
                    _NDF.ScheduleId = _ScheduleId;
                    // Recorded before the monitor and manual-start exits below, so those rows
                    // still appear in this map even though they get no entry in
                    // m_MigratedSchedules.
                    m_DesktopFoldersFromSchedules.Add(_OldScheduleId, _NDF);
                    // For a monitor the folder is the only output. Its id already came from the
                    // interval-set map.
                    if (_ScheduleType == SureSyncEnums.ScheduleTypes.Monitor)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Monitor for ScheduleId={0:n0} for {1}", _OldScheduleId, _Name), true, true);
                        }
                        //nothing to do for a monitor: we must map our IntervalSets to Monitors differently (earlier)
                        continue;
                    }
                    else if (_ScheduleId == Globals.g_ManualStartSchedule.ScheduleId)
                    {
                        continue;
                    }

                    EntityClass.Schedule _NewSchedule = new EntityClass.Schedule();
                    _NewSchedule.ScheduleId = _ScheduleId;
                    _NewSchedule.ScheduleName = _DbReader.GetString(_FO_ScheduleName);
                    if (_DbReader.IsDBNull(_FO_Description))
                    {
                        _NewSchedule.Description = "";
                    }
                    else
                    {
                        _NewSchedule.Description = _DbReader.GetString(_FO_Description);
                    }
                    _NewSchedule.AlterUser = "Upgrade";
                    _NewSchedule.AlterDate = DateTime.UtcNow;
                    _NewSchedule.LocalScriptOnStart = "";
                    _NewSchedule.RemoteScriptOnStart = "";
                    // A start script goes to exactly one of the two fields, chosen by the old
                    // remote-start flag. The other field keeps the empty string set just above.
                    // The text passes through MaxTextValue with a label naming the schedule.
                    if ((_ScriptOnStart ?? string.Empty).Length > 0)
                    {
                        if ((_OldFlags & (int)SureSyncEnums.SchedulesFlags.IsRemoteStartScript) != 0)
                        {
                            _NewSchedule.RemoteScriptOnStart = MaxTextValue(_ScriptOnStart , "Starting Script for: " + _NewSchedule.ScheduleName , false);
                        }
                        else
                        {
                            _NewSchedule.LocalScriptOnStart = MaxTextValue(_ScriptOnStart, "Starting Script for: " + _NewSchedule.ScheduleName, false);

                        }
                    }
                    _NewSchedule.LocalScriptOnFinish = "";
                    _NewSchedule.RemoteScriptOnFinish = "";
                    // The finish script is routed the same way, using the remote-finish flag.
                    if ((_ScriptOnFinish ?? string.Empty).Length > 0)
                    {
                        if ((_OldFlags & (int)SureSyncEnums.SchedulesFlags.IsRemoteFinishScript) != 0)
                        {
                            _NewSchedule.RemoteScriptOnFinish = MaxTextValue(_ScriptOnFinish, "Ending Script for: " + _NewSchedule.ScheduleName, false);
                        }
                        else
                        {
                            _NewSchedule.LocalScriptOnFinish = MaxTextValue(_ScriptOnFinish, "Ending Script for: " + _NewSchedule.ScheduleName, false);
                        }
                    }
                    // The old per-script error limit is copied only to the local finish-script
                    // setting.
                    _NewSchedule.LocalScriptOnFinishMaxError = _DbReader.GetInt16(_FO_MaxErrorForScript);
                    // When there is no remote finish script, the local one is copied into the
                    // remote field as well. For example, a local-only finish script ends up in
                    // both fields, and with no finish script at all both stay empty.
                    if (string.IsNullOrEmpty(_NewSchedule.RemoteScriptOnFinish))
                    {
                        _NewSchedule.RemoteScriptOnFinish = _NewSchedule.LocalScriptOnFinish;
                    }
                    // These four strings are read even when no recurrence is built, so the columns
                    // must be non-null for every Schedule row.
                    String _Days = _DbReader.GetString(_FO_Days);
                    String _Weeks = _DbReader.GetString(_FO_Weeks);
                    String _Months = _DbReader.GetString(_FO_Months);
                    String _RecDays = _DbReader.GetString(_FO_Weekdays);
                    _NewSchedule.Recurrence = "";
                    // Interval 0 leaves Recurrence as the empty string. Only rows with a nonzero
                    // interval get a serialized pattern.
                    if (_SchedInterval != 0)
                    {
                        // Positions 0 to 6 of the Weekdays string map to Sunday through Saturday,
                        // and a '1' selects that day. For example, "0111110" gives Monday to
                        // Friday. The string needs at least seven characters, or indexing throws.
                        RecurrenceDays _TelerikDayEnum = RecurrenceDays.None;

                        if (_RecDays[0] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Sunday;
                        }
                        if (_RecDays[1] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Monday;
                        }
                        if (_RecDays[2] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Tuesday;
                        }
                        if (_RecDays[3] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Wednesday;
                        }
                        if (_RecDays[4] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Thursday;
                        }
                        if (_RecDays[5] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Friday;
                        }
                        if (_RecDays[6] == '1')
                        {
                            _TelerikDayEnum |= RecurrenceDays.Saturday;
                        }
                        // Days of the month are collected only when at least one position is '0',
                        // so a string of all '1's means no restriction and yields null. Position J
                        // stands for day J+1; for example, '1' at index 0 and index 14 gives days
                        // 1 and 15.
                        List<Int32> _RecDaysOfMonthList = new List<Int32>();
                        if (_Days.Contains("0"))
                        {
                            for (Int32 _J = 0; _J < _Days.Length; ++_J)
                            {
                                if (_Days[_J] == '1')
                                {
                                    _RecDaysOfMonthList.Add(_J + 1);
                                }
                            }
                        }
                        Int32[] _RecDaysOfMonth = null;
                        if (_RecDaysOfMonthList.Count > 0)
                        {
                            _RecDaysOfMonth = _RecDaysOfMonthList.ToArray();
                        }
                        // Months follow the same rule. For example, "111111111111" gives null,
                        // while "100000000000" gives month 1.
                        List<Int32> _RecMonthsList = new List<Int32>();
                        if (_Months.Contains("0"))
                        {
                            for (Int32 _JJ = 0; _JJ < _Months.Length; ++_JJ)
                            {
                                if (_Months[_JJ] == '1')
                                {
                                    _RecMonthsList.Add(_JJ + 1);
                                }
                            }
                        }
                        Int32[] _RecMonths = null;
                        if (_RecMonthsList.Count > 0)
                        {
                            _RecMonths = _RecMonthsList.ToArray();
                        }
                        // These checks run in order, and each later match overrides the earlier
                        // ones. All seven weekdays gives Daily, and any other mask, including
                        // none, gives Weekly. A day-of-month list gives Monthly, and a month list
                        // gives Yearly over everything else. For example, all weekdays with days
                        // "1000…" and all months gives Monthly.
                        RecurrenceFrequency _TelerikFrequency = RecurrenceFrequency.None;
                        if (_TelerikDayEnum == RecurrenceDays.EveryDay)
                        {
                            _TelerikFrequency = RecurrenceFrequency.Daily;
                        }
                        if (_TelerikDayEnum != RecurrenceDays.EveryDay)
                        {
                            _TelerikFrequency = RecurrenceFrequency.Weekly;
                        }
                        if (_RecDaysOfMonth != null)
                        {
                            _TelerikFrequency = RecurrenceFrequency.Monthly;
                        }
                        if (_RecMonths != null)
                        {
                            _TelerikFrequency = RecurrenceFrequency.Yearly;
                        }
                        // The pattern is built with an interval of 1, and the helper serializes it
                        // to the string stored on the schedule.
                        RecurrencePattern _RP = new RecurrencePattern(_RecDaysOfMonth, _TelerikDayEnum, _TelerikFrequency, 1, _RecMonths, 0, null, null);
                        _NewSchedule.Recurrence = RecurrencePatternHelper.RecurrencePatternToString(_RP);
                    }
                    // The old repeat byte is read only to decide whether the repeat interval and
                    // end are copied.
                    var _Repeat = _DbReader.GetByte(_FO_Repeat);
                    _NewSchedule.Repeat = 0; //this was an unused feature in v8/v9.
                    _NewSchedule.RetryCount = _DbReader.GetInt16(_FO_RetryCount);
                    _NewSchedule.FilterFileSize = Convert.ToSingle(_DbReader.GetInt64(_FO_FilterFileSize));
                    // With repeat off, both values are zeroed, and their columns are not read at
                    // all.
                    if (_Repeat == 0)
                    {
                        _NewSchedule.RepeatInterval = 0;
                        _NewSchedule.RepeatUntil = 0;
                    }
                    else
                    {
                        // Convert.ToInt32 on a double rounds to the nearest integer, with halves
                        // going to the even one. For example, 2.5 becomes 2 and 3.5 becomes 4. The
                        // same rounding applies to RunTime, ScriptWait and RetryWait below.
                        _NewSchedule.RepeatInterval = Convert.ToInt32(_DbReader.GetDouble(_FO_RepeatInterval));
                        _NewSchedule.RepeatUntil = Convert.ToInt32(_DbReader.GetDouble(_FO_RepeatUntil));
                    }
                    _NewSchedule.SchedInterval = _DbReader.GetByte(_FO_SchedInterval);
                    _NewSchedule.RunTime = Convert.ToInt32(_DbReader.GetDouble(_FO_RunTime));
                    // Only the time of day of the terminate value is kept, as whole seconds after
                    // midnight. The date part is dropped; for example, 18:30:00 becomes 66600.
                    DateTime _Dt = _DbReader.GetDateTime(_FO_Terminate);
                    _NewSchedule.TermTime = Convert.ToInt32(_Dt.TimeOfDay.TotalSeconds);
                    // Convert.ToInt16 throws OverflowException for waits above 32767. The remote
                    // wait simply mirrors the local one.
                    _NewSchedule.LocalScriptWait = Convert.ToInt16(_DbReader.GetDouble(_FO_ScriptWait));
                    _NewSchedule.RemoteScriptWait = _NewSchedule.LocalScriptWait;
                    _NewSchedule.RetryWait = Convert.ToInt32(_DbReader.GetDouble(_FO_RetryWait));
                    // Only the flags tested here are OR-ed onto the new schedule's Flags. Others,
                    // such as DeleteOnCompletion and DeletedJob, are not carried across.
                    if ((_Flags & SureSyncEnums.SchedulesFlags.AlwaysEmail) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.AlwaysEmail;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.ScheduleOnHold) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.ScheduleOnHold;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.UsesFilterBackups) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.UsesFilterBackups;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.UseReplicationMode) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.UseReplicationMode;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.SparseFlag) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.SparseFlag;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.ApplySecuritySettingsAbove) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.ApplySecuritySettingsAbove;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.ScheduleInActive) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.ScheduleInActive;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.IsRemoteFinishScript) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.IsRemoteFinishScript;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.IsRemoteStartScript) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.IsRemoteStartScript;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.EmailOnSuccess) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.EmailOnSuccess;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.EmailOnWarning) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.EmailOnWarning;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.EmailOnFailure) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.EmailOnFailure;
                    }
                    if ((_Flags & SureSyncEnums.SchedulesFlags.UseSharedOptions) != 0)
                    {
                        _NewSchedule.Flags |= (int)SureSyncEnums.SchedulesFlags.UseSharedOptions;
                    }
                    // Keyed by the old integer id, so later steps can find the new schedule from
                    // old references.
                    m_MigratedSchedules.Add(_OldScheduleId, _NewSchedule);
                    // Security is converted for the schedule node itself. The node has no desktop
                    // root node id, an Unknown root type and empty path hashes, and the new
                    // ScheduleId serves as its node code.
                    Int32 _OldDesktopFolderIdX = _OldDesktopFolderId;
                    Int32 _OldDesktopRootNodeId_ = 0;
                    Int32 _OldNodeId = _OldScheduleId;
                    MFTEnums.DesktopRootNodeTypes _DesktopRootNodeType = MFTEnums.DesktopRootNodeTypes.Unknown;
                    Guid _SourcePathHash_ = Guid.Empty;
                    Guid _UNCSourcePathHash_ = Guid.Empty;
                    Guid _TargetPathHash_ = Guid.Empty;
                    Guid _NodeCode = _NewSchedule.ScheduleId;
                    ConvertV9SecurityForANode(_OldDesktopFolderIdX, _OldDesktopRootNodeId_, _OldNodeId, _DesktopRootNodeType, _SourcePathHash_, _UNCSourcePathHash_, 0, _TargetPathHash_, _NodeCode);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Converted Schedule for ScheduleId={0:n0} to ScheduleId={1} for {2}", _OldScheduleId, _ScheduleId, _Name), true, true);
                    }
                }
                // The reader is closed and nulled here so that the status message follows a
                // finished read. The null check in finally then skips a second close.
                if (_DbReader != null)
                {
                    _DbReader.Close();
                    _DbReader = null;
                }
                // Reports the count held in m_RecCount once the loop has finished.
                SetStatusMessage(String.Format("Converted {0:n0} Schedules.", m_RecCount));
            }
            catch (Exception _Ex)
            {
                // The exception is attached for the diagnostics helper, and the bare throw then
                // rethrows it with its original stack.
                SPIBaseSource.SPI_AssertErrAttach(_Ex, "", "");
                throw;
            }
            finally
            {
                // Cleanup runs in reverse order of creation: reader, then command, then
                // connection. Each step is guarded by a null check, and SPIExit runs last on every
                // path.
                if (_DbReader != null)
                {
                    _DbReader.Close();
                    _DbReader = null;
                }
                if (_DbCommand != null)
                {
                    _DbCommand.Dispose();
                    _DbCommand = null;
                }
                if (_DbConnection != null)
                {
                    _DbConnection.Dispose();
                    _DbConnection = null;
                }
                SPIBaseSource.cSPI.SPIExit(_Thid);
            }
        }
    }
}
