/*
 * Counts the bytes of each WCF message passing through the encoder and keeps running totals per
 * job, per task, per remote machine and for the whole process. It also delays outgoing writes so
 * that static or measured bandwidth limits hold. SaveWriteStatistics and SaveReadStatistics run
 * for each message under one static lock. They update the dictionaries, start or close a timed
 * measurement of a large reliable-messaging message and its acknowledgement, and ask ThrottleWrite
 * for a delay; the write path sleeps for that delay only after releasing the lock. TimerTask is a
 * long-running loop that wakes about once a second. It turns the timed samples into current and
 * peak rates, derives dynamic limits from a percentage of the measured peak, and zeroes the
 * per-window byte counts. CreateThrottleClass builds the single instance and sets the shared SPI
 * object used for logging, and InitializePerformanceCounters starts the timer loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Linq;
using System.Threading.Tasks;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalmeDor;
using SPIComConfigLib;

// MELRADEX.Net client performance throttling support classes
namespace JalviLia
{
///  <summary> Provides functions related to throttling support. </summary>
public class MELRADEXThrottle
{
    /// <summary> The name of this module. </summary>
    private   const string            ModuleName = "MELRADEXThrottle";
    
    // Class-level private (module-level) constants and variables
    private   class PerfCounters
    {
        /// <summary> Service adapter name also used as the category name and Windows Perffmon performance counter instance name. </summary>
        public string           AdapterName { get; set; }

        /// <summary> Performance counter for total bytes sent per second for the service adapter. </summary>
        public PerformanceCounter BytesPerSecond { get; set; }
    }

    // Throttling support
    private   class TransmissionStats
    {
        /// <summary>
        /// Running state for one scope of traffic: the whole process, one job, or one remote
        /// machine. The limit fields hold a static cap and a dynamic cap in bytes per millisecond.
        /// LimitPercentOfNet starts at 1.0, and TimerTask treats any value of 1.0 or more as no
        /// dynamic limit. Every field is read and written under m_LockObj.
        /// </summary>
        public double           LimitBytesPerMS                 { get; set; }
        public double           LimitPercentOfNet               { get; set; } = 1.0;
        /// <summary>
        /// Set by TimerTask from the measured peak, the current rate and the window load. When it
        /// is zero, ThrottleWrite applies only LimitBytesPerMS.
        /// </summary>
        public double           LimitDynBytesPerMS              { get; set; }
        public string           LimitSource                     { get; set; }

        /// <summary>
        /// TCP-adjusted bytes counted since the timer's last pass. TimerTask divides it by the
        /// window length to get the load and then zeroes it, and ThrottleWrite uses it to spread
        /// writes across the window.
        /// </summary>
        public double           BytesInInterval                 { get; set; }
        /// <summary>
        /// Average of the timed-block samples from the last timer pass, in bytes per millisecond.
        /// It is 0 when no sample arrived in that window.
        /// </summary>
        public double           CurrentBytesPerMS               { get; set; }
        /// <summary>
        /// Highest rate seen so far, raised both by single samples in ProcessTimedBlock and by
        /// averages in TimerTask. It is never lowered in this class.
        /// </summary>
        public double           MaxBytesPerMS                   { get; set; }
        /// <summary>
        /// Keyed case-insensitively by machine name. The read and write paths add an entry the
        /// first time a job's traffic names a machine.
        /// </summary>
        public Dictionary<string, EndpointStatsForJob> JobEndpointDict { get; set; }                    // These are non-null only for job statistics
        /// <summary>
        /// Timer value at which ThrottleWrite last recorded a write, and the bytes charged to that
        /// write: its own size plus reads counted since. A zero start time means the next write is
        /// only recorded, not delayed.
        /// </summary>
        public double           LastWriteStartTime              { get; set; }
        public long             LastWriteReadBytes              { get; set; }

        /// <summary>
        /// A nonzero TimedMsgNumber means a large outgoing message with this sequence number is
        /// being timed until an acknowledgement covers it. The start, byte, read and write fields
        /// describe that message. The Accum and Count pair sum the per-sample rates for TimerTask
        /// to average.
        /// </summary>
        public long             TimedMsgNumber                  { get; set; }
        public string           TimedMsgSessionId               { get; set; }
        public double           TimedMsgStart                   { get; set; }
        public long             TimedMsgBytes                   { get; set; }
        public long             TimedMsgReadBytes               { get; set; }
        public long             TimedMsgWriteBytes              { get; set; }
        public double           TimedMsgBytesMSAccum            { get; set; }
        public int              TimedMsgBytesCount              { get; set; }

        /// <summary>
        /// Cumulative counts copied out by the Statistics methods. TransStatsByTask is filled only
        /// for job entries.
        /// </summary>
        public TransmissionStatistics  TransStats                   { get; set; } = new TransmissionStatistics();
        public Dictionary<Guid, TransmissionStatistics> TransStatsByTask { get; set; } = new Dictionary<Guid, TransmissionStatistics>();


        /// <summary>
        /// Prints rates in Kbps, because bytes per millisecond times 8 is kilobits per second; a
        /// limit of 62.5 bytes/ms prints as 500. The percentage is multiplied by 100, so 0.5 prints
        /// as 50%.
        /// </summary>
        public override string ToString()
        {
            return "TransmissionStats"
                        + $" LimitKbps={LimitBytesPerMS * 8:n0}, LimitPercentOfNet={LimitPercentOfNet * 100:n0}%, LimitDynKbps={LimitDynBytesPerMS * 8:n0}"
                        + "\r\n"
                        + $"BytesInInterval={BytesInInterval:n0}, CurrentKbps={CurrentBytesPerMS * 8:n0}, MaxKbps={MaxBytesPerMS * 8:n0}"
                        + "\r\n"
                        + TransStats;
                }
    }

    /// <summary>
    /// Links one job to one remote machine. It holds the job's own window byte count and last-write
    /// state toward that machine, plus a dynamic limit computed for the link. EndpointData points
    /// to the shared per-machine entry, whose measured rates TimerTask reads.
    /// </summary>
    private class EndpointStatsForJob
    {
        public double           LimitDynBytesPerMS              { get; set; }
        public double           LastWriteStartTime              { get; set; }
        public long             LastWriteReadBytes              { get; set; }

        public double           BytesInInterval                 { get; set; }
        public TransmissionStats EndpointData                   { get; set; }
    }

    
    // Class private variables
    private static            MELRADEXThrottle         _cMELRADEXThrottle = null;
    /// <summary>
    /// Level that TimerTask passes to SPIEnter. InitializePerformanceCounters and InitForClient
    /// switch it on in debug mode.
    /// </summary>
    private static            SPIBase.EnterExitTraceLevels _RoutineTraceLevel = SPIBase.EnterExitTraceLevels.Off;
    /// <summary>
    /// Floor for every dynamic limit, in bytes per millisecond, which is 500 Kbps. When a measured
    /// peak is below this floor, the timer sets no dynamic limit at all.
    /// </summary>
    private                   double              m_SystemMinLimitBytesMS = 62.5;

    /// <summary>
    /// Timer value at the start of the current accounting window. TimerTask resets it after each
    /// pass, and ThrottleWrite measures how much of the window has elapsed from it.
    /// </summary>
    private                   double              m_LastTimerStart;
    /// <summary>
    /// TimerTask waits on this with a 1000 ms timeout, which paces its loop.
    /// </summary>
    private                   ManualResetEvent    m_TimerWait = new ManualResetEvent(false);
    /// <summary>
    /// Per-job state keyed by JobId. Entries are created on first traffic or by SaveJobInfo or
    /// SaveJournalJobInfo, and are removed only by ReleaseJob.
    /// </summary>
    private                   Dictionary<Guid, TransmissionStats> m_TransStatsByJob = new Dictionary<Guid, TransmissionStats>();
    /// <summary>
    /// Per-machine state keyed case-insensitively by host name, with room for 256 entries before
    /// growing. Entries are created on first traffic or by SaveConnectionInfo and are never removed
    /// by this class.
    /// </summary>
    private                   Dictionary<string, TransmissionStats> m_TransStatsByEndpoint = new Dictionary<string, TransmissionStats>(256, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Process-wide totals and limits. SaveJobInfo and StatisticsForJob reach this entry when given
    /// Guid.Empty.
    /// </summary>
    private                   TransmissionStats   m_TransStatsForSystem = new TransmissionStats();

    /// <summary>
    /// Log task id captured when the instance is created. TimerTask logs under it and puts back the
    /// previous id when it ends.
    /// </summary>
    internal static            string              BaseLogTaskId;
    /// <summary>
    /// Assigned only while it is null, so at most one timer loop is started.
    /// </summary>
    private                   Task                m_TimerTask;
    /// <summary>
    /// The single static lock guarding every dictionary and every TransmissionStats field. It is
    /// shared by reads, writes, the timer and the query methods.
    /// </summary>
    private static            object              m_LockObj = new object();


    // Class private properties
    public  static            MELRADEXThrottle         cMELRADEXThrottle { get { return _cMELRADEXThrottle; } }
    public  static            SPIBase.EnterExitTraceLevels RoutineTraceLevel { get { return _RoutineTraceLevel; } }
    



    // Availability Functions    
    /// <summary> Perform a protected constructor. </summary>
    protected MELRADEXThrottle()
    {
    }


    
    // Allows caller to release non-system performance statistics that aren't going to be used anymore. 
    public void ReleaseJob(Guid JobId)
    {
        // Allow releasing memory consumed client statistics
        try
        {
            // Empties the job's task and machine-link maps before dropping the job, so any holder
            // of the old entry sees empty maps. The shared per-machine entries in
            // m_TransStatsByEndpoint stay in place. An unknown JobId changes nothing.
            lock (m_LockObj)
            {
                TransmissionStats transStatsForJob;
                if (m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob))
                {
                    transStatsForJob.TransStatsByTask.Clear();
                    transStatsForJob.JobEndpointDict.Clear();
                    m_TransStatsByJob.Remove(JobId);
                }
            }

            // Logging runs after the lock is released, so it does not lengthen the time other
            // threads wait on m_LockObj.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(
                    $"MELRADEXThrottle.ReleaseJob complete for JobId={JobId}", true, true);
        }
        catch(Exception ex)
        {
            // Errors are reported through SPI_ErrAttach and then rethrown to the caller.
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
    }


    // Allows caller to release non-system performance statistics that aren't going to be used anymore. 
    public void ReleaseTask(Guid TaskId, Guid JobId)
    {
        // Allow releasing memory consumed client statistics
        try
        {
            lock (m_LockObj)
            {
                TransmissionStats transStatsForJob;
                // A task can be released only under a known job. An unknown JobId or TaskId
                // changes nothing, and the job entry itself is kept.
                if (m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob))
                {
                    if (transStatsForJob.TransStatsByTask.ContainsKey(TaskId)) transStatsForJob.TransStatsByTask.Remove(TaskId);
                }

            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(
                    $"MELRADEXThrottle.ReleaseTask complete for JobId={JobId}, TaskId={TaskId}", true, true);
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
    }


    /// <summary>
    /// Estimates the bytes on the wire by splitting the payload into 1460-byte segments and
    /// charging 114 bytes per segment. All counts kept in this class pass through here first, so
    /// totals, window loads and timed samples include this overhead.
    /// </summary>
    private int TCPTransmissionLoad(int DataLength)
    // Determine the data length including the TCP header data (114) for each wrapper.
    {
        int maxLength = 1460;
        // Example: 3000 bytes gives (2999/1460)+1 = 3 segments and 3*114+3000 = 3342. Exactly 1460
        // gives one segment and 1574. Integer division truncates toward zero, so 0 bytes still
        // counts as one segment and returns 114.
        int wrappers = ((DataLength - 1) / maxLength + 1);
        int TransLoad = (wrappers * 114) + DataLength;
        return TransLoad;
    }


    /// <summary>
    /// In debug mode, adds DebugFlow to the log level and turns routine tracing on, then logs the
    /// resulting level. Its finally block starts TimerTask once and resets the accounting window,
    /// so the timer starts even if the logging step throws.
    /// </summary>
    public void InitializePerformanceCounters()
    {
        int RoutineEntryExitHandle = 0;

        try
        {
            RoutineEntryExitHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".InitializePerformanceCounters", SPIBase.EnterExitTraceLevels.On);
            if (SPIBaseSource.cSPI.DebugMode)
            {
                SPIBaseSource.cSPI.cSPILog.DetailLevel |= (int)SPIEnums.LogDetailLevels.DebugFlow;
                _RoutineTraceLevel = SPIBase.EnterExitTraceLevels.On;
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("DebugMode={0}, DetailLevel={1}", 
                        SPIBaseSource.cSPI.DebugMode, (SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel).ToString(), 
                        true, true);
            }
        }
        catch(Exception ex)
        {
            // Failures during the logging setup are asserted and not rethrown.
            SPIBaseSource.SPI_AssertErrAttach(ex, "Performance Counters are probably corrupted. ", "");
        }
        finally
        {
            // The lock stops two concurrent calls from starting two timer loops. m_LastTimerStart
            // is reset on every call, which restarts the current window.
            lock (m_LockObj)
            {
                if (m_TimerTask == null) m_TimerTask = SPIBaseSource.cSPI.StartNewTask(() => TimerTask(), 
                        TaskCreationOptions.LongRunning);
                m_LastTimerStart = SPIBaseW.HighResTimer();
            }

            SPIBaseSource.cSPI.SPIExit(RoutineEntryExitHandle);
        }
    }


    /// <summary>
    /// Adds DebugFlow to the log level in debug mode. Routine tracing is switched on only when the
    /// TraceThrottle bit is also set. This method does not start the timer.
    /// </summary>
    internal void InitForClient()
    {
        if (SPIBaseSource.cSPI.DebugMode)
        {
            SPIBaseSource.cSPI.cSPILog.DetailLevel |= (int)SPIEnums.LogDetailLevels.DebugFlow;
        }

        if (SPIBaseSource.cSPI.DebugMode 
                    && ((int)SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.TraceThrottle) > 0) _RoutineTraceLevel = SPIBase.EnterExitTraceLevels.On;
    }


    /// <summary>
    /// Builds the single shared instance under the static lock and sets the SPI object that every
    /// method here logs through. The system entry is labelled "System" so that traces can tell it
    /// apart from machine entries.
    /// </summary>
    public static void CreateThrottleClass(SPIBase clsSPI)
    {
        lock (m_LockObj)
        {
            // This creates the single shared instance. Later calls keep the first MELRADEXBase and
            // ignore the one passed in.
            if (_cMELRADEXThrottle == null)
            {
                _cMELRADEXThrottle = new MELRADEXThrottle();
                _cMELRADEXThrottle.m_TransStatsForSystem.TransStats.URIPath = "System";

                SPIBaseSource.cSPI = clsSPI;
                // Saves the log task id current at creation for TimerTask to use.
                BaseLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                SPIBaseSource.cSPI.TraceDLLVersion();
            }
        }
    }


    // Throttling support 
    internal void SaveReadStatistics(int EncodedBytesRead, Message Message, ref StringBuilder TraceMsg, ref SPIEnums.LogDetailLevels LogDetailLevel, 
            ref CountingEncoderBindingElement.ServiceTypes ServiceType)
    // Use JobId if asogin to a job, further specify with a TaskId, allow for SourceMachine to be specfied(no distinction btw job or task support)
    {
        // The Message being passed is incoming!
        try
        {
            // Every count below uses this TCP-adjusted value, so for reads the encoded and data
            // totals grow by the same amount.
            EncodedBytesRead = TCPTransmissionLoad(EncodedBytesRead);

            // Reads take the task id from the TaskIdR header, while writes use TaskId. A
            // Guid.Empty value, or an empty machine name, skips that level of counting.
            Guid        jobId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "JobId");
            Guid        taskId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "TaskIdR");
            string      sourceMachine = MELRADEXMsgHeader<string>.ValueFromHeaders(Message.Headers, "SourceMachine");
            // Empty or fault messages take a separate branch below. That branch counts nothing per
            // machine and only feeds timed measurements that are already running.
            bool        notEmptyOrFault = !Message.IsEmpty && !Message.IsFault;

            TransmissionStats   transStatsForJob = null;
            TransmissionStatistics   transStatsForTask = null;
            TransmissionStats   transStatsForEndpoint = null;
            bool                timedBlockPresent = false;
            // Starts from the current log task id. In the job and database manager processes it
            // may be switched to the job's own id below.
            string              LogTaskId = SPIBaseSource.cSPI.LogTaskId;

            lock (m_LockObj)
            {
                // Save stats for this particular job
                if (jobId != Guid.Empty)
                {
                    if (!m_TransStatsByJob.TryGetValue(jobId, out transStatsForJob))
                    {
                        // This can happen legitimately because the request is for sharing files or a task before a job exists.
                        transStatsForJob = new TransmissionStats();
                        transStatsForJob.TransStats.JobId = jobId;
                        transStatsForJob.TransStats.JobDisplayId = "";
                        transStatsForJob.TransStats.JobJournalLogTaskId = "";
                        // A percentage of 1.0 keeps the new job out of dynamic limiting until
                        // SaveJobInfo stores a lower one.
                        transStatsForJob.LimitPercentOfNet = 1.0;
                        transStatsForJob.JobEndpointDict = new Dictionary<string, EndpointStatsForJob>(256, StringComparer.OrdinalIgnoreCase);
                        m_TransStatsByJob.Add(jobId, transStatsForJob);
                    }
                    TransmissionStatistics transStats = transStatsForJob.TransStats;
                    transStats.ReadCount += 1;
                    transStats.ReadEncodedBytes += EncodedBytesRead;
                    if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MELRADEXModuleJobManager 
                                || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MELRADEXModuleDatabaseManager)
                    // For the JobManager and the DatabaseManager, it logs in as the Job program, but the right log task for the job/task should appear. 
                    {
                        // JobService traffic switches to JobDisplayId and JournalService traffic
                        // to JobJournalLogTaskId. Each switch happens only when that id has been
                        // set; otherwise the current id stays.
                        if (ServiceType == CountingEncoderBindingElement.ServiceTypes.JobService)   // Database manager
                        {
                            if ((transStats.JobDisplayId ?? "").Length > 0)
                            {
                                LogTaskId = transStats.JobDisplayId;
                            }
                        }
                        
                        if (ServiceType == CountingEncoderBindingElement.ServiceTypes.JournalService)
                        {
                            if ((transStats.JobJournalLogTaskId ?? "").Length > 0)
                            {
                                LogTaskId = transStats.JobJournalLogTaskId;
                            }
                        }
                    }

                    transStats.ReadDataBytes += EncodedBytesRead;
                    // The job's window count grows with reads too. ThrottleWrite uses this count
                    // for the job when the job has no link to the destination machine.
                    transStatsForJob.BytesInInterval += EncodedBytesRead;

                    // Save stats for this particular task
                    if (taskId != Guid.Empty)
                    {
                        if (!transStatsForJob.TransStatsByTask.TryGetValue(taskId, out transStatsForTask))
                        {
                            // This can happen legitimately because we try to get counters for services like database manager that handle multiple jobs.
                            transStatsForTask = new TransmissionStatistics();
                            // A new task copies the job's display and journal ids as they stand
                            // now. Later changes to the job are not copied into the task.
                            transStatsForTask.JobId = jobId;
                            transStatsForTask.JobDisplayId = transStatsForJob.TransStats.JobDisplayId;
                            transStatsForTask.JobJournalLogTaskId = transStatsForJob.TransStats.JobJournalLogTaskId;
                            transStatsForJob.TransStatsByTask.Add(taskId, transStatsForTask);
                        }
                        transStatsForTask.ReadCount += 1;
                        transStatsForTask.ReadEncodedBytes += EncodedBytesRead;
                        transStatsForTask.ReadDataBytes += EncodedBytesRead;
                    }
                }            

                // Save stats for system
                m_TransStatsForSystem.TransStats.ReadCount += 1;
                // The system entry counts every read, including empty and fault messages. It also
                // adds each read to LastWriteReadBytes, so the next throttled write is charged for
                // inbound traffic as well.
                m_TransStatsForSystem.TransStats.ReadEncodedBytes += EncodedBytesRead;
                m_TransStatsForSystem.TransStats.ReadDataBytes += EncodedBytesRead;
                m_TransStatsForSystem.BytesInInterval += EncodedBytesRead;
                m_TransStatsForSystem.LastWriteReadBytes += EncodedBytesRead;

                // Save stats for the endpoint
                if (!notEmptyOrFault)   // Break in reading commonly occurs when response arrives for sent message
                {
                    // Since this is a service, let's pump the counters for all of the client specifications that are in effect in the case of a pushed Read/Write stream
                    foreach (var transStats in m_TransStatsByEndpoint.Values)
                    {
                        transStatsForEndpoint = transStats;
                        // Every machine with a running measurement gets this read's bytes and a
                        // chance to close it, because this branch has no machine name to narrow
                        // the search. ProcessTimedBlock then decides from the acknowledgement
                        // header whether the ack matches.
                        if (transStats.TimedMsgNumber > 0)
                        {
                            // Raising LastWriteReadBytes here also makes the read count against
                            // that machine's next write gap.
                            transStats.LastWriteReadBytes += EncodedBytesRead;
                            timedBlockPresent = true;
                            ProcessTimedBlock(transStats, Message, TraceMsg, LogDetailLevel, EncodedBytesRead);
                        }
                    }
                    // This return leaves inside the lock, so the log task id and the trace lines
                    // below are skipped for this kind of read.
                    return;
                }
                else
                {
                    // Per-machine counting needs a SourceMachine header. The case-insensitive
                    // comparer makes "host" and "HOST" the same entry.
                    if ((sourceMachine ?? "").Length > 0)
                    {
                        if (!m_TransStatsByEndpoint.TryGetValue(sourceMachine, out transStatsForEndpoint))
                        {
                            transStatsForEndpoint = new TransmissionStats();
                            transStatsForEndpoint.TransStats.URIPath = sourceMachine;
                            transStatsForEndpoint.TransStats.JobDisplayId = "";
                            transStatsForEndpoint.TransStats.JobJournalLogTaskId = "";
                            transStatsForEndpoint.LimitPercentOfNet = 1.0;
                            m_TransStatsByEndpoint.Add(sourceMachine, transStatsForEndpoint);
                        }
                        TransmissionStatistics transStats = transStatsForEndpoint.TransStats;
                        transStats.ReadCount += 1;
                        transStats.ReadEncodedBytes += EncodedBytesRead;
                        transStats.ReadDataBytes += EncodedBytesRead;
                        transStatsForEndpoint.BytesInInterval += EncodedBytesRead;
                        // Reads raise the machine's LastWriteReadBytes, which ThrottleWrite adds
                        // to the previous write's size when it computes the next minimum gap.
                        transStatsForEndpoint.LastWriteReadBytes += EncodedBytesRead;
                        // The job-to-machine link is created only when the read names both a job
                        // and a machine. That link later lets the write path apply a per-machine
                        // dynamic limit to the job.
                        if (transStatsForJob != null)
                        {
                            EndpointStatsForJob endpointStatsForJob = null;
                            if (!transStatsForJob.JobEndpointDict.TryGetValue(sourceMachine, out endpointStatsForJob))
                            {
                                endpointStatsForJob = new EndpointStatsForJob();
                                endpointStatsForJob.EndpointData = transStatsForEndpoint;
                                transStatsForJob.JobEndpointDict.Add(sourceMachine, endpointStatsForJob);
                            }
                            endpointStatsForJob.BytesInInterval += EncodedBytesRead;
                            endpointStatsForJob.LastWriteReadBytes += EncodedBytesRead;
                        }
                        // The timed block is processed below, under the lock again, using this
                        // endpoint's stats.
                        if (transStatsForEndpoint.TimedMsgNumber > 0) timedBlockPresent = true;
                    }
                }
            }

            // Both branches create a fresh trace buffer when the log is active, and the first also
            // switches the SPI object's log task id. When the log is inactive, TraceMsg keeps
            // whatever the caller passed in, which may be null, and the trace lines are skipped.
            if ((LogTaskId ?? "").Length > 0)
            {
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    TraceMsg = new StringBuilder(2048);
                    LogDetailLevel = (SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel;
                }
            }
            else
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    TraceMsg = new StringBuilder(2048);
                    LogDetailLevel = (SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel;
                }
            }

            // Job, task and machine lines are added only for the levels this read reached, and
            // each is separated by a line break.
            if (TraceMsg != null)
            {
                if (transStatsForJob != null)
                {
                    if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveReadStatistics"
                                + " JobId={0}"
                                + ", EncodedBytesRead={1:n0}"
                                + ", Total Job Reads={2:n0}"
                                + ", Total Job Read Bytes={3}",
                            jobId.ToString(),
                            EncodedBytesRead,
                            transStatsForJob.TransStats.ReadCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForJob.TransStats.ReadEncodedBytes, false, false, false));
                }

                if (transStatsForTask != null)
                {
                    if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveReadStatistics"
                                + " TaskId={0}"
                                + ", EncodedBytesRead={1:n0}"
                                + ", Total Task Reads={2:n0}"
                                + ", Total Task Read Bytes={3}",
                            taskId.ToString(),
                            EncodedBytesRead,
                            transStatsForTask.ReadCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForTask.ReadEncodedBytes, false, false, false));
                }

                if (transStatsForEndpoint != null)
                {
                    if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveReadStatistics"
                                + " Machine={0}"
                                + ", EncodedBytesRead={1:n0}"
                                + ", Total Endpoint Reads={2:n0}"
                                + ", Total Endpoint Read Bytes={3}",
                            sourceMachine,
                            EncodedBytesRead,
                            transStatsForEndpoint.TransStats.ReadCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForEndpoint.TransStats.ReadEncodedBytes, false, false, false));
                }

                if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                // The system line is added whenever a trace buffer exists, after any job, task and
                // machine lines.
                TraceMsg.AppendFormat("MELRADEXThrottle.SaveReadStatistics"
                                + " EncodedBytesRead={0:n0}"
                                + ", Total System Reads={1:n0}"
                                + ", Total System Read Bytes={2}"
                                + ", TransStatsByJob.Count={3:n0}",
                        EncodedBytesRead,
                        m_TransStatsForSystem.TransStats.ReadCount,
                        SPIBaseSource.cSPI.SPI_FormatByteCount(m_TransStatsForSystem.TransStats.ReadEncodedBytes, false, false, false),
                        m_TransStatsByJob.Count);
            }

            // The lock is taken again because ProcessTimedBlock requires it. The sample is
            // computed after the counters were traced, so its lines follow them.
            if (timedBlockPresent) lock (m_LockObj) { ProcessTimedBlock(transStatsForEndpoint, Message, TraceMsg, LogDetailLevel, EncodedBytesRead); }
        }
        catch (Exception ex)
        {
            // Any failure switches the SPI object to debug mode and starts the log before the
            // error is reported and rethrown.
            SPIBaseSource.cSPI.DebugMode = true;
            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
        finally
        {
            // Header tracing runs on every exit, including the early return for empty or fault
            // messages, provided a trace buffer exists.
            if (TraceMsg != null) TraceMessageHeaders(Message, TraceMsg, LogDetailLevel, "r:");
        }
    }



    /// <summary>
    /// Closes a timed measurement when an acknowledgement arrives, and must be called with
    /// m_LockObj held. The acknowledgement is read with the "r:" prefix. When its upper bound
    /// reaches the timed message in the same session within 1000 ms, the acknowledged bytes and the
    /// reads seen meanwhile become one bytes-per-ms sample. That sample is fed to both the machine
    /// entry and the system entry.
    /// </summary>
    private void ProcessTimedBlock(TransmissionStats EndpointStats, Message Message, StringBuilder TraceMsg, SPIEnums.LogDetailLevels LogDetailLevel,
            int EncodedBytesRead)
    {
        // Must be called with lock!!
        bool awaitingAck = false;
        try
        {
            // Reads seen while waiting, including the current one, become part of the sample.
            EndpointStats.TimedMsgReadBytes += EncodedBytesRead;
            string sessionId = null;
            long LowMsgNum = 0;
            // Returns 0 and an empty session when there is no SequenceAcknowledgement header.
            // Since 0 is below any timed number, the wait continues until the 1000 ms cut-off.
            long neededValue = GetSeqAck(Message, ref LowMsgNum, ref sessionId, "r:");
            // Only an acknowledgement that reaches the timed message number in the same reliable
            // session completes the measurement. Earlier or foreign acks leave the timer running
            // until it is past the 1000 ms limit below.
            double    duration = SPIBaseW.HighResTimer() - EndpointStats.TimedMsgStart;
            if ((neededValue < EndpointStats.TimedMsgNumber || sessionId != EndpointStats.TimedMsgSessionId) && duration <= 1000) { awaitingAck = true; return; }

            // Discard results when too many messages are missed
            if (LowMsgNum > EndpointStats.TimedMsgNumber || duration > 1000) // This MsgNums aren't nec. updated when intervening messages are discarded!
            {
                // The sample is dropped when the acknowledged range starts after the timed
                // message, or when the wait ran past one second.
                EndpointStats.TimedMsgNumber = 0;
                return;
            }

            // Calc for new block for the Ack
            double    newBytesPerMS = (EndpointStats.TimedMsgBytes * (neededValue - EndpointStats.TimedMsgNumber + 1) 
                        + EndpointStats.TimedMsgReadBytes) / duration;

            // The sample assumes every message from the timed one up to the acknowledged upper
            // bound was as large as the timed one. Example: 50,000 bytes, timed message 10, upper
            // bound 12, 2,000 read bytes and 200 ms give (50,000*3 + 2,000)/200 = 760 bytes/ms,
            // which traces as 6,080 Kbps.
            EndpointStats.TimedMsgBytesMSAccum += newBytesPerMS;
            EndpointStats.TimedMsgBytesCount += 1;

            // The peak is raised by a single sample here, not only by TimerTask's averages, so
            // MaxBytesPerMS tracks the fastest block seen. Only a new peak is traced under the
            // "New MaxKbps" label.
            if (newBytesPerMS > EndpointStats.MaxBytesPerMS) 
            {
                EndpointStats.MaxBytesPerMS = newBytesPerMS;

                // Trace high water mark only
                if (TraceMsg != null && (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0))
                {
                    TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("TimedBlock New MaxKbps={0:n0}"
                                + ", TimedMsgNumber={1:n0}, AckHigh={2:n0}, Endpoint={3}"
                                + ", TimedMsgBytesCount={4:n0}"
                                + ", MessageDuration={5:n3}, TimedMsgBytes={6:n0}, TimedMsgReadBytes={7:n0}, TimedMsgWriteBytes={8:n0}",
                            EndpointStats.MaxBytesPerMS * 8,
                            EndpointStats.TimedMsgNumber, neededValue, EndpointStats.TransStats.URIPath,
                            EndpointStats.TimedMsgBytesCount,
                            duration, EndpointStats.TimedMsgBytes, EndpointStats.TimedMsgReadBytes, EndpointStats.TimedMsgWriteBytes);
                }
            }
                 else
            {
                // Samples below the peak are still added to the average and traced when DebugFlow
                // is set.
                if (TraceMsg != null && (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0))
                {
                    TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("TimedBlock Kbps={0:n0}"
                                + ", TimedMsgNumber={1:n0}, AckHigh={2:n0}, Endpoint={3}"
                                + ", TimedMsgBytesCount={4:n0}"
                                + ", MessageDuration={5:n3}, TimedMsgBytes={6:n0}, TimedMsgReadBytes={7:n0}, TimedMsgWriteBytes={8:n0}",
                            newBytesPerMS * 8,
                            EndpointStats.TimedMsgNumber, neededValue, EndpointStats.TransStats.URIPath,
                            EndpointStats.TimedMsgBytesCount,
                            duration, EndpointStats.TimedMsgBytes, EndpointStats.TimedMsgReadBytes, EndpointStats.TimedMsgWriteBytes);
                }
            }


            // The same sample feeds the system-wide average and peak, so system dynamic limits
            // follow the fastest block from any machine.
            m_TransStatsForSystem.TimedMsgBytesMSAccum += newBytesPerMS;
            m_TransStatsForSystem.TimedMsgBytesCount += 1;
            if (newBytesPerMS > m_TransStatsForSystem.MaxBytesPerMS)
            {
                m_TransStatsForSystem.MaxBytesPerMS = newBytesPerMS;

                if (TraceMsg != null && (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0))
                {
                    TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("TimedBlock New System MaxKbps={0:n0}", m_TransStatsForSystem.MaxBytesPerMS * 8);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported but not rethrown, so a bad header value cannot fail the read
            // path.
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "Unexpected error in MELRADEXThrottle.ProcessTimedBlock", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
        }
        finally
        {
            // Every path out except an earlier or foreign ack clears the timed message, including
            // a discard or an error. So each
            // timed message yields at most one sample, and the next large write can start a new
            // one.
            if (!awaitingAck) EndpointStats.TimedMsgNumber = 0;
        }
    }


    /// <summary>
    /// Runs for each outgoing message. It counts the message for job, task, system and destination
    /// machine, may start a timed measurement, then asks ThrottleWrite for each level's delay. It
    /// sleeps for the largest delay only after releasing the lock. Empty or fault messages are
    /// counted for job, task and system only, and return before throttling and tracing.
    /// </summary>
    internal void SaveWriteStatistics(int EncodedBytesWritten, Message Message, int UnencodedLength, ref StringBuilder TraceMsg, ref SPIEnums.LogDetailLevels LogDetailLevel,
            ref CountingEncoderBindingElement.ServiceTypes ServiceType, int MaxMessageSize)
    // Use JobId if asogin to a job, further specify with a TaskId, allow for DestMachine to be specfied(no distinction btw job or task support)
    {
        // The Message being passed is outgoing!
        try
        {
            EncodedBytesWritten = TCPTransmissionLoad(EncodedBytesWritten);

            Guid        jobId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "JobId");
            Guid        taskId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "TaskId");
            string      destMachine = MELRADEXMsgHeader<string>.ValueFromHeaders(Message.Headers, "DestMachine");
            string      sessionId = null;
            // This message's reliable-messaging sequence number, or 0 when there is none. It
            // becomes the timed message number below.
            long        msgNumber = GetMessageNumber(Message, ref sessionId);
            bool        notEmptyOrFault = !Message.IsEmpty && !Message.IsFault;

            TransmissionStats   transStatsForJob = null;
            TransmissionStatistics   transStatsForTask = null;
            bool                isNewTask = false;
            TransmissionStats   transStatsForEndpoint = null;
            double              sleepInterval = 0;
            // One timer reading serves every ThrottleWrite call and any timed start, so all levels
            // measure from the same instant.
            double              Now = SPIBaseW.HighResTimer();
            string              LogTaskId = SPIBaseSource.cSPI.LogTaskId;

            lock (m_LockObj)
            {
                // Save stats for this particular job        
                if (jobId != Guid.Empty)
                {
                    if (!m_TransStatsByJob.TryGetValue(jobId, out transStatsForJob))
                    {
                        // This can happen legitimately because the request is for sharing files or a task before a job exists.
                        transStatsForJob = new TransmissionStats();
                        transStatsForJob.TransStats.JobId = jobId;
                        transStatsForJob.TransStats.JobDisplayId = "";
                        transStatsForJob.TransStats.JobJournalLogTaskId = "";
                        transStatsForJob.LimitPercentOfNet = 1.0;
                        transStatsForJob.JobEndpointDict = new Dictionary<string, EndpointStatsForJob>(256, StringComparer.OrdinalIgnoreCase);
                        m_TransStatsByJob.Add(jobId, transStatsForJob);
                    }
                    TransmissionStatistics transStats = transStatsForJob.TransStats;
                    transStats.WriteCount += 1;
                    transStats.WriteEncodedBytes += EncodedBytesWritten;
                    // Encoded counts are TCP-adjusted, while WriteDataBytes receives
                    // UnencodedLength, so for writes the two totals differ.
                    transStats.WriteDataBytes += UnencodedLength;
                    if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MELRADEXModuleJobManager 
                                || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MELRADEXModuleDatabaseManager)
                    // For the JobManager and the DatabaseManager, it logs in as the Job program, but the right log task for the job/task should appear. 
                    {
                        if (ServiceType == CountingEncoderBindingElement.ServiceTypes.JobService)   // Database manager
                        {
                            if ((transStats.JobDisplayId ?? "").Length > 0)
                            {
                                LogTaskId = transStats.JobDisplayId;
                            }
                        }
                        
                        if (ServiceType == CountingEncoderBindingElement.ServiceTypes.JournalService)
                        {
                            if ((transStats.JobJournalLogTaskId ?? "").Length > 0)
                            {
                                LogTaskId = transStats.JobJournalLogTaskId;
                            }
                        }
                    }

                    // Feeds the job-wide window budget, which is used when the job has no link to
                    // the destination machine.
                    transStatsForJob.BytesInInterval += EncodedBytesWritten;

                    // Save stats for this particular task
                    if (taskId != Guid.Empty)
                    {
                        if (!transStatsForJob.TransStatsByTask.TryGetValue(taskId, out transStatsForTask))
                        {
                            transStatsForTask = new TransmissionStatistics();
                            transStatsForTask.JobId = jobId;
                            transStatsForTask.JobDisplayId = transStatsForJob.TransStats.JobDisplayId;
                            transStatsForTask.JobJournalLogTaskId = transStatsForJob.TransStats.JobJournalLogTaskId;
                            transStatsForJob.TransStatsByTask.Add(taskId, transStatsForTask);
                            // This flag only adds a line to the trace.
                            isNewTask = true;
                        }
                        transStatsForTask.WriteCount += 1;
                        transStatsForTask.WriteEncodedBytes += EncodedBytesWritten;
                        transStatsForTask.WriteDataBytes += UnencodedLength;
                    }
                }

                // Save stats for system
                m_TransStatsForSystem.TransStats.WriteCount += 1;
                m_TransStatsForSystem.TransStats.WriteEncodedBytes += EncodedBytesWritten;
                m_TransStatsForSystem.TransStats.WriteDataBytes += UnencodedLength;
                // The system window count grows for every write, whether empty or not.
                m_TransStatsForSystem.BytesInInterval += EncodedBytesWritten;

                // Save stats for the endpoint
                if (notEmptyOrFault)   // Break in writing commonly occurs when message is sent because ack comes on return
                {
                    // Per-machine counts, timing and throttling need a DestMachine header. Without
                    // one, only the job and system levels throttle.
                    if ((destMachine ?? "").Length > 0)
                    {
                        if (!m_TransStatsByEndpoint.TryGetValue(destMachine, out transStatsForEndpoint))
                        {
                            transStatsForEndpoint = new TransmissionStats();
                            transStatsForEndpoint.TransStats.URIPath = destMachine;
                            transStatsForEndpoint.TransStats.JobDisplayId = "";
                            transStatsForEndpoint.TransStats.JobJournalLogTaskId = "";
                            transStatsForEndpoint.LimitPercentOfNet = 1.0;
                            m_TransStatsByEndpoint.Add(destMachine, transStatsForEndpoint);
                        }
                        TransmissionStatistics transStats = transStatsForEndpoint.TransStats;
                        transStats.WriteCount += 1;
                        transStats.WriteEncodedBytes += EncodedBytesWritten;
                        transStats.WriteDataBytes += UnencodedLength;
                        transStatsForEndpoint.BytesInInterval += EncodedBytesWritten;
                        if (transStatsForJob != null)
                        {
                            EndpointStatsForJob endpointStatsForJob = null;
                            if (!transStatsForJob.JobEndpointDict.TryGetValue(destMachine, out endpointStatsForJob))
                            {
                                endpointStatsForJob = new EndpointStatsForJob();
                                endpointStatsForJob.EndpointData = transStatsForEndpoint;
                                transStatsForJob.JobEndpointDict.Add(destMachine, endpointStatsForJob);
                            }
                            endpointStatsForJob.BytesInInterval += EncodedBytesWritten;
                        }

                        // While a measurement runs, writes to that machine are added to
                        // TimedMsgWriteBytes, which appears only in traces. A new measurement can
                        // start only after ProcessTimedBlock clears the current one.
                        if (transStatsForEndpoint.TimedMsgNumber > 0)
                        {
                            transStatsForEndpoint.TimedMsgWriteBytes += EncodedBytesWritten;
                        }
                            else
                        {
                            // Timing starts only when some level involved has a percentage below
                            // 100%, because dynamic limits are computed only for those levels. The
                            // 40,000-byte threshold, applied after the TCP adjustment, keeps small
                            // messages from producing samples.
                            if (transStatsForEndpoint.LimitPercentOfNet < 1.0
                                        || (transStatsForJob != null && transStatsForJob.LimitPercentOfNet < 1.0)
                                        || m_TransStatsForSystem.LimitPercentOfNet < 1.0)
                            {
                                if (EncodedBytesWritten >= 40000)
                                {
                                    // A message without a sequence number stores 0 here, so no
                                    // measurement starts.
                                    transStatsForEndpoint.TimedMsgNumber = msgNumber;
                                    transStatsForEndpoint.TimedMsgSessionId = sessionId;

                                    if(transStatsForEndpoint.TimedMsgNumber > 0)
                                    {
                                        transStatsForEndpoint.TimedMsgStart = Now;
                                        transStatsForEndpoint.TimedMsgBytes = EncodedBytesWritten;
                                        transStatsForEndpoint.TimedMsgWriteBytes = EncodedBytesWritten;
                                        transStatsForEndpoint.TimedMsgReadBytes = 0;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Empty or fault writes leave here, inside the lock, with no throttle delay.
                    // The finally block still runs header tracing.
                    return;
                }
            }

            if ((LogTaskId ?? "").Length > 0)
            {
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    TraceMsg = new StringBuilder(2048);
                    LogDetailLevel = (SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel;
                }
            }
            else
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    TraceMsg = new StringBuilder(2048);
                    LogDetailLevel = (SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel;
                }
            }

            // A write over MaxMessageSize forces TraceThrottle logging on, starts the log if it is
            // off, and dumps the wrap trace with a warning line. This happens whether or not
            // tracing was active before.
            if (EncodedBytesWritten > MaxMessageSize)
            {
                if (TraceMsg == null) TraceMsg = new StringBuilder(2048);
                SPIBaseSource.cSPI.cSPILog.DetailLevel |= (int)SPIEnums.LogDetailLevels.TraceThrottle;
                if (!SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 1000);
                }
                TraceMsg.Append(Environment.NewLine);
                TraceMsg.AppendFormat("*** _Warning: MaxMessageSize={0:n0} Exceeded", MaxMessageSize);
                SPIBaseSource.cSPI.cSPILog.DumpWrapTrace(false);
            }

            // Throttle order is job first (through its link to the destination machine when one
            // exists), then machine, then system. Each call can only raise sleepInterval, so the
            // write waits for the strictest level.
            lock (m_LockObj)
            {
            if (transStatsForJob != null)
            {
                // Extra code for dynamic limit driven by an endpoint
                EndpointStatsForJob extraEndpointStatsForJob = null;
                if (transStatsForEndpoint != null)
                {
                    transStatsForJob.JobEndpointDict.TryGetValue(destMachine, out extraEndpointStatsForJob);
                }

                // The job's static limit is combined with the link's dynamic limit, the link's
                // window bytes and the link's own last-write state.
                if (extraEndpointStatsForJob != null)
                {
                    double lastWriteStartTime = extraEndpointStatsForJob.LastWriteStartTime;
                    long lastWriteReadBytes = extraEndpointStatsForJob.LastWriteReadBytes;
                    ThrottleWrite(EncodedBytesWritten, transStatsForJob.LimitBytesPerMS, extraEndpointStatsForJob.LimitDynBytesPerMS, 
                            ref lastWriteStartTime, ref lastWriteReadBytes, extraEndpointStatsForJob.BytesInInterval,
                            transStatsForJob.TransStats.JobId, destMachine, TraceMsg, LogDetailLevel, Now, ref sleepInterval);
                    extraEndpointStatsForJob.LastWriteReadBytes = lastWriteReadBytes;
                    extraEndpointStatsForJob.LastWriteStartTime = lastWriteStartTime;
                    
                    // Reset the job's values
                    transStatsForJob.LastWriteStartTime = 0;
                    // Clearing the job-wide last-write state means that if the job later writes
                    // with no machine link, that first write is recorded but not delayed.
                    transStatsForJob.LastWriteReadBytes = 0;
                }
                else
                {
                    double lastWriteStartTime = transStatsForJob.LastWriteStartTime;
                    long lastWriteReadBytes = transStatsForJob.LastWriteReadBytes;
                    // Without a link, the job's own dynamic limit is used, and TimerTask always
                    // sets that to 0. In that case only the job's static limit applies.
                    ThrottleWrite(EncodedBytesWritten, transStatsForJob.LimitBytesPerMS, transStatsForJob.LimitDynBytesPerMS, 
                            ref lastWriteStartTime, ref lastWriteReadBytes, transStatsForJob.BytesInInterval,
                            transStatsForJob.TransStats.JobId, transStatsForJob.TransStats.URIPath, TraceMsg, LogDetailLevel, Now, ref sleepInterval);
                    transStatsForJob.LastWriteReadBytes = lastWriteReadBytes;
                    transStatsForJob.LastWriteStartTime = lastWriteStartTime;
                }
            }

            // The machine level uses the machine's own limits and its window count, which includes
            // traffic from every job.
            if (transStatsForEndpoint != null)
            {
                double lastWriteStartTime = transStatsForEndpoint.LastWriteStartTime;
                long lastWriteReadBytes = transStatsForEndpoint.LastWriteReadBytes;
                ThrottleWrite(EncodedBytesWritten, transStatsForEndpoint.LimitBytesPerMS, transStatsForEndpoint.LimitDynBytesPerMS, 
                        ref lastWriteStartTime, ref lastWriteReadBytes, transStatsForEndpoint.BytesInInterval,
                        transStatsForEndpoint.TransStats.JobId, transStatsForEndpoint.TransStats.URIPath, TraceMsg, LogDetailLevel, Now, ref sleepInterval);
                transStatsForEndpoint.LastWriteReadBytes = lastWriteReadBytes;
                transStatsForEndpoint.LastWriteStartTime = lastWriteStartTime;
            }

            // Redundant to system throttling but a clean way to handle no limit on others
            double lastWriteStartTime2 = m_TransStatsForSystem.LastWriteStartTime;
            long lastWriteReadBytes2 = m_TransStatsForSystem.LastWriteReadBytes;
            // The system level also runs when the other levels have no limits. It only produces a
            // delay when a system limit is set.
            ThrottleWrite(EncodedBytesWritten, m_TransStatsForSystem.LimitBytesPerMS, m_TransStatsForSystem.LimitDynBytesPerMS, 
                    ref lastWriteStartTime2, ref lastWriteReadBytes2, m_TransStatsForSystem.BytesInInterval,
                    m_TransStatsForSystem.TransStats.JobId, m_TransStatsForSystem.TransStats.URIPath, TraceMsg, LogDetailLevel, Now, ref sleepInterval);
            m_TransStatsForSystem.LastWriteReadBytes = lastWriteReadBytes2;
            m_TransStatsForSystem.LastWriteStartTime = lastWriteStartTime2;
            }

            
            // Trace lines follow the throttling, so any delay lines written by ThrottleWrite
            // appear before the totals.
            if (TraceMsg != null)
            {
                if (transStatsForJob != null)
                {
                    TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveWriteStatistics"
                                + " JobId={0}"
                                + ", EncodedBytesWritten={1:n0}"
                                + ", Total Job Writes={2:n0}"
                                + ", Total Job Write Bytes={3}"
                                + ", TransStatsByTask.Count={4:n0}",
                            jobId.ToString(),
                            EncodedBytesWritten,
                            transStatsForJob.TransStats.WriteCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForJob.TransStats.WriteEncodedBytes, false, false, false),
                            transStatsForJob.TransStatsByTask.Count);
                }

                if (transStatsForTask != null)
                {
                    TraceMsg.Append("\r\n");
                    // A task first seen on this write gets an extra marker line.
                    if (isNewTask)
                    {
                        TraceMsg.Append("New Task Statistics added for job.");
                        TraceMsg.Append("\r\n");
                    }
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveWriteStatistics"
                                + " TaskId={0}"
                                + ", EncodedBytesWritten={1:n0}"
                                + ", Total Task Writes={2:n0}"
                                + ", Total Task Write Bytes={3}",
                            taskId.ToString(),
                            EncodedBytesWritten,
                            transStatsForTask.WriteCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForTask.WriteEncodedBytes, false, false, false));
                }

                if (transStatsForEndpoint != null)
                {
                    TraceMsg.Append("\r\n");
                    TraceMsg.AppendFormat("MELRADEXThrottle.SaveWriteStatistics"
                                + " Machine={0}"
                                + ", EncodedBytesWritten={1:n0}"
                                + ", Total Endpoint Writes={2:n0}"
                                + ", Total Endpoint Write Bytes={3}"
                                + ", MessageNumber={4:n0}",
                            destMachine,
                            EncodedBytesWritten,
                            transStatsForEndpoint.TransStats.WriteCount,
                            SPIBaseSource.cSPI.SPI_FormatByteCount(transStatsForEndpoint.TransStats.WriteEncodedBytes, false, false, false),
                            msgNumber);
                }

                TraceMsg.Append("\r\n");
                TraceMsg.AppendFormat("MELRADEXThrottle.SaveWriteStatistics AgentTotals"
                                + " EncodedBytesWritten={0:n0}"
                                + ", Total System Writes={1:n0}"
                                + ", Total System Write Bytes={2}"
                                + ", TransStatsByJob.Count={3:n0}",
                        EncodedBytesWritten,
                        m_TransStatsForSystem.TransStats.WriteCount,
                        SPIBaseSource.cSPI.SPI_FormatByteCount(m_TransStatsForSystem.TransStats.WriteEncodedBytes, false, false, false),
                        m_TransStatsByJob.Count);
            }

            // Finally throttle the outgoing stream based upon System | Job | Endpoint level limits.
            SPIBaseW.SleepHighRes(sleepInterval, false);
        }
        catch (Exception ex)
        {
            SPIBaseSource.cSPI.DebugMode = true;
            SPIBaseSource.cSPI.cSPILog.LogStart(true, true, 0);
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
        finally
        {
            // Unlike the read path, this call is made even when TraceMsg is null;
            // TraceMessageHeaders returns at once in that case.
            TraceMessageHeaders(Message, TraceMsg, LogDetailLevel, "");
        }
    }
    
    
    internal void IncrementWriteStreamCounters(Guid JobId, Guid TaskId, string DestMachine, int EncodedBytesWritten,
            SPIEnums.LogDetailLevels LogDetailLevel, StringBuilder TraceMsg)
    {
    }


    // Retrieves the statistics for a job given by JobId.
    public TransmissionStatistics StatisticsForJob(Guid JobId)
    {
        // Returns a new object filled from the stored entry, so callers get a snapshot rather than
        // the live counters. Guid.Empty selects the system totals. An unknown job returns zero
        // counts with only JobId set.
        TransmissionStatistics transmissionStats = null;
        transmissionStats = new TransmissionStatistics();
        transmissionStats.JobId = JobId;
        transmissionStats.JobDisplayId = "";
        transmissionStats.JobJournalLogTaskId = "";
        
        try
        {
            lock (m_LockObj)
            {
                TransmissionStats   transStatsForJob = null;
                if (JobId == Guid.Empty)
                {
                    transStatsForJob = m_TransStatsForSystem;
                }
                else
                {
                    // The early return inside try still runs the finally block, so the empty
                    // result is logged too.
                    if (!m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob)) return transmissionStats;
                }

                transmissionStats.JobDisplayId = transStatsForJob.TransStats.JobDisplayId;
                transmissionStats.JobJournalLogTaskId = transStatsForJob.TransStats.JobJournalLogTaskId;
                transmissionStats.ReadCount = transStatsForJob.TransStats.ReadCount;
                transmissionStats.ReadDataBytes = transStatsForJob.TransStats.ReadDataBytes;
                transmissionStats.ReadEncodedBytes = transStatsForJob.TransStats.ReadEncodedBytes;
                // URIPath is blanked, so the system entry's "System" label is not copied out.
                transmissionStats.URIPath = "";
                transmissionStats.WriteCount = transStatsForJob.TransStats.WriteCount;
                transmissionStats.WriteDataBytes = transStatsForJob.TransStats.WriteDataBytes;
                transmissionStats.WriteEncodedBytes = transStatsForJob.TransStats.WriteEncodedBytes;
            }
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
        finally
        {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                if(JobId == Guid.Empty)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            $"StatisticsForSystem: {transmissionStats}", true, true);
                    else
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            $"StatisticsForJob: {transmissionStats}", true, true);
            }
        }

        return transmissionStats;
    }
    

    // Statistics
    public TransmissionStatistics StatisticsForEndpoint(string MachineName, ref double CurrentBytesPerMS, ref double MaxBytesPerMS)
    // Retrieves the statistics for a particular endpoint
    {
        // Returns a snapshot of one machine's totals and sets CurrentBytesPerMS and MaxBytesPerMS
        // from the timer's figures; both are 0 for an unknown machine. A null MachineName throws
        // in ToUpperInvariant, and that error is reported and rethrown.
        TransmissionStatistics transmissionStats = null;
        int ENTHandle = 0;
        
        try
        {
            ENTHandle = SPIBaseSource.cSPI.SPIEnter("MELRADEXThrottle.StatisticsForEndpoint", SPIBase.EnterExitTraceLevels.On);

            // Upper-casing sets the URIPath of the result; the lookup itself is case-insensitive
            // anyway.
            MachineName = MachineName.ToUpperInvariant();
            transmissionStats = new TransmissionStatistics();
            CurrentBytesPerMS = 0.0;
            MaxBytesPerMS = 0.0;
            transmissionStats.URIPath = MachineName;
            transmissionStats.JobDisplayId = "";
            transmissionStats.JobJournalLogTaskId = "";
            
            lock (m_LockObj)
            {
                TransmissionStats transStats = null;
                if(m_TransStatsByEndpoint.TryGetValue(MachineName, out transStats))
                {
                    CurrentBytesPerMS = transStats.CurrentBytesPerMS;
                    MaxBytesPerMS = transStats.MaxBytesPerMS;
                    
                    transmissionStats.ReadCount = transStats.TransStats.ReadCount;
                    transmissionStats.ReadDataBytes = transStats.TransStats.ReadDataBytes;
                    transmissionStats.ReadEncodedBytes = transStats.TransStats.ReadEncodedBytes;
                    transmissionStats.WriteCount = transStats.TransStats.WriteCount;
                    transmissionStats.WriteDataBytes = transStats.TransStats.WriteDataBytes;
                    transmissionStats.WriteEncodedBytes = transStats.TransStats.WriteEncodedBytes;
                }
            }

            // The result is logged only when DebugFlow is set, unlike StatisticsForJob, which logs
            // whenever the log is active.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive
                        && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0) 
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            $"StatisticsForEndpoint: {transmissionStats}", true, true);
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(ENTHandle);
        }

        return transmissionStats;
    }

    // Used to return totals
    public TransmissionStatistics StatisticsForTask(Guid TaskId, Guid JobId)
    {
        // For an unknown job, every field is blank. For a known job with an unknown task, the
        // job's display ids come back with zero counts and an empty JobId. Counts are copied, not
        // shared.
        TransmissionStatistics transmissionStats = null;
        transmissionStats = new TransmissionStatistics();
        transmissionStats.JobDisplayId = "";
        transmissionStats.JobJournalLogTaskId = "";
        
        try
        {
            lock (m_LockObj)
            {
                TransmissionStats transStatsForJob;
                if(!m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob)) return transmissionStats;
                transmissionStats.JobDisplayId = transStatsForJob.TransStats.JobDisplayId;
                transmissionStats.JobJournalLogTaskId = transStatsForJob.TransStats.JobJournalLogTaskId;
                TransmissionStatistics  transStatsForTask;
                if(transStatsForJob.TransStatsByTask.TryGetValue(TaskId, out transStatsForTask))
                {
                    // Task entries keep the ids the job had when the task was first seen, so these
                    // may differ from the job's current ids.
                    transmissionStats.JobDisplayId = transStatsForTask.JobDisplayId;
                    transmissionStats.JobJournalLogTaskId = transStatsForTask.JobJournalLogTaskId;
                    transmissionStats.JobId = transStatsForTask.JobId;
                    transmissionStats.ReadCount = transStatsForTask.ReadCount;
                    transmissionStats.ReadDataBytes = transStatsForTask.ReadDataBytes;
                    transmissionStats.ReadEncodedBytes = transStatsForTask.ReadEncodedBytes;
                    transmissionStats.URIPath = "";
                    transmissionStats.WriteCount = transStatsForTask.WriteCount;
                    transmissionStats.WriteDataBytes = transStatsForTask.WriteDataBytes;
                    transmissionStats.WriteEncodedBytes = transStatsForTask.WriteEncodedBytes;
                }
            }
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
        finally
        {
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive
                        && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0) 
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                        $"StatisticsForTask: {transmissionStats}", true, true);
        }

        return transmissionStats;
    }


    // Throttling support 
    public void SaveJobInfo(Guid JobId, string JobDisplayId, double LimitBytesPerMS, double LimitPercentOfNet)
    {
        // Sets a job's static limit in bytes per millisecond and its percentage of measured
        // bandwidth, creating the entry if needed. Guid.Empty updates the system limits instead. A
        // percentage of 0 is stored as 1, which means no dynamic limit; a limit of 0 means no
        // static limit.
        try
        {
            TransmissionStats transStatsForJob=null;

            lock (m_LockObj)
                {
                    if (JobId == Guid.Empty)    // Special indicator to update System limits
                    {
                        transStatsForJob = m_TransStatsForSystem;
                    }
                        else
                    {
                        if (!m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob))
                        {
                            transStatsForJob = new TransmissionStats();
                            transStatsForJob.TransStats.JobId = JobId;
                            // A job created here also uses the display id as its journal log task
                            // id. An existing entry keeps its journal id and only has its display
                            // id replaced.
                            transStatsForJob.TransStats.JobJournalLogTaskId = JobDisplayId??"";
                            transStatsForJob.JobEndpointDict = new Dictionary<string, EndpointStatsForJob>(256, StringComparer.OrdinalIgnoreCase);
                            m_TransStatsByJob.Add(JobId, transStatsForJob);
                        }
                    }

                    transStatsForJob.TransStats.JobDisplayId = JobDisplayId??"";
                    transStatsForJob.LimitBytesPerMS = LimitBytesPerMS;
                    transStatsForJob.LimitPercentOfNet = LimitPercentOfNet;
                    if (transStatsForJob.LimitPercentOfNet == 0) transStatsForJob.LimitPercentOfNet = 1;
                 }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            "SaveJobInfo: " + transStatsForJob + "\r\n" +
                            $"LogDetailLevels={(SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel}", true, true);
            }
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
    }


    // Throttling support 
    public void SaveJournalJobInfo(Guid JobId)
    // We don't know what the proper job record is yet, but the information is needed for journal trace
    {
        // Stores the current log task id as the job's journal log task id, so JournalService
        // traffic for the job is traced there. A new job also takes that id as its display id. The
        // job's limits are reset to none: 0 bytes/ms and 100%. Guid.Empty is logged and ignored.
        int entHandle = 0;
        
        try
        {
            entHandle = SPIBaseSource.cSPI.SPIEnter("MELRADEXThrottle." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.On);

            if (JobId == Guid.Empty)
            {
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("JobId was not supplied.", true, true);
                return;
            }

            TransmissionStats transStatsForJob = null;

            lock (m_LockObj)
                {
                    if (!m_TransStatsByJob.TryGetValue(JobId, out transStatsForJob))
                    {
                        transStatsForJob = new TransmissionStats();
                        transStatsForJob.TransStats.JobId = JobId;
                        transStatsForJob.TransStats.JobDisplayId = SPIBaseSource.cSPI.LogTaskId;
                        transStatsForJob.JobEndpointDict = new Dictionary<string, EndpointStatsForJob>(256, StringComparer.OrdinalIgnoreCase);
                        m_TransStatsByJob.Add(JobId, transStatsForJob);
                    }
                    transStatsForJob.TransStats.JobJournalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                    transStatsForJob.LimitBytesPerMS = 0;
                    transStatsForJob.LimitPercentOfNet = 1;
                    if (transStatsForJob.LimitPercentOfNet == 0) transStatsForJob.LimitPercentOfNet = 1;
                 }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            "SaveJobInfo: " + transStatsForJob + "\r\n" +
                            $"LogDetailLevels={(SPIEnums.LogDetailLevels)SPIBaseSource.cSPI.cSPILog.DetailLevel}", true, true);
            }
        }
        catch(Exception ex)
        {
            // Errors are asserted through SPI_AssertErrAttach and then rethrown.
            SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
            throw;
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(entHandle);
        }
    }


    // Throttling support 
    public void SaveConnectionInfo(string MachineName, double LimitBytesPerMS, double LimitPercentOfNet)
    // Limit is in bytes per millisecond
    {
        // Sets a remote machine's static limit in bytes per millisecond and its percentage of
        // measured bandwidth. A new entry is keyed by the upper-cased name. Example: 125 bytes/ms
        // is 1,000 Kbps. A percentage of 0 is stored as 1, which turns dynamic limiting off for
        // that machine.
        try
        {
            MachineName = MachineName.ToUpperInvariant();
            
            TransmissionStats transStatsForMachine=null;

            lock (m_LockObj)   
            {
                    // Find the connection's transmission statistics
                    if(!m_TransStatsByEndpoint.TryGetValue(MachineName, out transStatsForMachine))
                    {
                        transStatsForMachine = new TransmissionStats();
                        transStatsForMachine.TransStats.URIPath = MachineName;
                        transStatsForMachine.TransStats.JobDisplayId = "";
                        transStatsForMachine.TransStats.JobJournalLogTaskId = "";
                        m_TransStatsByEndpoint.Add(MachineName, transStatsForMachine);
                    }

                    transStatsForMachine.LimitBytesPerMS = LimitBytesPerMS;
                    transStatsForMachine.LimitPercentOfNet = LimitPercentOfNet;
                    if (transStatsForMachine.LimitPercentOfNet == 0) transStatsForMachine.LimitPercentOfNet = 1;
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                            "SaveConnectionInfo: " + transStatsForMachine, true, true);
            }
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
            throw;
        }
    }


    
    
    // Throttling support 
    private void ThrottleWrite(int EncodedBytesWritten, double EndpointLimitBytesPerMS, 
            double EndpointLimitDynBytesPerMS, ref double EndpointLastWriteStartTime, ref long EndpointLastWriteReadBytes, double EndpointBytesInInterval,
            Guid JobId, string EndpointName, StringBuilder TraceMsg, SPIEnums.LogDetailLevels LogDetailLevel,
            double CurrentTimer, ref double SleepInterval)
    {
        // Computes one level's delay and raises SleepInterval only if the new delay is larger, so
        // it never lowers it. A level with neither a static nor a dynamic limit does nothing, and
        // does not even record the write.
        if (EndpointLimitBytesPerMS > 0 || EndpointLimitDynBytesPerMS > 0)
        {
            // The first write after a reset, or after a zeroed start time, only records its time
            // and size below.
            if (EndpointLastWriteStartTime > 0)
            {
                double          LimitBytesPerMS = EndpointLimitBytesPerMS;
                if (EndpointLimitDynBytesPerMS > 0)
                {
                    // The stricter nonzero limit applies. Example: static 125 and dynamic 300 keep
                    // 125; static 0 and dynamic 300 use 300; a dynamic limit of 0 leaves the
                    // static limit in place.
                    if (EndpointLimitDynBytesPerMS < LimitBytesPerMS || LimitBytesPerMS == 0) LimitBytesPerMS = EndpointLimitDynBytesPerMS;
                }
                double newSleepInterval = 0;

                double  clockedInterval = CurrentTimer - EndpointLastWriteStartTime;
                // The minimum gap is the bytes charged to the previous write (its size plus reads
                // since) divided by the limit. Example: 10,000 written plus 2,500 read at 125
                // bytes/ms needs 100 ms; if 40 ms have passed, the delay is 60 ms.
                double  minSpecifiedWriteInterval = EndpointLastWriteReadBytes / LimitBytesPerMS;

                if (clockedInterval < minSpecifiedWriteInterval)
                {
                    newSleepInterval = minSpecifiedWriteInterval - clockedInterval;
                }

                // Determine timer bytes
                double  timerIntervalDuration = CurrentTimer - m_LastTimerStart;
                // Once a quarter second of the timer's window has passed, the bytes already sent
                // in the window, excluding this write, are also checked against the limit.
                // Example: 45,000 earlier bytes at 125 bytes/ms need 360 ms; after 300 ms this
                // asks for 60 ms, which is used only if it beats the gap delay.
                if (timerIntervalDuration >= 250)
                {
                    // estimate the time it will take to send the remaining bytes in the limit of the interval, in order to avoid excessive delays
                    double  timerMinSpecifiedWriteInterval = (EndpointBytesInInterval - EncodedBytesWritten) / LimitBytesPerMS;

                    if (timerIntervalDuration < timerMinSpecifiedWriteInterval)
                    {
                        double  timerNewSleepInterval = timerMinSpecifiedWriteInterval - timerIntervalDuration;
                        // Use LastMsg Sleep Intervals if they are worse
                        if (timerNewSleepInterval > newSleepInterval)
                        {
                            if (TraceMsg != null)
                            {
                                TraceMsg.Append("\r\n");
                                TraceMsg.AppendFormat("ThrottleWrite Using Interval delay={0:n3}ms instead of block delay of {1:n3}ms, BytesInInterval={2:n0}, IntervalTimerDuration={3:n1}ms", 
                                    timerNewSleepInterval, newSleepInterval, EndpointBytesInInterval - EncodedBytesWritten, timerIntervalDuration);
                            }

                            newSleepInterval = timerNewSleepInterval;
                        }
                    }
                }

                // Negative delays become 0, and delays over 1500 ms are cut to 1500. Since only
                // the largest level counts, one write sleeps at most 1.5 s.
                if (newSleepInterval < 0)
                {
                    if (TraceMsg != null)
                    {
                        TraceMsg.Append("\r\n");
                        TraceMsg.AppendFormat("ThrottleWrite encountered invalid NewSleepInterval={0:n3}", newSleepInterval);
                    }
                    newSleepInterval = 0;
                }
                    else if (newSleepInterval > 1500)   // force allowance for slow flow control returns
                {
                    if (TraceMsg != null)
                    {
                        TraceMsg.Append("\r\n");
                        TraceMsg.AppendFormat("ThrottleWrite NewSleepInterval={0:n3} reset to maximum of 1500. ", 
                            newSleepInterval);
                    }
                    newSleepInterval = 1500;
                }

                if (newSleepInterval > 0)
                {
                    // Delay lines are traced only with DebugFlow. They show the job or the machine
                    // depending on whether a JobId was passed.
                    if (TraceMsg != null && (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0))
                    {
                        TraceMsg.Append("\r\n");
                        if (JobId == Guid.Empty)
                            TraceMsg.AppendFormat("ThrottleWrite Delay={0:n3}ms, MachineName={1}",
                                newSleepInterval, EndpointName);
                            else
                            TraceMsg.AppendFormat("ThrottleWrite Delay={0:n3}ms, JobId={1}, LimitSource={2}",
                                newSleepInterval,
                                JobId.ToString(), EndpointName);

                        TraceMsg.AppendFormat(", LimitKbps={0:n0}, LimitDynKbps={1:n0}, ClockedInterval={2:n3}, LastWriteReadBytes={3:n0}",
                                EndpointLimitBytesPerMS * 8, EndpointLimitDynBytesPerMS * 8, clockedInterval, EndpointLastWriteReadBytes);
                    }
                    
                    if (newSleepInterval > SleepInterval) SleepInterval = newSleepInterval;
                }
                    else
                {
                    if (TraceMsg != null && (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0))
                    {
                        TraceMsg.Append("\r\n");
                        if (JobId == Guid.Empty)
                            TraceMsg.AppendFormat("ThrottleWrite MachineName={0}",
                                EndpointName);
                            else
                            TraceMsg.AppendFormat("ThrottleWrite JobId={0}",
                                JobId.ToString());
                            
                        TraceMsg.AppendFormat(", LimitKbps={0:n0}, LimitDynKbps={1:n0}, ClockedInterval={2:3}ms, LastWriteBytes={3:n0}",
                                EndpointLimitBytesPerMS * 8, EndpointLimitDynBytesPerMS * 8, clockedInterval, EndpointLastWriteReadBytes);
                    }
                }
            }

            // Save throttle values for the next pass
            EndpointLastWriteStartTime = CurrentTimer;
            // The write is recorded whether or not a delay was set, with the time taken before
            // sleeping. The read paths then add inbound bytes to this count until the next write.
            EndpointLastWriteReadBytes = EncodedBytesWritten;
        }
    }


    
    /// <summary>
    /// Background loop started once by InitializePerformanceCounters. About once a second it turns
    /// timed samples into rates and computes dynamic limits for machines, the system and
    /// job-machine links. It then logs them and starts a new accounting window. It runs until
    /// SPI_TerminateProgram is set; an exception is reported and ends the loop.
    /// </summary>
    private void TimerTask()
    {
        int             RoutineEntryExitHandle = 0;
        string          LogTaskId = SPIBaseSource.cSPI.LogTaskId;
        // The loop logs under the id captured at creation, and the id that was current when it
        // started is put back in finally.
        SPIBaseSource.cSPI.LogTaskId = BaseLogTaskId;
        
        try
        {
            RoutineEntryExitHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TimerTask", RoutineTraceLevel);

            while (SPIBaseSource.cSPI.SPI_TerminateProgram == false)
            {
                int delayTime = 1000;
                // WaitOne returns after at most 1000 ms. The window length is measured rather than
                // assumed, so a late wake-up still yields correct per-millisecond rates.
                m_TimerWait.WaitOne(delayTime);
                if (SPIBaseSource.cSPI.SPI_TerminateProgram) break;
                
                double    Now = SPIBaseW.HighResTimer();
                double    durationMS = Now - m_LastTimerStart;
                StringBuilder TraceMsg = null;
                // A trace buffer exists only while the log is active; DebugFlow then decides which
                // lines are added to it.
                if(SPIBaseSource.cSPI != null && SPIBaseSource.cSPI.cSPILog.LogIsActive) TraceMsg = new StringBuilder(4096);

                lock (m_LockObj)
                {

                    // Inter connection transmissions
                    foreach (var transStatsForEndpoint in m_TransStatsByEndpoint.Values)
                    {
                        
                        // The current rate is the average of this window's samples, or 0 if none
                        // arrived, and a higher average also raises the peak. Samples are cleared
                        // every pass, so each window stands alone.
                        if (transStatsForEndpoint.TimedMsgBytesCount > 0)
                        {
                            transStatsForEndpoint.CurrentBytesPerMS = transStatsForEndpoint.TimedMsgBytesMSAccum 
                                                / Convert.ToDouble(transStatsForEndpoint.TimedMsgBytesCount);

                            if (transStatsForEndpoint.CurrentBytesPerMS > transStatsForEndpoint.MaxBytesPerMS)
                            {
                                transStatsForEndpoint.MaxBytesPerMS = transStatsForEndpoint.CurrentBytesPerMS;
                            }
                        }
                            else
                        {
                            transStatsForEndpoint.CurrentBytesPerMS = 0;
                        }
                        transStatsForEndpoint.TimedMsgBytesMSAccum = 0;
                        transStatsForEndpoint.TimedMsgBytesCount = 0;

                        // This machine's reads and writes in the window, per millisecond.
                        double  syncLoad = transStatsForEndpoint.BytesInInterval / durationMS;

                        // Dynamic limit = (peak − (current − window load)) × percentage, floored
                        // at m_SystemMinLimitBytesMS. Example: peak 1,000, current 600, load 200
                        // and 50% give (1,000 − 400) × 0.5 = 300 bytes/ms. A percentage of 100% or
                        // more sets the limit to 0.
                        if (transStatsForEndpoint.LimitPercentOfNet < 1.0)
                        {
                            if (transStatsForEndpoint.MaxBytesPerMS < m_SystemMinLimitBytesMS)
                            {
                                transStatsForEndpoint.LimitDynBytesPerMS = 0;   // Never exceed min bandwidth, because the bottleneck seems lower than that
                            }
                            else
                            {
                                transStatsForEndpoint.LimitDynBytesPerMS = (transStatsForEndpoint.MaxBytesPerMS - (transStatsForEndpoint.CurrentBytesPerMS - syncLoad))
                                                            * transStatsForEndpoint.LimitPercentOfNet;
                                if (transStatsForEndpoint.LimitDynBytesPerMS < m_SystemMinLimitBytesMS)
                                {
                                    transStatsForEndpoint.LimitDynBytesPerMS = m_SystemMinLimitBytesMS;   // Always leave min bandwidth in operation
                                }
                            }
                        }
                            else
                        {
                            transStatsForEndpoint.LimitDynBytesPerMS = 0;
                        }

                        if (TraceMsg != null && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0)
                        {
                            if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                            TraceMsg.AppendFormat("m_Timer MachineName={0}, CurrentKbps={1:n0}, MaxKbps={2:n0}, LimitKbps={3:n0}, LimitDynKbps={4:n0}, SureSyncKbps={5:n0}", 
                                    transStatsForEndpoint.TransStats.URIPath, transStatsForEndpoint.CurrentBytesPerMS * 8,
                                    transStatsForEndpoint.MaxBytesPerMS * 8,
                                    transStatsForEndpoint.LimitBytesPerMS * 8,
                                    transStatsForEndpoint.LimitDynBytesPerMS * 8, syncLoad * 8);
                        }

                        // The window count is cleared after tracing, so the logged load matches
                        // the limit just computed.
                        transStatsForEndpoint.BytesInInterval = 0;
                    }


                    // System level (adapter) transmission limits
                    if (m_TransStatsForSystem.TimedMsgBytesCount > 0)
                    {
                        // The same steps apply to the system entry, using samples and traffic from
                        // every machine.
                        m_TransStatsForSystem.CurrentBytesPerMS = m_TransStatsForSystem.TimedMsgBytesMSAccum 
                                    / Convert.ToDouble(m_TransStatsForSystem.TimedMsgBytesCount);

                        if (m_TransStatsForSystem.CurrentBytesPerMS > m_TransStatsForSystem.MaxBytesPerMS)
                        {
                            m_TransStatsForSystem.MaxBytesPerMS = m_TransStatsForSystem.CurrentBytesPerMS;
                        }
                    }
                        else
                    {
                        m_TransStatsForSystem.CurrentBytesPerMS = 0;
                    }
                    m_TransStatsForSystem.TimedMsgBytesCount = 0;
                    m_TransStatsForSystem.TimedMsgBytesMSAccum = 0;

                    double  syncLoadForSystem = m_TransStatsForSystem.BytesInInterval / durationMS;
                    if (m_TransStatsForSystem.LimitPercentOfNet < 1.0)
                    {
                        if (m_TransStatsForSystem.MaxBytesPerMS < m_SystemMinLimitBytesMS)
                        {
                            m_TransStatsForSystem.LimitDynBytesPerMS = 0;   // Never exceed min bandwidth, because the bottleneck seems lower than that
                        }
                        else
                        {
                            m_TransStatsForSystem.LimitDynBytesPerMS = (m_TransStatsForSystem.MaxBytesPerMS - (m_TransStatsForSystem.CurrentBytesPerMS - syncLoadForSystem))
                                                        * m_TransStatsForSystem.LimitPercentOfNet;
                            if (m_TransStatsForSystem.LimitDynBytesPerMS < m_SystemMinLimitBytesMS)
                            {
                                m_TransStatsForSystem.LimitDynBytesPerMS = m_SystemMinLimitBytesMS;   // Always leave min bandwidth in operation
                            }
                        }
                    }
                        else
                    {
                        m_TransStatsForSystem.LimitDynBytesPerMS = 0;
                    }

                    if (TraceMsg != null && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0)
                    {
                        if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                        TraceMsg.AppendFormat("m_Timer System CurrentKbps={0:n0}, MaxKbps={1:n0}, LimitKbps={2:n0}, LimitDynKbps={3:n0}, SureSyncKbps={4:n0}",
                                m_TransStatsForSystem.CurrentBytesPerMS * 8,
                                m_TransStatsForSystem.MaxBytesPerMS * 8,
                                m_TransStatsForSystem.LimitBytesPerMS * 8,
                                m_TransStatsForSystem.LimitDynBytesPerMS * 8, syncLoadForSystem * 8);
                    }

                    // Clears the system window count for the next pass.
                    m_TransStatsForSystem.BytesInInterval = 0;


                    // First initialize all of the dynamic limits to zero, because only one limit can be in effect at a time
                    foreach (var transStatsForJob in m_TransStatsByJob.Values)
                    {
                        // The job-wide dynamic limit is always cleared. For jobs below 100%, a
                        // limit is set per machine link instead, built from the shared machine's
                        // peak and current rates, this job's load to that machine, and the job's
                        // percentage.
                        transStatsForJob.LimitDynBytesPerMS = 0;
                        if (transStatsForJob.LimitPercentOfNet < 1.0)
                        {
                            // For endpoint-level bottlenecks, let's just try to spread the sync load across the remaining limit
                            foreach (var endpointStatsForJob in transStatsForJob.JobEndpointDict.Values)
                            {
                                double endpointSyncLoad = endpointStatsForJob.BytesInInterval / durationMS;

                                // A link whose machine peak is at or below the floor keeps its
                                // previous dynamic limit. Links of jobs at 100% also keep theirs;
                                // only their window counts are cleared.
                                if (endpointStatsForJob.EndpointData.MaxBytesPerMS > m_SystemMinLimitBytesMS)
                                {
                                    endpointStatsForJob.LimitDynBytesPerMS = (endpointStatsForJob.EndpointData.MaxBytesPerMS 
                                            - (endpointStatsForJob.EndpointData.CurrentBytesPerMS - endpointSyncLoad))
                                            * transStatsForJob.LimitPercentOfNet;

                                    if (endpointStatsForJob.LimitDynBytesPerMS < m_SystemMinLimitBytesMS)
                                    {
                                        endpointStatsForJob.LimitDynBytesPerMS = m_SystemMinLimitBytesMS;   // Always leave min bandwidth in operation
                                    }
                                }

                                if (TraceMsg != null && (SPIBaseSource.cSPI.cSPILog.DetailLevel & (int)SPIEnums.LogDetailLevels.DebugFlow) > 0)
                                {
                                    double pctSyncLoadOfCurrent = 0;
                                    // The percentages in the trace are computed only for nonzero
                                    // divisors and stay 0 otherwise.
                                    if (endpointStatsForJob.EndpointData.CurrentBytesPerMS > 0) pctSyncLoadOfCurrent = endpointSyncLoad * 100 / endpointStatsForJob.EndpointData.CurrentBytesPerMS;
                                    double pctCurrentOfMax = 0;
                                    if (endpointStatsForJob.EndpointData.MaxBytesPerMS > 0) pctCurrentOfMax = endpointStatsForJob.EndpointData.CurrentBytesPerMS * 100 / endpointStatsForJob.EndpointData.MaxBytesPerMS;

                                    if (TraceMsg.Length > 0) TraceMsg.Append("\r\n");
                                    TraceMsg.AppendFormat("m_Timer JobId={0}, LimitKbps={1:n0}, LimitDynKbps={2:n0}, LimitSource={3}, LimitSureSyncKbps={4:n0}"
                                            + "\r\n" + 
                                            "LimitCurKbps={5:n0}, SureSync/Cur={6:n1}%, MaxKbps={7:n0}, Cur/Max={8:n1}%",
                                             transStatsForJob.TransStats.JobId.ToString(), transStatsForJob.LimitBytesPerMS * 8, 
                                             endpointStatsForJob.LimitDynBytesPerMS * 8, endpointStatsForJob.EndpointData.TransStats.URIPath, 
                                             endpointSyncLoad * 8, endpointStatsForJob.EndpointData.CurrentBytesPerMS * 8, pctSyncLoadOfCurrent,
                                             endpointStatsForJob.EndpointData.MaxBytesPerMS * 8, pctCurrentOfMax);
                                }

                                endpointStatsForJob.BytesInInterval = 0;
                            }
                        }
                        else
                        {
                            foreach (var endpointStatsForJob in transStatsForJob.JobEndpointDict.Values)
                            {
                                endpointStatsForJob.BytesInInterval = 0;
                            }
                        }
                        
                        // Clears the job's window count whatever its percentage.
                        transStatsForJob.BytesInInterval = 0;
                    }
                }

                // The whole pass is logged as one message after the lock is released.
                if (TraceMsg != null && TraceMsg.Length > 0) SPIBaseSource.cSPI.cSPILog.InsertMsg(TraceMsg.ToString(), true, true);
                // The new window is dated from the time read at the start of this pass.
                m_LastTimerStart = Now;
            }
        }
        catch(Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
        }
        finally
        {
            SPIBaseSource.cSPI.SPIExit(RoutineEntryExitHandle);
            SPIBaseSource.cSPI.LogTaskId = LogTaskId;
        }
    }




    // Throttling support 

    private long GetMessageNumber(Message Message, ref string SessionId, string Prefix="")
    {
        // Reads the WS-ReliableMessaging Sequence header and returns its MessageNumber, setting
        // SessionId to its Identifier. With no such header it returns 0 and an empty id. Names are
        // compared as qualified names, so Prefix must match the prefix the message uses: the write
        // path passes "" and read-side header tracing passes "r:".
        long    msgNumber = 0;
        msgNumber = 0;
        SessionId = "";
        MessageHeaders headers = Message.Headers;
        int MsNHeadersIndex = headers.FindHeader("Sequence", "http://schemas.xmlsoap.org/ws/2005/02/rm");

        if (MsNHeadersIndex < 0) return msgNumber;

        XmlDictionaryReader MsgReader = headers.GetReaderAtHeader(MsNHeadersIndex);

        // The reader starts at the header element. The loop walks its nodes until the Sequence end
        // tag, reading the text node that follows each wanted element.
        do
        {
            if (MsgReader.EOF) break;
            if (MsgReader.NodeType == XmlNodeType.Element)
            {
                if (MsgReader.Name == Prefix + "MessageNumber")
                {
                    MsgReader.Read();
                    msgNumber = Convert.ToInt64(MsgReader.Value);
                }
                else if (MsgReader.Name == Prefix + "Identifier")
                {
                    MsgReader.Read();
                    SessionId = MsgReader.Value;
                }
            }
            else if (MsgReader.NodeType == XmlNodeType.EndElement && MsgReader.Name == Prefix + "Sequence") break;
        } while (MsgReader.Read());

        return msgNumber;
    }


    private long GetSeqAck(Message Message, ref long LowMsgNum, ref string AckSession, string Prefix="")
    {
        // Returns the Upper bound of the AcknowledgementRange in the SequenceAcknowledgement
        // header, and sets LowMsgNum to its Lower bound and AckSession to its Identifier. With
        // several ranges the last one read wins. With no header, all three come back as 0 or
        // empty.
        long    ackNumber = 0;

        LowMsgNum = 0;
        ackNumber = 0;
        AckSession = "";
        MessageHeaders headers = Message.Headers;
        int AckHeadersIndex = headers.FindHeader("SequenceAcknowledgement", "http://schemas.xmlsoap.org/ws/2005/02/rm");

        if (AckHeadersIndex < 0) return ackNumber;

        XmlDictionaryReader AckReader = headers.GetReaderAtHeader(AckHeadersIndex);

        do
        {
            if (AckReader.EOF) break;
            if (AckReader.NodeType == XmlNodeType.Element)
            {
                if (AckReader.Name == Prefix + "AcknowledgementRange")
                {
                    // The bounds are attributes, so they are read by stepping through the
                    // attributes rather than reading a text node.
                    while (AckReader.MoveToNextAttribute())
                    {
                        if (AckReader.Name == "Lower")
                        {
                            LowMsgNum = Convert.ToInt64(AckReader.Value);
                        }
                        else if (AckReader.Name == "Upper")
                        {
                            ackNumber = Convert.ToInt64(AckReader.Value);
                        }
                    }
                }
                else if (AckReader.Name == Prefix + "Identifier")
                {
                    AckReader.Read();
                    AckSession = AckReader.Value;
                }
            }
            else if (AckReader.NodeType == XmlNodeType.EndElement && AckReader.Name == Prefix + "SequenceAcknowledgement") break;
        } while (AckReader.Read());

        return ackNumber;
    }



    /// <summary>
    /// Appends the application headers to the trace when TraceThrottle is set. With DumpHeaders it
    /// also appends the addressing and reliable-messaging values and a walk of every header node.
    /// Errors are reported and swallowed, so tracing cannot fail a send or receive.
    /// </summary>
    private void TraceMessageHeaders(Message Message, StringBuilder TraceMsg, SPIEnums.LogDetailLevels LogDetailLevel, string Prefix)
    {
        if (TraceMsg == null) return;
        if (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.TraceThrottle) == 0) return;

        try
        {
            TraceMsg.Append(Environment.NewLine);
            TraceMsg.Append("MELRADEX Headers: ");
            string Action = MELRADEXMsgHeader<string>.ValueFromHeaders(Message.Headers, "Action");
            if ((Action ?? "").Length > 0) TraceMsg.AppendFormat("Action={0}, ", Action);
            Guid RequestId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "RequestId");
            if (RequestId != Guid.Empty) TraceMsg.AppendFormat("RequestId={0}, ", RequestId);
            int ClassSize = MELRADEXMsgHeader<int>.ValueFromHeaders(Message.Headers, "ClassSize");
            if (ClassSize > 0) TraceMsg.AppendFormat("ClassSize={0:n0}, ", ClassSize);
            Guid JobId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "JobId");
            if (JobId != Guid.Empty) TraceMsg.AppendFormat("JobId={0}, ", JobId);
            Guid TaskId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "TaskId");
            if (TaskId != Guid.Empty) TraceMsg.AppendFormat("TaskId={0}, ", TaskId);
            Guid TaskIdR = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "TaskIdR");
            if (TaskIdR != Guid.Empty) TraceMsg.AppendFormat("TaskIdR={0}, ", TaskIdR);
            string SourceMachine = MELRADEXMsgHeader<string>.ValueFromHeaders(Message.Headers, "SourceMachine");
            if ((SourceMachine ?? "").Length > 0) TraceMsg.AppendFormat("SourceMachine={0}, ", SourceMachine);
            string DestMachine = MELRADEXMsgHeader<string>.ValueFromHeaders(Message.Headers, "DestMachine");
            if ((DestMachine ?? "").Length > 0) TraceMsg.AppendFormat("DestMachine={0}, ", DestMachine);
            Guid SourceId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Message.Headers, "SourceId");
            if (SourceId != Guid.Empty) TraceMsg.AppendFormat("SourceId={0}, ", SourceId);
            // Each value ends with ", ", and this removes the last pair. When no value is present,
            // it removes the ": " after the label instead.
            TraceMsg.Length -= 2;

            if (((int)LogDetailLevel & (int)SPIEnums.LogDetailLevels.DumpHeaders) == 0) return;
            if (Message.Headers == null)
            {
                TraceMsg.Append("\r\n");
                TraceMsg.Append("No Headers present.");
                return;
            }

            string      sessionId = null;
            // The same prefix is used for both lookups, so a prefix mismatch shows as 0 values in
            // the trace.
            long        msgNumber = GetMessageNumber(Message, ref sessionId, Prefix);
            long        LowMsgNum = 0;
            long        ackNumber = 0;
            string      ackSession = null;
            ackNumber = GetSeqAck(Message, ref LowMsgNum, ref ackSession, Prefix);

            TraceMsg.Append("\r\n");
            TraceMsg.AppendFormat("Message.Headers MessageId={0}, RelatesTo={1}, Action={2}, Count={3:n0}",
                    UniqueMsgIdString(Message.Headers.MessageId), UniqueMsgIdString(Message.Headers.RelatesTo), 
                    Message.Headers.Action, Message.Headers.Count);
            TraceMsg.Append("\r\n");
            TraceMsg.AppendFormat("MessageNumber={0:n0}, SessionId={1}, AckLow={2:n0}, AckHigh={3:n0}, AckSession={4}",
                    msgNumber, sessionId, LowMsgNum, ackNumber, ackSession);
            TraceMsg.Append("\r\n");
            if (Message.Headers.To != null) TraceMsg.AppendFormat("To={0}", Message.Headers.To.AbsoluteUri);
            if (Message.Headers.From != null) TraceMsg.AppendFormat(", Headers.From={0}", Message.Headers.From.Uri.AbsoluteUri);
            if (Message.Headers.ReplyTo != null) TraceMsg.AppendFormat(", ReplyTo={0}", Message.Headers.ReplyTo.Uri.AbsoluteUri);

            // The walk starts at the first header and continues through the rest of the header
            // section, indenting four spaces per open element. Values over 300 characters are cut
            // and end with "... ".
            XmlDictionaryReader headerReader = Message.Headers.GetReaderAtHeader(0);
            int Indent = 0;
            do
            {
                if (headerReader.EOF) break;
                XmlNodeType nodeType = headerReader.NodeType;
                TraceMsg.Append("\r\n");

                string  Value;
                switch (nodeType)
                {
                    case XmlNodeType.Element:
                        if (Indent > 0) TraceMsg.Append("".PadRight(Indent));

                        if ((headerReader.Value ?? "").Length > 300)
                         {
                             Value = (SPIBase.Left(headerReader.Value ?? "", 300) + "... ");
                         }
                         else
                             Value = headerReader.Value;
                         TraceMsg.AppendFormat("Header Name={0}, Value={1}, NodeType={2}, AttributeCount={3:n0}",
                                headerReader.Name, Value, headerReader.NodeType.ToString(), headerReader.AttributeCount);

                        // Attributes of elements named "proto" are not listed.
                        if (headerReader.Name != "proto")
                        {
                            while (headerReader.MoveToNextAttribute())
                            {
                                TraceMsg.Append("\r\n");
                                if (Indent > 0) TraceMsg.Append("".PadRight(Indent));
                                    if ((headerReader.Value ?? "").Length > 300)
                                    {
                                        Value = (SPIBase.Left(headerReader.Value ?? "", 300) + "... ");
                                    }
                                        else
                                    Value = headerReader.Value;

                                TraceMsg.AppendFormat("  Attribute Name={0}, Value={1}, NodeType={2}", 
                                        headerReader.Name, Value, headerReader.NodeType.ToString());
                            }
                        }

                        Indent += 4;
                        break;
                    case XmlNodeType.Text:
                        if (Indent > 0) TraceMsg.Append("".PadRight(Indent));
                        
                            if ((headerReader.Value ?? "").Length > 300)
                                {
                                    Value = (SPIBase.Left(headerReader.Value ?? "", 300) + "... ");
                                }
                                    else
                                Value = headerReader.Value;
                        TraceMsg.AppendFormat("Value={0}, AttributeCount={1:n0}",
                                Value, headerReader.AttributeCount);
                        break;
                    case XmlNodeType.EndElement:
                        // The indent is reduced before printing, so each end tag lines up with its
                        // element.
                        if (Indent > 0) Indent -= 4;
                        if (Indent > 0) TraceMsg.Append("".PadRight(Indent));
                        TraceMsg.AppendFormat("EndElement Name={0}", headerReader.Name);
                        TraceMsg.Append("\r\n");
                        break;

                    default:
                        if ((headerReader.Value ?? "").Length > 300)
                        {
                            Value = (SPIBase.Left(headerReader.Value ?? "", 300) + "... ");
                        }
                             else
                            Value = headerReader.Value;
                        TraceMsg.AppendFormat("NodeType={0}, Name={1}, Value={2},  AttributeCount={3:n0}",
                                headerReader.NodeType.ToString(), 
                                headerReader.Name, Value, headerReader.AttributeCount);
                        while (headerReader.MoveToNextAttribute())
                        {
                            TraceMsg.Append("\r\n");
                            if (Indent > 0) TraceMsg.Append("".PadRight(Indent));

                                if ((headerReader.Value ?? "").Length > 300)
                                    {
                                        Value = (SPIBase.Left(headerReader.Value ?? "", 300) + "... ");
                                    }
                                    else
                                    Value = headerReader.Value;
                            TraceMsg.AppendFormat("  Attribute Name={0}, Value={1}, NodeType={2}", 
                                    headerReader.Name, Value, headerReader.NodeType.ToString());
                       }
                        break;
                }
            } while (headerReader.Read());
        }
        catch (Exception ex)
        {
            SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
        }
    }


    /// <summary>
    /// Turns a missing MessageId or RelatesTo into an empty string for the trace.
    /// </summary>
    private string UniqueMsgIdString(System.Xml.UniqueId MessageId)
    {
        if(MessageId == null) return "";
        return MessageId.ToString();
    }
}

}
