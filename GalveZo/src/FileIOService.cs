/*
 * Takes file IO requests from WCF callers, sends requests to remote agents, and queues finished
 * requests so they can be returned to the server that sent them. Incoming requests are given an
 * order number and the caller's header values, then handed to QueueReceivedRequest. Outgoing
 * requests go through SendRequestToRemotes, which picks a direct or relayed connection and decides
 * whether a reply and async processing are allowed. Finished requests go into one return queue per
 * ComServerGuid, and a long-running ReturnRequestTask drains each queue. Job state in m_JobStates
 * and the queues in m_ReturnMsgs are guarded by locks, and SPIBaseSource.cSPI.LogTaskId is
 * switched often to route log output.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;


using LandaRia;
using SPIStdEnumLib;
using MELRADEXBrowseLib;
using ZalveDor;
using SPIComConfigLib;
using JalmeDor;
using MELRADEXComServiceBaseLib;
using SPIComServiceSetLib;
using MELRADEXServiceBusLib;
using SPICryptoLib;
using JalviLia;

namespace GalveZo
{
    public partial class FileIOService : SPIServiceBase, IFileIOService, IUdpFileIOService, IDisposable
    {
        /// <summary>
        /// Gives the request an order, routes logging to the job, copies the caller's header values
        /// onto the request, traces CPU when not a client product, and queues it. Errors are only
        /// logged and never reach the caller; the finally block restores the log buffer limit that
        /// was raised for this call.
        /// </summary>
        private void ProcessFileIORequest(FileTaskRequest Request, bool IsOneWay, OperationContext Context)
        {
            // Token from SPIEnter that is handed back to SPIExit in the finally block.
            int tRetVal = 0;
            // Keeps the log buffer limit from before this call so the finally block can put it
            // back after it is raised below.
            int tOrgLogLineBufferedMax = 0;
            try
            {
                // the order attribute has to be the first thing 
                if (Request.RequestOrder == 0)
                {
                    // The shared static counter is bumped atomically, so concurrent requests get
                    // distinct, increasing orders: if the counter is at 41, this request gets 42.
                    // A request that already has an order keeps it and its WhenToProcess time.
                    Request.RequestOrder = Interlocked.Increment(ref FileTaskRequest.s_RequestOrder);
                    Request.WhenToProcess = DateTime.UtcNow;
                }

                SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                tOrgLogLineBufferedMax = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax;
                // Raised only for this call; the finally block restores the saved value.
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;

                tRetVal = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIORequest", SPIBase.EnterExitTraceLevels.Medium);
                String tSourceMachine = "";
                String tSessionId = "";
                Guid tSourceId = Request.SourceId;
                // The source id is passed in seeded with the request's own value and written back
                // afterwards. The returned agent is stored as ServiceItem, which
                // QueueRequestForReturn later uses to choose the return queue; if it is null
                // there, the reply is logged and not sent.
                ComServiceItem tSourceAgent = ExtractHeaderValues(ref tSourceId, ref tSessionId, ref tSourceMachine, Context);
                Request.SourceId = tSourceId;
                Request.ServiceItem = tSourceAgent;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("SourceMachine={0}, SesssionId={1}, SourceId={2}", tSourceMachine, tSessionId, Request.SourceId), true, true);

                if (SPIBaseSource.cSPI.ProductCategory != SPIBase.ProductCategories.Client)
                {
                    // Cannot call TraceCPUUsage from a client (trial user) environment because web server names may change between 
                    //    calls and use a different LogTaskId log file.
                    string tOrgJobDisplayId = SPIBaseSource.cSPI.LogTaskId;

                    // Switched briefly so the CPU trace goes to the service log, then switched
                    // back to the job's display id.
                    SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                    SPIBaseSource.cSPI.TraceCPUUsageForProcess(false);
                    SPIBaseSource.cSPI.LogTaskId = tOrgJobDisplayId;
                }

                QueueReceivedRequest(Request);
                GarbageCollect();
                return;
            }
            catch (Exception ex)
            {
                // The exception is attached to the SPI error log and dropped; the request is then
                // not queued.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(tRetVal);
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = tOrgLogLineBufferedMax;
            }
        }
        /// <summary>
        /// The interface entry point only forwards to the private overload.
        /// </summary>
        void IFileIOService.DisconnectFromService(Guid JobId)
        {
            DisconnectFromService(JobId);
        }
        private void DisconnectFromService(Guid JobId)
        {
            // Captured on the calling thread and passed into the task explicitly, because
            // ProcessDisconnectFromService reads the header values from it on another thread.
            OperationContext tOpContext = OperationContext.Current;

            // The lambda returns true only to fit RunAsTask's generic signature; the result is not
            // used.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                ProcessDisconnectFromService(JobId, tOpContext);
                return true;
            });
        }
        /// <summary>
        /// Handles a disconnect in steps. An unknown agent stops everything. Otherwise the callback
        /// session is dropped. The job state is then dropped only when a JobId was given and the
        /// agent has no fully open connection left. Logging goes to the service log, not to a job
        /// log.
        /// </summary>
        private void ProcessDisconnectFromService(Guid JobId, OperationContext Context)
        {
            int tRetVal = 0;
            int tOrgLogLineBufferedMax = 0;
            try
            {
                SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                tOrgLogLineBufferedMax = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax;
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = ServiceBus.DefaultBufferedLinesMax;

                tRetVal = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessDisconnectFromService", SPIBase.EnterExitTraceLevels.Medium);
                String tSourceMachine = "";
                String tSessionId = "";
                // Starts empty because a disconnect carries no request to seed it;
                // ExtractHeaderValues fills it for the log line below.
                Guid tSourceId = new Guid();
                ComServiceItem tSourceAgent = ExtractHeaderValues(ref tSourceId, ref tSessionId, ref tSourceMachine, Context);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("JobId={0}, SourceMachine={1}, SourceId={2}, SessionId={3}", JobId.ToString(), tSourceMachine, tSourceId, tSessionId), true, true);

                // Returns before the session is dropped, so nothing changes for an unknown agent.
                if (tSourceAgent == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring request because the source agent was not found. ", true, true);
                    return;
                }

                tSourceAgent.FileIODropCallbackSession(tSessionId);

                // An empty JobId only ends the callback session and keeps all job state.
                if (JobId == Guid.Empty)
                    return;

                // While any connection from this agent is still fully open, the job state stays
                // available for it.
                if (tSourceAgent.FileIOAnyConnectionFullyOpen())
                    return;

                // It appears that cConnectionService WCF service has no open connections.

                // Only drop the JobState if this was a long job
                DropJobStateFromList(JobId, true);
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(tRetVal);
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = tOrgLogLineBufferedMax;
            }
        }

        /// <summary>
        /// Refreshes the job's LastJobReference, then finds or creates the return queue for the
        /// request's ComServerGuid and adds the request under its BlockSequenceKeyValue. Finally it
        /// signals the queue's worker.
        /// </summary>
        private void QueueRequestForReturn(FileTaskRequest RequestToReturn)
        {
            int tRetVal = 0;
            try 
            {
                tRetVal = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".QueueRequestForReturn", SPIBase.EnterExitTraceLevels.Medium);

                // A request whose JobId is not in m_JobStates is still queued; only the timestamp
                // refresh is skipped.
                lock (m_JobStates)
                {
                    JobStateItem tJobState = null;
                    if (m_JobStates.TryGetValue(RequestToReturn.JobId, out tJobState))
                        tJobState.LastJobReference = DateTime.UtcNow;
                }

                ComServiceItem tComItem = (ComServiceItem)RequestToReturn.ServiceItem;
                if (tComItem == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Failed to find agent to use for returning message to {0}. ", RequestToReturn.ComServerName), true, true);
                    return;
                }

                ReturnMsgsControl tMsgControl = null;

                // Lookup and creation happen under one lock, so two callers for the same
                // ComServerGuid cannot create two controls or two worker tasks. The worker lambda
                // captures this control and this agent for its lifetime.
                lock (m_ReturnMsgs)
                {
                    if (!m_ReturnMsgs.TryGetValue(tComItem.ComServerGuid, out tMsgControl))
                    {
                        // Create a new retry object and start the thread:
                        tMsgControl = new ReturnMsgsControl();
                        m_ReturnMsgs.Add(tComItem.ComServerGuid, tMsgControl);
                        // Start the transmit task:
                        tMsgControl.WorkerTask = SPIBaseSource.cSPI.StartNewTask(() => { ReturnRequestTask(tComItem, tMsgControl); }, TaskCreationOptions.LongRunning);
                    }
                }

                // Add the entry:
                lock (tMsgControl.RequestsToReturn)
                {
                    // The worker always takes the first entry by key, so BlockSequenceKeyValue
                    // decides the order in which responses are sent.
                    tMsgControl.RequestsToReturn.Add(RequestToReturn.BlockSequenceKeyValue, RequestToReturn);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("QueueRequestForReturn RequestId={0}, WhenToProcess.ToLocalTime={4:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                                                        "    RequestOrder={1:n0}, m_RequestsToReturnPool.Count={2:n0}, ComServerName={3}",
                        RequestToReturn.RequestId, RequestToReturn.RequestOrder, tMsgControl.RequestsToReturn.Count(), tComItem.ComServerName, RequestToReturn.WhenToProcess.ToLocalTime()), true, true);

                    // Set while the list lock is still held. The worker resets the event only
                    // under the same lock and only when the list is empty, so this entry cannot be
                    // missed by a reset.
                    tMsgControl.RequestsAvailableForReturn.Set();
                }
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(tRetVal);
            }
        }

        /// <summary>
        /// Returns null when queuing succeeds, or SPIErr_LastException when this method catches an
        /// exception. Log output is routed to the request's job display id before queuing.
        /// </summary>
        internal SPIException FileTaskRequestComplete(FileTaskRequest Request)
        {
            SPIException tRetVal = null;
            int tSource = 0;
            tRetVal = null;
            try
            {
                SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                tSource = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileTaskRequestComplete", SPIBase.EnterExitTraceLevels.Medium);

                QueueRequestForReturn(Request);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                tRetVal = SPIBaseSource.cSPI.SPIErr_LastException;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(tSource);
            }

            return tRetVal;
        }
        /// <summary>
        /// Prepares and sends a request to the agent chosen by IsServiceConnected. It converts
        /// exceptions to data, clears the response flag, and decides whether a reply and async
        /// processing are allowed. Failures are not thrown; they are stored in the ex field of the
        /// returned request.
        /// </summary>
        internal FileTaskRequest SendRequestToRemotes(FileTaskRequest Request, Guid ParentSourceId, ComServiceItem ParentSourceAgent, 
                                                      bool ForwardingRequest = false)
        {
            // Until the send succeeds, the return value is the caller's own request object, so the
            // catch blocks write ex onto that object. On success it is replaced by
            // FileIOFileTaskRequest's result.
            FileTaskRequest tRetVal = Request;
            tRetVal.ex = null;
            int tSource = 0;
            try
            {
                bool tResponseExpected;

                // A job with an id and a display id logs to a file named from the display id: "J7"
                // gives the prefix "J7 FileIO". Anything else logs to the service log, and neither
                // name starts with a date.
                if ((Request.JobId != Guid.Empty) && (!string.IsNullOrEmpty(Request.JobDisplayId)))
                {
                    // Use the job display Id for the log filename.
                    SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                    SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
                    SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = Request.JobDisplayId + " FileIO";
                }
                else
                {
                    SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                    SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
                    SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = FileIOGlobals.g_ServiceLogTaskId;
                }

                tSource = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SendRequestToRemotes", SPIBase.EnterExitTraceLevels.Medium);
                // Live exception objects are turned into MELRADEXExceptionData and cleared before
                // the request is sent, so only the data form travels with the message. The same is
                // done for each action path below.
                if (Request.ex != null)
                {
                    Request.exData = new JalmeDor.MELRADEXExceptionData(Request.ex);
                    Request.ex = null;
                }
                if (Request.ActionPaths != null)
                {
                    foreach (var tApi in Request.ActionPaths.Where(ap => ap != null))
                    {
                        if (tApi.ResultEx != null)
                        {
                            tApi.ResultExData = new JalmeDor.MELRADEXExceptionData(tApi.ResultEx);
                            tApi.ResultEx = null;
                        }
                        // Agent registration values come from the action path aimed at the same
                        // server as the request; if several match, the last one wins.
                        if (Request.ComServerNameUpper == tApi.ComServerNameUpper)
                        {
                            Request.AgentReg1 = tApi.AgentReg1;
                            Request.AgentReg2 = tApi.AgentReg2;
                        }
                    }
                }

                // Cleared so the message goes out as a request; ReturnRequestTask sets this flag
                // when it sends a response back.
                Request.Flags2 &= ~FileTaskRequest.RequestFlags2.ProcessReceivedResultFromRemoteHost;

                // See if the client is going to except success or failure for this 
                // depending on the type of request.
                tResponseExpected = IsResponseRequired(Request);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Preparing RequestId={0}, FileAction={1}, ResponseExpected={2}", Request.RequestId, Request.FileAction, tResponseExpected), true, true);

                ComServiceItem tConnectOnAgent = null;
                String tConnectToComServerName = "";
                if (!IsServiceConnected(Request, ParentSourceId, ParentSourceAgent, ref tConnectOnAgent, ForwardingRequest, ref tConnectToComServerName))
                    throw new SPIException(SPIBaseSource.cSPI, null, 0, string.Format("{0} does not have a connection to '{1}'. ", m_ServiceSet.LocalServiceItem.DisplayName(false), Request.ComServerName), 
                                           SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unknown, "");
                // IsServiceConnected fills both the agent to send on and the target name. When
                // they match, the send is direct; otherwise the agent relays the message to the
                // target.
                if (tConnectOnAgent.ComServerNameUpper == tConnectToComServerName)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Sending message to '{0}', ResponseExpected={1}, SourceId={2}", tConnectOnAgent.ComServerName, tResponseExpected, Request.SourceId), true, true);
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Sending message to '{0}' via '{1}', ResponseExpected={2}, SourceId={3}", tConnectToComServerName, tConnectOnAgent.ComServerName, tResponseExpected, Request.SourceId), true, true);

                    // For a relayed send, the real action moves to ForwardedFileAction and the
                    // message travels as ExecuteActionPaths. IsResponseRequired and
                    // ReturnRequestTask read ForwardedFileAction back in that case, so the reply
                    // decision made above does not change.
                    if (Request.FileAction != FileTaskRequest.ActionRequests.ExecuteActionPaths)
                    {
                        Request.ForwardedFileAction = Request.FileAction;
                        Request.FileAction = FileTaskRequest.ActionRequests.ExecuteActionPaths;
                    }
                }

                // Set the .SystemLimitPercentOfNet:
                MELRADEXThrottle.cMELRADEXThrottle.SaveJobInfo(Guid.Empty, "", 0, this.m_ServiceSet.SystemLimitPercentOfNet);

                // Check to see if the job has exceeded its bandwidth limit:
                bool tAllowAsync = true;

                // The job's own AllowAsync applies when the job is known, and its timestamp is
                // refreshed. A SystemLimitPercentOfNet below 1, for example 0, forces async off
                // whatever the job allows.
                lock (m_JobStates)
                {
                    // Load the peak bandwidth:
                    JobStateItem tState = null;
                    if (m_JobStates.TryGetValue(Request.JobId, out tState))
                    {
                        tState.LastJobReference = DateTime.UtcNow;
                        tAllowAsync = tState.AllowAsync;
                        if (!tAllowAsync && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("AllowAsync={0} due to PeakBandwidth={1}, MaxNetLoad={2}", tAllowAsync, tState.PeakBandwidth, tState.MaxNetLoad), true, true);
                    }

                    if (m_ServiceSet.SystemLimitPercentOfNet < 1)
                    {
                        // Block file IO to run asynchronously when the agent is in roaming mode:
                        tAllowAsync = false;
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("AllowAsync={0} due to SystemLimitPercentOfNet={1}", tAllowAsync, m_ServiceSet.SystemLimitPercentOfNet), true, true);
                    }
                }
                
                tRetVal = tConnectOnAgent.FileIOFileTaskRequest(Request, tResponseExpected, tAllowAsync, int.MaxValue);
                return tRetVal;
            }
            catch (SPIException ex)
            {
                // An SPIException is kept as it is on the returned request.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                tRetVal.ex = ex;
                return tRetVal;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // Any exception that is not a MELRADEXException is reported to the caller as a
                // dropped connection to the target server.
                tRetVal.ex = CreateDroppedConnectionException(ex, Request.ComServerName, Request.ComServiceAccessName, 0, Request.SourceId != Guid.Empty);
                return tRetVal;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(tSource);
            }
        }
        /// <summary>
        /// Returns true unless the action is listed below, looking through ExecuteActionPaths to
        /// the forwarded action. A write needs a reply only on its closing block: a block without
        /// CloseAfterSendingBlock gets false, and the block with it gets true. SQL backup, copy,
        /// restore and validate actions and progress reports never need one.
        /// </summary>
        internal bool IsResponseRequired(FileTaskRequest Request)
        {
            bool tRetVal = false;

            tRetVal = true;
            FileTaskRequest.ActionRequests tFileAction = Request.FileAction;
            if (tFileAction == FileTaskRequest.ActionRequests.ExecuteActionPaths)
                tFileAction = Request.ForwardedFileAction;
            switch (tFileAction)
            {
                case FileTaskRequest.ActionRequests.WriteDataToFileWithOffset:
                    // Writes must carry a Buffer, since its BlockType is read here.
                    tRetVal = (Request.Buffer.BlockType & BlockType.CloseAfterSendingBlock) == BlockType.CloseAfterSendingBlock;
                    break;
                case FileTaskRequest.ActionRequests.SQLBackupDb:
                case FileTaskRequest.ActionRequests.BackupSQLTransactionLog:
                case FileTaskRequest.ActionRequests.CopyToSQL:
                case FileTaskRequest.ActionRequests.CopyToSQLStage2:
                case FileTaskRequest.ActionRequests.ReportProgress:       // Server side FileIO calls this just to report progress
                case FileTaskRequest.ActionRequests.ReportProgressForAllJobs:           // Server side FileIO calls this just to report progress
                case FileTaskRequest.ActionRequests.SQLRestoreDb:
                case FileTaskRequest.ActionRequests.ValidateSQLDatabase:
                    tRetVal = false;
                    break;
            }

            return tRetVal;
        }

        public void ShutdownService()
        {
        }

        /// <summary>
        /// Runs once per return server, for as long as that queue exists. Each pass waits for the
        /// signal, removes the first queued request under the lock, converts exceptions to data,
        /// and sets the action and flags for the hop. It then sends the response and releases the
        /// request's buffers. An error on one message is logged and the loop goes on.
        /// </summary>
        private void ReturnRequestTask(ComServiceItem ReturnService, ReturnMsgsControl ReturnMsgControl)
        {
            FileTaskRequest tRetMessage = null;
            int tSource = 0;

            try
            {
                SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                // Configure the current thread name: 
                tSource = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ReturnRequestTask " + ReturnService.ComServerName, SPIBase.EnterExitTraceLevels.Medium);

                // The thread is named only when it has none yet, because a .NET thread's Name can
                // be set only once.
                if ((Thread.CurrentThread.Name ?? "").Length == 0)
                    Thread.CurrentThread.Name = "ReturnRequestThread";

                // Record the system performance counters:
                // Note: Windows processing is a one-way request via WCF, windows cannot 
                //       return the performance counters as part of the SendRequestToRemotes
                //       method.
                SPIBaseSource.cSPI.StartNewTask(() => 
                                      {
                                        SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                                        MELRADEXThrottle.cMELRADEXThrottle.InitializePerformanceCounters();
                                      }, TaskCreationOptions.LongRunning);

                // The loop ends only through the break on SPI_TerminateProgram, which is checked
                // after each wake-up, so stopping requires the event to be set.
                while (true)
                {
                    try
                    {
                        // Wait for the return messages to become available:
                        ReturnMsgControl.RequestsAvailableForReturn.WaitOne();
                        if (SPIBaseSource.cSPI.SPI_TerminateProgram)
                            break;
                        lock (ReturnMsgControl.RequestsToReturn)
                        {
                            SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("ReturnRequestThread RequestsToReturnPool={0:n0}", ReturnMsgControl.RequestsToReturn.Count()), true, true);

                            // On an empty list the event is reset under the same lock the
                            // producers hold while adding, then the loop waits again.
                            if (ReturnMsgControl.RequestsToReturn.Count() == 0)
                            {
                                ReturnMsgControl.RequestsAvailableForReturn.Reset();
                                continue;
                            }

                            // Index 0 is the smallest key, so requests leave in
                            // BlockSequenceKeyValue order.
                            tRetMessage = ReturnMsgControl.RequestsToReturn.Values[0];
                            ReturnMsgControl.RequestsToReturn.RemoveAt(0);
                        }

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ReturnRequestThread dequeued RequestId={0}, WhenToProcess.ToLocalTime={4:yyyy-MM-dd HH:mm:ss}, RequestOrder={1:n0}, m_RequestsToReturnPool.Count={2:n0}, ComserverName={3}",
                                            tRetMessage.RequestId, tRetMessage.RequestOrder, ReturnMsgControl.RequestsToReturn.Count(), ReturnService.ComServerName, tRetMessage.WhenToProcess.ToLocalTime()), true, true);

                        // Only change the log file if a log file is currently open
                        // Note:  This code is the code that sends the response to the client.
                        //        When a PowerShell command processes a long running task, it may return the response to the console complete some jobs
                        //        while the others continue.  In that case, the log filename should show the job that was dequeued.
                        //        We don't want to cause the output file to be open.
                        SPIBaseSource.cSPI.LogTaskId = tRetMessage.JobDisplayId;

                        // Job log routing is kept only when that job's log file is already open;
                        // otherwise output falls back to the service log so no new file is opened.
                        if (!SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                            SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("ReturnRequestThread dequeued RequestId={0}, WhenToProcess.ToLocalTime={4:yyyy-MM-dd HH:mm:ss}, RequestOrder={1:n0}, m_RequestsToReturnPool.Count={2:n0}. ComServerName={3}",
                                            tRetMessage.RequestId, tRetMessage.RequestOrder, ReturnMsgControl.RequestsToReturn.Count(), ReturnService.ComServerName, tRetMessage.WhenToProcess.ToLocalTime()), true, true);

                        // Same conversion as in SendRequestToRemotes, so the response carries only
                        // the data form of each exception.
                        if (tRetMessage.ex != null)
                        {
                            tRetMessage.exData = new JalmeDor.MELRADEXExceptionData(tRetMessage.ex);
                            tRetMessage.ex = null;
                        }
                        if (tRetMessage.ActionPaths != null)
                        {
                            foreach (var tApi in tRetMessage.ActionPaths.Where(ap => ap != null))
                            {
                                if (tApi.ResultEx != null)
                                {
                                    tApi.ResultExData = new JalmeDor.MELRADEXExceptionData(tApi.ResultEx);
                                    tApi.ResultEx = null;
                                }
                            }
                        }

                        // Hide the fact that this was transmitted async; the recipient that expected a response doesn't care:
                        if (tRetMessage.FileAction == FileTaskRequest.ActionRequests.ExecuteActionPaths)
                        {
                            // A request that arrived relayed gets its real action back and is
                            // flagged AsyncProcessedAndReturnToSource.
                            tRetMessage.FileAction = tRetMessage.ForwardedFileAction;
                            tRetMessage.ForwardedFileAction = FileTaskRequest.ActionRequests.None;
                            tRetMessage.Flags2 |= FileTaskRequest.RequestFlags2.AsyncProcessedAndReturnToSource;
                        }

                        // Indicate that this is just a response:
                        tRetMessage.Flags2 |= FileTaskRequest.RequestFlags2.ProcessReceivedResultFromRemoteHost;

                        // The response is wrapped again only when it goes to a server other than
                        // its origin. With origin "srvA" and return server "SRVB", it travels as
                        // ExecuteActionPaths holding the action in ForwardedFileAction; with
                        // return server "SRVA" it keeps its own action.
                        if (tRetMessage.FileAction != FileTaskRequest.ActionRequests.ExecuteActionPaths)
                        {
                            // If the return service is the return server or a forwarding server, then we re-package the request:
                            if (ReturnService.ComServerNameUpper != tRetMessage.OriginComServerName.ToUpperInvariant())
                            {
                                tRetMessage.ForwardedFileAction = tRetMessage.FileAction;
                                tRetMessage.FileAction = FileTaskRequest.ActionRequests.ExecuteActionPaths;
                            }
                        }
                        ReturnService.FileIOResponse(tRetMessage);
                        // Buffers are released only after FileIOResponse returns for this message.
                        ServiceSet.ReleaseBuffers(tRetMessage);
                    }
                    catch (Exception ex)
                    {
                        SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                        SPIBaseSource.SPI_AssertErrAttach(ex);
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return;
            }
            finally
            {
                // The finally block always puts logging back on the service log before exiting the
                // trace and the execution context.
                SPIBaseSource.cSPI.LogTaskId = FileIOGlobals.g_ServiceLogTaskId;
                SPIBaseSource.cSPI.SPIExit(tSource);
                SPIBaseSource.cSPI.ExitExecutionContext();
            }
        }
        /// <summary>
        /// Captures the WCF context on the calling thread and returns the exception data produced
        /// by ProcessExecuteRequest, run through RunAsTask.
        /// </summary>
        public JalmeDor.MELRADEXExceptionData ExecuteRequest(RequestTrace Request)
        {
            OperationContext tOpContext = OperationContext.Current;

            return SPIBaseSource.cSPI.RunAsTask<MELRADEXExceptionData>(() =>
            {
                return ProcessExecuteRequest(Request, tOpContext);
            });
        }
    }
}
