using System;
using System.Linq;
using System.ServiceModel;
using System.Text;

using System.Collections.Generic;
using System.Runtime.Serialization;
using SPIStdEnumLib;
using LandaRia;

namespace JalmeDor
{
/// <summary>
/// A CommandRequest object encapsulates the parameters and options for all
/// command requests to the communications service.  If no appropriate object
/// is found here, consider using the CommandText field to pass information in
/// a manner similar to Remote Control.
/// 
/// <para>The following command types are supported:
/// (CommandText always contains the actual text of the command)
/// 
/// RescanFiles - the communications service will rescan the local folders for
/// new or changed files and will initiate the job described by CommandText.
/// (The CommandText contains the command which would be run by the spical.exe
/// utility.)
/// 
/// CancelJob - the communications service will cancel the previously created
/// job and will abort any active copies.
/// 
/// RefreshDB - the communications service will disconnect and later reconnect
/// to the Jet database as specified in CommandRequest.DBGuid, above.
/// 
/// PreviewIsReady - the communications service will send a response pathname
/// as specified in CommandText to the job specified in CommandRequest.JobId,
/// above.
/// 
/// StartJob - the communications service will start the job specified in
/// CommandRequest.JobId, subject to any alerts which may prevent the job from
/// starting just yet.
/// 
/// PermissionInquiry - the communications service will interrogate SpinHelper
/// to determine which user actions are permitted for the requester.
/// 
/// Trace - this command type represents a trace request which may be passed on
/// to another communications service for processing.
/// 
/// Versions - the communications service will list, delete, or set the
/// preserved option of stored versions.
/// 
/// Reply - the communications service will send the response in CommandText to
/// a job in SpinJetNet2 as identified in the prefix to CommandText: "job:". The
/// response should be suitable for direct execution by the command delegate
/// associated with the alert display.
/// 
/// SendJobStatus - the communications service will send a real-time update of
/// the indicated job's status.
/// 
/// Ping - the communications service will return information regarding other
/// communications sessions.
/// 
/// BrowseFolder - the communications service will return information regarding
/// subdirectories and files within the folder indicated by RangeStart and
/// CommandText using an MELRADEXFileVersion[] object.
/// (RangeStart is the index of the starting item within the last alphabetically
/// sorted output for the folder.  Default is 1.)
/// (RangeCount is the number of items that was requested.  On completion, it
/// should be the number of items that have been returned.)
/// 
/// ReleaseLock - the communications service will release the file lock
/// identified in CommandRequest.LockId
/// 
/// JobRequest - the communications service will return information regarding
/// the jobs identified by the filter provided as either a single-line XML
/// string (in CommandRequest.CommandText) or an XmlDocument (in
/// CommandRequest.LogRecords[0].
/// (RangeSTart, RangeCount, FolderId, FileName may also be specified in most
/// cases.)
/// </para>
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class CommandRequest
{
    /// <summary>
    /// DataMember Order values fix the element order on the wire, so existing numbers must not be
    /// reused or reordered; new members take a higher Order.
    /// </summary>
    [DataMember(Order = 1)]
    public CommandTypes CommandType { get; set; }
    [DataMember(Order = 2)]
    public SPIBase.SPIProgramIds ProgramType { get; set; }
    [DataMember(Order = 3)]
    public Guid RequestId { get; set; }
    [DataMember(Order = 4)]
    public string RequestorUserId { get; set; }
    /// <summary>
    /// Alternate spelling that reads and writes the same backing property; it has no DataMember, so
    /// only RequestorUserId is serialized.
    /// </summary>
    public string RequesterUserId
    {
        get
        {
            return  RequestorUserId;
        }
        set
        {
            RequestorUserId = value;
        }
    }
    [DataMember(Order = 5)]
    public string RequestorMachine { get; set; }
    /// <summary>
    /// Alias of RequestorMachine with no DataMember of its own; both names always hold the same
    /// value.
    /// </summary>
    public string RequesterMachine
    {
        get
        {
            return RequestorMachine;
        }
        set
        {
            RequestorMachine = value;
        }
    }
    [DataMember(Order = 6)]
    public string RequestorGroups { get; set; }
    /// <summary>
    /// Alias of RequestorGroups; ToString reads this name but the serialized field is
    /// RequestorGroups.
    /// </summary>
    public string RequesterGroups
    {
        get
        {
            return RequestorGroups;
        }
        set
        {
            RequestorGroups = value;
        }
    }
    [DataMember(Order = 7)]
    public Guid JobId { get; set; }             // The JobId that I'm requesting for, required for most things, not for something like scheduling a new job
    [DataMember(Order = 8)]
    public Guid RequestorJobId { get; set; }    // The JobId that I'm identifying myself with
    /// <summary>
    /// Alias of RequestorJobId, not serialized separately.
    /// </summary>
    public Guid RequesterJobId
    {
        get
        {
            return RequestorJobId;
        }
        set
        {
            RequestorJobId = value;
        }
    }
    [DataMember(Order = 9)]
    public Guid ComServiceId { get; set; }      // The com server that we're actively connected to, or just send empty guid if we just want to use any server
    [DataMember(Order = 10)]
    public int FolderId { get; set; }
    [DataMember(Order = 11)]
    public int ScheduleId { get; set; }
    [DataMember(Order = 12)]
    public int RelationId { get; set; }
    [DataMember(Order = 13)]
    public int NodeId { get; set; }
    [DataMember(Order = 14)]
    public string FileName { get; set; }
    [DataMember(Order = 15)]
    public Guid DBGuid { get; set; }            // DBGUID that this command should be executed against
    [DataMember(Order = 16)]
    public Guid LockId { get; set; }            // Used with ReleaseLock
    [DataMember(Order = 17)]
    public string CommandText { get; set; }
    [DataMember(Order = 18)]
    public SPIEnums.PermissionGrantedFlags PermissionsGranted { get; set; }
    /// <summary>
    /// Bit values must stay distinct powers of two so they can be combined, for example
    /// ReturnLogDetails | ReturnLogWithoutDeletes = 0x90.
    /// </summary>
    [Flags]
    public enum CommandFlags
    {
        None = 0,
        MoreData = 0x1,
        PreserveLocks = 0x2,                // Used with ReleaseLock - only release the list of locks that I'm expecting
        IncludeStandAloneJobs = 0x4,        // Used to force TraceRequests to linger a little longer
        ForLogReceiver = 0x8,               // we are going to be processing this as a log entry, so we'll drop it off
        ReturnLogDetails = 0x10,            // As above, but also return logrecord data
        ReturnLogWithoutAdds = 0x20,        // As above, but skip the "adds"
        ReturnLogWithoutReplaces = 0x40,    // As above, but skip the "replaces"
        ReturnLogWithoutDeletes = 0x80,     // As above, but skip the "deletes"
        ReturnLogWithoutAlters = 0x100,     // As above, but skip the "alters"
        ReturnLogTraceItems = 0x200,        // As above, but return just the traceItems
        RelayedRequest = 0x400,             // This request came through another service
        FindJobByName = 0x800,              // Instead of finding jobs by job id, find jobs by job name
        FindByGroupName = 0x1000,           // Instead of finding jobs by folder id, find jobs by group name
        ForceStateScans = 0x2000,           // Instead of returning state result, force a scan first
        DoStateCompare = 0x4000,
        MultiPartMessage = 0x8000,
    }

    /// <summary>
    /// The enum is serialized by member name, so renaming a member changes what the other side
    /// receives.
    /// </summary>
    [DataMember(Order = 19)]
    public CommandFlags Flags { get; set; }

    // Data payload - only one should be used per command
    [DataMember(Order = 20)]
    public RequestTrace RequestTrace { get; set; }
    /// <summary>
    /// The misspelled name is part of the data contract; renaming it changes the serialized element
    /// name.
    /// </summary>
    [DataMember(Order = 21)]
    public FileVersion[] FileVerisons { get; set; }
    [DataMember(Order = 22)]
    public MELRADEXExceptionData ExData { get; set; }
    [DataMember(Order = 23)]
    public LogRecord[] LogRecords { get; set; }

    // We need to handle multiple transmission segments - included in each request packet, and so far
    // only really used with ListVersions and SendJobStatus.  I envision this to work like so:
    // - Original message sent, with SegmentNumber = 1
    // - Before replying, receiver checks to see if the message wants to be broken up into smaller requests
    //    - If the sender wants us to send BIG replies back, then we send back "SendingMore, SegmentNumber=1"
    //    - When the reply is sent out, SegmentNumber is also set.
    // - When the SendingMore request comes in, the receiver sends a new request -
    //    - Copy the KeyField (and perform any necessary segmentation) to build the next request.
    //    - Send back the new Request.
    [DataMember(Order = 24)]
    public bool ViaServiceBus { get; set; }     // Indicators that the request is currently flowing
    /// <summary>
    /// Defaults to 0 when not set by the sender.
    /// </summary>
    [DataMember(Order = 25)]
    public short NumberOfSegments { get; set; } // but we are going to ignore them in the meantime...
    [DataMember(Order = 26)]
    public short SegmentNumber { get; set; }    // but the model is coded to take these into account.

    // Alerts
    [DataMember(Order = 27)]
    public StatusAlertQuery StatusAlertQuery { get; set; }
    [DataMember(Order = 28)]
    public List<StatusAlert> StatusAlerts { get; set; }

    [DataMember(Order = 29)]
    public Guid RootPathId { get; set; }
    [DataMember(Order = 30)]
    public Guid JobKey { get; set; }     // For EnableRootPath/DisableRootPath, and probably other places where we'd want to find a job by JobKey.
    [DataMember(Order = 31)]
    public JobStatistics JobStatistics { get; set; }

    /// <summary>
    /// A query option, where "start" and "count" can be applied.
    /// </summary>
    [DataMember(Order = 32)]
    public int RangeStart { get; set; }
    [DataMember(Order = 33)]
    public int RangeCount { get; set; }

    [DataMember(Order = 34)]
    public List<Guid> RuleSetIds { get; set; }
    [DataMember(Order = 35)]
    public Guid DesktopFolderId { get; set; }


    [DataMember(Order = 36)]
    public long ExecId { get; set; }

    [DataMember(Order = 37)]
    public int NumSystemUnresolvedAlerts { get; set; } // we need a mechanism to share the number of system unresolved alerts - somehow


    /// <summary>
    /// Return string suitable for debugging
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Builds a multi-line diagnostic dump; nested objects are appended only when they are
        // non-null.
        StringBuilder s = new StringBuilder(2048);
        s.Append("CommandRequest ");
        s.AppendFormat("CommandType={0}, ProgramType={1}, RequestId={2}" + Environment.NewLine + "    RequesterUserId={3}, RequesterMachine={4}", CommandType.ToString(), ProgramType.ToString(), RequestId.ToString(), RequesterUserId, RequesterMachine);
        s.Append(Environment.NewLine);
        s.AppendFormat("    JobId={0}, RequesterJobId={1}" + Environment.NewLine + "    ComServiceId={2}, LockId={3}" + Environment.NewLine + "    ViaServiceBus={4}, SegmentNumber={5:n0}, NumberOfSegments={6:n0}", JobId.ToString(), RequesterJobId.ToString(), ComServiceId.ToString(), LockId.ToString(), ViaServiceBus, SegmentNumber, NumberOfSegments);
        s.Append(Environment.NewLine);
        s.AppendFormat("    FolderId={0}, ScheduleId={1}, RelationId={2}, NodeId={3}, FileName={4}, RootPathId={5}", FolderId, ScheduleId, RelationId, NodeId, FileName, RootPathId);
        s.Append(Environment.NewLine);
        s.AppendFormat("    JobKey={0}", JobKey);
        s.AppendFormat(", ExecId={0:n0}", ExecId);
        s.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", NumSystemUnresolvedAlerts);
        // The group list itself is never written out; only whether it is empty, contains "ADMIN"
        // in any case, or holds something else.
        if ((RequesterGroups ?? "").Length == 0)
        {
            s.Append(", RequesterGroups=(none)");
        }
        else if (RequesterGroups.ToUpperInvariant().Contains("ADMIN"))
        {
            s.Append(", RequesterGroups=(present)");
        }
        else
        {
            s.Append(", RequesterGroups=(some)");
        }
        s.Append(Environment.NewLine);
        s.AppendFormat("    DBGuid={0}, Flags={1}", DBGuid.ToString(), Flags.ToString());
        s.AppendFormat(", DesktopFolderId={0}", DesktopFolderId);
        s.Append(Environment.NewLine);
        s.AppendFormat("    RangeStart={0:n0}, RangeCount={1:n0}, PermissionsGranted={2}", RangeStart, RangeCount, PermissionsGranted.ToString());
        s.Append(Environment.NewLine);
        // CommandText goes last because it may be long or span lines, which keeps the fixed fields
        // above it readable.
        s.Append("    CommandText=");  // always last
        s.Append(CommandText);
        if (RequestTrace != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(RequestTrace.ToString());
        }
        if (StatusAlertQuery != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(StatusAlertQuery.ToString());
        }
        if (StatusAlerts != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.AppendFormat("StatusAlerts: ({0:n0} items)", StatusAlerts.Count);
            // Separates alerts after the first with an extra blank line, so two alerts render as
            // header, alert, blank line, alert.
            bool First = true;
            foreach (StatusAlert E in StatusAlerts)
            {
                if (First)
                    First = false;
                else
                    s.Append(Environment.NewLine);
                s.Append(Environment.NewLine);
                s.Append(E.ToString());
            }
        }
        if (FileVerisons != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append("FileVerisons");
            foreach (FileVersion E in FileVerisons)
            {
                s.Append(Environment.NewLine);
                s.Append(E.ToString());
            }
        }

        // RuleSetIds
        if (RuleSetIds != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append("RuleSetIds=");
            s.Append(String.Join(",", RuleSetIds));
        }

        // Job Statistics
        if (JobStatistics != null)
        {
            s.Append(Environment.NewLine);
            s.Append(Environment.NewLine);
            s.Append(JobStatistics.ToString());
        }

        // Only the count of log records is written, not their contents.
        if (LogRecords != null)
        {
            s.Append(Environment.NewLine);
            s.AppendFormat("{0:n0} LogRecords are present", LogRecords.Length);
        }
        if (ExData != null)
        {
            s.Append(Environment.NewLine);
            s.Append(ExData.ToString());
        }
        return s.ToString();
    }

