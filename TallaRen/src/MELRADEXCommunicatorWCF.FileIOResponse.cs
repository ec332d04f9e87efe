/*
 * Sends File I/O responses back to whoever issued the request, and connects this communicator to
 * the local I/O service bus. FileIOResponseAsync stamps an order number and task-id header flags
 * on the request. It then either sends at once through FileIOReturnResponseViaServiceClient, over
 * the service bus or a direct connection, or hands a copy to a worker thread that runs
 * FileIOResponseViaCallback over a WCF duplex callback channel. Each send path repeats on
 * ShouldTransmissionBeRetried, marks repeats with MELRADEXResend, and brackets its work with
 * SPIEnter/SPIExit and the shared active-request counter. FileIOConnectToHubAsync wires the
 * SPIIOBus delegates, connects, and stores the certificate the service returns in m_Connector.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using LandaRia;
using SPIStdBaseWLib;
using BraleLix;
using MELRADEXServiceBusLib;
using SPIComConfigLib;
using JalmeDor;
using SPICryptoLib;
using VelvaTec;
using static LandaRia.SPIBase;
using static BraleLix.SPIConnector;
using System.Linq;
using IFileIOCallback = ZalveDor.IFileIOCallback;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        #region FileIO Communications

        /// <summary>
        /// Sends a File I/O response back to the client that issued the request.
        /// </summary>
        public async Task<bool> FileIOResponseAsync(FileTaskRequest Request)
        {
            // Task.Delay(0) returns an already completed task, so this await does not yield and
            // the method body runs on the caller's thread.
            await Task.Delay(0);
            int OldTraceLevel = 0;
            bool fEntered = false;
            SPIException MELRADEXEx = default;
            // The caller's log task id is saved here and written back just before the method
            // returns true.
            var LogTaskId = SPIBaseSource.cSPI.LogTaskId;
            if (!string.IsNullOrEmpty(Request.JobDisplayId))
            {
                // Only the I/O agent and the hub service switch the log task id to the job's
                // display id, so the log lines that follow for this response are tagged with the
                // job.
                if (SPIBaseSource.cSPI.SPIProgramId == SPIProgramIds.IOAgent ||
                    SPIBaseSource.cSPI.SPIProgramId == SPIProgramIds.IOManagerHubService)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Tracing FileIOResponse to {Request.JobDisplayId}", true, true);
                    }
                    SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                }
            }

            // Each pass of this loop is one send attempt, and ShouldTransmissionBeRetried in the
            // finally block decides whether another pass runs.
            bool Retry = false;
            int RetryCount = 0;
            do
            {
                if (Retry)
                {
                    // Every pass after the first sets MELRADEXResend in Flags2, so the receiver
                    // can tell that the message is a repeat.
                    Request.Flags2 |= FileTaskRequest.RequestFlags2.MELRADEXResend;
                }

                Retry = false;
                try
                {
                    OldTraceLevel = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOResponseAsync");
                    // This increment is undone in the finally block when fEntered is true, or
                    // undone early on the callback path before the worker starts.
                    FileIOConnectionSet.FileIOIncrementTotalActiveRequests(Request.FileAction);
                    // fEntered is set only after SPIEnter and the increment have both returned, so
                    // the finally block never decrements a count that was not raised.
                    fEntered = true;

                    // A new order number is taken from the shared static counter unless the caller
                    // asked to keep one that is already set. For example, with
                    // PreserveRequestOrder set and RequestOrder 42, both 42 and WhenToProcess are
                    // kept. With the flag set but RequestOrder 0, or with the flag clear, the next
                    // counter value and the current UTC time are used.
                    if ((Request.Flags & FileTaskRequest.RequestFlags.PreserveRequestOrder) == 0 || Request.RequestOrder == 0L)
                    {
                        Request.RequestOrder = Interlocked.Increment(ref FileTaskRequest.s_RequestOrder);
                        Request.WhenToProcess = DateTime.UtcNow;
                    }

                    // Clearing PreserveRequestOrder makes it apply once: a later pass of this
                    // loop, or a later send of the same object, gets a fresh order number.
                    Request.Flags &= ~(FileTaskRequest.RequestFlags.PreserveRequestOrder);

                    // Each branch below clears both task-id flags and then sets at most one.
                    // FileIOResponseViaCallback reads them to choose whether OriginFileTaskId goes
                    // out as a TaskId header, a TaskIdR header, or not at all. Outside the agent
                    // and the hub, the rule is simple: no header when the connector is on this
                    // machine, a TaskId header when it is not.
                    if (SPIBaseSource.cSPI.SPIProgramId != SPIProgramIds.IOAgent && SPIBaseSource.cSPI.SPIProgramId != SPIProgramIds.IOManagerHubService)
                    {
                        if (m_Connector.OnLocalMachine == true)
                        {
                            Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
                        }
                        else
                        {
                            Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
                        }
                    }
                    else
                    {
                        // For GetChildren the rule follows the forwarded action. For example,
                        // GetChildren forwarding Copy is handled as a Copy.
                        var FileAction = Request.FileAction == FileTaskRequest.ActionRequests.GetChildren ? Request.ForwardedFileAction : Request.FileAction;
                        switch (FileAction)
                        {
                            case FileTaskRequest.ActionRequests.Copy:
                            case FileTaskRequest.ActionRequests.Transfer:
                                // Copy and Transfer choose by where the source path's server
                                // lives, not by whether the connector is local. A source on this
                                // machine gives TaskId, and a source elsewhere gives TaskIdR.
                                if (Request.ActionPaths[Request.SourcePathIdx].ComServerNameUpper == MachineName.LocalMachine.ComputerNameUpper)
                                {
                                    Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
                                }
                                else
                                {
                                    Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader;
                                }
                                break;
                            // These actions follow the same rule as outside the agent: no header
                            // locally, a TaskId header otherwise.
                            case FileTaskRequest.ActionRequests.Content:
                            case FileTaskRequest.ActionRequests.CreatePath:
                            case FileTaskRequest.ActionRequests.FileInfo:
                            case FileTaskRequest.ActionRequests.Rename:
                            case FileTaskRequest.ActionRequests.Delete:
                                if (m_Connector.OnLocalMachine == true)
                                {
                                    Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
                                }
                                else
                                {
                                    Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
                                }
                                break;
                            // Archive indexing differs from the default only when the connector is
                            // remote: it then sends a TaskIdR header instead of TaskId.
                            case FileTaskRequest.ActionRequests.IndexFilesInArchive:
                                if (m_Connector.OnLocalMachine == true)
                                {
                                    Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
                                }
                                else
                                {
                                    Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader;
                                }
                                break;
                            // Any other action gets the default: no header locally, a TaskId
                            // header for a remote connector.
                            default:
                                if (m_Connector.OnLocalMachine == true)
                                {
                                    Request.Flags &= ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader);
                                }
                                else
                                {
                                    Request.Flags = (Request.Flags & ~(FileTaskRequest.RequestFlags.TransmitTaskIdHeader | FileTaskRequest.RequestFlags.TransmitTaskIdRHeader)) | FileTaskRequest.RequestFlags.TransmitTaskIdHeader;
                                }
                                break;
                        }
                    }

                    // A response with no SourceId is sent on this thread through the service
                    // client when direct connections are in use or this is the hub service. The
                    // active-request count stays raised until the finally block.
                    if ((Request.SourceId == Guid.Empty && m_Connector.UseDirectConnection == true) ||
                        (m_Connector.IsHubService == true && Request.SourceId == Guid.Empty))
                    {
                        FileIOReturnResponseViaServiceClient(Request);
                    }
                    else if (Request.SourceId == Guid.Empty && m_Connector.UseDirectConnection == true)
                    {
                        var LocalRequest = Request.Clone(false, true, true);
                        LocalRequest.ForwardedFileAction = Request.ForwardedFileAction;
                        Request.CloneReferences(LocalRequest);

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOReturnResponseViaServiceClient via worker for RequestId={Request.RequestId}", true, true);
                        }

                        var LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                        SPIBaseSource.cSPI.StartNewTask(() =>
                        {
                            SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                            FileIOReturnResponseViaServiceClient(LocalRequest);
                            m_ConnectorSet.ReleaseBuffers(LocalRequest);
                        }
                        );
                    }
                    else
                    {
                        // Every other case answers over a callback channel, on a worker thread.
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"Returning response via callback to SourceId={Request.SourceId}" + "\r\n" + Request, true, true);
                        }

                        CallbackStatus CallbackStatus = null;
                        // With no SourceId, any callback connection to the agent is taken, and
                        // SourceId is filled from that connection's session.
                        if (Request.SourceId == Guid.Empty)
                        {
                            CallbackStatus = FileIOConnectionSet.FindAnyCallbackConnectionToAgent();
                            if (CallbackStatus != null)
                            {
                                Request.SourceId = FileIOConnectionSet.SourceIdFromSessionId(CallbackStatus.SessionId);
                            }
                        }
                        else
                        {
                            CallbackStatus = FileIOConnectionSet.FindCallbackConnectionForSourceId(Request.SourceId);
                        }

                        if (CallbackStatus == null)
                        {
                            // This throw lands in the catch below, so the method records the
                            // exception and returns false without starting a worker.
                            throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", EventSeverity.Error, EventCategory.FileIO_CallbackNotAvailable);
                        }

                        // The worker gets LocalRequest2, built by Clone and CloneReferences,
                        // rather than Request. ForwardedFileAction is copied onto it explicitly.
                        var LocalRequest2 = Request.Clone(false, true, true);
                        LocalRequest2.ForwardedFileAction = Request.ForwardedFileAction;
                        Request.CloneReferences(LocalRequest2);

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOResponseViaCallback via worker for RequestId={Request.RequestId}", true, true);
                        }

                        // The count for this call is released now because
                        // FileIOResponseViaCallback raises its own count for each attempt.
                        // Clearing fEntered stops the finally block from decrementing a second
                        // time.
                        FileIOConnectionSet.FileIODecrementTotalActiveRequests();
                        fEntered = false;
                        var LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                        // The worker restores the captured log task id, reuses the callback
                        // connection found here, and passes UsingClone true so
                        // FileIOResponseViaCallback releases the clone's buffers when it is done.
                        SPIBaseSource.cSPI.StartNewTask(() =>
                        {
                            SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                            FileIOResponseViaCallback(LocalRequest2, true, CallbackStatus);
                        }
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Returning here still runs the finally block (decrement, retry decision,
                    // SPIExit), but the return ends the loop whatever Retry becomes.
                    MELRADEXEx = SaveCommunicationsException(ex, 0, false, "Error while sending File I/O response. ");
                    return false;
                }
                finally
                {
                    if (fEntered == true && FileIOConnectionSet != null)
                    {
                        FileIOConnectionSet.FileIODecrementTotalActiveRequests();
                    }

                    AsyncRequestItem Item = null;
                    // MELRADEXEx and RetryCount are passed by ref, so the attempt count carries
                    // across passes.
                    Retry = ShouldTransmissionBeRetried(ref MELRADEXEx, ref Item, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, false);

                    // SPIExit runs on every pass, matching the one SPIEnter call made on that
                    // pass.
                    SPIBaseSource.cSPI.SPIExit(OldTraceLevel);
                }
            }
            while (Retry);
            SPIBaseSource.cSPI.LogTaskId = LogTaskId;
            return true;
        }

        /// <summary>
        /// Sends one response over a WCF duplex callback channel, retrying as
        /// ShouldTransmissionBeRetried allows. If CallbackStatus is null, a connection is looked up
        /// here. UsingClone true means Response is a copy whose buffers this method releases at the
        /// end.
        /// </summary>
        private void FileIOResponseViaCallback(FileTaskRequest Response, bool UsingClone, CallbackStatus CallbackStatus)
        {
            int OldTraceLevel = 0;
            SPIException MELRADEXEx = null;

            // A RequestId is needed for the RequestId header. An empty one is replaced once before
            // the loop, so every resend carries the same id.
            if (Response.RequestId == Guid.Empty)
            {
                Response.RequestId = Guid.NewGuid();
            }

            bool Retry = false;
            int RetryCount = 0;
            do
            {
                if (Retry == true)
                {
                    Response.Flags2 |= FileTaskRequest.RequestFlags2.MELRADEXResend;
                }

                Retry = false;
                try
                {
                    OldTraceLevel = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOResponseViaCallback");
                    // Raised on each pass and lowered unconditionally in the finally block,
                    // including when the loop is left by break.
                    FileIOConnectionSet.FileIOIncrementTotalActiveRequests(Response.FileAction);

                    // A connection passed in by the caller serves the first pass only. The finally
                    // block releases it and sets it to null, so a retry pass looks one up again.
                    if (CallbackStatus == null)
                    {
                        if (Response.SourceId == Guid.Empty)
                        {
                            CallbackStatus = FileIOConnectionSet.FindAnyCallbackConnectionToAgent();
                            if (CallbackStatus != null)
                            {
                                Response.SourceId = FileIOConnectionSet.SourceIdFromSessionId(CallbackStatus.SessionId);
                            }
                        }
                        else
                        {
                            CallbackStatus = FileIOConnectionSet.FindCallbackConnectionForSourceId(Response.SourceId);
                        }

                        if (CallbackStatus == null)
                        {
                            MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", EventSeverity.Error, EventCategory.FileIO_CallbackNotAvailable);

                            // MELRADEXEx is set before the break, so the finally block still runs
                            // and logs the retry decision. The break then leaves the loop even if
                            // Retry came back true.
                            break;
                        }
                    }

                    // Throttling applies only when the connector's machine is not this one, and
                    // only when a system, connector or per-response bandwidth limit is above zero.
                    // The byte count passed is the serialized size of the whole response.
                    if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
                    {
                        if (m_ConnectorSet.SystemLimitBytesPerMS > 0.0 || m_Connector.LimitBytesPerMS > 0.0 || Response.PeakBandwidth > 0)
                        {
                            m_ConnectorSet.ThrottleSend((int)SerializeHelper.SerializedSize<FileTaskRequest>(Response), m_Connector, Response.PeakBandwidth, Response.JobId);
                        }
                    }

                    // The scope makes the callback's operation context current, so the headers set
                    // by SetCurrent below attach to the outgoing callback message. The scope is
                    // disposed once the call returns.
                    using (new OperationContextScope(CallbackStatus.OperationContext))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Response.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Response.RequestId);
                        // If both flags are set, TaskId wins. If neither is set, no task-id header
                        // is sent.
                        if ((Response.Flags & FileTaskRequest.RequestFlags.TransmitTaskIdHeader) != 0)
                        {
                            MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", Response.OriginFileTaskId);
                        }
                        else if ((Response.Flags & FileTaskRequest.RequestFlags.TransmitTaskIdRHeader) != 0)
                        {
                            MELRADEXMsgHeader<Guid>.SetCurrent("TaskIdR", Response.OriginFileTaskId);
                        }
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        // The timeout is set on the callback channel before each send, from the
                        // connector's resolved timeout.
                        CallbackStatus.OperationContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOResponse for {CallbackStatus.DisplayName}, SourceId={Response.SourceId}, RequestId={Response.RequestId}, SessionId={CallbackStatus.OperationContext.SessionId}", true, true);
                        }

                        IFileIOCallback Callback = CallbackStatus.OperationContext.GetCallbackChannel<IFileIOCallback>();
                        // The Action header is set immediately before the call it names.
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "FileIOResponseWithReply");
                        Callback.FileIOResponseWithReply(Response);

                        // LastIOTime moves only after the callback returned without throwing.
                        CallbackStatus.LastIOTime = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is saved as chained when a callback connection was in hand at
                    // the time of failure.
                    MELRADEXEx = SaveCommunicationsException(ex, 0, (CallbackStatus != null ? true : false), "Error while sending FileIOResponse. ");
                }
                finally
                {
                    FileIOConnectionSet.FileIODecrementTotalActiveRequests();

                    AsyncRequestItem Item = null;
                    // IsChainedMsg is read before the release below sets CallbackStatus to null.
                    bool IsChainedMsg = (CallbackStatus != null ? true : false);
                    Retry = ShouldTransmissionBeRetried(ref MELRADEXEx, ref Item, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, IsChainedMsg);
                    if (CallbackStatus != null)
                    {
                        // A busy callback connection is returned to the set after every pass that
                        // held one, whether the send worked or not.
                        FileIOConnectionSet.ReleaseBusyCallback(CallbackStatus);
                        CallbackStatus = null;
                    }
                    SPIBaseSource.cSPI.SPIExit(OldTraceLevel);
                }
            }
            while (Retry == true);

            // Buffers are released once, after the last attempt, whether the send succeeded or
            // not.
            if (UsingClone == true)
            {
                m_ConnectorSet.ReleaseBuffers(Response);
            }
        }

        /// <summary>
        /// Sends a response on the calling thread: over the service bus when this is the hub
        /// service, otherwise through a direct connection taken from the set. Errors are recorded
        /// and logged, not thrown to the caller.
        /// </summary>
        private void FileIOReturnResponseViaServiceClient(FileTaskRequest Response)
        {
            SPIException MELRADEXEx = null;
            int OldTraceLevel = 0;
            try
            {
                OldTraceLevel = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOReturnResponseViaServiceClient");

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Response: " + Response, true, true);
                }

                bool Retry = false;
                var RetryCount = 0;
                // The log task id is captured so it can be written back after the bus call and
                // after a failed attempt.
                var LogTaskId = SPIBaseSource.cSPI.LogTaskId;
                // The hub sends over its service bus whether or not it uses direct connections.
                if (m_Connector.UseDirectConnection == false && m_Connector.IsHubService == false)
                {
                    // The outer catch receives this, so no send is tried and the finally block
                    // logs the response as dropped.
                    throw new NotImplementedException("FileIOReturnResponseViaServiceClient is not supported when using callbacks. ");
                }
                else
                {
                    do
                    {
                        if (Retry == true)
                        {
                            Response.Flags2 |= FileTaskRequest.RequestFlags2.MELRADEXResend;
                        }

                        Retry = false;
                        FileIOConnectionItem FoundConnection = null;
                        try
                        {
                            if (m_Connector.IsHubService == true)
                            {
                                // ViaServiceBus is marked on the response before it is handed to
                                // the bus.
                                Response.ViaServiceBus = true;
                                SPIIOBus.FileIOResponseViaService(Response);
                                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                            }
                            else
                            {
                                // The third argument is true when MaxNetLoad is between 1 and 99,
                                // or when async is not allowed. For example, MaxNetLoad 50 gives
                                // true, while 0 or 100 gives !m_AllowAsync.
                                FoundConnection = FileIOConnectionSet.FindDirectConnection(Response.JobDisplayId, Response.JobId, (Response.MaxNetLoad < 100 && Response.MaxNetLoad > 0) || !m_AllowAsync);
                                if (FoundConnection == null)
                                {
                                    // Thrown inside the retry loop, so the inner catch records it
                                    // and a missing connection is retried like a failed send.
                                    throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", EventSeverity.Error, EventCategory.FileIO_CallbackNotAvailable);
                                }

                                FoundConnection.FileIOReturnResponseViaServiceClient(Response);
                            }
                        }
                        catch (Exception ex)
                        {
                            SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                            // The exception is only recorded here. Whether to send again is
                            // decided in the finally block below.
                            MELRADEXEx = SaveCommunicationsException(ex, 0, false);
                        }
                        finally
                        {
                            AsyncRequestItem Item = null;
                            Retry = ShouldTransmissionBeRetried(ref MELRADEXEx, ref Item, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, false);

                            if (FoundConnection != null)
                            {
                                // The direct connection goes back to the set with a success flag
                                // that is true only when this pass left no exception.
                                FileIOConnectionSet.ReleaseBusyDirectConnection(FoundConnection, MELRADEXEx == null ? true : false);
                                FoundConnection = null;
                            }
                        }
                    }
                    while (Retry);
                }
                return;
            }
            catch (Exception ex)
            {
                MELRADEXEx = SaveCommunicationsException(ex, 0);
                return;
            }
            finally
            {
                // Any exception still recorded after the loop, or caught by the outer catch, means
                // the response was not delivered.
                if (MELRADEXEx != null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"Response dropped due to exception: {Response}", true, true);
                    }

                    // For a missing callback connection, or event category 149, the connector
                    // drops its connections as well.
                    if (MELRADEXEx.EventCategory == EventCategory.FileIO_CallbackNotAvailable || (int)MELRADEXEx.EventCategory == 149)
                    {
                        m_Connector.DropConnections();
                    }
                }

                SPIBaseSource.cSPI.SPIExit(OldTraceLevel);
            }
        }

        #endregion

        #region FileIO Communications

        /// <summary>
        /// Asynchronously establishes a connection to the specified MELRADEX I/O Service.
        /// </summary>
        public async Task<ConnectToServiceResponse> FileIOConnectToHubAsync(Guid JobId, string JobDisplayId)
        {
            // As in FileIOResponseAsync, this await does not yield.
            await Task.Delay(0);
            ConnectToServiceResponse Response = new ConnectToServiceResponse();

            // When a response handler is already wired, the method returns an empty response with
            // no exception and does not connect again.
            if (SPIIOBus.ptrFileIOResponse != null) // If already connected to a service, use existing connection configuration
            {
                return Response;
            }

            int OldTraceLevel = 0;
            var LogTaskId = SPIBaseSource.cSPI.LogTaskId;

            try
            {
                OldTraceLevel = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOConnectToHubAsync");

                // Each connect attempt creates a new callback object, and its methods become the
                // bus delegates.
                m_ServiceBusIOCallback = new FileIOCallback(m_ConnectorSet, m_Connector);
                
                // Both bus delegates are wired before ConnectToService, so any request or response
                // arriving during the connect has a handler. A connect that fails clears the
                // response pointer again, so the next call connects anew.
                SPIIOBus.ptrFileIORequestViaCallback = m_ServiceBusIOCallback.FileIORequestViaCallback;
                SPIIOBus.ptrFileIOResponse = m_ServiceBusIOCallback.ProcessFileIOResponse;
                // ConnectData identifies this client to the service: its machine, product,
                // program, versions and job key.
                FileIOConnectData ConnectData = new FileIOConnectData
                {
                    Flags = FileIOConnectData.ConnectFlags.None,
                    PublicCert = "",
                    ComputerName = MachineName.LocalMachine.ComputerName,
                    ProductId = m_ConnectorSet.clsSPIComConfig.ProductId,
                    ProgramId = SPIBaseSource.cSPI.SPIProgramId,
                    VersionString = SPIBaseSource.SPI_AssemblyFileVersion(),
                    VersionInt = m_ConnectorSet.ClientVersionInt,
                    JobKey = m_ConnectorSet.JobKey
                };
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("ConnectToService message with MELRADEXComServiceSetLib version: \r\n" + ConnectData, true, true);
                }
                // The connect is addressed by program id and the local service item's access name,
                // and carries the job id and display id.
                var ConnectToServiceResponse = SPIIOBus.ConnectToService((int)SPIBaseSource.cSPI.SPIProgramId, m_ConnectorSet.LocalServiceItem.AccessName, JobId, JobDisplayId, ConnectData);
                // The log task id is written back right after the bus call.
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("ConnectToService Response with GalveZo version: \r\n" + ConnectToServiceResponse, true, true);
                }
                // Non-null ExData means the service reported a failure. The handler pointer is
                // cleared, and the failure is returned on the response as an exception instead of
                // being thrown.
                if (ConnectToServiceResponse.ExData != null)
                {
                    SPIIOBus.ptrFileIOResponse = null;
                    Response.MELRADEXEx = ConnectToServiceResponse.ExData.CreateMELRADEXException(SPIBaseSource.cSPI);
                    return Response;
                }
                else
                {
                    // m_ProcessedValues is emptied, under its own lock, whenever the service
                    // returns a certificate different from the one stored on the connector.
                    if (m_Connector.PublicCert != ConnectToServiceResponse.PublicCert)
                    {
                        lock (m_ProcessedValues)
                        {
                            m_ProcessedValues.Clear();
                        }
                    }
                    m_Connector.PublicCert = ConnectToServiceResponse.PublicCert;

                    // The service status is refreshed and awaited before the method reports
                    // success.
                    await GetIOServiceStatusAsync(false, true);
                }
                return Response;
            }
            catch (Exception ex)
            {
                // Any exception during the connect also clears the response handler pointer, and
                // the error is returned in the response.
                SPIIOBus.ptrFileIOResponse = null;
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                Response.MELRADEXEx = SaveCommunicationsException(ex, 0, false, "Error occurred while trying to create a connection. ");
                return Response;
            }
            finally
            {
                // The log task id and trace level are restored on every exit path.
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                SPIBaseSource.cSPI.SPIExit(OldTraceLevel);
            }
        }
        #endregion

        /// <summary>
        /// Runs Dispose(true) and then tells the garbage collector not to run the finalizer for
        /// this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
