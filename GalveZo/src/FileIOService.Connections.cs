/*
 * Keeps the FileIO service's shared connection and task bookkeeping. This covers a mutex-guarded
 * table of UNC path connections shared by pool threads and jobs, a locked dictionary of
 * CopyBlockTasks keyed by origin file task id, the file task pool and the job state table. Service
 * entry points capture OperationContext.Current on the calling thread and pass it into
 * cSPI.RunAsTask, where the Process methods read sender header values, refresh job or copy task
 * activity times, and either enqueue the request or only log it. IsServiceConnected picks the
 * ComServiceItem a request should travel through, directly or by callback, and may rewrite the
 * request for forwarding; CreateDroppedConnectionException turns a lost link into a descriptive
 * SPIException. DropJobStateFromList tears a job down across these tables, and GarbageCollect
 * throttles forced collections and escalates tracing when managed memory stays high.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;
using System.Runtime.CompilerServices;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalmeDor;
using SPIComConfigLib;
using SPIComServiceSetLib;
using VelvaTec;
using MELRADEXBrowseLib;
using JalviLia;
using MELRADEXServiceBusLib;
using SPICryptoLib;
using MELRADEXComServiceBaseLib;
using ZalveDor;
using MELRADEXCloudServices;
using MELRADEXSqlLib;

using System.Security;
using System.Security.Cryptography;

using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Diagnostics;

using System.Resources;

using System.Data;

using GalveZo;

using System.Data.SqlClient;

using static SPIBaseSource;
using static SPIStdEnumLib.SPIEnums;
using static SPIStdEnumLib.MFTEnums;


namespace GalveZo
{
    public partial class FileIOService : SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
        // Internal Services
        internal void ReleaseUNCThreadConnections( JobStateItem JobState)   // Called by ThreadPools
        {
            int iCPos = 0;

            // Detaches the calling pool thread from every shared UNC connection; once no thread
            // holds a connection, the job is detached from it too, and connections left with no
            // jobs are disconnected. Example: a connection with ThreadIds {7, 9} and JobIds {A}.
            // When thread 7 releases job A, only 7 is dropped. When thread 9 releases later,
            // ThreadIds becomes empty, A is removed, JobIds is empty, and the connection leaves
            // the table and is disconnected.
            try
            {
                iCPos = cSPI.SPIEnter(ModuleName + ".ReleaseUNCThreadConnections" );
                // The mutex guards m_UNCPathConnections and the ThreadIds and JobIds sets inside
                // each entry. It stays held through the disconnect loop and is released in
                // finally.
                m_LockUNCPathConnections.WaitOne();
                // Only entries that list the current managed thread id are affected, so the
                // release has to run on the thread that used the connection.
                int iThreadID = Thread.CurrentThread.ManagedThreadId;

                List<UNCPathConnection> removelist = new List<UNCPathConnection>();  // remove these keys

                // Iterates from the last position downward, so removing the current entry does not
                // disturb the positions of entries not yet visited.
                for (int i = m_UNCPathConnections.Count - 1; 0 <= i; i--)
                {
                    UNCPathConnection UNCPathItem = m_UNCPathConnections.Values.ElementAtOrDefault(i);

                    if (UNCPathItem.ThreadIds.Remove(iThreadID))
                    {
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("ReleaseThreadConnections UNC Connection={0}, removed ThreadId={1}, JobKeys=({2}), ThreadIds=({3})", UNCPathItem.PathKey, iThreadID, SPIBase.DisplayIEnumerable(UNCPathItem.JobIds, true), SPIBase.DisplayIEnumerable(UNCPathItem.ThreadIds, true)));
                            
                        // The job id is only removed once no thread holds the connection. The &&
                        // short-circuits, so while other threads still hold it the job keeps its
                        // claim.
                        if(UNCPathItem.ThreadIds.Count <= 0 && UNCPathItem.JobIds.Remove(JobState.JobId))
                        {
                            if(cSPI.cSPILog.LogIsActive)
                                cSPI.cSPILog.InsertMsg(string.Format("ReleaseThreadConnections UNC Connection={0} released from JobId={1}, JobKeys.Count={2}", UNCPathItem.PathKey, JobState.JobId, UNCPathItem.JobIds.Count));

                            // The job's flag is cleared when any one connection releases this job.
                            JobState.HasUNCConnections = false;

                            // A connection with no jobs left is taken out of the table here and
                            // queued; the disconnect itself runs after the loop, still under the
                            // mutex.
                            if(UNCPathItem.JobIds.Count == 0)
                            {
                                removelist.Add(UNCPathItem);
                                m_UNCPathConnections.Remove(UNCPathItem.PathKey);
                            }
                        }
                    }
                }
        
                foreach(UNCPathConnection removepath in removelist)
                {
                    // A new MELRADEXServerInfo is made for each queued entry, and Disconnect
                    // receives the same PathKey that was used as the table key.
                    MELRADEXServerInfo melradexServerInfo = new MELRADEXServerInfo();
                    melradexServerInfo.Disconnect(removepath.PathKey);
                }

            }
            catch(Exception ex)
            {
                // Errors are attached to the diagnostic trail and rethrown to the thread pool
                // caller.
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
                throw;
            }
            finally
            {
                cSPI.SPIExit(iCPos);
                // Runs after SPIExit in finally, so the mutex is given back on both success and
                // failure.
                m_LockUNCPathConnections.ReleaseMutex();
            }
        }


        /// <summary>
        /// Registers a CopyBlockTask under its OriginFileTaskId. Dictionary.Add rejects a duplicate
        /// key with an exception, which is logged and rethrown. CreateAnyNeededCopyBlockTask avoids
        /// that by checking first under the same lock.
        /// </summary>
        internal void AddCopyBlockTask( CopyBlockTask CopyTask)
        {
            int iCPos = 0;
            try
            {
                iCPos = cSPI.SPIEnter(ModuleName + ".AddCopyBlockTask");
                lock(m_CopyBlockTasksForRemotes)
                {
                    m_CopyBlockTasksForRemotes.Add(CopyTask.OriginFileTaskId, CopyTask);
                    if(cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Created new CopyBlockTask for FileTaskId={0}, m_CopyBlockTasksForRemotes.Count={1:n0}", CopyTask.OriginFileTaskId, m_CopyBlockTasksForRemotes.Count));
                }
            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
                throw;
            }
            finally
            {
                cSPI.SPIExit(iCPos);
            }
        }

        /// <summary>
        /// Looks up a CopyBlockTask by origin task id under the m_CopyBlockTasksForRemotes lock and
        /// returns null when none is registered. A miss is only logged, never raised as an error.
        /// </summary>
        internal CopyBlockTask GetCopyBlockTask( Guid OriginTaskId)
        {
            CopyBlockTask blockTask = null;
            int iCPos = 0;
            blockTask = null;
            try
            {
                iCPos = cSPI.SPIEnter(ModuleName + ".GetCopyBlockTask");
                lock(m_CopyBlockTasksForRemotes)
                {
                    CopyBlockTask kResult = null;
                    if(m_CopyBlockTasksForRemotes.TryGetValue(OriginTaskId, out kResult))
                    {
                        blockTask =  kResult;
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Returning CopyBlockTask for {0}", OriginTaskId));
                    }
                    else if(cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("CopyBlockTask for {0} not found", OriginTaskId));
                }

            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
                throw;
            }
            finally
            {
                cSPI.SPIExit(iCPos);
            }
            return(blockTask);
        }

        /// <summary>
        /// Creates a CopyBlockTask for the request's origin task unless one already exists. The
        /// ContainsKey check and the Add share one lock, so two requests for the same origin cannot
        /// both add; the second simply returns. The new task reports completion through
        /// FileTaskRequestComplete.
        /// </summary>
        internal void CreateAnyNeededCopyBlockTask(JalmeDor.FileTaskRequest Request, JobStateItem JobState) 
        {
            // Intermediary Server makes this....
            lock(m_CopyBlockTasksForRemotes)
            {
                if(m_CopyBlockTasksForRemotes.ContainsKey(Request.OriginFileTaskId))
                    return;

                CopyBlockTask.CopyBlockRequestComplete requestComplete = new CopyBlockTask.CopyBlockRequestComplete(FileTaskRequestComplete);

                // We create with middleman as nobody wants to accept it yet, so we become the Source for it.
                CopyBlockTask CopyTask = new CopyBlockTask(Request.OriginFileTaskId, Request.JobDisplayId, requestComplete,
                                             null, Request.JobId, JobState, Request);

                m_CopyBlockTasksForRemotes.Add(Request.OriginFileTaskId, CopyTask);
                if(cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(string.Format("CreateAnyNeededCopyBlockTask created new CopyBlockTask for OriginFileTaskId={0}, m_CopyBlockTasksForRemotes.Count={1:n0}", Request.OriginFileTaskId, m_CopyBlockTasksForRemotes.Count));
            }
        }

        /// <summary>
        /// Drops the pooled FileTask for TaskId under LockFileTaskPool; an unknown id changes
        /// nothing. Errors are logged but not rethrown, so the remote caller never sees a fault
        /// from here.
        /// </summary>
        public void FileTaskDisposed(Guid TaskId)   // This is called by the remote system. Not by the local one.
        {
            try
            {
                lock (LockFileTaskPool)
                {
                    FileTask fileTask = null;
                    if(m_FileTaskPool.TryGetValue(TaskId, out fileTask))
                    {
                        m_FileTaskPool.Remove(TaskId);
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Released FileTaskPool item. m_FileTaskPool.Count={0:n0}", m_FileTaskPool.Count));
                    }
                }
            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
        }

        /// <summary>
        /// Reply-style entry point that runs the same processing as the one-way call; the lambda
        /// always yields null as the reply value.
        /// </summary>
        public FileTaskRequestReply FileIOResponseViaServiceWithReply(FileTaskRequest Request)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            return cSPI.RunAsTask<FileTaskRequestReply>( () =>
            {
                ProcessFileIOResponseViaService(Request, false, Context);
                return null;
            });
        }

        // This calls from For One Way communication.
        public void FileIOResponseViaService(FileTaskRequest Request)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            // One-way entry point: the work runs through cSPI.RunAsTask and its result is
            // discarded.
            cSPI.RunAsTask<bool>( () =>
            {
                ProcessFileIOResponseViaService(Request, true, Context);
                return true;
            });

        }
        /// <summary>
        /// Stamps the request with an arrival order if the sender left it at 0, records the sender
        /// from the message headers, refreshes the job's liveness timestamp and queues the request
        /// on m_ServiceSet. Any exception is logged and swallowed, so a bad response does not fault
        /// the service call.
        /// </summary>
        private void ProcessFileIOResponseViaService(FileTaskRequest Request, bool IsOneWay, OperationContext Context)
        {
            try
            {
                if(Request.RequestOrder == 0) // Set by sender at construction of class
                {
                    // Interlocked.Increment gives each unnumbered request a unique, rising order
                    // across threads. For example, if s_RequestOrder is 41, this request gets 42
                    // and becomes due for processing now.
                    Request.RequestOrder  = Interlocked.Increment(ref FileTaskRequest.s_RequestOrder);
                    Request.WhenToProcess = DateTime.UtcNow;
                }
                cSPI.LogTaskId = Request.JobDisplayId;

                string strSourceMachine = "";
                string strSessionId = "";
                // Seeded with the request's own SourceId, and whatever ExtractHeaderValues leaves
                // in remoteAgentId is written back into the request.
                Guid remoteAgentId = Request.SourceId;
                ExtractHeaderValues(ref remoteAgentId, ref strSessionId, ref strSourceMachine, Context);
                Request.SourceId = remoteAgentId;

                if(cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}, RequestId={3}", strSourceMachine, Request.SourceId, strSessionId, Request.RequestId));

                cSPI.TraceCPUUsageForProcess();

                lock(m_JobStates) // if we have talked to that computer about that job (maybe they sent a ping), then we know this is the right one.
                {
                    // Only an existing job state is touched; a response for an unknown JobId is
                    // still enqueued below.
                    if(m_JobStates.TryGetValue(Request.JobId, out JobStateItem stateItem))
                        // These are secondary contacts just to help us keep tabs of if our sender is alive.
                        stateItem.LastJobReference = DateTime.UtcNow;
                }

                m_ServiceSet.EnqueueFileIOResponse(Request);
            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
         }

        /// <summary>
        /// Runs at most one memory check every 30 seconds under GarbageCollect_LockGarbageCollect.
        /// It requests a full collection with large object heap compaction only when managed memory
        /// exceeds GarbageCollect_GarbageTrigger, and returns true only when such a collection was
        /// requested in this call.
        /// </summary>
        internal bool GarbageCollect()
        {
            bool bResult = false;

            using(new SPIMutexWait(GarbageCollect_LockGarbageCollect))
            {
                bResult = false;
                // Callers inside the 30-second window get false without any measurement.
                if(DateTime.UtcNow > GarbageCollect_NextMemoryCheck)
                {
                    byte[] fbLockManage = LandaRia.BufferManager.GetBuffer( 16);
                    LandaRia.BufferManager.ReleaseBuffer( ref fbLockManage);

                    long lMemoryStart = GC.GetTotalMemory( false);
                    if(lMemoryStart > GarbageCollect_GarbageTrigger)
                    {
                        // CompactOnce applies only to the next blocking full collection and then
                        // reverts, so the large object heap is not compacted on every pass.
                        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                        // Optimized mode lets the runtime decide whether collecting is worthwhile
                        // and blocking is false, so this is a request. GetTotalMemory(true) below
                        // waits for collection before measuring.
                        GC.Collect( GC.MaxGeneration, GCCollectionMode.Optimized, false);
                        bResult = true;
                        long lMemoryEnd = GC.GetTotalMemory(true);
                        // The trigger follows usage: if 200 MB remains after collection, the next
                        // collection waits until managed memory passes 250 MB.
                        GarbageCollect_GarbageTrigger = lMemoryEnd + (50 * 1024 *1024);
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("---- Garbage collected {0:n0}K, Total Managed Memory={1:n0}K, WorkingSet={2:n0}K",
                                                                 (lMemoryEnd - lMemoryStart) / 1024, lMemoryEnd / 1024, Environment.WorkingSet / 1024));

                        // Check memory at or above a warning level
                        long lWarningMemoryMax = 8L * 1000000000;  // 8 GB
                        // The thresholds are in decimal units: 8,000,000,000 bytes normally and
                        // 3,000,000,000 bytes when cSPI.IsMFT is set. They are checked only in a
                        // pass that requested a collection.
                        if(lMemoryEnd >= lWarningMemoryMax || (cSPI.IsMFT && lMemoryEnd >= 3L * 1000000000))    // 3 GB for MFT
                        {
                            // Without an open log nothing beyond the collection happens. Otherwise
                            // the log is started with memory statistics and moderate detail, an
                            // error event is written, wrap tracing is switched off, and service
                            // trace flags gain moderate IO and tight-loop throttle detail.
                            if(cSPI.cSPILog.LogIsOpen())
                            {
                                cSPI.cSPILog.LogStart(true, true);
                                cSPI.cSPILog.MemoryStatsStart();
                                cSPI.cSPILog.DetailLevel |= (int)LogDetailLevels.ldlDetailModerate;

                                FileIOGlobals.g_cBaseW.SPI_LogEvent("Excessive memory usage detected by the SureSync agent. " 
                                                               + cSPI.SPI_FormatByteCount(lMemoryEnd) + " in use. "
                                                               + "A full trace log has been started. ", EventLogEntryType.Error);
                                
                                m_ServiceUsingWrapTrace = false;
                                m_ServiceTraceFlags |= (LogDetailLevels)((uint)IODetailLevel.ldIOModerate | (uint)ThrottleDetailLevel.ldThrottleTightLoops);

                                // One RequestTrace with an empty JobId serves both requests. It is
                                // sent for the journal with IO, handler and archive flags, then
                                // its level is changed to ldlInfoModerate and it is sent for
                                // status.
                                RequestTrace TraceRequest = new RequestTrace();

                                TraceRequest.JobDisplayId = "";
                                TraceRequest.JobId = Guid.Empty;
                                TraceRequest.LogDetailLevel = (LogDetailLevels)((uint)IODetailLevel.ldIOModerate | (uint)HandlerDetailLevel.ldTraceHandlerModerate
                                     | (uint)LogDetailLevels.ldlArchiveAllLogs | (uint)LogDetailLevels.ldlStampArchiveFilename);
                                TraceRequest.RequestType = RequestTrace.RequestTypes.Journal;
                                m_ServiceSet.LocalServiceItem.JrnlTraceRequest(TraceRequest);

                                TraceRequest.LogDetailLevel = LogDetailLevels.ldlInfoModerate;

                                m_ServiceSet.LocalServiceItem.StatusTraceRequest(TraceRequest);
                            }
                        }

                    }
                    // The next check time is set whether or not a collection happened, which
                    // limits checks to one per 30 seconds.
                    GarbageCollect_NextMemoryCheck = DateTime.UtcNow.AddSeconds(30);
                }
            }

            return(bResult);
        }


        /// <summary>
        /// Reply-style variant of SendConnectionStatus; the lambda yields a null ConnectionStatus
        /// as the reply.
        /// </summary>
        public ConnectionStatus SendConnectionStatusWithReply(ConnectionStatus ConnectionStatus)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            return cSPI.RunAsTask<ConnectionStatus>( () =>
            {
                ProcessSendConnectionStatus(ConnectionStatus, false, Context);
                return null;
            });
        }

        /// <summary>
        /// One-way variant; the result of RunAsTask is discarded.
        /// </summary>
        public void SendConnectionStatus(ConnectionStatus ConnectionStatus)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            cSPI.RunAsTask<bool>( () =>
            {
                ProcessSendConnectionStatus(ConnectionStatus, true, Context);
                return true;
            });
        }

        /// <summary>
        /// Only logs. It reads the sender's agent id, session and machine from the headers and
        /// writes them with the status text under the service log task id; the status is not stored
        /// or acted on. Errors are logged and swallowed.
        /// </summary>
        private void ProcessSendConnectionStatus(ConnectionStatus ConnectionStatus, bool IsOneWay, OperationContext Context)
        {
            int iCPos =0;

            try
            {
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                iCPos = cSPI.SPIEnter(ModuleName + ".ProcessSendConnectionStatus");

                string strSourceMachine = "";
                string strSessionId = "";
                Guid remoteAgentId = Guid.Empty;

                ExtractHeaderValues(ref remoteAgentId, ref strSessionId, ref strSourceMachine, Context);

                if(cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(
                    string.Format("SourceMachine={0}, SourceId={1}, SessionId={2}", strSourceMachine, remoteAgentId, strSessionId)
                    + Environment.NewLine
                    + ConnectionStatus.ToString()
                        );
            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
            finally
            {
                cSPI.SPIExit(iCPos);
            }
        }



        /// <summary>
        /// Handler for pings raised through m_ServiceSet, and an empty TaskId is ignored. For a
        /// known task it sets LastActivityTime and copies the same time to the job's
        /// LastJobReference, so neither looks idle; unknown ids are only logged.
        /// </summary>
        private void m_ServiceSet_PingCopyBlockTask(ComServiceItem ServiceItem, Guid TaskId)
        {
            // This thread serves to feed our CopyBlock task so they try to collect any outstanding replys from the source
            try
            {
                if(TaskId == Guid.Empty)
                    return;

                // Find the CopyBlock Task we have
                lock(m_CopyBlockTasksForRemotes)
                {
                    CopyBlockTask copyBlockTask = null;
                    if(m_CopyBlockTasksForRemotes.TryGetValue(TaskId, out copyBlockTask))
                    {
                        cSPI.LogTaskId = copyBlockTask.JobState.JobDisplayId;
                        
                        copyBlockTask.LastActivityTime = DateTime.UtcNow;
                        copyBlockTask.JobState.LastJobReference = copyBlockTask.LastActivityTime;

                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("m_ServiceSet_PingCopyBlockTask TaskId={0}, ComService={1}",
                                                                  TaskId.ToString(),
                                                                  ServiceItem.DisplayName(false)));
                    }
                    else
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("m_ServiceSet_PingCopyBlockTask failed to find TaskId={0}, ComService={1}",
                                                                  TaskId.ToString(),
                                                                  ServiceItem.DisplayName(false)));
                }

            }
            catch(Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
        }


        /// <summary>
        /// Chooses the ComServiceItem that Request is sent through, returned in ServiceForSending,
        /// and reports whether it has a usable connection. It tries, in order: the item already on
        /// the request, then a service found by destination name with a connected non-direct link
        /// or any fully open connection, then either an item set up for a direct connect or the
        /// parent agent by callback. It may rewrite Request.SourceId, Request.ex and
        /// Request.FileAction. If no JobState exists at the last stage, it throws.
        /// </summary>
        private bool IsServiceConnected(FileTaskRequest Request, Guid ParentSourceId, SPIComServiceSetLib.ComServiceItem ParentSourceAgent,
                                        ref SPIComServiceSetLib.ComServiceItem ServiceForSending, bool ForwardingRequest, ref string DestServerName)
        {
            bool bIsServiceConnected = false;
            string strDestAccessName = "";

            strDestAccessName = Request.ComServiceAccessName;
            DestServerName = Request.ComServerNameUpper;

            // For forwarded requests, the origin destination stored in the request takes priority
            // over the current access name and server.
            if((Request.Flags2 & FileTaskRequest.RequestFlags2.Forwarded) != 0)
            {
                // Take from request if available
                strDestAccessName = Request.OriginServiceAccessName;
                DestServerName = Request.OriginComServerName.ToUpperInvariant();
            }


            // Request already has a SourceId and a ServiceItem. So we don't have to search for them
            ServiceForSending = (ComServiceItem)Request.ServiceItem;
            if(ServiceForSending != null)
            {
                // An empty SourceId with a connected FileIO link means a direct connection, and it
                // is accepted at once.
                if(Request.SourceId == Guid.Empty && ServiceForSending.FileIOConnected)
                {
                    // direct connect uses the Id of the connection 0 as the SourceId of the service
                    bIsServiceConnected = true;

                    if(cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("{0} connection to {1}, SourceId={2}, IsServiceConnected={3}",
                                                    Request.SourceId != Guid.Empty || ServiceForSending.ClientCreatesConnection
                                                    ? "Callback": "Direct", ServiceForSending.ComServerName, Request.SourceId, bIsServiceConnected));
                    return(bIsServiceConnected);
                }
                else
                {
                    // Otherwise a callback for SourceId is needed. With no callback and
                    // ClientCreatesConnection set, false is returned with ServiceForSending still
                    // set. With no callback in any other case, the item is dropped and a lookup by
                    // name follows.
                    bIsServiceConnected = ServiceForSending.FileIOAnyCallbackConnections(Request.SourceId);
                    // Having a misc direct for some reason only happened once. It will work on a retry, so we do it.
                    if(!bIsServiceConnected && ServiceForSending.ClientCreatesConnection)
                       return(bIsServiceConnected);
                    if(bIsServiceConnected)
                    {
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Callback connection to {0}, SourceId={1}, IsServiceConnected={2}",
                                ServiceForSending.ComServerName, Request.SourceId, bIsServiceConnected));
                        return(bIsServiceConnected);
                    }

                    ServiceForSending = null;
                }
            }

            // From here on the request is treated as having no callback, so SourceId is cleared
            // before the lookup by server name.
            Request.SourceId = Guid.Empty;      // We don't have a connection
            ServiceForSending = m_ServiceSet.FindServiceByComputerName(DestServerName);
            // Sometimes we are missing a callback, so we try a direct if we have one.
            if(ServiceForSending != null && !ServiceForSending.UseDirectConnection && ServiceForSending.FileIOConnected)
            {
                bIsServiceConnected = true;
                if(cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(string.Format("{0} connection to {1}, SourceId={2}, IsServiceConnected={3}",
                                                Request.SourceId != Guid.Empty || !ServiceForSending.ClientCreatesConnection
                                                ? "Callback": "Direct", ServiceForSending.ComServerName, Request.SourceId, bIsServiceConnected));
                return(bIsServiceConnected);
            }

            // FindServiceByComputerName may return null, which counts as not connected here.
            bIsServiceConnected = (ServiceForSending != null && ServiceForSending.FileIOAnyConnectionFullyOpen());
            
            if(bIsServiceConnected)
            {
                cSPI.cSPILog.InsertMsg("Direct connection available to " + ServiceForSending.DisplayName(false));
                // Have a direct connection
                return(bIsServiceConnected);
            }

            // No direct connection
            JobStateItem stateItem;
            // A JobState is required before opening new links or forwarding. Its absence is thrown
            // as an SPIException instead of returning false.
            lock(m_JobStates)
            {
                if(!m_JobStates.TryGetValue(Request.JobId, out stateItem))
                    throw new SPIException(cSPI, null, 0, string.Format("JobState not found for JobId={0}.", Request.JobId), SPIBase.EventSeverity.Error, SPIBase.EventCategory.Stats);
            }

            // Connects directly when this request is itself being forwarded, when there is no
            // parent agent or the parent is this machine, or when the destination resolved to this
            // machine. In every other case the request goes back through the parent agent.
            if(ForwardingRequest || ParentSourceAgent == null || ParentSourceAgent == m_ServiceSet.LocalServiceItem ||
                    ServiceForSending == m_ServiceSet.LocalServiceItem)
            {
                 ServiceForSending = m_ServiceSet.FindOrCreateServiceItem(DestServerName, strDestAccessName, AgentConfig_Flags.afWorkingService);
                 ServiceForSending.AttemptDirectConnect = true;      // Make sure we try direct

                 // A connect attempt is made only if the item is not already connected, and any
                 // error it reports through ex is stored back on the request.
                 if(!ServiceForSending.FileIOConnected)
                 {
                    SPIException ex = Request.ex;
                    ServiceForSending.FileIOConnectToService(Guid.Empty, ref ex, Request.JobId, Request.JobDisplayId, false);
                    Request.ex = ex;
                 }
            }
            else    // Forward the request
            {
                // Transmit to our source using a callback
                ServiceForSending = ParentSourceAgent;
                Request.SourceId = ParentSourceId;

                // If the destination is not the parent itself, the action becomes
                // ffTransferWithForwarding and the original is kept in ForwardedFileAction. A
                // request already marked ffTransferWithForwarding is left as it is, so it is never
                // wrapped twice.
                if(!DestServerName.Equals(ServiceForSending.ComServerNameUpper, StringComparison.InvariantCultureIgnoreCase)
                    && Request.FileAction != FileTaskRequest.ActionRequests.ffTransferWithForwarding)
                {
                    // receipent is our original source, we are just another server in case something fails
                    Request.ForwardedFileAction = Request.FileAction;       // Save the original action
                    Request.FileAction = FileTaskRequest.ActionRequests.ffTransferWithForwarding;
                    cSPI.cSPILog.InsertMsg("Changing request to forward via Computer=" + ServiceForSending.ComServerName);
                }
                else
                {
                    cSPI.cSPILog.InsertMsg("Using callback to job for destination: " + DestServerName);
                }
            }

            // Final check: a direct link is judged by FileIOConnected, while a SourceId or a
            // client-created connection means a callback for that SourceId must exist.
            if(Request.SourceId == Guid.Empty && !ServiceForSending.ClientCreatesConnection)
                bIsServiceConnected = ServiceForSending.FileIOConnected;
            else
                bIsServiceConnected = ServiceForSending.FileIOAnyCallbackConnections(Request.SourceId);

            if(cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(string.Format("Using connection to {0}, SourceId={1}, IsServiceConnected={2}",
                    ServiceForSending.ComServerName, Request.SourceId, bIsServiceConnected));

            return(bIsServiceConnected);
        }

        /// <summary>
        /// Builds the exception reported when a link to ServerName drops. It adds a reason chosen
        /// from the exception type or timeout, plus notes about callbacks and forwarding. An
        /// SPIException passed in is returned itself with the text appended; any other exception is
        /// wrapped in a new warning-level SPIException.
        /// </summary>
        private SPIException CreateDroppedConnectionException(Exception ex, string ServerName, string AccessName,
                            int TimeoutSeconds = 0, bool ViaCallback = true, SPIComServiceSetLib.ComServiceItem ForwardedThru = null,
                            string SuffixMsg = "")
        {
            // This diagnostic message informs how long a diconnect can take. We report a severe error for that.
            SPIException ex2;
            string strMsg;
            string strCallBackMsg;
            bool bSevere = false;

            string strServerName = ServerName;
            // The access name is shown in braces only when it differs ignoring case; for example,
            // ServerName SRV1 with AccessName SRVALIAS gives SRV1{SRVALIAS}.
            if(!AccessName.Equals(ServerName, StringComparison.InvariantCultureIgnoreCase))
                strServerName += "{" + AccessName + "}";

            // Endpoint-not-found, faulted, aborted and timeout cases are marked severe; any other
            // exception gets no reason text.
            if(ex is EndpointNotFoundException || ex is CommunicationObjectFaultedException)
            {
                strCallBackMsg = SPIBaseSource.SPI_Msg(5777);
                bSevere = true;
            }
            else if (ex is CommunicationObjectAbortedException)
            {
                strCallBackMsg = SPIBaseSource.SPI_Msg(5793);
                bSevere = true;
            }
            else if (ex is TimeoutException || TimeoutSeconds > 0)
            {
                bSevere = true;
                // From 120 seconds up, the text uses whole minutes, so 150 seconds reports 2. A
                // TimeoutException with TimeoutSeconds 0 uses the message with no figure, and 30
                // seconds is reported in seconds.
                if(TimeoutSeconds >= 120)
                    strCallBackMsg = string.Format(SPIBaseSource.SPI_Msg(5778), TimeoutSeconds / 60);
                else if(TimeoutSeconds == 0)
                    strCallBackMsg = SPIBaseSource.SPI_Msg(5779);
                else
                    strCallBackMsg = string.Format(SPIBaseSource.SPI_Msg(5780), TimeoutSeconds);
            }
            else
                strCallBackMsg = "";

            strCallBackMsg += SuffixMsg;

            if(ViaCallback)
                strCallBackMsg += "Connection was via a callback. ";
            if(ForwardedThru != null)
                strCallBackMsg += string.Format("Messages are forwarded through '{0}'. ", ForwardedThru.DisplayName(false));

            if(cSPI.cSPILog.LogIsActive)
            {
                strMsg = string.Format(SPIBaseSource.SPI_Msg(5794),
                  ServiceSet.LocalServiceItem.DisplayName(false), strServerName) + strCallBackMsg;

                // Log exception. We don't throw it, because we are just logging.
                LandaRia.SPIException ex3 = new SPIException(cSPI, SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Network, strMsg, 0, "", true, ex);
            }
                
            // An existing MELRADEXException is reused. The text is added only if not already
            // present, so repeated calls do not stack it.
            if(ex is SPIException)
            {
                ex2 = (SPIException)ex;
                if((strCallBackMsg?? string.Empty).Length > 0 && !ex2.Message.Contains(strCallBackMsg))
                    ex2.AddMessage(strCallBackMsg);
            }
            else
            {
                // In severe cases the original exception is not kept as the inner exception, so
                // only the new message describes the failure.
                if(bSevere)
                    ex = null;

                strMsg = string.Format(SPIBaseSource.SPI_Msg(5782),
                  ServiceSet.LocalServiceItem.DisplayName(false), strServerName) + strCallBackMsg;

                ex2 = new SPIException(cSPI, false, ex, 0, strMsg, SPIBase.EventSeverity.Warning, SPIBase.EventCategory.Network);
            }
            return(ex2);
        }



        /// <summary>
        /// Removes a job's state and what is keyed to it: the JobState entry, its pool threads, and
        /// delayed progress entries whose key contains the job id. It optionally disposes the
        /// JobState on a worker task, closes idle FileIO and journal logs, and always signals
        /// m_ReceviedRequestAvailable. An unknown JobId still purges progress entries and signals.
        /// </summary>
        internal void DropJobStateFromList(Guid JobId, bool DisposeJob)
        {
            JobStateItem JobToRelease = null;
            
            lock(m_JobStates)
            {
                if(m_JobStates.TryGetValue(JobId, out JobToRelease))
                {
                    // The drop is logged once under the job's own log task id and once under the
                    // caller's, which is restored in between.
                    if(cSPI.cSPILog.LogIsActive)
                    {
                        string strLogTask = cSPI.LogTaskId;
                        cSPI.LogTaskId = JobToRelease.JobDisplayId;
                        cSPI.cSPILog.InsertMsg(string.Format("DropJobStateFromList Dropping JobState for JobId={0}", JobId));
                        cSPI.LogTaskId = strLogTask;
                        cSPI.cSPILog.InsertMsg(string.Format("DropJobStateFromList Dropping JobState for JobId={0}", JobId));
                    }
                    
                    m_JobStates.Remove(JobId);	// Remove it from our list
                }
            }
            // Thread release runs outside the m_JobStates lock, so other threads can use the job
            // table meanwhile.
            if(JobToRelease != null)
                ThreadPoolItem.ReleaseJobIdThreads(JobToRelease);  // clean up connections we have

            // Remove any outstanding progress reports for this job
            lock(m_DelayedCopyProgress)
            {
                string strJobIdString = JobId.ToString();
                // ToList copies the matching keys first, because removing from the dictionary
                // while enumerating its Keys would throw. Keys match on a substring of the job
                // id's default string form.
                foreach(string keyDelay in m_DelayedCopyProgress.Keys.Where( (key ) => { return((key ?? string.Empty).Length > 0 && key.Contains(strJobIdString));} ).ToList())
                        m_DelayedCopyProgress.Remove(keyDelay);
            }

            if(JobToRelease != null)
            {
                if(DisposeJob)
                {
                    // This was choking and generating a deadlock....
                    if(cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("Starting dispose of JobState on worker Task."));

                    // LogTaskId is captured here and reapplied on the worker so its messages land
                    // in the same log.
                    string strLogTaskTE = cSPI.LogTaskId;
                    // Disposal runs on a separate task, so this method returns without waiting for
                    // DisposeJobState.
                    cSPI.StartNewTask( () =>
                    {
                        cSPI.LogTaskId = strLogTaskTE;
                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Disposing of JobState on worker Task."));
                        cSPI.PauseForceGCWait(5000, true);

                        JobToRelease.DisposeJobState(); // This was choking and generating a deadlock.....

                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("Completed disposing of JobState on worker Task."));
                    }, TaskCreationOptions.None);
                }

                string strLogTask;
                // Close inactive logs
                foreach(string strTaskId in cSPI.InactiveLogTaskIds(DateTime.UtcNow.AddHours(-8)))
                {
                    
                    if(strTaskId.Contains(" FileIO ") || strTaskId.Contains(" Jrnl "))
                    {
                        strLogTask = cSPI.LogTaskId;
                        cSPI.LogTaskId = strTaskId;
                        cSPI.cSPILog.InsertMsg("Closing log due to inactivity. ");
                        cSPI.LogTaskIdClose(strTaskId);

                        cSPI.LogTaskId = strLogTask;
                    }
                }
            }
            // Signalled on every call, including when JobId was unknown.
            m_ReceviedRequestAvailable.Set();   // Wake up the sender of a delayed record.
        }

        /// <summary>
        /// Entry point for pings from a remote agent; it hands the captured context to
        /// ProcessPingCopyBlockTask through RunAsTask and discards the result.
        /// </summary>
        public void PingCopyBlockTask(Guid TaskId)
        {
            // OperationContext.Current gets lost when running under task, so I get it here and pass it in.
            OperationContext Context = OperationContext.Current;
            cSPI.RunAsTask<bool>( () =>
            {
                ProcessPingCopyBlockTask(TaskId, Context);
                return true;
            });
        }

        /// <summary>
        /// Refreshes the CopyBlockTask for TaskId and its job's LastJobReference with one
        /// timestamp, so neither looks idle, and logs the sender's header values. It does not skip
        /// an empty TaskId; an unknown id is only logged. Errors are logged and swallowed.
        /// </summary>
        private void ProcessPingCopyBlockTask(Guid TaskId, OperationContext Context)
        {
            try
            {
                string strSourceMachine = "";
                string strSessionId = "";
                Guid remoteAgentId = Guid.Empty;

                ExtractHeaderValues(ref remoteAgentId, ref strSessionId, ref strSourceMachine, Context);

                // Find the CopyBlock Task we have
                lock(m_CopyBlockTasksForRemotes)
                {
                    CopyBlockTask CopyTask = null;
                    if(m_CopyBlockTasksForRemotes.TryGetValue(TaskId, out CopyTask))
                    {
                        cSPI.LogTaskId = CopyTask.JobState.JobDisplayId;
                        
                        CopyTask.LastActivityTime = DateTime.UtcNow;
                        CopyTask.JobState.LastJobReference = CopyTask.LastActivityTime;

                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("ProcessPingCopyBlockTask SourceMachine={0}, SourceId={1}, SessionId={2}, TaskId={3}",
                                                                  strSourceMachine, remoteAgentId, strSessionId, TaskId));
                    }
                    else
                    {
                        // Switches to the service log, since no job log applies to an unknown
                        // task.
                        cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

                        if(cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("ProcessPingCopyBlockTask failed to find TaskId={0}", TaskId.ToString()));
                    }
                }

            }
            catch(Exception ex)
            {
                cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
        }
    }
}