    /// <summary>
    /// Send back a carbon copy
    /// </summary>
    /// <returns></returns>
    public CommandRequest Clone()
    {
        CommandRequest Result = null;

        // MemberwiseClone copies value fields and references; each reference-type payload below is
        // then replaced with its own copy so changes to the clone do not reach this object.
        Result = (CommandRequest)this.MemberwiseClone();
        if (RequestTrace != null)
            Result.RequestTrace = this.RequestTrace.Clone();
        if (FileVerisons != null)
        {
            // GetUpperBound(0) + 1 equals the length, so a 3-element array yields a new 3-element
            // array; a null element would throw on Clone.
            Result.FileVerisons = new FileVersion[FileVerisons.GetUpperBound(0) + 1];
            for (int i = 0; i <= FileVerisons.GetUpperBound(0); i++)
                Result.FileVerisons[i] = FileVerisons[i].Clone();
        }
        if (ExData != null)
            Result.ExData = ExData.Clone();
        if (LogRecords != null)
        {
            Result.LogRecords = new LogRecord[LogRecords.GetUpperBound(0) + 1];
            for (int i = 0; i <= LogRecords.GetUpperBound(0); i++)
                Result.LogRecords[i] = LogRecords[i].Clone();
        }
        if (StatusAlertQuery != null)
            Result.StatusAlertQuery = StatusAlertQuery.Clone();
        if (StatusAlerts != null)
        {
            // RuleSetIds is not rebuilt, so the clone shares the same list instance with this
            // object.
            Result.StatusAlerts = new List<StatusAlert>(StatusAlerts.Count);
            foreach (var nextAlert in StatusAlerts)
            {
                Result.StatusAlerts.Add(nextAlert.Clone());
            }
        }
        if (JobStatistics != null)
            Result.JobStatistics = JobStatistics.Clone();
        return Result;
    }

