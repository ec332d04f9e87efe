using System;
using System.Linq;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;
using System.ServiceModel.Dispatcher;
using System.Configuration;
using ProtoBuf.ServiceModel;
using JalmeDor;
using SPIComConfigLib;
using BraleLix;
using SPICryptoLib;
using MELRADEXServiceBusLib;
using JalviLia;
using LandaRia;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using IFileIOCallback = ZalveDor.IFileIOCallback;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        /// <summary>
        /// Picks the route from where the service runs. The hub route uses only JobId and
        /// JobDisplayId. The network route also receives AgentConfigId, TestConnect, RetryTimeouts
        /// and FromHubService, through an overload whose parameters come in a different order.
        /// </summary>
        public async Task<SPIConnector.ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid AgentConfigId, Guid JobId, string JobDisplayId = "", bool RetryTimeouts = true, bool TestConnect = false, bool FromHubService = false)
        {
            // Awaiting an already completed delay does not yield, so the method runs synchronously
            // up to the first await that is actually pending.
            await Task.Delay(0);
            SPIConnector.ConnectToServiceResponse response = null;

            // The in-process bus serves only this computer's service when it runs in this process;
            // any other service is reached over the network.
            if (m_Connector.OnLocalMachine && SPIIOBus.ptrFileIOService != null)
                response = await FileIOConnectToHubAsync(JobId, JobDisplayId);
            else
                response = await FileIOConnectToServiceAsync(JobId, JobDisplayId, TestConnect, AgentConfigId, RetryTimeouts, FromHubService);
            return response;
        }

        /// <summary>
        /// Each pass of the loop optionally connects, queries by one route, turns any failure into
        /// an SPIException, and lets ShouldTransmissionBeRetried decide whether to go round again.
        /// After the last pass the final error is thrown, or the status is returned. With
        /// SkipConnect set, no connection is attempted; for a non-bus direct route, the method then
        /// fails unless some direct connection already exists.
        /// </summary>
        public async Task<IOServiceStatus> GetIOServiceStatusAsync(bool RetryTimeouts = true, bool SkipConnect = false)
        {
            IOServiceStatus Response = null;
            int RoutineIdx = 0;
            FileIOConnected();
            SPIException MELRADEXEx = null;
            bool TryAgain;
            int RetryCount = 0;
            // Saved so the logging task id can be put back after a bus call and after any failure
            // in this loop.
            string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            // The hub, and this computer's service when it runs in this process, answer through the
            // in-process bus, as FileIOConnectToServiceAsync connects them.
            bool ViaServiceBus = m_Connector.IsHubService || (m_Connector.OnLocalMachine && SPIIOBus.ptrFileIOService != null);

            do
            {
                // The check comes before MELRADEXEx is reset. On the first pass a break therefore
                // returns null without error. On a later pass it throws the error left by the
                // previous pass.
                if (DroppingConnections)
                {
                    break;
                }
                TryAgain = false;
                MELRADEXEx = null;
                FileIOConnectionItem FileIOConnection = null;
                try
                {
                    // The index returned here is handed back to SPIExit in the finally block, so
                    // each pass enters and exits exactly once.
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetIOServiceStatusAsync");
                    // Counted with Interlocked because other requests on this communicator can
                    // change the same counter at the same time; the matching decrement is in the
                    // finally block.
                    Interlocked.Increment(ref m_ActiveRequestCount);
                    if (!SkipConnect)
                    {
                        if (!m_Connector.FileIOConnected)
                        {
                            // Connects with empty config and job ids. A failed connect does not
                            // throw here; its exception is kept so the query below is skipped and
                            // the failure goes to the retry decision.
                            SPIConnector.ConnectToServiceResponse result = await FileIOConnectToServiceAsync(Guid.Empty, Guid.Empty, "", RetryTimeouts);
                            if (result.MELRADEXEx != null)
                            {
                                MELRADEXEx = result.MELRADEXEx;
                            }
                        }
                    }
                    else if (!ViaServiceBus && m_Connector.UseDirectConnection && !FileIOConnectionSet.FileIOAnyDirectConnections())
                    {
                        // Reached only when SkipConnect is set, the call would go through neither
                        // the bus nor a callback, and the connection set holds no direct
                        // connection.
                        string msg = $"{MachineName.LocalMachine.ComputerName} does not have a direct connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                        throw new SPIException(SPIBaseSource.cSPI, false, null, 0, msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                    }

                    // The service is queried only when the connect step produced no error.
                    if (MELRADEXEx == null)
                    {
                        if (ViaServiceBus)
                        {
                            // The bus answers in-process. The status is then saved with a
                            // StartTime of 0, so no ping time or server clock offset is computed
                            // on this route.
                            Response = SPIIOBus.GetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, MachineName.LocalMachine.ComputerName);
                            SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                            FileIOSaveServiceStatus(Response, 0);
                        }
                        else if (!m_Connector.UseDirectConnection)
                        {
                            CallbackStatus FileIOCallbackConnection = null;
                            try
                            {
                                // Looks up a callback connection with an empty source id. Any
                                // connection found is handed back in the inner finally block,
                                // whether or not the call succeeds.
                                FileIOCallbackConnection = FileIOConnectionSet.FindCallbackConnectionForSourceId(Guid.Empty);
                                if (FileIOCallbackConnection == null)
                                {
                                    throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                                }

                                // The proxy sends the call back over the channel the remote
                                // service opened to this process, rather than over a new outgoing
                                // connection.
                                IFileIOCallback callBackClient = FileIOCallbackConnection.OperationContext.GetCallbackChannel<IFileIOCallback>();
                                // Making the connection's OperationContext current means the
                                // headers set inside this scope belong to that connection's
                                // context while the call is made.
                                using (OperationContextScope scope = new OperationContextScope(FileIOCallbackConnection.OperationContext))
                                {
                                    // Header info is mainly for logging - logging on the callback is automatically associated with the logging on the client. 
                                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                    MELRADEXMsgHeader<string>.SetCurrent("Action", "GetServiceStatus");
                                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                                    // OperationTimeout is a property of the channel, so this value
                                    // also applies to later calls made on the same callback
                                    // channel.
                                    FileIOCallbackConnection.OperationContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
                                    Response = callBackClient.CallbackGetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, MachineName.LocalMachine.ComputerName);
                                }
                                FileIOSaveServiceStatus(Response, 0);
                            }
                            catch (Exception ex)
                            {
                                // Attaches the error and rethrows, leaving the conversion into an
                                // SPIException to the outer catch.
                                SPIBaseSource.SPI_AssertErrAttach(ex);
                                throw;
                            }
                            finally
                            {
                                if (FileIOCallbackConnection != null)
                                {
                                    FileIOConnectionSet.ReleaseBusyCallback(FileIOCallbackConnection);
                                }
                            }
                        }
                        else
                        {
                            // Direct route: takes a direct connection for the job from the set. It
                            // is released in the outer finally block, with a success flag.
                            FileIOConnection = FileIOConnectionSet.FindDirectConnection("", m_ConnectorSet.JobId, false);
                            if (FileIOConnection == null)
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                            }

                            Response = FileIOConnection.GetIOServiceStatus();
                        }
                    }
                }
                catch (Exception ex3)
                {
                    // Any failure from connecting, finding a connection or calling the service
                    // ends up here. It is converted into an SPIException that the retry decision
                    // and the final throw can use.
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    MELRADEXEx = SaveCommunicationsException(ex3, 0, false);
                }
                finally
                {
                    if (!RetryTimeouts)
                    {
                        // When timeouts are not to be retried, the count is forced to 10 before
                        // every retry decision.
                        RetryCount = 10;
                    }

                    AsyncRequestItem AsyncReqItem = null;
                    // The exception and the count are passed by reference, so the decision can
                    // replace or clear the error that is later thrown. No async item exists for a
                    // status request, so null is passed.
                    TryAgain = ShouldTransmissionBeRetried(ref MELRADEXEx, ref AsyncReqItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService);
                    if (FileIOConnection != null)
                    {
                        // The success flag is read after the retry decision, which may have
                        // changed MELRADEXEx by reference.
                        FileIOConnectionSet.ReleaseBusyDirectConnection(FileIOConnection, MELRADEXEx == null);
                        FileIOConnection = null;
                    }
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                }
            } while (TryAgain);
            if (MELRADEXEx != null)
            {
                // Only the error from the last pass is thrown; errors from earlier passes were
                // replaced on each retry.
                throw MELRADEXEx;
            }
            return Response;
        }

        /// <summary>
        /// Copies a service status onto m_Connector. Outside the hub, a null status throws with a
        /// message about the ProtoBuf behaviour on the client references. A StartTime of 0 skips
        /// both ping timing and the server clock offset.
        /// </summary>
        internal void FileIOSaveServiceStatus(IOServiceStatus ServiceStatus, double StartTime)
        {
            if (!m_Connector.IsHubService)
            {
                if (ServiceStatus == null)
                {
                    throw new ApplicationException("You appear to have forgotten to update the File I/O client references with <ProtoBuf.ServiceModel.ProtoBehavior()>.");
                }

                if (StartTime != 0)
                {
                    // Ping Time
                    ComputePingTime(StartTime);

                    if (!m_Connector.OnLocalMachine)
                    {
                        // Time Difference Between Local And Server Machines
                        double PingTime;
                        // The timer difference is treated as milliseconds by the AddMilliseconds
                        // call below.
                        PingTime = SPIBaseW.HighResTimer() - StartTime;
                        // Assume latency each way is equal and about half the ping time.
                        m_Connector.ServerTimeDiff = ServiceStatus.CurrentUTCTime - DateTime.UtcNow.AddMilliseconds(-PingTime / 2);
                    }
                }
            }

            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.DisplayTraceName + ": " + ServiceStatus + "\r\n" + $"ServerTimeDiff={m_Connector.ServerTimeDiff}");
            }

            m_Connector.FileSvcDLLVersion = ServiceStatus.ServiceVersionString;
            // The version string is parsed to bytes and packed into an integer.
            // FileIOFileTaskRequestAsync copies this value into action paths whose AgentVersion is
            // still 0.
            m_Connector.AgentVersion = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(m_Connector.FileSvcDLLVersion));
            m_Connector.SystemFeatureFlags = ServiceStatus.SystemFeatureFlags;
            m_Connector.OSVersionString = ServiceStatus.OSVersionString;
            m_Connector.RDCVersion = ServiceStatus.RDCVersion;
            m_Connector.MinimumRDCVersion = ServiceStatus.MinimumRDCVersion;
            // Set here from the service feature bit. After a waited file task it is overwritten
            // from the NoFastFileWrite flag of that response.
            m_Connector.DelayFileCopies = (ServiceStatus.SystemFeatureFlags & IOServiceStatus.SystemFeatures.DelayFileCopies) == IOServiceStatus.SystemFeatures.DelayFileCopies;

            // The latency map is replaced only when the service sends one; a null map leaves the
            // previous entries in place.
            if (ServiceStatus.ConnectionsLatency != null)
            {
                // Clear and refill happen under a lock on the collection itself, so code locking
                // the same object does not see a half-filled map.
                lock (m_ConnectorSet.ConnectionsLatency)
                {
                    m_ConnectorSet.ConnectionsLatency.Clear();
                    foreach (var LatItem in ServiceStatus.ConnectionsLatency)
                    {
                        m_ConnectorSet.ConnectionsLatency.Add(LatItem.Key, LatItem.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Executes file copy and other similar file tasks related to multipoint file transfers.
        /// </summary>
        /// <param name="Request">The request configuration. This object holds the request details.</param>
        /// <param name="ResponseExpected">Setting this to true waits for the outcome of the request.</param>
        /// <param name="TimeOut">Timeout in milliseconds for the transaction. int.MaxValue or 0 uses the default timeout.</param>
        /// <returns>The request with its outcome details.</returns>
        public async Task<FileTaskRequest> FileIOFileTaskRequestAsync(FileTaskRequest Request, bool ResponseExpected, bool AllowAsync = true, int TimeOut = int.MaxValue, bool FromHubService = false)
        {
            await Task.Delay(0);
            // Starts out as the caller's own request object and is replaced by the object from the
            // async item after a wait. Outcomes are reported through its ex field or its action
            // paths; exceptions raised inside the try block are not passed to the caller.
            FileTaskRequest FileTaskRequestEx = Request;
            int RoutineIdx = 0;
            // Read before any work. At the end, lines buffered during the request are flushed when
            // buffering was on; otherwise the buffered-line limit is set to 0.
            bool BufferLogLines = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax > 0;
            AsyncRequestItem AsyncReqItem = null;
            string SuffixMsg = "";

            // Cleared so that a reused request does not start with an old error. The wait step
            // below only runs while ex is null.
            Request.ex = null;

            // The instance setting m_AllowAsync overrides the caller's AllowAsync argument.
            if (!m_AllowAsync)
            {
                AllowAsync = false;
            }

            string SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            CallbackStatus FileIOCallbackConnection = null;
            try
            {
                // Counts pending action paths whose root is a UNC path (starting with two
                // backslashes) or an FTP path. Each one counted extends the response deadline by
                // one resolved timeout.
                int SourcePathIsFolder = 0;
                if (!string.IsNullOrEmpty(Request.JobDisplayId) && !FromHubService)
                {
                    if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MELRADEXClient || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPIUI)
                    {
                        // Only the client and UI programs switch the logging task id to the job
                        // display id, and only when the request did not come from the hub service.
                        SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;                        
                    }
                }

                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOFileTaskRequestAsync");
                if (Request.ActionPaths != null)
                {
                    foreach (ActionPath AP in Request.ActionPaths)
                    {
                        if (AP != null)
                        {
                            if (AP.ActionResult == ActionPath.ActionResults.ConnectionPending)
                            {
                                // The null-coalescing guard lets a null RootPath count as empty
                                // instead of throwing.
                                if ((AP.RootPath ?? "").Length > 0)
                                {
                                    if (AP.RootPath.StartsWith(@"\\") || AP.IsFTP)
                                    {
                                        SourcePathIsFolder++;
                                    }
                                }
                            }

                            // Paths whose server has no connector in the set are left unchanged.
                            SPIConnector OtherConnector = m_ConnectorSet.FindConnectorByComputerName(AP.ComServerName);
                            if ((OtherConnector != null))
                            {
                                // An AgentVersion already set on the path is kept; only 0 is
                                // replaced with the connector's value.
                                if (AP.AgentVersion == 0)
                                    AP.AgentVersion = OtherConnector.AgentVersion;
                                if (!string.IsNullOrEmpty(OtherConnector.PublicCert))
                                {
                                    ISPICommunicator communicator = m_ConnectorSet.FindCommunicatorByComputerName(AP.ComServerName);
                                    // The four credential fields are passed through ProcessValue
                                    // of the communicator for that path's server, not of this one.
                                    // The cast requires that communicator to be an
                                    // SPICommunicatorWCF.
                                    AP.AgentReg1 = ((SPICommunicatorWCF)communicator).ProcessValue(AP.AgentReg1);
                                    AP.AgentReg2 = ((SPICommunicatorWCF)communicator).ProcessValue(AP.AgentReg2);
                                    AP.PathUserId = ((SPICommunicatorWCF)communicator).ProcessValue(AP.PathUserId);
                                    AP.PathPassword = ((SPICommunicatorWCF)communicator).ProcessValue(AP.PathPassword);
                                }
                            }
                        }
                    }
                }

                if ((Request.AgentReg1 ?? "").Length == 0)
                {
                    // If we have a transfer from another server, we may need the credentials from that one.
                    if (Request.ActionPaths != null && Request.ActionPaths.Count() > 0)
                    {
                        // Borrows the credentials of the first non-null action path, which the
                        // loop above has already run through ProcessValue, so they are not
                        // processed again. If every entry is null, First throws, and the catch
                        // below turns that into the request's error.
                        Request.AgentReg1 = Request.ActionPaths.Where(ap => ap != null).First().AgentReg1;
                        Request.AgentReg2 = Request.ActionPaths.Where(ap => ap != null).First().AgentReg2;
                    }
                }
                else
                {
                    // Credentials supplied on the request itself are processed with this
                    // communicator.
                    Request.AgentReg1 = ProcessValue(Request.AgentReg1);
                    Request.AgentReg2 = ProcessValue(Request.AgentReg2);
                }

                Request.TaskStartTime = DateTime.UtcNow;
                // The finish time stays at the database zero date until a response is waited for;
                // it is then set to the time of the reply.
                Request.TaskFinishTime = LandaRia.SPIBase.DBDateZero;

                // Add origin and destination references, but don't update if already [properly] defined.
                if ((Request.OriginServiceAccessName ?? "").Length == 0)
                {
                    Request.OriginServiceAccessName = m_ConnectorSet.LocalServiceItem.AccessName;
                }

                if ((Request.ComServiceAccessName ?? "").Length == 0)
                {
                    Request.ComServiceAccessName = m_Connector.AccessName;
                }

                if ((Request.ComServerName ?? "").Length == 0)
                {
                    Request.ComServerName = ComputerName;
                }

                // The log wording follows the route the request will take: the bus for the hub, a
                // direct client, or a callback that forwards file transfers.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    if (Request.SourceId == Guid.Empty && m_Connector.UseDirectConnection)
                    {
                        if (m_Connector.IsHubService)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"Sending to {m_Connector.DisplayTraceName} with MELRADEXServiceBus: " + "\r\n" + Request);
                        }
                        else
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"Sending to {m_Connector.DisplayTraceName} with direct client: " + "\r\n" + Request);
                        }
                    }
                    else if (Request.FileAction == FileTaskRequest.ActionRequests.FileTrans)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Sending via callback to job for forwarding to {Request.ComServerName}({Request.ComServiceAccessName}). " + "\r\n" + Request);
                    }
                    else
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Sending via callback. This is expected to be {Request.ComServerName}({Request.ComServiceAccessName}). " + "\r\n" + Request);
                    }
                }

                // SuffixMsg is appended to communication error messages built by
                // SaveCommunicationsException and FileIOTrySend.
                SuffixMsg = $"Transmitting Request.FileAction={Request.FileAction.ToString()}. ";

                // ActionPaths is an array, so GetUpperBound(0) is its last index. With 3 paths the
                // upper bound is 2, and a SourcePathIdx of 3 skips this block.
                if (Request.SourcePathIdx >= 0 && Request.ActionPaths != null && Request.SourcePathIdx <= Request.ActionPaths.GetUpperBound(0))
                {
                    if (Request.IsCopyAction)
                    {
                        if (Request.ActionPaths[Request.SourcePathIdx] != null)
                        {
                            ActionPath ap = Request.ActionPaths[Request.SourcePathIdx];
                            // Both conditions must hold: the source path is still pending, and its
                            // server's connector runs on this machine.
                            if (ap.ActionResult == ActionPath.ActionResults.ConnectionPending && m_ConnectorSet.FindConnectorByComputerName(ap.ComServerName).OnLocalMachine)
                            {
                                // If it is a Source Machine, let's say that it's a pass through from that destination connection.
                                SuffixMsg += "This is a source path location. ";
                            }
                        }
                    }

                }

                bool TryAgain = false;
                bool WaitedForResponse = false;
                int LocalRetryCount = 0;
                // Runs once, plus at most one more pass after a response timeout; LocalRetryCount
                // caps the retries at 1.
                do
                {
                    if (TryAgain)
                    {
                        // A retry gets a new RequestId, so the async item created below is
                        // registered under an id different from the attempt that timed out.
                        Request.RequestId = Guid.NewGuid();
                    }
                    TryAgain = false;
                    WaitedForResponse = false;

                    if (ResponseExpected)
                    {
                        // Created before sending, keyed by Request.RequestId. FileIOWait later
                        // waits on it, and its FileTaskRequest becomes the result.
                        AsyncReqItem = new AsyncRequestItem(m_Connector, this, m_ConnectorSet, AsyncRequestItem.ServiceTypes.FileIOService, Request.RequestId);
                        AsyncReqItem.FileTaskRequest = Request;
                        AsyncReqItem.CanDisposeEvent = true;
                    }

                    if (m_Connector.IsHubService)
                    {
                        // The hub hands the request to the in-process bus; as in the status path,
                        // the logging task id is restored afterwards.
                        SPIIOBus.FileIORequest(Request);
                        SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    }
                    else
                    {
                        string LocalLogTaskId;
                        CallbackStatus LocalCallbackStatus;
                        string LocalSuffixMsg;
                        bool UsingClone = false;
                        FileTaskRequest LocalRequest = Request;

                        // A request with a SourceId must use that source's callback. With no
                        // SourceId on a callback route, any callback to the agent is used and its
                        // session's source id is written into Request.SourceId, so a retry takes
                        // the first branch. On a direct route with no SourceId, no callback is
                        // looked up and null is passed on.
                        if (Request.SourceId != Guid.Empty)
                        {
                            FileIOCallbackConnection = FileIOConnectionSet.FindCallbackConnectionForSourceId(Request.SourceId);
                            if (FileIOCallbackConnection == null)
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                            }
                        }
                        else if (!m_Connector.UseDirectConnection)
                        {
                            FileIOCallbackConnection = FileIOConnectionSet.FindAnyCallbackConnectionToAgent();
                            if (FileIOCallbackConnection != null)
                            {
                                Request.SourceId = FileIOConnectionSet.SourceIdFromSessionId(FileIOCallbackConnection.SessionId);
                            }
                            else
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                            }
                        }

                        // because the Request Item gets returned and modified. If it's synchronous responses, we need to clean up.
                        if (ResponseExpected)
                        {
                            // Sends inline with the caller's request. The returned exception, or
                            // null, becomes the request's error. The callback is passed by
                            // reference, so FileIOTrySend can replace or clear it.
                            FileTaskRequestEx.ex = FileIOTrySend(LocalRequest, UsingClone, ref FileIOCallbackConnection, SuffixMsg, false);
                        }
                        else
                        {
                            // Without a wait, the send runs on a worker task with a clone of the
                            // request, so the caller can keep using the original. The ex field
                            // stays null because the outcome is not known here.
                            UsingClone = true;
                            LocalRequest = Request.Clone(false, true, true);
                            LocalRequest.ForwardedFileAction = Request.ForwardedFileAction;

                            Request.CloneReferences(LocalRequest);

                            FileTaskRequestEx.ex = null;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"Sending RequestId={Request.RequestId} to worker thread. ");
                            }

                            LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                            LocalSuffixMsg = SuffixMsg;
                            LocalCallbackStatus = FileIOCallbackConnection;
                            // The worker now holds the callback connection. Clearing the field
                            // stops the finally block below from releasing a connection the worker
                            // is still using.
                            FileIOCallbackConnection = null;
                            // The lambda captures only locals copied above, so later changes in
                            // this method do not reach the worker. The final argument is true on
                            // this path.
                            SPIBaseSource.cSPI.StartNewTask(new Action(() =>
                            {
                                SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                                CallbackStatus LocalFileIOCallbackConnection = LocalCallbackStatus;
                                FileIOTrySend(LocalRequest, UsingClone, ref LocalFileIOCallbackConnection, LocalSuffixMsg, true);
                            }));
                        }
                    }

                    // Now wait for outcome
                    if (FileTaskRequestEx.ex == null && ResponseExpected)
                    {
                        // Wait until the Response arrives
                        DateTime EndTime = default;

                        // Copy, stream and remote copy actions wait up to two days, leaving the
                        // server room to time out first.
                        if (Request.IsCopyAction || Request.FileAction == FileTaskRequest.ActionRequests.StreamFile || Request.FileAction == FileTaskRequest.ActionRequests.RemoteCopy)
                        {
                            // Should almost never be this high, but give the server some leeway to time out before timing out locally as well.
                            EndTime = DateTime.UtcNow.AddDays(2);
                        }
                        else if (Request.FileAction == FileTaskRequest.ActionRequests.TestPath && Request.IsFolder == true)
                        {
                            // No fast file writing on the other end - we need to count on a full size file before looking for it.
                            bool FileWriteDelayFlag = false;
                            foreach (ActionPath ap in Request.ActionPaths)
                            {
                                // Any path flagged VerifyAfterCopy sets a fixed 15-minute deadline
                                // and ends the scan.
                                if ((ap.Flags & ActionPath.ActionPathFlags.VerifyAfterCopy) == ActionPath.ActionPathFlags.VerifyAfterCopy)
                                {
                                    // Adjust timeout when doing computer comparison.
                                    EndTime = DateTime.UtcNow.AddMinutes(15);
                                    FileWriteDelayFlag = true;
                                    break;
                                }
                            }

                            if (!FileWriteDelayFlag)
                            {
                                if (m_Connector.ResolvedTimeoutSeconds > ConnectionConfig.DefaultTimeoutSeconds)
                                {
                                    // The 5-minute base grows in proportion to the resolved
                                    // timeout. A resolved timeout three times the default gives 15
                                    // minutes; one at or below the default gives 5.
                                    EndTime = DateTime.UtcNow.AddMinutes((5.0 * m_Connector.ResolvedTimeoutSeconds) / ConnectionConfig.DefaultTimeoutSeconds);
                                }
                                else
                                {
                                    EndTime = DateTime.UtcNow.AddMinutes(5);
                                }
                            }
                        }
                        else if (Request.FileAction == FileTaskRequest.ActionRequests.Delete && Request.IsFolder == true)
                        {
                            // Folder delete recursion depth and breadth can get large with open files.
                            // Time waits until all sub files are deleted, so take awhile,
                            // but 60 minutes is surely long enough.

                            EndTime = DateTime.UtcNow.AddMinutes(60);
                        }
                        else if (Request.FileAction == FileTaskRequest.ActionRequests.ZipFileCreate)
                        {
                            // Pretty big time range for possibly large zips.
                            EndTime = DateTime.UtcNow.AddMinutes(10d);
                        }
                        else if (Request.FileAction == FileTaskRequest.ActionRequests.ConnectUser)
                        {
                            // This is only a user auth test should be faster than most.
                            EndTime = DateTime.UtcNow.AddMinutes(10);
                        }
                        else if (Request.FileAction == FileTaskRequest.ActionRequests.Sleep || Request.FileAction == FileTaskRequest.ActionRequests.DisconnectUser || Request.FileAction == FileTaskRequest.ActionRequests.Ping)
                        {
                            // Only a short wait.
                            EndTime = DateTime.UtcNow.AddMinutes(2);
                        }
                        else if (TimeOut != int.MaxValue && TimeOut != 0)
                        {
                            // The deadline is never shorter than the resolved timeout. With a
                            // resolved timeout of 30 s, a TimeOut of 10000 ms waits 30 s, while
                            // 120000 ms waits 120 s.
                            if (TimeOut < m_Connector.ResolvedTimeoutSeconds * 1000)
                            {
                                EndTime = DateTime.UtcNow.AddSeconds(m_Connector.ResolvedTimeoutSeconds);
                            }
                            else
                            {
                                EndTime = DateTime.UtcNow.AddMilliseconds(TimeOut);
                            }

                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"Timeout={TimeOut:n0}ms");
                            }
                        }
                        else
                        {
                            // Same scaling as the TestPath folder case: the resolved timeout
                            // relative to the default scales a 5-minute base.
                            if (m_Connector.ResolvedTimeoutSeconds > ConnectionConfig.DefaultTimeoutSeconds)
                            {
                                EndTime = DateTime.UtcNow.AddMinutes((5.0 * m_Connector.ResolvedTimeoutSeconds) / ConnectionConfig.DefaultTimeoutSeconds);
                            }
                            else
                            {
                                EndTime = DateTime.UtcNow.AddMinutes(5);
                            }
                        }

                        // Adds one resolved timeout per counted UNC or FTP source path. For
                        // example, 3 such paths with a 30 s resolved timeout add 90 s.
                        if (SourcePathIsFolder > 0)
                        {
                            if (SourcePathIsFolder == 1)
                            {
                                EndTime = EndTime.AddSeconds(m_Connector.ResolvedTimeoutSeconds);
                            }
                            else
                            {
                                EndTime = EndTime.AddSeconds(m_Connector.ResolvedTimeoutSeconds * SourcePathIsFolder);
                            }
                        }

                        // The callback is released before a wait that may last days, so it is not
                        // held busy for that long. Its OperationContext is still passed to
                        // FileIOWait.
                        OperationContext LocalContext = null;
                        if (FileIOCallbackConnection != null)
                        {
                            LocalContext = FileIOCallbackConnection.OperationContext;
                            FileIOConnectionSet.ReleaseBusyCallback( FileIOCallbackConnection);
                            FileIOCallbackConnection = null;
                        }

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"EndRetries={EndTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
                        }

                        // Called without await, so the wait runs on the current thread. Afterwards
                        // AsyncReqItem holds either the reply or an error.
                        FileIOWait(AsyncReqItem, EndTime, LocalContext);
                        WaitedForResponse = true;
                        // Only a CommTimeout on the first attempt is retried. A callback route
                        // also needs some callback connection still present for Request.SourceId.
                        // A direct route needs the connector to have connected successfully
                        // before. The timed-out item is disposed and cleared so that the finally
                        // block does not dispose it again.
                        if (AsyncReqItem.Ex != null && LocalRetryCount < 1 && AsyncReqItem.Ex.EventCategory == SPIBase.EventCategory.CommTimeout)
                        {
                            if (Request.SourceId != Guid.Empty || !m_Connector.UseDirectConnection)
                            {
                                if (FileIOConnectionSet.AnyCallbackConnections(Request.SourceId))
                                {
                                    LocalRetryCount++;
                                    TryAgain = true;
                                    AsyncReqItem.Dispose();
                                    AsyncReqItem = null;
                                }
                            }
                            else if (m_Connector.HadSuccessfulConnect)
                            {
                                LocalRetryCount++;
                                TryAgain = true;
                                AsyncReqItem.Dispose();
                                AsyncReqItem = null;
                            }
                        }
                    }
                } while (TryAgain);

                if (WaitedForResponse)
                {
                    // The reply object replaces the caller's request as the result. Its start time
                    // is taken from the original request, and its finish time is the moment of
                    // return.
                    FileTaskRequestEx = AsyncReqItem.FileTaskRequest;
                    FileTaskRequestEx.TaskStartTime = Request.TaskStartTime;
                    FileTaskRequestEx.TaskFinishTime = DateTime.UtcNow;

                    // The response Flags are read as action path flags. Their NoFastFileWrite bit
                    // decides whether later copies on this connector are delayed.
                    m_Connector.DelayFileCopies = ((ActionPath.ActionPathFlags)FileTaskRequestEx.Flags & ActionPath.ActionPathFlags.NoFastFileWrite) == ActionPath.ActionPathFlags.NoFastFileWrite;
                }
            }
            catch (Exception ex2)
            {
                SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                // The third argument is true when the request went, or would go, through a
                // callback connection.
                FileTaskRequestEx.ex = SaveCommunicationsException(ex2, 0, Request.SourceId != Guid.Empty || !m_Connector.UseDirectConnection, SuffixMsg);
            }
            finally
            {
                // An error found while waiting is used only when the send itself reported none.
                if (AsyncReqItem != null && AsyncReqItem.Ex != null && FileTaskRequestEx.ex == null)
                {
                    FileTaskRequestEx.ex = AsyncReqItem.Ex;
                }

                if (FileTaskRequestEx.ex != null)
                {
                    // The callback connection is usually null here: it was released before the
                    // wait or handed to the worker. It is non-null only when a failure came after
                    // it was found.
                    DropSingleConnection(FileTaskRequestEx, FileIOCallbackConnection);
                    if (FileTaskRequestEx.ActionPaths != null && FileTaskRequestEx.ActionPaths.Count() != 0)
                    {
                        // Copy Error to Paths
                        // Mark Pending Errors to Not Done
                        foreach (ActionPath AP in FileTaskRequestEx.ActionPaths)
                        {
                            // Only paths still pending take the error; paths that already have a
                            // result keep it. Each path gets its own clone, so changing one path's
                            // category does not affect the others.
                            if (AP != null && AP.ActionResult == ActionPath.ActionResults.ConnectionPending)
                            {
                                AP.ResultEx = FileTaskRequestEx.ex.Clone();
                                if (IsCommunicationsException(AP.ResultEx))
                                {
                                    SPIConnector OtherConnector = m_ConnectorSet.FindConnectorByComputerName(AP.ComServerName);
                                    // A communications failure counts as a network fault only for
                                    // a path served by this same remote connector. Paths on other
                                    // or local connectors, or with no connector, are marked
                                    // NoAction with the communication-disabled category.
                                    if (OtherConnector == null || OtherConnector.OnLocalMachine || !object.ReferenceEquals(OtherConnector, m_Connector))
                                    {
                                        AP.ActionResult = ActionPath.ActionResults.NoAction;
                                        AP.ResultEx.EventCategory = SPIBase.EventCategory.CommunicationDisabled;
                                    }
                                    else
                                    {
                                        AP.ActionResult = ActionPath.ActionResults.Network;
                                        AP.ResultEx.EventCategory = SPIBase.EventCategory.CommunicationClient;
                                    }
                                }
                                else
                                {
                                    AP.ActionResult = ActionPath.ActionResults.Software;
                                }
                            }
                        }

                        // Once the error has been copied into the action paths, the request-level
                        // error is cleared. A request without action paths keeps it in ex.
                        FileTaskRequestEx.ex = null;
                    }
                }

                if (FileIOCallbackConnection != null)
                {
                    // Releases a callback that an early failure left held, so the connection does
                    // not stay marked busy.
                    FileIOConnectionSet.ReleaseBusyCallback(FileIOCallbackConnection);
                    FileIOCallbackConnection = null;
                }

                // Log for all but MELRADEXService because logging happened as received in the parent routine.
                if (ResponseExpected == true && SPIBaseSource.cSPI.cSPILog.LogIsActive && SPIBaseSource.cSPI.SPIProgramId != SPIBase.SPIProgramIds.MELRADEXService)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("I/O Response: " + "\r\n" + FileTaskRequestEx);
                }

                if (AsyncReqItem != null)
                {
                    // Disposed on every exit path except the one where the worker task owns the
                    // send; no item exists then, because ResponseExpected was false.
                    AsyncReqItem.Dispose();
                    AsyncReqItem = null;
                }
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            if (BufferLogLines)
            {
                SPIBaseSource.cSPI.cSPILog.FlushBufferedLines();
            }
            else
            {
                SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = 0;
            }

            return FileTaskRequestEx;
        }
    }
}
