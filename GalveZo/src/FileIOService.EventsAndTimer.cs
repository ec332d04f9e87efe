/*
 * Part of the file I/O service that handles its background events and housekeeping. It reacts to
 * connection changes and to copy-block requests arriving from other agents, routing each request
 * to the matching local file task. It keeps the per-origin table of copy-block tasks and cancels
 * entries from it, and it runs a periodic pass that purges old traces, ends idle jobs and releases
 * idle threads. Several shared collections are involved: the file task pool (guarded by
 * LockFileTaskPool), the copy-block table, the job states and the timer. The last three are each
 * locked on themselves. Most methods bracket their work with SPIEnter/SPIExit, and several swap
 * cSPI.LogTaskId for the duration and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.ServiceModel;

using Microsoft.Win32;

using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

using SPIComServiceSetLib;
using MELRADEXComServiceBaseLib;
using MELRADEXCloudServices;
using JalmeDor;
using SPICryptoLib;
using ZalveDor;
using JalviLia;
using static SPIBaseSource;

namespace GalveZo
{
    public partial class FileIOService: SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
        /// <summary>
        /// Reports whether the SPIMFltr service key exists under the local machine services hive,
        /// and caches the answer in the IsLockingDriverPresent_Initialized and
        /// IsLockingDriverPresent_LockingPresent fields. Only the first call reads the registry;
        /// later calls return the cached flag.
        /// </summary>
        private bool IsLockingDriverPresent()
        {
            bool                IsLockingDriverPresent = false;
            RegistryKey         cRegKey = null;

            if (IsLockingDriverPresent_Initialized)
            {
                IsLockingDriverPresent = IsLockingDriverPresent_LockingPresent;
                return IsLockingDriverPresent;
            }

            // The flag is set before the registry is probed. If the probe throws, the cached
            // answer stays at whatever LockingPresent held, normally false, and later calls do not
            // retry.
            IsLockingDriverPresent_Initialized = true;

            int iMELRADEXEnter = 0;

            try
            {
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".IsLockingDriverPresent", SPIBase.EnterExitTraceLevels.Standard);

                // Only the existence of the key matters; no value under it is read. The key is
                // opened read-only and disposed as soon as it has been found.
                cRegKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SPIMFltr", false);
                if (cRegKey != null)
                {   // it is present
                    IsLockingDriverPresent_LockingPresent = true;
                    cRegKey.Dispose();
                    cRegKey = null;
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                // Copied in finally so the return value is the cached field on both the normal
                // path and the exception path.
                IsLockingDriverPresent = IsLockingDriverPresent_LockingPresent;
                cSPI.SPIExit(iMELRADEXEnter);
            }

            return IsLockingDriverPresent;
        } // IsLockingDriverPresent

        /// <summary>
        /// Enables one named privilege on the current thread's token, or on the process token if
        /// the thread is not impersonating. It returns false and logs the Win32 error for any API
        /// failure. Unlike most methods here, it rethrows unexpected exceptions after logging them.
        /// The token handle is always closed in finally.
        /// </summary>
        private bool EnablePrivilege(string PrivilegeName, string ServerName)
        {
            int iMELRADEXEnter = 0;
            // This function handles privilege operations (escalations) for the process it is in (the thread it is in)
            // So it must be called from a seperate thread if escalation is desired for the whole process
            
            IntPtr hProcessToken = IntPtr.Zero;
            WinAPIs.TOKEN_PRIVILEGES tkp;

            // Zero-initializes the struct so its LUID field can be passed by ref to
            // LookupPrivilegeValue.
            tkp = default;
            int ErrNum = 0;

            try
            {
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".EnablePrivilege", SPIBase.EnterExitTraceLevels.Standard);

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("Enabling privilege {0} on {1}", PrivilegeName, ServerName), true, true);
                }

                // The true argument opens the thread token using the process's own security
                // context rather than the impersonated one.
                if (WinAPIs.OpenThreadToken(WinAPIs.GetCurrentThread(), WinAPIs.TOKEN_QUERY | WinAPIs.TOKEN_ADJUST_PRIVILEGES, true, ref hProcessToken) == false)
                {
                    ErrNum = Marshal.GetLastWin32Error();
                    // ERROR_NO_TOKEN just means the thread has no impersonation token, so the code
                    // falls back to the process token. Any other error aborts with false.
                    if (ErrNum != (int)WinAPIs.ERRORS.ERROR_NO_TOKEN)
                    {
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("OpentThreadToken error=0x{0:x} {1}", ErrNum, SPIBaseW.DecodeAPIError(ErrNum)), true, true);
                        }
                        return false;
                    }

                    if (WinAPIs.OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, WinAPIs.TOKEN_QUERY | WinAPIs.TOKEN_ADJUST_PRIVILEGES, ref hProcessToken) == false)
                    {
                        ErrNum = Marshal.GetLastWin32Error();
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("OpenProcessToken error=0x{0:x} {1}", ErrNum, SPIBaseW.DecodeAPIError(ErrNum)), true, true);
                        }
                        return false;
                    }
                }

                // Translates the privilege name into the LUID that AdjustTokenPrivileges needs.
                // ServerName selects the system whose privilege table is consulted.
                if (WinAPIs.LookupPrivilegeValue(ServerName, PrivilegeName, ref tkp.TheLuid) == false)
                {
                    ErrNum = Marshal.GetLastWin32Error();
                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("LookupPrivilegeValue error={0:x} {1}", ErrNum, SPIBaseW.DecodeAPIError(ErrNum)), true, true);
                    }
                    return false;
                }

                // The struct carries a single LUID-and-attributes entry, so the count must be 1 to
                // match.
                tkp.PrivilegeCount = 1;  // One privilege to set
                tkp.Attributes = WinAPIs.SE_PRIVILEGE_ENABLED;

                // Enable the privilege.
                WinAPIs.SetLastError(0);
                // AdjustTokenPrivileges can report success while still failing to assign the
                // privilege (ERROR_NOT_ALL_ASSIGNED). For that reason its return value is ignored
                // and the last error, cleared just before the call, is checked instead.
                WinAPIs.AdjustTokenPrivileges(hProcessToken, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);
                ErrNum = Marshal.GetLastWin32Error();
                if (ErrNum != 0)
                {
                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("AdjustTokenPrivileges error=0x{0:x} {1}", ErrNum, SPIBaseW.DecodeAPIError(ErrNum)), true, true);
                    }
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Runs on every exit path, including the early false returns, so the token handle
                // is released exactly once when it was opened.
                if (hProcessToken != IntPtr.Zero) WinAPIs.CloseHandle(hProcessToken);
                cSPI.SPIExit(iMELRADEXEnter);
            }
        } // EnablePrivilege

        /// <summary>
        /// Handler for a newly established connection to a remote service. It logs under the
        /// service-wide task id, then records that server's network limit with the throttle.
        /// Exceptions are logged and swallowed so the connection event source is not disturbed.
        /// </summary>
        private void m_ServiceSet_ConnectionEstablished(ComServiceItem ServiceItem)
        {
            int                 iMELRADEXEnter = 0;
            string              strLogTartId = cSPI.LogTaskId;

            try
            {
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".m_ServiceSet_ConnectionEstablished", SPIBase.EnterExitTraceLevels.Standard);

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    // LimitPercentOfNet is scaled by 100 only for display. For example, a value of
                    // 0.25 logs as "25%", while the unscaled value is what is passed to the
                    // throttle.
                    cSPI.cSPILog.InsertMsg(string.Format("Connection established to '{0}'. LimitPercentOfNet={1:n0}%", 
                        ServiceItem.DisplayTraceName,
                        ServiceItem.LimitPercentOfNet * 100), true, true);
                }

                // The server is keyed by its upper-cased name, matching the upper-case comparisons
                // used elsewhere in this class.
                MELRADEXThrottle.cMELRADEXThrottle.SaveConnectionInfo(ServiceItem.ComServerNameUpper, 0, ServiceItem.LimitPercentOfNet);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
                cSPI.LogTaskId = strLogTartId;
            }
        }

        /// <summary>
        /// Handler for a lost connection. It tells every pooled file task about the lost server,
        /// and it sets the cancel flag on copy-block tasks whose data comes from that server. The
        /// exception, when present, is only logged.
        /// </summary>
        private void m_ServiceSet_ConnectionLost(ComServiceItem ServiceItem, SPIException exMELRADEX, string ServiceName)
        {
            string strLogTartId = cSPI.LogTaskId;

            int                 iMELRADEXEnter = 0;

            try
            {
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".m_ServiceSet_ConnectionLost", SPIBase.EnterExitTraceLevels.Standard);

                if (exMELRADEX != null && cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("{0} {1}: ", ServiceItem.ComServerName, ServiceName) +
                        Environment.NewLine + exMELRADEX.ToString(), true, true);
                }

                lock (LockFileTaskPool)
                {
                    // ToList takes a snapshot of the pool, and each notification runs on its own
                    // long-running task. The lock is therefore held only while the tasks are
                    // queued, not while FileTask.ConnectionLost runs.
                    foreach (FileTask FileTaskItem in m_FileTaskPool.Values.ToList())
                    {
                        // do this on a seperate thread to not block the connection 
                        var LocalexMELRADEX = exMELRADEX;
                        var LocalFileTaskItem = FileTaskItem;
                        // Each lambda captures the per-iteration locals, so every queued task
                        // receives its own file task and the same exception.
                        cSPI.StartNewTask(() =>
                         {
                             LocalFileTaskItem.ConnectionLost(ServiceItem.ComServerNameUpper, LocalexMELRADEX);
                         }, TaskCreationOptions.LongRunning);
                    }
                }

                lock (m_CopyBlockTasksForRemotes)
                {
                    // Entries are only flagged here; they stay in m_CopyBlockTasksForRemotes until
                    // they are removed by TerminateCopyBlockTask or TerminateCopyBlockTasksForJob.
                    foreach (var cb in m_CopyBlockTasksForRemotes.Values)
                    {
                        // A null AgentSupplyingData means the source is local, and such entries
                        // are left running whichever server dropped.
                        if (cb.AgentSupplyingData != null)
                        {   // source is remote
                            if (cb.AgentSupplyingData.ComServerNameUpper == ServiceItem.ComServerNameUpper)
                            {   // source is the link dead
                                if (cSPI.cSPILog.LogIsActive == true)
                                {
                                    cSPI.cSPILog.InsertMsg(string.Format("Canceling CopyBlockTask for OriginFileTaskId={0} due to path loss for {1}", cb.OriginFileTaskId, ServiceItem.ComServerName), true, true);
                                }
                                cb.CancelCopy = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
                cSPI.LogTaskId = strLogTartId;
            }
        } // m_ServiceSet_ConnectionLost

        /// <summary>
        /// Entry point for copy-block requests from the service set. FileErrorReturnCMD requests
        /// are routed straight to the request queues. Other requests are accepted only if the
        /// destination file task exists and is still working on the same origin request, and
        /// accepted requests are then processed on a separate task.
        /// </summary>
        private void ServiceSet_CopyBlockEvent( FileTaskRequest Request )
        {
            string          strLogTaskId = cSPI.LogTaskId;

            int                 iMELRADEXEnter = 0;

            try
            {
                cSPI.LogTaskId = Request.JobDisplayId;
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".ServiceSet_CopyBlockEvent", SPIBase.EnterExitTraceLevels.Standard);

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg("CopyBlockEvent received: " + Environment.NewLine + Request.ToString(), true, true);
                }

                // error notification requests interrupt the processing thread
                if (Request.FileAction == FileTaskRequest.ActionRequests.FileErrorReturnCMD)
                {   // ping/stop fileblock should be processed immediately rather than sandwitched 
                    // When the error command arrives as a response, it is turned back into the
                    // action it was forwarded for. It is then marked as a forwarded abort and sent
                    // back through the return queue. A non-response error command goes into the
                    // normal receive queue.
                    if ((Request.Flags & FileTaskRequest.RequestFlags.IsResponse) != 0x0)
                    {
                        Request.FileAction = Request.ForwardedFileAction;
                        Request.Flags2 |= FileTaskRequest.RequestFlags2.Forwarded | FileTaskRequest.RequestFlags2.IsAbort;
                        QueueRequestForReturn(Request);
                    }
                    else
                    {
                        QueueReceivedRequest(Request);
                    }
                    return;
                }

                // find the destination task id
                FileTask DestFileTask = null;

                lock (LockFileTaskPool)
                {
                    // The lookup is keyed by DestinationFileTaskId. A missing task or a task with
                    // no current request causes the event to be dropped silently, apart from the
                    // log line.
                    if (!m_FileTaskPool.TryGetValue(Request.DestinationFileTaskId, out DestFileTask))
                    {
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("CopyBlockEvent ignored. Could not locate target FileTask {0}", Request.OriginFileTaskId), true, true);
                        }
                        return;
                    }
                    if (DestFileTask.CurrentFileTaskRequest == null)
                    {
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("CopyBlockEvent {0} ignored. CurrentFileTaskRequest is nothing", Request.OriginFileTaskId), true, true);
                        }
                        return;
                    }
                }

                // The origin request is the current request's parent, or the current request
                // itself when it has no parent (Guid.Empty). For example, if the current request
                // has RequestId A and no parent, an event with ParentRequestId A is accepted and
                // one with B is dropped as stale.
                Guid OriginRequestId = DestFileTask.CurrentFileTaskRequest.ParentRequestId;
                if (OriginRequestId == Guid.Empty)
                    OriginRequestId = DestFileTask.CurrentFileTaskRequest.RequestId;

                if (OriginRequestId != Request.ParentRequestId)
                {
                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(string.Format("CopyBlockEvent ignored. Destination FileTask {0} not processing expected request.", Request.DestinationFileTaskId), true, true);
                    }
                    return;
                }

                // start the CopyBlockEvent processing on a separate thread so failure sensing and acks are not blocked
                cSPI.StartNewTask(() =>
                 {
                     // DestFileTask is captured, so ProcessCopyBlockEvent acts on the same task
                     // instance that passed the checks above, even if the pool changes afterwards.
                     ProcessCopyBlockEvent(Request, DestFileTask);
                 }, TaskCreationOptions.None);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
                // Buffered log lines are flushed on every exit, including the early returns, so
                // each event's trace is written out together.
                cSPI.cSPILog.FlushBufferedLines();
                cSPI.LogTaskId = strLogTaskId;
            }
        } // ServiceSet_CopyBlockEvent

        /// <summary>
        /// Dispatches a validated copy-block request to the destination file task according to its
        /// FileAction. It runs on a background task, so exceptions are logged here and not
        /// rethrown.
        /// </summary>
        private void ProcessCopyBlockEvent(FileTaskRequest Request, FileTask DestFileTask)
        {
            string          strLogTaskId = cSPI.LogTaskId;

            int                 iMELRADEXEnter = 0;

            try
            {
                cSPI.LogTaskId = Request.JobDisplayId;
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Standard);

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg("Processing CopyBlockEvent: " + Environment.NewLine + Request.ToString(), true, true);
                }

                if (Request.FileAction == FileTaskRequest.ActionRequests.WriteFileBlock ||
                    Request.FileAction == FileTaskRequest.ActionRequests.WriteBlockBackRequest)
                {
                    // Both write actions share the same handling: the destination writer is told
                    // to pause or resume, with the false argument passed alongside the request.
                    DestFileTask.PauseOrResumeDestWriter(Request, false);
                }
                else if (Request.FileAction == FileTaskRequest.ActionRequests.WriteErrorReturned)
                {
                    DestFileTask.CopyBlockErrorReturned(Request);
                }
                else if (Request.FileAction == FileTaskRequest.ActionRequests.ResendBlock)
                {
                    // The resend is keyed by the block's sequence number and the upper-cased
                    // requesting server. The last argument is true only when the block type has
                    // the PartOfZipBytes bit set.
                    DestFileTask.ResendFileBlock(Request.Buffer.SequenceNumber, Request.ComServerNameUpper.ToUpperInvariant(), ((Request.Buffer.BlockType & FileBlock.BlockTypes.PartOfZipBytes) != 0x0) );
                }
                else
                {   // queue everthing else through the interTask mechanism
                    // Any other action goes through the file task's inter-task queue, so it is
                    // handled on that task's own processing path.
                    DestFileTask.EnqueInterTaskRequest(Request);
                }
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
                cSPI.cSPILog.FlushBufferedLines();
                cSPI.LogTaskId = strLogTaskId;
            }
        } // ProcessCopyBlockEvent

        /// <summary>
        /// Looks up a copy-block task by its origin file task id under the table lock. Returns null
        /// when no entry exists.
        /// </summary>
        internal CopyBlockTask FindCopyBlockTask(Guid OriginTaskId)
        {
            CopyBlockTask CopyBlockTaskItem = null;
            lock (m_CopyBlockTasksForRemotes)
            {
                m_CopyBlockTasksForRemotes.TryGetValue(OriginTaskId, out CopyBlockTaskItem);
            }

            return CopyBlockTaskItem;
        } // FindCopyBlockTask

        /// <summary>
        /// Removes the copy-block task for one origin id and asks it to stop. An unknown id does
        /// nothing apart from tracing.
        /// </summary>
        internal void TerminateCopyBlockTask(Guid OriginTaskId)
        {
            int                 iMELRADEXEnter = 0;

            try
            {
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".TerminateCopyBlockTask", SPIBase.EnterExitTraceLevels.Standard);

                CopyBlockTask CopyBlockTaskItem = null;

                lock (m_CopyBlockTasksForRemotes)
                {
                    if (m_CopyBlockTasksForRemotes.TryGetValue(OriginTaskId, out CopyBlockTaskItem))
                    {
                        m_CopyBlockTasksForRemotes.Remove(OriginTaskId);
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg(string.Format("Removed CopyBlockTask for OriginFileTaskId={0}, m_CopyBlockTasksForRemotes.Count={1:n0}", OriginTaskId, m_CopyBlockTasksForRemotes.Count), true, true);
                        }
                    }
                }

                // The cancel flag is set after the lock is released, so the table lock is not held
                // while the task reacts to the flag.
                if (CopyBlockTaskItem != null)
                    CopyBlockTaskItem.CancelCopy = true;
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
            }
        } // TerminateCopyBlockTask

        /// <summary>
        /// Removes and cancels every copy-block task that belongs to the given job. When SourceId
        /// is Guid.Empty, tasks from all sources match; otherwise only that source's tasks do.
        /// Returns true if at least one task was removed.
        /// </summary>
        internal bool TerminateCopyBlockTasksForJob(JobStateItem JobState, Guid SourceId)
        {
            bool foundCopyBlockTasks = false;
            int                 iMELRADEXEnter = 0;

            foundCopyBlockTasks = false;

            try
            {
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".TerminateCopyBlockTasksForJob", SPIBase.EnterExitTraceLevels.Standard);

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("Releasing CopyBlockTasks for JobDisplayId={0}, JobId={1}, SourceId={2}", JobState.JobDisplayId, JobState.JobId, SourceId), true, true);
                }

                do
                {
                    CopyBlockTask cb = null;

                    lock (m_CopyBlockTasksForRemotes)
                    {
                        // Only one matching entry is removed per scan, and the foreach is left
                        // immediately afterwards. Removing an entry from a Dictionary invalidates
                        // its enumerator, so the outer loop restarts the scan until a scan finds
                        // nothing.
                        foreach (var cb1 in m_CopyBlockTasksForRemotes.Values)
                        {
                            if (cb1.JobState == JobState)
                            {
                                if (SourceId == Guid.Empty || cb1.SourceId == SourceId)
                                {
                                    m_CopyBlockTasksForRemotes.Remove(cb1.OriginFileTaskId);
                                    cb = cb1;
                                    if (cSPI.cSPILog.LogIsActive == true)
                                    {
                                        cSPI.cSPILog.InsertMsg(string.Format("Removed CopyBlockTask for OriginFileTaskId={0}, m_CopyBlockTasksForRemotes.Count={1:n0}", cb1.OriginFileTaskId, m_CopyBlockTasksForRemotes.Count), true, true);
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    // A scan that finds no match ends the loop. This is the only exit apart from
                    // an exception.
                    if (cb == null)
                        break;

                    // FileTask is created locally, cancel it for accounting and resource release purposes
                    foundCopyBlockTasks = true;
                    cb.CancelCopy = true;
                }
                while (true);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
            }

            return foundCopyBlockTasks;
        }

        /// <summary>
        /// Tells the service set that this request was aborted, identified by its RequestId.
        /// Exceptions are logged and swallowed.
        /// </summary>
        public void RemoveRequestFromServiceWaitQueue(FileTaskRequest request)
        {
            int                 iMELRADEXEnter = 0;

            try
            {
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".RemoveRequestFromServiceWaitQueue", SPIBase.EnterExitTraceLevels.Standard); 

                m_ServiceSet.FileIORequestAborted(request.RequestId);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(iMELRADEXEnter);
            }
        }

        /// <summary>
        /// Timer callback. It hands the housekeeping pass to cSPI.RunAsTask; the returned true is
        /// only there to satisfy the generic signature.
        /// </summary>
        private void m_FileIOTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            cSPI.RunAsTask<bool>(() =>
            {
                ProcessFileIOTimer_Elapsed(sender, e);
                return true;
            });
        }

        /// <summary>
        /// The timer is disabled while one pass runs so passes never overlap, and the finally block
        /// (or the early return before common initialization) re-enables it. The interval is forced
        /// to 30 seconds, which also replaces any shorter first interval.
        /// </summary>
        private void ProcessFileIOTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            int                 iMELRADEXEnter = 0;
            lock (m_FileIOTimer)
            {
                m_FileIOTimer.Enabled = false;

                if (m_FileIOTimer.Interval != 30000)
                    m_FileIOTimer.Interval = 30000;
            }

            // Until common initialization has completed, the pass is skipped, and the timer is
            // re-enabled so that a later tick tries again.
            if (!SPIBaseSource.IsSPICommonInitialized) { lock (m_FileIOTimer) { m_FileIOTimer.Enabled = true; } return; }

            try
            {
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                iMELRADEXEnter = cSPI.SPIEnter(ModuleName + ".ProcessFileIOTimer_Elapsed", SPIBase.EnterExitTraceLevels.Standard);

                // For Trace and ref log management, see if we should purge some log files
                if (DateTime.UtcNow >= m_NextTracePurge)
                {
                    // A retention of 0 or an empty log folder disables purging by pushing the next
                    // purge time to DBDateSafeMax, so the check above stays false from then on.
                    if (ServiceSet.TraceRetention == 0 || string.IsNullOrEmpty(cSPI.cSPILog.LogFolder))
                    {
                        m_NextTracePurge = SPIBase.DBDateSafeMax;
                    }
                    else
                    {
                        // Purges run at most once an hour. For example, with TraceRetention 48,
                        // traces older than 48 hours before now are passed for purging.
                        m_NextTracePurge = DateTime.UtcNow.AddHours(1);
                        cSPI.PurgeObsoleteTraces(cSPI.cSPILog.LogFolder, DateTime.UtcNow.AddHours(-ServiceSet.TraceRetention));
                    }
                }

                // time out the inactive jobs
                JobStateItem cJobStateItem = null;

                // Ends idle jobs one at a time. Each pass refreshes job activity and picks the
                // first job that has been idle for more than five minutes. That job is dropped
                // outside the m_JobStates lock, and the loop repeats until a pass finds no idle
                // job.
                do
                {
                    cJobStateItem = null;
                    // The cutoff is recomputed on each pass, because dropping a job can take time.
                    var CheckTime = DateTime.UtcNow.AddMinutes(-5);

                    // update the FileTaskPool items job reference
                    lock (LockFileTaskPool)
                    {
                        foreach (var FileTaskItem in m_FileTaskPool.Values)
                        {
                            // A job counts as active while one of its pooled file tasks is running
                            // a copy action other than CopyThenLoadRequest. This refresh stops
                            // such jobs from being timed out.
                            if (FileTaskItem.CurrentFileTaskRequest != null && FileTaskItem.CurrentFileTaskRequest.IsCopyAction && FileTaskItem.CurrentFileTaskRequest.FileAction != FileTaskRequest.ActionRequests.CopyThenLoadRequest)
                            {
                                FileTaskItem.JobState.LastJobReference = DateTime.UtcNow;
                            }
                        }
                    }

                    lock (m_JobStates)
                    {
                        foreach (var cJSItem in m_JobStates.Values)
                        {
                            // jobs might be waiting behind something else and not getting 
                            // touched, so use the agent counter to verify if onlineness is there.
                            if (MELRADEXServiceBusLib.ServiceBus.cServiceBus.LastWakeTime > cJSItem.LastJobReference)
                            {
                                cJSItem.LastJobReference = MELRADEXServiceBusLib.ServiceBus.cServiceBus.LastWakeTime;
                            }

                            // Jobs are never timed out in the DoForMeApp product category,
                            // although their reference time is still refreshed.
                            if (cSPI.ProductCategory != SPIBase.ProductCategories.DoForMeApp)
                            {
                                if (cJSItem.LastJobReference < CheckTime)
                                {
                                    cJobStateItem = cJSItem;
                                    // The termination is written once under the job's log task id
                                    // and once under the service-wide id, whether or not logging
                                    // is active. The task id is then put back.
                                    cSPI.LogTaskId = cJSItem.JobDisplayId;
                                    cSPI.cSPILog.InsertMsg(string.Format("Inactive job to be terminated. JobDisplayId={0}, JobId={1}, LastJobReference.ToLocalTime={2:yyyy-MM-dd HH:mm:ss}", cJSItem.JobDisplayId, cJSItem.JobId, cJSItem.LastJobReference.ToLocalTime()), true, true);
                                    cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                                    cSPI.cSPILog.InsertMsg(string.Format("Inactive job to be terminated. JobDisplayId={0}, JobId={1}, LastJobReference.ToLocalTime={2:yyyy-MM-dd HH:mm:ss}", cJSItem.JobDisplayId, cJSItem.JobId, cJSItem.LastJobReference.ToLocalTime()), true, true);
                                    break;
                                }
                            }
                        }
                    }

                    // Dropping the job changes m_JobStates, which is why it happens after the
                    // enumeration and the lock have ended.
                    if (cJobStateItem != null)
                        DropJobStateFromList(cJobStateItem.JobId, true);
                }
                while (cJobStateItem != null);


                // give the copyblock items a chance to inactivity timeout
                List<CopyBlockTask> CopyBlockTasks = null;

                // Works on a snapshot so InactivityCheck runs on each copy-block task without
                // holding the table lock.
                lock (m_CopyBlockTasksForRemotes)
                {
                    CopyBlockTasks = new List<CopyBlockTask>(m_CopyBlockTasksForRemotes.Values);
                }

                foreach (var CopyBlockTaskItem in CopyBlockTasks)
                {
                    CopyBlockTaskItem.InactivityCheck();
                }

                // The job loop may have changed the log task id, so it is reset before the thread
                // release step.
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

                List<JobStateItem> JobStates = null;

                lock (m_JobStates)
                {
                    JobStates = new List<JobStateItem>(m_JobStates.Values);
                }

                // ReleaseIdleThreads receives a snapshot of the current job states, copied under
                // the lock so the dictionary is not enumerated unguarded.
                ThreadPoolItem.ReleaseIdleThreads(JobStates);
            }
            catch (Exception ex)
            {
                SPI_AssertErrAttach(ex);
            }
            finally
            {
                // Resetting here covers an exception thrown while a job's task id was set.
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

                lock (m_FileIOTimer)
                {
                    m_FileIOTimer.Enabled = true;
                }

                cSPI.SPIExit(iMELRADEXEnter);
            }

        }

        /// <summary>
        /// Cancels every pooled file task that belongs to the given job, one at a time and outside
        /// the pool lock. Exceptions propagate to the caller.
        /// </summary>
        internal void TerminateFileTasksForJob(JobStateItem JobState)
        {
            if (cSPI.cSPILog.LogIsActive == true)
            {
                cSPI.cSPILog.InsertMsg(string.Format("TerminateFileTasksForJob JobDisplayId={0}, JobId={1}", JobState.JobDisplayId, JobState.JobId), true, true);
            }

            var FileTasksCanceled = new List<Guid>();

            FileTask FileTaskToCancel = null;
            do
            {
                FileTaskToCancel = null;
                lock (LockFileTaskPool)
                {
                    foreach (var ftask in m_FileTaskPool.Values)
                    {
                        // FileTasksCanceled records the ids already handled. A task that is still
                        // in the pool after CancelActions is therefore not picked again, which
                        // lets the loop end.
                        if (ftask.JobState == JobState && !FileTasksCanceled.Contains(ftask.TaskId))
                        {
                            FileTaskToCancel = ftask;
                            FileTasksCanceled.Add(ftask.TaskId);
                            break;
                        }
                    }
                }

                // CancelActions is called after the lock is released, and the scan restarts from
                // the beginning until no unhandled task of the job remains.
                if (FileTaskToCancel != null)
                {
                    FileTaskToCancel.CancelActions();
                }
            }
            while (FileTaskToCancel != null);

        }

    } // public class FileIOService
} // namespace GalveZo