    /// <summary>
    /// Enumerate the possible types of request messages
    /// </summary>
    public enum CommandTypes
    {
        /// <summary>
        /// Values are implicit from here, so inserting a member shifts every later number;
        /// CancelJob is pinned to 3, leaving 2 unused.
        /// </summary>
        None,
        RescanFiles,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        CancelJob = 3,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        RefreshDB,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        PreviewIsReady,
        StartJob,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        PermissionInquiry,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        Trace,
        Versions,
        Reply,
        SendJobStatus,
        Ping,
        BrowseFolder,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        ReleaseLock,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        JobRequest,
        StatusAlertQuery,
        JobLog,
        SyncEndpointJobEnable,
        SyncEndpointJobDisable,
        SatisfyAlert,
        RetryAlert,
        RescanBackupFolder,
        EnableRuleSet,
        EnableRootPath,
        DisableRootPath,
        ReturnLogRecords,
        ReturnLogJobList,
        /// <summary>
        /// (not yet implemented)
        /// </summary>
        DisableActions,
        ScheduleStart,
        ScheduleHold,
        ScheduleSkipStep,
        ResetRuleSetStatistics,
        PingScheduler,
        RescanStates,
        ComToConnector = 35,
        GetSchProgramStatus = 36,
        MelradexCommandShutdown = 37,
        NewWorldOrder_ComToConnector = 38,
        SetJobDisable = 39,
        SetJobEnable = 40,
        SetJobGroupDisable = 41,
        SetJobGroupEnable = 42,
        SetTriggerDisable = 43,
        SetTriggerEnable = 44,
    }

    [Flags]
    public enum GetConfigurationOptions
    {
        None = 0,
        Schedulers = 1
    }

    /// <summary>
    /// A parameterless constructor; DataContract deserialization does not run it.
    /// </summary>
    public CommandRequest()
    {

    }

}

}
