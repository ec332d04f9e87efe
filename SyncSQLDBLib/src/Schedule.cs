/*
 * Holds one schedule's settings and last-run statistics as plain properties, along with a folder
 * link and three child sets: job definitions and two separate monitor-interval sets. The
 * constructor creates the three sets empty. Clone returns a copy with no folder and fresh empty
 * sets. ToString writes the values as an indented multi-line block. Several double properties are
 * turned into TimeSpan values only when printed, by reading them as seconds.
 */
using System;
using System.Collections.Generic;

using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{

public class Schedule
{
  /// <summary>
  /// All three collections are non-null from construction, so Add works immediately; DesktopFolder
  /// stays null until a caller sets it.
  /// </summary>
  public Schedule()
    {
    JobDefinitions   = new HashSet<JobDefinition>();
    MonitorIntervals = new HashSet<MonitorInterval>();
    MonitorIntervals1  = new HashSet<MonitorInterval>();
    }

  public int ScheduleId
    {
    get;
    set;
    }

  public int DesktopFolderId
    {
    get;
    set;
    }

  public string ScheduleName
    {
    get;
    set;
    }

  public byte ScheduleType
    {
    get;
    set;
    }

  public string Description
    {
    get;
    set;
    }

  public string Status
    {
    get;
    set;
    }

  public DateTime NextExecution
    {
    get;
    set;
    }

  public DateTime NextSchedExec
    {
    get;
    set;
    }


  public double RunTime
    {
    get;
    set;
    }

  public DateTime Terminate
    {
    get;
    set;
    }

  public string SchedServer
    {
    get;
    set;
    }

  public int ExecId
    {
    get;
    set;
    }

  public string UserId
    {
    get;
    set;
    }

  public string SchedulerUsed
    {
    get;
    set;
    }

  public DateTime LastStarted
    {
    get;
    set;
    }

  public DateTime LastCompleted
    {
    get;
    set;
    }

  public double LastDuration
    {
    get;
    set;
    }

  public int LastNumFilesScanned
    {
    get;
    set;
    }

  public int LastNumFiles
    {
    get;
    set;
    }

  public double LastBytesPerSecond
    {
    get;
    set;
    }

  public byte SchedInterval
    {
    get;
    set;
    }

  public string Weekdays
    {
    get;
    set;
    }

  public string Days
    {
    get;
    set;
    }

  public string Weeks
    {
    get;
    set;
    }

  public string Months
    {
    get;
    set;
    }

  public byte Repeat
    {
    get;
    set;
    }

  public double RepeatInterval
    {
    get;
    set;
    }

  public double RepeatUntil
    {
    get;
    set;
    }

  public string ScriptOnStart
    {
    get;
    set;
    }

  public double ScriptWait
    {
    get;
    set;
    }

  public string ScriptOnFinish
    {
    get;
    set;
    }

  public short RetryCount
    {
    get;
    set;
    }

  public short FailCount
    {
    get;
    set;
    }

  public double RetryWait
    {
    get;
    set;
    }

  public long FilterFileSize
    {
    get;
    set;
    }

  public int PriorityId
    {
    get;
    set;
    }

  public string BusyMachine
    {
    get;
    set;
    }

  public int BusyProcessId
    {
    get;
    set;
    }

  public int BusyAgentId
    {
    get;
    set;
    }

  public Guid BusyJobId
    {
    get;
    set;
    }

  public short MaxErrorForScript
    {
    get;
    set;
    }

  public double StatsResetInterval
    {
    get;
    set;
    }

  public short EventLogLevel
    {
    get;
    set;
    }

  public short LoggingLevel
    {
    get;
    set;
    }

  public string LogPath
    {
    get;
    set;
    }

  public int NextSecurityId
    {
    get;
    set;
    }

  public int PrimaryScheduleId
    {
    get;
    set;
    }

  public Guid JobKey
    {
    get;
    set;
    }

  public int Flags
    {
    get;
    set;
    }

  public DateTime AlterDate
    {
    get;
    set;
    }

  public string AlterUser
    {
    get;
    set;
    }

  public virtual DesktopFolder DesktopFolder
    {
    get;
    set;
    }

  public virtual ICollection<JobDefinition> JobDefinitions
    {
    get;
    set;
    }

  public virtual ICollection<MonitorInterval> MonitorIntervals
    {
    get;
    set;
    }

  /// <summary>
  /// MonitorIntervals1 is its own set of the same element type. The constructor and Clone create it
  /// independently of MonitorIntervals.
  /// </summary>
  public virtual ICollection<MonitorInterval> MonitorIntervals1
    {
    get;
    set;
    }

  #region "Clone"

  /// <summary>
  /// The copy keeps every scalar value of the source, including ScheduleId and JobKey, so it
  /// carries the same identity values.
  /// </summary>
  public Schedule Clone()
  {
  // Shallow copy: string fields are still shared with the source.
  Schedule oRecord = (Schedule)this.MemberwiseClone();

  // The folder link is cleared, and the job and monitor sets are replaced with fresh empty ones,
  // so the copy carries none of those children. MonitorIntervals1 is also replaced with a fresh
  // empty set.
  oRecord.DesktopFolder = null;
  oRecord.JobDefinitions = new HashSet<JobDefinition>();
  oRecord.MonitorIntervals = new HashSet<MonitorInterval>();
  oRecord.MonitorIntervals1 = new HashSet<MonitorInterval>();
  return oRecord;
  }
  #endregion

  #region "ToString"

  public override string ToString()
  {
  StringBuilder oSB = new StringBuilder(2 * 1024);

  // One format call fills two placeholders, giving output such as "Schedule ScheduleId=1,024,
  // ScheduleName=Nightly" under an en-US culture.
  oSB.AppendFormat("Schedule ScheduleId={0:n0}, ScheduleName={1}",
                    this.ScheduleId, this.ScheduleName);
  oSB.AppendFormat(", DesktopFolderId={0:n0}", this.DesktopFolderId);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");


  oSB.AppendFormat("Description={0}", this.Description);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("Status={0}", Status);
  // ScheduleType is a byte cast to an enum for display; a byte with no matching member prints as
  // its number.
  oSB.AppendFormat(", ScheduleType={0}", (SureSyncEnums.ScheduleTypes)this.ScheduleType);
  oSB.AppendFormat(", NextExecution={0:yyyy-MM-dd HH:mm:ss}", this.NextExecution);
  oSB.AppendFormat(", NextSchedExec={0:yyyy-MM-dd HH:mm:ss}", this.NextSchedExec);
  oSB.AppendFormat(", Terminate={0:yyyy-MM-dd HH:mm:ss}", this.Terminate);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("ExecId={0:n0}", this.ExecId);
  oSB.AppendFormat(", SchedServer={0}", this.SchedServer);
  oSB.AppendFormat(", RetryCount={0:n0}", this.RetryCount);
  oSB.AppendFormat(", RetryWait={0}", this.RetryWait);
  oSB.AppendFormat(", FailCount={0:n0}", this.FailCount);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  // The double is read as seconds: a RunTime of 3725 prints as "01:02:05" and 90061 prints as
  // "1.01:01:01". A NaN or out-of-range value makes FromSeconds throw, and the exception leaves
  // ToString.
  oSB.AppendFormat("RunTime={0}", TimeSpan.FromSeconds(this.RunTime));
  // SchedInterval is printed as its raw byte value, while Repeat on the next line is decoded
  // through an enum.
  oSB.AppendFormat(", SchedInterval={0}", SchedInterval);
  oSB.AppendFormat(", Repeat={0}", (SureSyncEnums.SchedulesRepeatValues)this.Repeat);
  // RepeatInterval and RepeatUntil are both read as seconds, so 1800 prints as "00:30:00".
  oSB.AppendFormat(", RepeatInterval={0}", TimeSpan.FromSeconds(this.RepeatInterval));
  oSB.AppendFormat(", RepeatUntil={0}", TimeSpan.FromSeconds(this.RepeatUntil));
  
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("LastStarted={0:yyyy-MM-dd HH:mm:ss}", this.LastStarted);
  oSB.AppendFormat(", LastCompleted={0:yyyy-MM-dd HH:mm:ss}", this.LastCompleted);
  oSB.AppendFormat(", LastDuration={0}", TimeSpan.FromSeconds(this.LastDuration));
  oSB.AppendFormat(", LastNumFilesScanned={0:n0}", this.LastNumFilesScanned);
  oSB.AppendFormat(", LastNumFiles={0:n0}", this.LastNumFiles);
  // n0 rounds the double to a whole number with separators, so 1536.7 prints as "1,537" under
  // en-US.
  oSB.AppendFormat(", LastBytesPerSecond={0:n0}", this.LastBytesPerSecond);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("BusyMachine={0}", this.BusyMachine);
  // BusyProcessId has no n0, so 12345 prints as "12345" without a separator, while BusyAgentId
  // next gets one.
  oSB.AppendFormat(", BusyProcessId={0}", this.BusyProcessId);
  oSB.AppendFormat(", BusyAgentId={0:n0}", this.BusyAgentId);
  oSB.AppendFormat(", BusyJobId={0}", BusyJobId);
  oSB.AppendFormat(", SchedulerUsed={0}", this.SchedulerUsed);
  oSB.AppendFormat(", PrimaryScheduleId={0:n0}", this.PrimaryScheduleId);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");


  // These four schedule strings are printed exactly as stored; nothing here parses or checks them.
  oSB.AppendFormat("Weekdays={0}", this.Weekdays);
  oSB.AppendFormat(", Days={0}", this.Days);
  oSB.AppendFormat(", Weeks={0}", this.Weeks);
  oSB.AppendFormat(", Months={0}", this.Months);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("ScriptOnStart={0}", this.ScriptOnStart);
  // ScriptWait is also read as seconds, so 90 prints as "00:01:30".
  oSB.AppendFormat(", ScriptWait={0}", TimeSpan.FromSeconds(this.ScriptWait));
  oSB.AppendFormat(", ScriptOnFinish={0}", this.ScriptOnFinish);
  oSB.AppendFormat(", MaxErrorForScript={0:n0}", this.MaxErrorForScript);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");


  oSB.AppendFormat("StatsResetInterval={0}", TimeSpan.FromSeconds(this.StatsResetInterval));
  oSB.AppendFormat(", EventLogLevel={0}", EventLogLevel);
  oSB.AppendFormat(", LogPath={0}", this.LogPath);
   oSB.AppendFormat(", NextSecurityId={0:n0}", this.NextSecurityId);
  oSB.AppendFormat(", JobKey={0}", this.JobKey);
   oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  oSB.AppendFormat("FilterFileSize={0:n0}", this.FilterFileSize);
  oSB.AppendFormat(", PriorityId={0}", this.PriorityId);
  oSB.AppendFormat(", UserId={0}", this.UserId);
  oSB.Append(Environment.NewLine);
  oSB.Append("    ");

  // Flags is decoded through an enum for display; AlterDate follows as stored, with no local-time
  // conversion.
  oSB.AppendFormat("Flags={0}", (SureSyncEnums.SchedulesFlags)this.Flags);
  oSB.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
  oSB.AppendFormat(", AlterUser={0}", this.AlterUser);

  return oSB.ToString();
  }
  #endregion

  }
}
