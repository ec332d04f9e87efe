/*
 * Throttles disk I/O per logical drive and manages UNC share connections per job. DelayDiskIO
 * samples performance counters every two seconds and sleeps callers so that transfers stay under a
 * busy-percentage share of the drive's observed peak rate. NeedDiskFlush reads the values that
 * DelayDiskIO last stored and reports when a drive looks congested. ExtractHeaderValues works out
 * the calling machine and identity from WCF message headers. ConnectToPaths and ConnectToPath
 * register share credentials and job ids in m_UNCPathConnections, and ConnectToPathsForJobId and
 * ConnectToUNCShareForJobId later connect the current thread to those entries, so registration
 * must come first; each of these methods touches that dictionary only while holding
 * m_LockUNCPathConnections.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using SafeType = System.Int32;
using UploadSize = System.Int32;
using DownloadSize = System.Int64;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using MELRADEXBrowseLib;
using VelvaTec;
using SPICryptoLib;
using SPIComConfigLib;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPIComServiceSetLib;
using ZalveDor;
using static SPIBaseSource;

namespace GalveZo
{
    public partial class FileIOService : SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
        #region Disk Access Throttling

        /// <summary>
        /// Called after an I/O that took IODuration ms and moved DataBytes on Drive. It counts the
        /// I/O toward the current interval, refreshes counters and DesiredMsPerIO once an interval
        /// passes 2 s, and, while throttling is active, sleeps so that I/Os on the drive are spaced
        /// about DesiredMsPerIO ms apart.
        /// </summary>
        internal void DelayDiskIO(string Drive, double IODuration, SafeType DataBytes)
        {
            // Only a bare drive letter such as "C:" is throttled; null, UNC or longer paths return
            // at once with no delay and no entry.
            if ((Drive ?? string.Empty).Length != 2 || !Drive.EndsWith(":")) return;

            DiskThrottleInfo LocalInfo = null;
            bool NewLogicalDrive = false;

            // This lock only guards lookup and insert. Keys are upper-cased so "c:" and "C:" share
            // one DiskThrottleInfo.
            lock (m_LogicalDriveThrottles)
            {
                if (!m_LogicalDriveThrottles.TryGetValue(Drive.ToUpperInvariant(), out LocalInfo))
                {
                    NewLogicalDrive = true;
                    LocalInfo = new DiskThrottleInfo();
                    m_LogicalDriveThrottles.Add(Drive.ToUpperInvariant(), LocalInfo);
                }
            }

            // Only the thread that inserted the entry starts initialization, so it runs once per
            // drive. The log task id is copied so that background messages stay tied to the
            // caller's task.
            if (NewLogicalDrive)
            {
                var ExtractedDiskThrottleInfo = LocalInfo;
                string LocalLogTaskId = cSPI.LogTaskId;

                cSPI.StartNewTask(() =>
               {
                   cSPI.LogTaskId = LocalLogTaskId;
                   InitializeDiskThrottling(Drive.ToUpperInvariant(), ExtractedDiskThrottleInfo);
               });
            }

            // While InitializeDiskThrottling is still running, I/O is neither counted nor delayed.
            if (LocalInfo.Initializing) return;

            bool RefreshPerfMonValues = false;
            double IntervalDurationMs = 0;
            SafeType TransfersInInterval = 0;
            DownloadSize DataBytesInInterval = 0;

            lock (LocalInfo)
            {
                // A zero IntervalStart means no interval has begun. The catch below also zeroes it
                // after a counter failure, so calls return here until IntervalStart is set again.
                if (LocalInfo.IntervalStart == 0) return;
                // Counts are updated under the entry lock and copied to locals, so the slow
                // counter reads below run outside the lock.
                LocalInfo.TransfersInInterval++;
                TransfersInInterval = LocalInfo.TransfersInInterval;
                LocalInfo.DataBytesInInterval += DataBytes;
                DataBytesInInterval = LocalInfo.DataBytesInInterval;

                double Now = SPIBaseW.HighResTimer();
                IntervalDurationMs = Now - LocalInfo.IntervalStart;
                // Only the call that crosses the 2000 ms mark starts a new interval and does the
                // refresh; concurrent callers just add to the counts.
                if (IntervalDurationMs >= 2000) // refresh no more then once per 2 seconds
                {
                    RefreshPerfMonValues = true;
                    LocalInfo.IntervalStart = Now;
                    LocalInfo.TransfersInInterval = 0;
                    LocalInfo.DataBytesInInterval = 0;
                }
            }

            if (RefreshPerfMonValues)
            {
                float LocalTransPerSec = 0;
                double AgentTransPerSec = 0;
                float LocalDiskBytesPerSec = 0;
                // The per-volume busy limit is a percentage of the peak transfer rate that may be
                // used; it is narrowed by the machine limit below.
                float LocalMaxDiskBusy = LocalInfo.MaxDiskBusyForVolume;

                try
                {
                    LocalInfo.DiskQueueLength = LocalInfo.WMIDiskQueueLength.NextValue();
                    LocalInfo.AvgDiskSecsPerTransfer = LocalInfo.WMISecsPerTransfer.NextValue();
                    LocalDiskBytesPerSec = LocalInfo.WMIDiskBytesPerSecond.NextValue();

                    // When the mean time per transfer exceeds one second, the learned peak is
                    // cleared so it is rebuilt from current rates. The five-minute gate uses one
                    // field shared by all drives.
                    if (LocalInfo.AvgDiskSecsPerTransfer > 1 && DateTime.UtcNow >= DelayDiskIO_NextMaxTransReset)
                    {
                        LocalInfo.MaxTransfersPerSec = 0;
                        DelayDiskIO_NextMaxTransReset = DateTime.UtcNow.AddMinutes(5);
                    }

                    // The peak only rises: it takes the highest of its old value, the counter rate
                    // and the agent's own rate.
                    LocalTransPerSec = LocalInfo.WMITransPerSec.NextValue();
                    if (LocalTransPerSec > LocalInfo.MaxTransfersPerSec) LocalInfo.MaxTransfersPerSec = LocalTransPerSec;

                    // Agent's own rate over the interval; for example, 500 transfers over 2500 ms
                    // gives 200 per second.
                    AgentTransPerSec = TransfersInInterval * 1000 / IntervalDurationMs;
                    if (AgentTransPerSec > LocalInfo.MaxTransfersPerSec)
                    {
                        LocalInfo.MaxTransfersPerSec = AgentTransPerSec;
                    }

                    // The tighter of the volume and machine limits wins; for example, a volume
                    // limit of 75 and a machine limit of 60 gives 60.
                    if (MaxDiskBusyForMachine < LocalMaxDiskBusy) LocalMaxDiskBusy = MaxDiskBusyForMachine;

                    // No delay when the limit is 100%, when the interval ran past 5 s (this agent
                    // did little I/O), when the queue holds 2 or fewer, or when the disk reports 5
                    // or fewer transfers per second.
                    if (LocalMaxDiskBusy == 100 || IntervalDurationMs > 5000 ||
                        LocalInfo.DiskQueueLength <= 2 || LocalTransPerSec <= 5)
                    {
                        LocalInfo.DesiredMsPerIO = 0;
                    }
                    else
                    {
                        // Duration 1 second * percentage allowed divided by # of times to be counted
                        double BytesPerSec = LocalInfo.MaxTransfersPerSec * LocalMaxDiskBusy / 100; // e.g. 300 * 75%
                        // For example, a peak of 300 at 75% allows 225 transfers per second, so
                        // DesiredMsPerIO = 1000 / 225 ≈ 4.444 ms between I/Os.
                        LocalInfo.DesiredMsPerIO = 1000.0 / BytesPerSec; // Equates to tranfers per second
                    }// Target number of transfers for 1 second.
                }
                catch (Exception Ex)
                {
                    // Any counter failure turns throttling off for this drive: the delay is zeroed
                    // and IntervalStart reset to 0 stops later counting.
                    cSPI.SPI_ErrAttach(0, "Unable to get performance counter value. ", false, -1, false,
                        default(SPIBase.EventSeverity), default(SPIBase.EventCategory), Ex, "");
                    LocalInfo.IntervalStart = 0;
                    LocalInfo.DesiredMsPerIO = 0;
                }

                // Two log shapes: one shows the computed delay, the other reports no delay.
                if (cSPI.cSPILog.LogIsActive)
                {
                    if (LocalInfo.DesiredMsPerIO > 0)
                    {
                        cSPI.cSPILog.InsertMsg(string.Format(
                            "{0} DiskQueueLength={1:n0}, msPerTransfer={2:n1}, DiskBytesPerSecond={3:n0}, IntervalDuration={4:n2}", Drive,
                            LocalInfo.DiskQueueLength, LocalInfo.AvgDiskSecsPerTransfer * 1000, LocalDiskBytesPerSec,
                            IntervalDurationMs) +
                            Environment.NewLine + string.Format(
                            "TransPerSecond={0:n1}, AgentTransfersPerSecond={1:n1}, DataBytesInInterval={2:n0}", LocalTransPerSec, AgentTransPerSec,
                            DataBytesInInterval) + Environment.NewLine +
                            string.Format("DesiredMsPerIO={0:n3}, MaxDiskBusy={1:n0}, MaxTransfersPerSec={2:n1}, TransfersInInterval={3:n0}",
							LocalInfo.DesiredMsPerIO, LocalMaxDiskBusy, LocalInfo.MaxTransfersPerSec, TransfersInInterval), true, true);
                    }
                    else
                    {
                        cSPI.cSPILog.InsertMsg(string.Format(
                            "{0} DiskQueueLength={1:n0}, msPerTransfer={2:n1}, DiskBytesPerSecond={3:n0}, IntervalDuration={4:n2}", Drive,
                            LocalInfo.DiskQueueLength, LocalInfo.AvgDiskSecsPerTransfer * 1000, LocalDiskBytesPerSec,
                            IntervalDurationMs) +
                            Environment.NewLine + string.Format(
                            "TransPerSecond={0:n1}, AgentTransfersPerSecond={1:n1}, DataBytesInInterval={2:n0}", LocalTransPerSec, AgentTransPerSec,
                            DataBytesInInterval) + Environment.NewLine +
                            string.Format("No Delay, MaxTransfersPerSec={0:n1}, TransfersInInterval={1:n0}", LocalInfo.MaxTransfersPerSec, TransfersInInterval), true, true);
                    }
                }
            }// Refresh Perfmon Values and evaluate for next transfers

            // Reads the shared value without the entry lock, so a refresh by another thread may
            // apply from this call on.
            if (LocalInfo.DesiredMsPerIO > 0)
            {
                double ExecuteStartTime = SPIBaseW.HighResTimer();
                // The LockDrive mutex serializes the sleeps of every thread on this drive, so
                // their I/Os are spaced as a group rather than each thread on its own.
                using (var _EntryDrive = new SPIMutexWait(LocalInfo.LockDrive))
                {
                    // Time spent waiting for the mutex counts toward the spacing, along with the
                    // I/O itself.
                    double DelayDuration = IODuration + (SPIBaseW.HighResTimer() - ExecuteStartTime);
                    if (LocalInfo.DesiredMsPerIO > IODuration)
                    {
                        // For example, DesiredMsPerIO 4.444, an I/O of 1.2 ms and a 0.3 ms mutex
                        // wait give a 2.944 ms sleep, taken while holding the mutex.
                        double SleepMilliseconds = LocalInfo.DesiredMsPerIO - DelayDuration;
                        if (SleepMilliseconds > 1000) SleepMilliseconds = 1000; // Only wait 1 second max, not the whole 2 seconds

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("IODuration={0:n3}, additional wait={1:n3}", DelayDuration, SleepMilliseconds), true, true);
                        }
                        SPIBaseW.SleepHighRes(SleepMilliseconds, false);
                    }
                }
            }
        }// DelayDiskIO

        /// <summary>
        /// Returns the drive's last mean seconds per transfer when the drive looks congested,
        /// otherwise 0, so a nonzero result is the caller's signal. Values come from the last
        /// DelayDiskIO refresh. Malformed or unknown drives return 0 and create no entry.
        /// </summary>
        internal float NeedDiskFlush(string Drive)
        {
            float AvgDiskSecsPerTransfer = 0;
            AvgDiskSecsPerTransfer = 0;
            if ((Drive ?? string.Empty).Length != 2 || !Drive.EndsWith(":")) return AvgDiskSecsPerTransfer;

            DiskThrottleInfo DiskInfo = null;
            lock (m_LogicalDriveThrottles)
            {
                if (!m_LogicalDriveThrottles.TryGetValue(Drive.ToUpperInvariant(), out DiskInfo)) return AvgDiskSecsPerTransfer;
            }

            // Any one threshold is enough; for example, a queue of 4 at 0.2 s per transfer returns
            // 0.2, while a queue of 4 at 0.1 s with DesiredMsPerIO 10 returns 0.
            if (DiskInfo.DiskQueueLength >= 6 || DiskInfo.AvgDiskSecsPerTransfer > 0.15f || DiskInfo.DesiredMsPerIO > 30)
            {
                AvgDiskSecsPerTransfer = DiskInfo.AvgDiskSecsPerTransfer;

                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("NeedDiskFlush {0} DiskQueueLength={1:n0}, MSPerTransfer={2:n1}, MaxTransfersPerSec={3:n0}", Drive,
                        DiskInfo.DiskQueueLength,
                        DiskInfo.AvgDiskSecsPerTransfer * 1000,
                        DiskInfo.MaxTransfersPerSec), true, true);
                }
            }
            return AvgDiskSecsPerTransfer;
        }

        #endregion

        #region ConnectToUNCPath
		
        /// <summary>
        /// Fills SourceId, SessionId and SourceMachine through the ref parameters and returns the
        /// service item for the calling machine.
        /// </summary>
        private ComServiceItem ExtractHeaderValues(ref Guid SourceId, ref string SessionId, ref string SourceMachine, OperationContext Context)
        {
            ComServiceItem ServiceItem = null;

            // A null context means an in-process call rather than one through WCF, so local
            // identity and the local service item are used.
            if (Context == null)
            {
                SessionId = m_ServiceBusSessionId; // Local call
                SourceMachine = MachineName.LocalMachine.ComputerNameUpper;
                SourceId = Guid.Empty;
                return ServiceSet.LocalServiceItem;
            }
            else
            {
                SessionId = Context.SessionId;
                // A missing header becomes an empty string, which the next line replaces with the
                // local computer name.
                SourceMachine = (MELRADEXMsgHeader<string>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine") ?? "").ToUpperInvariant();
                SourceId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceId");
                if ((SourceMachine ?? string.Empty).Length == 0) SourceMachine = MachineName.LocalMachine.ComputerName;

                MFTEnums.Server_ServiceConfigsFlags extraction = MFTEnums.Server_ServiceConfigsFlags.None; // by default, do not rebuild
                // Agents add RunningAsAgent to the flags; otherwise no rebuild is requested.
                if (cSPI.ProductCategory == SPIBase.ProductCategories.Agent) extraction |= MFTEnums.Server_ServiceConfigsFlags.RunningAsAgent;

                ServiceItem = m_ServiceSet.FindOrCreateServiceItem(SourceMachine, extraction, "", MFTEnums.AgentConfig_Flags.ForceDiskCounterRefresh /*If agent, force refresh of disk queue info */);
                
                // When the SourceId header is absent or empty, the id is derived from the session
                // through the service item.
                if (SourceId == Guid.Empty)
                {
                    SourceId = ServiceItem.SourceIdFromSessionId(SessionId);
                }

                return ServiceItem;
            }
        }// ExtractHeaderValues

        /// <summary>
        /// Returns true when at least one credentialed connection was requested; for a FindData
        /// request, any UNC search path counts. Failures for individual paths are stored on those
        /// paths, not returned.
        /// </summary>
        private bool ConnectToPaths(FileTaskRequest Request, JobStateItem JobState)
        {
            // ActionPaths must be non-null even when the request carries FindData.
            if (Request.ActionPaths == null) return false;

            bool ConnectionRequested = false;
            int TraceId = 0;
            try
            {
                TraceId = cSPI.SPIEnter(ModuleName + ".ConnectToPaths", SPIBase.EnterExitTraceLevels.Normal);

                if (Request.FindData != null)
                {
                    // A UNC search returns true even when no user name is given and no connection
                    // is attempted.
                    if (!Request.FindData.SearchPath.IsUNC) return false;
                    ConnectionRequested = true;

                    if (!string.IsNullOrEmpty(Request.FindData.PathUserName))
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Verifying connection for RequestId={0}, Path={1}", Request.RequestId, Request.FindData.SearchPath.DriveOrShare(false)), true, true);
                        }

                        ConnectToPath(ProcessValue(Request.FindData.PathUserName), ProcessValue(Request.FindData.PathPassword), Request.FindData.SearchPath.DriveOrShare(false), JobState);
                    }

                    return ConnectionRequested;
                }
                else
                {
                    // Null entries are skipped.
                    foreach (ActionPath EachPath in Request.ActionPaths.Where(ap => ap != null))
                    {
                        // Only busy, non-FTP paths on the request's own server are connected.
                        if (EachPath.ActionResult == ActionPath.ActionResults.Busy
                            && !EachPath.IsFTP
                            && EachPath.ComServerNameUpper == Request.ComServerNameUpper    // Connect to Primary location
                            )
                        {
                            string PathToConnect = EachPath.RootPath;

                            // When RootPath is empty but FileName starts with a backslash and
                            // parses as UNC, the share part of FileName is used instead.
                            if (string.IsNullOrEmpty(PathToConnect) && EachPath.FileName.StartsWith("\\"))
                            {
                                MELRADEXPathInfo ConnectPath = new MELRADEXPathInfo(EachPath.FileName);
                                if (ConnectPath.IsUNC)
                                {
                                    PathToConnect = ConnectPath.DriveOrShare(false);
                                }
                            }

                            // A user id and a path are both required, and SQL database paths are
                            // excluded.
                            if (!string.IsNullOrEmpty(EachPath.PathUserId) && !string.IsNullOrEmpty(PathToConnect)
                                && !EachPath.IsSQLDb)
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(string.Format("Verifying connection for RequestId={0}, RootPath={1}", Request.RequestId, PathToConnect), true, true);
                                }

                                ConnectionRequested = true;
                                EachPath.ResultEx = ConnectToPath(ProcessValue(EachPath.PathUserId), ProcessValue(EachPath.PathPassword), PathToConnect, JobState);
                                // A failed registration cancels that path and keeps its exception
                                // in ResultEx.
                                if (EachPath.ResultEx != null) EachPath.ActionResult = ActionPath.ActionResults.Cancelled;
                            }
                        }
                    }// each source
                }

                return ConnectionRequested;
            }
            catch (Exception ex)
            {
                // Any exception is attached to the error log and reported as no connection
                // requested.
                SPI_AssertErrAttach(ex, "", "");
                return false;
            }
            finally
            {
                cSPI.SPIExit(TraceId);
            }
        }// ConnectToPaths

        /// <summary>
        /// Decodes the credentials, stores them re-encrypted under the share root and adds
        /// JobState's job to that entry. It opens no connection itself; ConnectToPathsForJobId does
        /// that per thread. Returns null on success or on skipped input, otherwise an SPIException.
        /// </summary>
        private SPIException ConnectToPath(string Reg1, string Reg2, string RootPath, JobStateItem JobState)
        {
            SPIException Return = null;
            Return = null;
            // An empty credential, or a path shorter than 5 characters or not starting with two
            // backslashes, returns null, just like success.
            if ((Reg2 ?? string.Empty).Length == 0 || (Reg1 ?? string.Empty).Length == 0) return Return;
            if ((RootPath ?? string.Empty).Length < 5 || !RootPath.StartsWith(@"\\")) return Return;

            int TraceId = 0;
            UNCPathConnection Connection = null;
            try
            {
                TraceId = cSPI.SPIEnter(ModuleName + ".ConnectToPath", SPIBase.EnterExitTraceLevels.Normal);

                // Each value goes through ProcessValue and TranslateFrom with its own source; if
                // either result is empty, nothing is registered.
                var clear1 = SPICrypto.Symmetric.TranslateFrom(FileIOGlobals.g_cFileIOService.ProcessValue(Reg1), SPICrypto.Symmetric.enSymSource.PerRestore);
                var clear2 = SPICrypto.Symmetric.TranslateFrom(FileIOGlobals.g_cFileIOService.ProcessValue(Reg2), SPICrypto.Symmetric.enSymSource.HardCoded);

                if ((clear1 ?? string.Empty).Length == 0 || (clear2 ?? string.Empty).Length == 0) return Return;

                string encReg1 = null;
                string encReg2 = null;
                // Re-encrypted with AES-256 and a separate key per value, so the entry holds only
                // Base64 ciphertext; ConnectToPathsForJobId decrypts with the same keys.
                using(var sym=new SPICrypto.Symmetric(SPICrypto.Symmetric.Provider.AES256, true))
                {
                    sym.Key = new SPICrypto.Data("<UNC_REG1_KEY>");
                    encReg1 = sym.Encrypt(new SPICrypto.Data(clear1)).ToBase64();
                    sym.Key = new SPICrypto.Data("<UNC_REG2_KEY>");
                    encReg2 = sym.Encrypt(new SPICrypto.Data(clear2)).ToBase64();
                }

                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("Reg1e length={0}, Reg2e length={1}", (encReg1 ?? string.Empty).Length, (encReg2 ?? string.Empty).Length), true, true);
                }

                // GetPathRoot of a UNC path returns the server and share, so every path on one
                // share maps to one entry; for example, \\srv\data\in\x becomes \\SRV\DATA.
                string pathKey = System.IO.Path.GetPathRoot(RootPath).ToUpperInvariant();

                using (new SPIMutexWait(m_LockUNCPathConnections))
                {
                    if (m_UNCPathConnections.TryGetValue(pathKey, out Connection))
                    {
                        // Only Reg2e is compared. A different second value for an already
                        // registered share is rejected, and the job is not added.
                        if (encReg2 != Connection.Reg2e)
                        {
                            Return = new SPIException(cSPI, null, 0,
                                "Unable to connect to the UNC share name because the credentials differ from other uses. ",
                                SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                            return Return;
                        }

                        Return = Connection.ConnectionResult;

                        // JobIds.Add returns false for a job already present, so registering twice
                        // only logs.
                        if (Connection.JobIds.Add(JobState.JobId))
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(string.Format("Added JobId={0} to '{1}', JobKeys=({2}), ThreadIds=({3})", JobState.JobId, pathKey,
                                    Connection.JobIds.DisplayIEnumerable(true),
                                    Connection.ThreadIds.DisplayIEnumerable(true)), true, true);
                            }
                        }
                        else
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(
                                    string.Format("JobId={0} is already connected to '{1}', JobKeys=({2}), ThreadIds=({3})", JobState.JobId, pathKey,
                                    Connection.JobIds.DisplayIEnumerable(true),
                                    Connection.ThreadIds.DisplayIEnumerable(true)), true, true);
                            }
                        }
                        // An entry with no recorded failure returns success here. An entry with a
                        // prior failure falls through and has the failure cleared, so the next
                        // per-thread connect retries it.
                        if (Connection.ConnectionResult == null) return Return;
                    }
                    else
                    {
                        Connection = new UNCPathConnection() { PathKey = pathKey, ConnectionResult = null, Reg1e = encReg1, Reg2e = encReg2 };
                        m_UNCPathConnections.Add(pathKey, Connection);

                        if (Connection.JobIds.Add(JobState.JobId))
                        {
                            if (cSPI.cSPILog.LogIsActive)
                            {
                                cSPI.cSPILog.InsertMsg(
                                    string.Format("UNC Connection={0}, JobKeys={1:n0}, ThreadIds={2:n0}",
                                    Connection.PathKey, Connection.JobIds.Count, Connection.ThreadIds.Count), true, true);
                            }
                        }
                    }

                    Connection.ConnectionResult = null;
                    Return = null;
                    // Marks the job as using UNC connections.
                    JobState.HasUNCConnections = true;

                    cSPI.cSPILog.InsertMsg(string.Format("Successfully connected to Path={0}", pathKey), true, true);
                }
 
                return Return;
            }
            catch (Exception ex)
            {
                Return = new SPIException(cSPI, ex, 0,
                    "Unable to connect to the UNC share name. ",
                    SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                // The exception is stored on the entry, so ConnectToPathsForJobId skips this share
                // until a later ConnectToPath clears it.
                if (Connection != null) Connection.ConnectionResult = Return;
                return Return;
            }
            finally
            {
                cSPI.SPIExit(TraceId);
            }
        }// ConnectToPath

        /// <summary>
        /// Connects the current managed thread to every share registered for JobId that it hasn't
        /// yet joined. Failures are combined into one returned SPIException; the result is null if
        /// all succeed or if there is nothing to do.
        /// </summary>
        internal SPIException ConnectToPathsForJobId(Guid JobId)
        {
            SPIException Return = null;
            int TraceId = 0;

            try
            {
                TraceId = cSPI.SPIEnter(ModuleName + ".ConnectToPathsForJobId", SPIBase.EnterExitTraceLevels.Normal);

                // Identify all UNC shares for this jobid that haven't be connected from this thread.
                m_LockUNCPathConnections.WaitOne();
                // Connections are tracked by managed thread id, so each thread connects once per
                // share; the whole method, connects included, runs under the mutex.
                int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                List<UNCPathConnection> ReconnectNow = new List<UNCPathConnection>();
                foreach (var pair in m_UNCPathConnections.Values)
                {
                    if (pair.JobIds.Contains(JobId))
                    {
                        bool NewConnectThread = false;
                        if (!pair.ThreadIds.Contains(threadId))
                        {
                            // Shares with a recorded failure are logged and skipped, not retried.
                            if (pair.ConnectionResult != null)
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(string.Format("Prior connection to '{0}' Failed.", pair.PathKey) + Environment.NewLine +
                                            SPIException.SPI_ExceptionMessage(pair.ConnectionResult), true, true);
                                }
                            }
                            else
                            {
                                NewConnectThread = true;
                                ReconnectNow.Add(pair);
                                // The thread id is recorded before the connect; the failure branch
                                // below removes it again.
                                pair.ThreadIds.Add(threadId);
                            }
                        }

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("UNC NewThread={0}, Connection={1}, JobKeys=({2}), ThreadIds=({3})", NewConnectThread, pair.PathKey,
                                    pair.JobIds.DisplayIEnumerable(true),
                                    pair.ThreadIds.DisplayIEnumerable(true)), true, true);
                        }
                    }
                }

                // Now actually connect for this thread
                foreach (var pair in ReconnectNow)
                {
                    string clear1 = "";
                    string clear2 = "";
                    // If both stored values are empty, Connect is called with empty strings.
                    if ((pair.Reg1e ?? string.Empty).Length > 0 || (pair.Reg2e ?? string.Empty).Length > 0)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Reg1e length={0}, Reg2e length={1}", (pair.Reg1e ?? string.Empty).Length, (pair.Reg2e ?? string.Empty).Length), true, true);
                        }

                        using (var decrypt = new SPICrypto.Symmetric(SPICrypto.Symmetric.Provider.AES256, true))
                        {
                            if ((pair.Reg1e ?? string.Empty).Length > 0)
                            {
                                decrypt.Key = new SPICrypto.Data("<UNC_REG1_KEY>");
                                clear1 = decrypt.Decrypt(new SPICrypto.Data() { Base64 = pair.Reg1e }).ToString();
                            }

                            if ((pair.Reg2e ?? string.Empty).Length > 0)
                            {
                                decrypt.Key = new SPICrypto.Data("<UNC_REG2_KEY>");
                                clear2 = decrypt.Decrypt(new SPICrypto.Data() { Base64 = pair.Reg2e }).ToString();
                            }
                        }
                    }

                    var newConnection = new MELRADEXServerInfo();
                    if (!newConnection.Connect(pair.PathKey, clear1, clear2, false))
                    {
                        // Removing the thread id lets this thread try again once a later
                        // ConnectToPath clears the stored failure.
                        pair.ThreadIds.Remove(threadId);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Removed ManagedThreadId={0} from connection", threadId), true, true);
                        }

                        // The negated Connect error code becomes the exception code.
                        SPIException newResult = new SPIException(cSPI, true, null, 0 - newConnection.ErrorCode,
                                    "Unable to connect to the UNC share name. ",
                                    SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                        pair.ConnectionResult = newResult;
                        // The first failure becomes the result; each later one appends its
                        // message.
                        if (Return == null) Return = newResult;
                        else Return.AddMessage(newResult.Message);
                    }
                    else
                    {
                        pair.ConnectionResult = null;
                        cSPI.cSPILog.InsertMsg(string.Format("Successfully connected to Path={0}", pair.PathKey), true, true);
                    }

                }
             }
            catch (Exception ex)
            {
                // An exception stops the remaining connects and is merged into the result the same
                // way.
                SPIException newResult = new SPIException(cSPI, true, ex, 0,
                            "Unable to connect to the UNC share name. ",
                            SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                if (Return == null) Return = newResult;
                else Return.AddMessage(newResult.Message);
            }
            finally
            {
                cSPI.SPIExit(TraceId);
                // The mutex is acquired with WaitOne inside the try and released here on every
                // exit.
                m_LockUNCPathConnections.ReleaseMutex();
            }

            return Return;
        }// ConnectToPathsForJobId

        /// <summary>
        /// Follows the same steps as ConnectToPathsForJobId for JobId on the current thread.
        /// </summary>
        internal SPIException ConnectToUNCShareForJobId(Guid JobId, string ShareNameUpper)
        {
            SPIException Return = null;
            int TraceId = 0;

            try
            {
                TraceId = cSPI.SPIEnter(ModuleName + ".ConnectToUNCShareForJobId", SPIBase.EnterExitTraceLevels.Normal);

                // Identify all UNC shares for this jobid that haven't be connected from this thread.
                m_LockUNCPathConnections.WaitOne();
                int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                List<UNCPathConnection> ReconnectNow = new List<UNCPathConnection>();
                foreach (var pair in m_UNCPathConnections.Values)
                {
                    if (pair.JobIds.Contains(JobId))
                    {
                        bool NewConnectThread = false;
                        if (!pair.ThreadIds.Contains(threadId))
                        {
                            // As above, a share with a recorded failure is logged and skipped.
                            if (pair.ConnectionResult != null)
                            {
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(string.Format("Prior connection to '{0}' Failed.", pair.PathKey) + Environment.NewLine +
                                            SPIException.SPI_ExceptionMessage(pair.ConnectionResult), true, true);
                                }
                            }
                            else
                            {
                                NewConnectThread = true;
                                ReconnectNow.Add(pair);
                                // The thread id is recorded before connecting and removed again if
                                // the connect fails.
                                pair.ThreadIds.Add(threadId);
                            }
                        }

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("UNC NewThread={0}, Connection={1}, JobKeys=({2}), ThreadIds=({3})", NewConnectThread, pair.PathKey,
                                    pair.JobIds.DisplayIEnumerable(true),
                                    pair.ThreadIds.DisplayIEnumerable(true)), true, true);
                        }
                    }
                }

                // Now actually connect for this thread
                foreach (var pair in ReconnectNow)
                {
                    string clear1 = "";
                    string clear2 = "";
                    if ((pair.Reg1e ?? string.Empty).Length > 0 || (pair.Reg2e ?? string.Empty).Length > 0)
                    {
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Reg1e length={0}, Reg2e length={1}", (pair.Reg1e ?? string.Empty).Length, (pair.Reg2e ?? string.Empty).Length), true, true);
                        }

                        using (var decrypt = new SPICrypto.Symmetric(SPICrypto.Symmetric.Provider.AES256, true))
                        {
                            if ((pair.Reg1e ?? string.Empty).Length > 0)
                            {
                                decrypt.Key = new SPICrypto.Data("<UNC_REG1_KEY>");
                                clear1 = decrypt.Decrypt(new SPICrypto.Data() { Base64 = pair.Reg1e }).ToString();
                            }

                            if ((pair.Reg2e ?? string.Empty).Length > 0)
                            {
                                decrypt.Key = new SPICrypto.Data("<UNC_REG2_KEY>");
                                clear2 = decrypt.Decrypt(new SPICrypto.Data() { Base64 = pair.Reg2e }).ToString();
                            }
                        }
                    }

                    var newConnection = new MELRADEXServerInfo();
                    if (!newConnection.Connect(pair.PathKey, clear1, clear2, false))
                    {
                        // Removing the thread id allows a retry after ConnectToPath clears the
                        // stored failure.
                        pair.ThreadIds.Remove(threadId);
                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Removed ManagedThreadId={0} from connection", threadId), true, true);
                        }

                        SPIException newResult = new SPIException(cSPI, true, null, 0 - newConnection.ErrorCode,
                                    "Unable to connect to the UNC share name. ",
                                    SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                        pair.ConnectionResult = newResult;
                        // The first failure becomes the result; later ones append their messages.
                        if (Return == null) Return = newResult;
                        else Return.AddMessage(newResult.Message);
                    }
                    else
                    {
                        pair.ConnectionResult = null;
                        cSPI.cSPILog.InsertMsg(string.Format("Successfully connected to Path={0}", pair.PathKey), true, true);
                    }

                }
            }
            catch (Exception ex)
            {
                SPIException newResult = new SPIException(cSPI, true, ex, 0,
                            "Unable to connect to the UNC share name. ",
                            SPIBase.EventSeverity.Error, SPIBase.EventCategory.General);
                if (Return == null) Return = newResult;
                else Return.AddMessage(newResult.Message);
            }
            finally
            {
                cSPI.SPIExit(TraceId);
                // Releases the mutex taken inside the try, on every exit path.
                m_LockUNCPathConnections.ReleaseMutex();
            }

            return Return;
        }// ConnectToUNCShareForJobId
        #endregion

        #region TestOutboundConnection Command
        /// <summary>
        /// WCF operation that runs ProcessTestOutboundConnection as a task and returns its
        /// exception data.
        /// </summary>
        public MELRADEXExceptionData TestOutboundConnection(Guid RequestId, string JobDisplayId, string DestComputerName,
             Guid DestConfigId, int Options)
        {
            // Captured on the calling thread because the lambda may run on another thread, where
            // OperationContext.Current may not be set.
            OperationContext Context = OperationContext.Current;
            return cSPI.RunAsTask<MELRADEXExceptionData>(() =>
            {
                return ProcessTestOutboundConnection(RequestId, JobDisplayId, DestComputerName, DestConfigId, Options, Context);
            });
        }// TestOutboundConnection
        #endregion
    }// class FileIOService

}// namespace GalveZo
