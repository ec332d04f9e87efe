/*
 * Sends file I/O traffic from this communicator to the file I/O service of another computer, over
 * either a direct connection item taken from FileIOConnectionSet or a WCF callback channel tied to
 * a source id. FileIOTrySend chooses the route and sends through FileIOSendCallback or the direct
 * item. It then asks ShouldTransmissionBeRetried whether to loop again and hands busy connections
 * back in its finally blocks. FileIOWait blocks on an AsyncRequestItem's completion event in
 * 15-second slices, keeps waiting while the link looks alive or other queued requests are
 * draining, and otherwise stores an exception in the item. FileIOBrowseAsync pairs a direct send
 * with FileIOWait, while the ping and outbound-test methods make single calls.
 * m_ActiveRequestCount and the connection set's total active request count are raised before a
 * send and lowered in a finally.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using JalmeDor;
using BraleLix;
using VelvaTec;
using LandaRia;
using SPIStdBaseWLib;
using IFileIOCallback = ZalveDor.IFileIOCallback;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        /// <summary>
        /// Waits for the reply to AsyncReq and leaves the outcome in AsyncReq.Ex: null when the
        /// completion event fired, otherwise a connection-lost, terminating or timeout exception.
        /// EndRetries is the deadline, and it can move later while waiting. Context, when given, is
        /// the WCF context whose channel state decides whether the connection is still alive.
        /// </summary>
        private void FileIOWait(AsyncRequestItem AsyncReq, DateTime EndRetries, OperationContext Context = null)
        {
            // Start of the whole wait, not of the current slice, so TimeoutMessage can report the
            // full time spent.
            var StartTime = DateTime.UtcNow;

            AsyncReq.CanDisposeEvent = true;
            // Each WaitOne lasts at most 15 seconds, so connection state, the deadline and program
            // termination are re-checked at least that often.
            var WaitTimeMsec = 15000;
            // Snapshot of the queued non-copy requests for this connector; a later drop below it
            // counts as progress and lengthens the deadline.
            var LastQueuedCount = AsyncRequestItem.NumQueuedNonCopyRequests(m_Connector); // 2019.10.05 Kluge to work around possible issue with request queued but lost
            while (true)
            {
                // A signaled event goes straight to the break at the bottom; nothing else is
                // checked.
                if (AsyncReq.CompletionEvent.WaitOne(WaitTimeMsec))
                {
                    AsyncReq.CanDisposeEvent = AsyncReq.CanDisposeEvent || AsyncReq.Ex == null;
                }
                else if (AsyncReq.Ex == null)
                {
                    // Reached only when WaitOne timed out and no error has been recorded yet;
                    // liveness is then judged from the context, the hub flag or FileIOConnected,
                    // in that order of precedence.
                    bool ConnectionOK = false;
                    if (Context != null)
                    {
                        // Opening counts as alive, so a channel still being set up does not end
                        // the wait.
                        ConnectionOK =
                            Context.Channel.State == CommunicationState.Opened ||
                            Context.Channel.State == CommunicationState.Opening;
                    }
                    else if (m_Connector.IsHubService)
                    {
                        // For the hub service the connection is assumed to be up, so only the
                        // deadline, termination or queue progress can end the wait.
                        ConnectionOK = true;
                    }
                    else
                    {
                        ConnectionOK = FileIOConnected();
                    }
                    {
                        // DisplayError marks requests that travel over a callback (a source id is
                        // set or direct connections are not used). It picks the wording of the
                        // lost-connection error and is passed on to TimeoutMessage.
                        var DisplayError = false;
                        var TargetName = ComputerName;

                        if (AsyncReq.FileTaskRequest != null && (AsyncReq.FileTaskRequest.SourceId != Guid.Empty ||  !m_Connector.UseDirectConnection))
                        {
                            DisplayError = true;
                            // local machine name is on un through origin service name, we need to start there
                            if (AsyncReq.FileTaskRequest.ComServerNameUpper == MachineName.LocalMachine.ComputerNameUpper)
                            {
                                // Example: when the request's ComServerNameUpper equals this
                                // machine's name, the reported target is OriginComServerName; for
                                // any other server it is ComServerName.
                                TargetName = AsyncReq.FileTaskRequest.OriginComServerName;
                            }
                            else
                            {
                                TargetName = AsyncReq.FileTaskRequest.ComServerName;
                            }
                        }
                        int LastCount;
                        // The first branch that matches decides. Example: with the deadline five
                        // minutes ahead and the channel open, each 15-second timeout only logs and
                        // continues, about twenty times. Once the deadline passes, the queue check
                        // below runs, and only if that also fails is an error stored.
                        if (ConnectionOK && DateTime.UtcNow < EndRetries && SPIBaseSource.cSPI.SPI_TerminateProgram == false)
                        {
                            if (AsyncReq.FileTaskRequest != null)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ComputerName} FileIOWait retrying wait because the connection appears to be active with RequestId={AsyncReq.FileTaskRequest.RequestId.ToString()}, via Callback={AsyncReq.FileTaskRequest.SourceId != Guid.Empty ||  !m_Connector.UseDirectConnection} ");
                            }
                            else
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ComputerName} FileIOWait retrying wait because the connection appears to be active. ");
                            }
                            // Goes back to another 15-second WaitOne with the same deadline.
                            continue;
                        }
                        else if((LastCount = AsyncRequestItem.NumQueuedNonCopyRequests(m_Connector)) < LastQueuedCount)
                        {
                            // 2019.10.05 we'll extend the wait if there are other requests active
                            LastQueuedCount = LastCount;
                            // Example: snapshot 4, now 3 queued, so the deadline moves five
                            // minutes later and the snapshot becomes 3; a further extension needs
                            // the count to fall to 2. This branch is also reached when the
                            // connection is reported lost, so a draining queue keeps the wait
                            // going.
                            EndRetries = EndRetries.AddMinutes(5);
                            if (AsyncReq.FileTaskRequest != null)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ComputerName} FileIOWait extending wait because other requests completed. RequestId={AsyncReq.FileTaskRequest.RequestId.ToString()}, via Callback={AsyncReq.FileTaskRequest.SourceId != Guid.Empty ||  !m_Connector.UseDirectConnection} ");
                            }
                            else
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ComputerName} FileIOWait extending wait because other requests completed. ");
                            }
                            continue;
                        }
                        else if (ConnectionOK == false)
                        {
                            // A lost connection takes priority over the termination and timeout
                            // cases below.
                            if (DisplayError)
                            {
                                AsyncReq.Ex = new SPIException(SPIBaseSource.cSPI, true, null, 0, $"Callback connection to '{TargetName}' from '{MachineName.LocalMachine.ComputerName}' was lost. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                            }
                            else
                            {
                                AsyncReq.Ex = new SPIException(SPIBaseSource.cSPI, true, null, 0, $"'{MachineName.LocalMachine.ComputerName}' lost its connection to '{ComputerName}'. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                            }
                        }
                        else if(SPIBaseSource.cSPI.SPI_TerminateProgram)
                        {
                            AsyncReq.Ex = new SPIException(SPIBaseSource.cSPI, true, null, 0, $"Program is terminating", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Terminating);
                        }
                        else
                        {
                            // Reached when the connection looks alive and the program is not
                            // terminating, but the deadline has passed and the queue count did not
                            // fall.
                            AsyncReq.Ex = new SPIException(SPIBaseSource.cSPI, true, null, 0, m_Connector.TimeoutMessage(StartTime, true, DisplayError, TargetName) + "Service=File I/O Service. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Timeout);
                        }
                    }
                    AsyncReq.CanDisposeEvent = AsyncReq.CanDisposeEvent || AsyncReq.Ex == null;
                }
                // Reached after a signal, after an error was stored above, or when the wait timed
                // out with AsyncReq.Ex already set, in which case that earlier error is kept.
                break;
            }
        }

        /// <summary>
        /// Sends one file task request, retrying as ShouldTransmissionBeRetried decides, and
        /// returns the failure as an SPIException instead of throwing it, or null on success.
        /// CallbackStatus is passed by reference: a callback chosen here is left in it for the
        /// caller unless the send is retried or AsWorker is true, in which case it is released and
        /// set to null. UsingClone makes the finally release the request's buffers through the
        /// connector set.
        /// </summary>
        private SPIException FileIOTrySend(FileTaskRequest Request, bool UsingClone, ref CallbackStatus CallbackStatus, string SuffixMsg, bool AsWorker)
        {
            // Stays null unless Ex is non-null when the outer finally runs.
            SPIException FunctionReturn = null;
            int EtwEnter = 0;
            SPIException Ex = null;
            // Set by the send call; the outer finally pauses only after a one-way send that
            // succeeded.
            bool UsedOneWaySend = false;

            FunctionReturn = null;

            try
            {
                EtwEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOTrySend");
                // Copy actions are left out of m_ActiveRequestCount; the outer finally uses the
                // same test, so the count stays balanced even when an exception escapes the loop.
                if (Request.IsCopyAction == false)
                {
                    Interlocked.Increment(ref m_ActiveRequestCount);
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"RequestId={Request.RequestId}, UsingClone={UsingClone}");

                bool DoRetryFileIORequest = false;
                // Shared across attempts and passed by reference, so the retry decision sees how
                // many attempts have already been made.
                var RetryCount = 0;

                do
                {
                    // On every retry the request is flagged PreferComClient before it is sent
                    // again, and the flag stays set for later attempts.
                    if (DoRetryFileIORequest)
                    {
                        Request.Flags2 |= FileTaskRequest.RequestFlags2.PreferComClient;
                    }

                    // Per-attempt state starts fresh: the direct item was released and nulled in
                    // the previous finally, and Ex is recomputed.
                    DoRetryFileIORequest = false;
                    FileIOConnectionItem TargetService = null;
                    Ex = null;

                    // Without direct connections, a request with no source id and no
                    // caller-supplied callback is bound to any callback to the agent. The source
                    // id taken from that callback's session is written into the request, so
                    // retries go through the source-id path. The throw below is outside the inner
                    // try, so it goes straight to the outer catch and is never retried.
                    if (!m_Connector.UseDirectConnection && Request.SourceId == Guid.Empty && CallbackStatus == null)
                    {
                        // we only have one single collection of sockets so we can accomplish things from the client side with this one socket collection
                        // first trying to transfer the items via callback if any callback sockets are available
                        // otherwise transferring the items via a direct connection
                        // only one of the above options is available
                        CallbackStatus = FileIOConnectionSet.FindAnyCallbackConnectionToAgent();
                        if (CallbackStatus != null)
                        {
                            Request.SourceId = FileIOConnectionSet.SourceIdFromSessionId(CallbackStatus.SessionId);
                        }
                        else
                        {
                            throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                        }
                    }
                    // Exceptions from here to the send are caught below and go through the retry
                    // decision in the finally.
                    try
                    {
                        // On the hub service, a request without a source id skips route selection
                        // entirely.
                        if (!m_Connector.IsHubService || Request.SourceId != Guid.Empty)
                        {
                            if (CallbackStatus == null)
                            {
                                // UDP is attempted only when this communicator has a UDP
                                // connection and a UDP item is actually found. Either failure
                                // clears UseUdpTransport, so the request falls through to callback
                                // or direct routing.
                                if (!HasUdpConnection)
                                {
                                    Request.UseUdpTransport = false;
                                }

                                if (Request.UseUdpTransport)
                                {
                                    TargetService = FileIOConnectionSet.FindUdpConnection();
                                    if (TargetService == null || TargetService.IsUdp == false)
                                    {
                                        Request.UseUdpTransport = false;
                                    }
                                }

                                if (!Request.UseUdpTransport || TargetService == null)
                                {
                                    // A source id means the route is a callback, so the callback
                                    // registered for that source id is required; a missing one
                                    // throws inside the inner try and can be retried.
                                    if (Request.SourceId != Guid.Empty)
                                    {
                                        if (CallbackStatus == null)
                                        {
                                            CallbackStatus = FileIOConnectionSet.FindCallbackConnectionForSourceId(Request.SourceId);
                                            if (CallbackStatus == null)
                                            {
                                                throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //
                                        // Note 2020/07/17 At present we are using the original job id for the direct connection so that
                                        // everything from that job always arrives down on the same transfer thread there by preventing
                                        // a job for an individual client that uses direct connections or shared memory queues from ending up
                                        // on different threads on the agent.
                                        // 
                                        // This used to be a concern when the recipient of the request needed access to helper structures
                                        // for netfile share comparisons etc on the recipent side. Recent work on the overwrite actions may
                                        // reduce the need for this restriction and avoid funneling all activity for a job down a single transfer thread.

                                        FileIOConnectionSet ConnectionSet = this.FileIOConnectionSet;
                                        Guid JobId = Request.JobId;

                                        // The last argument is true when MaxNetLoad lies between 1
                                        // and 99 or async sends are not allowed. Example:
                                        // MaxNetLoad 50 gives true; 0 or 100 give the value of
                                        // !m_AllowAsync.
                                        TargetService = ConnectionSet.FindDirectConnection(Request.JobDisplayId, JobId, Request.MaxNetLoad < 100 && Request.MaxNetLoad > 0 || !m_AllowAsync);
                                        if (TargetService == null)
                                        {
                                            throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {m_Connector.DisplayTraceName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                                        }

                                    }
                                }
                            }
                        }

                        { 
                            Exception UseEx;
                                // we only have one single collection of sockets so we can accomplish things from the client side with this one socket collection
                                // first trying to transfer the items via callback if any callback sockets are available
                                // otherwise transferring the items via a direct connection
                                // only one of the above options is available

                            UseEx = null;
                            // A callback, whether supplied by the caller or found above, takes
                            // priority over any direct item.
                            if (CallbackStatus != null)
                            {
                                UseEx = FileIOSendCallback(Request, CallbackStatus, ref UsedOneWaySend);
                            }
                            else
                            {
                                // The self-send check applies only in the two service programs and
                                // only when this connector points at the local machine. The
                                // ApplicationException it throws is caught by the inner catch and
                                // goes through the retry decision.
                                if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.LocalService || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.CommsService)
                                {
                                    // This is a precaution. 
                                    // This should never happen as the above code win either find a call back connection or find a direct connection to some other machine
                                    // but never to self.
                                    //
                                    // This is only a precaution to make sure LocalService or RemoteService do not end up dead locking
                                    // themselves by sending a message to their own service. This could happen if some error condition occurs
                                    // by the Local Service acting as its own transfer agent. So we test for this case a return an exception
                                    // immediately.
                                    if (m_Connector.OnLocalMachine)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"LocalService DisplayTraceName={m_ConnectorSet.LocalServiceItem.DisplayTraceName}");
                                        throw new ApplicationException("Attempting to send a message to our own service. ");
                                    }
                                }
                                UseEx = TargetService.FileIOSendRequest(Request, ref UsedOneWaySend);
                            }
                            // A failed send is wrapped with the callback flag and the suffix
                            // message, then left for the finally to judge.
                            if (UseEx != null)
                            {
                                Ex = SaveCommunicationsException(UseEx, 0, Request.SourceId != Guid.Empty || !m_Connector.UseDirectConnection, SuffixMsg);
                            }
                            else
                            {
                                // Success leaves the loop at once; the finally still runs first,
                                // so the direct item is stamped and released.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Ex = SaveCommunicationsException(ex, 0, Request.SourceId != Guid.Empty || !m_Connector.UseDirectConnection, SuffixMsg);
                    }
                    finally
                    {
                        // Copy-to-agent and copy-from-agent requests are passed a maximum of 2
                        // instead of 3.
                        var MaxRetries = 3;

                        if (Request.FileAction == FileTaskRequest.ActionRequests.CopyFileToAgent || Request.FileAction == FileTaskRequest.ActionRequests.CopyFileFromAgent)
                        {
                            MaxRetries = 2;
                        }


                        AsyncRequestItem AsyncReq = null;
                        // Ex is passed by reference, so the retry decision may replace or clear
                        // the error that the outer code later returns.
                        DoRetryFileIORequest = ShouldTransmissionBeRetried(ref Ex, ref AsyncReq, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, CallbackStatus != null, MaxRetries);

                        // Only a successful send on a direct item that still reports connected
                        // refreshes LastMessageTime.
                        if (Ex == null && TargetService != null && TargetService.FileIOConnected)
                        {
                            // Mark time of last send for Keep Alive purposes
                            TargetService.LastMessageTime = DateTime.UtcNow;
                        }

                        if (TargetService != null)
                        {
                            // The second argument is true when the send succeeded or the item
                            // still reports connected; only a failed send on an item that no
                            // longer reports connected passes false.
                            FileIOConnectionSet.ReleaseBusyDirectConnection(TargetService, Ex == null || TargetService.FileIOConnected ? true : false);
                            TargetService = null;
                        }

                        if (CallbackStatus != null)
                        {
                            // The non-short-circuit | evaluates both sides. A coming retry or
                            // AsWorker releases the callback, so the next attempt looks it up
                            // again by source id; otherwise it stays in the ref parameter for the
                            // caller.
                            if (DoRetryFileIORequest | AsWorker)
                            {
                                // 2019-04-24 If the file server sockets is not available on the destination all then we have to release 
                                // the callback socket so that it can be reestablished or used on some other line. At present we
                                // do not have a visibility if the callback channel has been losted like we do in the direct connection
                                // channel.

                                FileIOConnectionSet.ReleaseBusyCallback(CallbackStatus);
                                CallbackStatus = null;
                            }
                        }
                    }
                } while (DoRetryFileIORequest);

            }
            catch (SPIException Rethrow)
            {
                // Includes the no-callback throw from the top of the loop; it is stored rather
                // than rethrown, and the finally wraps it before returning.
                Ex = Rethrow;
            }
            catch (Exception ex)
            {
                // Any other exception escaping the loop is wrapped as a communication error.
                Ex = new SPIException(SPIBaseSource.cSPI, ex, 0, "", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Communication);
            }
            finally
            {
                if (Request.IsCopyAction == false)
                {
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                }
                // The null check keeps a callback that was already released and nulled inside the
                // loop from being released twice.
                if (CallbackStatus != null && AsWorker)
                {
                    this.FileIOConnectionSet.ReleaseBusyCallback(CallbackStatus);
                    CallbackStatus = null;
                }
                if (Ex != null)
                {
                    // Ex is wrapped again with the same flag and suffix; this wrapped value is
                    // what the caller receives.
                    FunctionReturn = SaveCommunicationsException(Ex, 0, Request.SourceId != Guid.Empty || !m_Connector.UseDirectConnection, SuffixMsg);
                }

                if (UsingClone)
                {
                    // The pause is considered only when the request carries a payload: a non-empty
                    // buffer, file buffers, delta needs or find data members.
                    if ((Request.Buffer != null && Request.Buffer.Buffer != null && Request.Buffer.Buffer.Length > 0) ||
                         Request.FileBuffers != null || (Request.DeltaRequest != null && Request.DeltaRequest.Needs != null && Request.DeltaRequest.Needs.Length > 0) ||
                         Request.FindData != null && Request.FindData.FindDataMembers != null)
                    {
                        // 2019/02/07 A cloned request sent one way down the IPC channel may still be in transport. Later requests
                        // could otherwise arrive ahead of the other IPC traffic. The transport sometimes takes 2-5ms and waiting
                        // for every call is painful, so we'll sleep 10ms to permit the transport.

                        if (Ex == null & UsedOneWaySend)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    // 2018/10/10 release a local request buffer if there is one
                    m_ConnectorSet.ReleaseBuffers(Request);
                }
                SPIBaseSource.cSPI.SPIExit(EtwEnter);
            }
            // Null means the request was sent; callers treat a non-null value as the failure.
            return FunctionReturn;
        }

        /// <summary>
        /// Sends Request over the WCF callback channel held by CallbackStatus. It returns the
        /// caught exception, or null on success, instead of throwing, so FileIOTrySend can feed the
        /// result into its retry decision.
        /// </summary>
        private Exception FileIOSendCallback(FileTaskRequest Request, CallbackStatus CallbackStatus, ref bool UsedOneWaySend)
        {
            int EtwEnter = 0;

            // Reset for the caller before anything can fail.
            UsedOneWaySend = false;

            try
            {
                EtwEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOSendCallback");

                // The connection set's total active request count is raised here and lowered in
                // the finally, on success and on failure alike.
                this.FileIOConnectionSet.FileIOIncrementTotalActiveRequests();

                // An empty request id is replaced because the id is sent in the RequestId header
                // below.
                if(Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileAction={Request.FileAction}, RequestId={Request.RequestId}");

				// Now we know the size of the request we ought to throttle the raw data if specified.

				if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
				{
					// Throttling applies only to other machines and only when the connector set,
					// the connector or the request sets a positive limit; the amount charged is
					// the serialized size of the whole request.
					if (m_ConnectorSet.SystemLimitBytesPerMS > 0 || m_Connector.LimitBytesPerMS > 0 || Request.PeakBandwidth > 0)
					{
						m_ConnectorSet.ThrottleSend((int)SerializeHelper.SerializedSize<FileTaskRequest>(Request), m_Connector, Request.PeakBandwidth, Request.JobId);
					}
				}

				// The scope makes the callback's operation context current until it is disposed,
				// so the headers and call below apply to that context.
				using (OperationContextScope scope = new OperationContextScope(CallbackStatus.OperationContext))
                {
					MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);

                    // At most one task header is sent: CopyServerMachine takes precedence and uses
                    // TaskId, RobocopyServerMachine uses TaskIdR, and with neither flag none is
                    // sent.
                    if ((Request.Flags2 & FileTaskRequest.RequestFlags2.CopyServerMachine) != 0)
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", Request.OriginFileTaskId);
                    }
                    else if ((Request.Flags2 & FileTaskRequest.RequestFlags2.RobocopyServerMachine) != 0)
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("TaskIdR", Request.OriginFileTaskId);
                    }
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", Request.ComServerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                    // This header carries the connector set's own source id, not Request.SourceId,
                    // which was used to pick the callback.
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

					// The timeout is set on the callback channel itself, so it also holds for
					// later calls on that channel until it is changed again.
					CallbackStatus.OperationContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIORequestViaCallback for {CallbackStatus.DisplayName}, SourceId={Request.SourceId}, SessionId={CallbackStatus.OperationContext.SessionId}");

                    IFileIOCallback FileIOCallback = CallbackStatus.OperationContext.GetCallbackChannel<IFileIOCallback>();
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "FileIORequestViaCallbackWithReply");
                    FileIOCallback.FileIORequestViaCallbackWithReply(Request); // Request will always handle any/all exceptions and return something
                    // LastIOTime is stamped only after the call returned without an exception.
                    CallbackStatus.LastIOTime = DateTime.UtcNow;
                }

                return null;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);

                // The exception is attached through SPI_AssertErrAttach and then returned, not
                // rethrown.
                return ex;
            }
            finally
            {
                this.FileIOConnectionSet.FileIODecrementTotalActiveRequests();

                SPIBaseSource.cSPI.SPIExit(EtwEnter);
            }
        }

        /// <summary>
        /// Pings a copy block task on the remote side, returning true or throwing an SPIException.
        /// The route is the hub service bus on the hub service, a direct connection when no source
        /// id is given and direct connections are used, and otherwise a callback with retries.
        /// </summary>
        public async Task<bool> FileIOPingCopyBlockTaskAsync(Guid TaskId, Guid JobId, Guid SourceId)
        {
            // Task.Delay(0) returns an already completed task, so the await does not yield and the
            // rest of the method runs synchronously on the caller's thread.
            await Task.Delay(0);

            // Saved so LogTaskId can be put back after the remote calls and on the error paths.
            var OldLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            int ETWPing = 0;

            SPIException Ex = null;
            FileIOConnectionItem TargetService = null;

            try
            {
                ETWPing = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                if (m_Connector.IsHubService)
                {
                    MELRADEXServiceBusLib.SPIIOBus.PingCopyBlockTask(TaskId);
                    SPIBaseSource.cSPI.LogTaskId = OldLogTaskId;

                    return true;
                }

                if (SourceId == Guid.Empty && m_Connector.UseDirectConnection)
                {
                    // Held in TargetService so the outer finally releases it, passing true only
                    // when no error occurred.
                    TargetService = FileIOConnectionSet.FindDirectConnection("", JobId, false);
                    if (TargetService == null)
                    {
                        throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                    }

                    TargetService.FileIOPingCopyBlockTask(TaskId, JobId);

                    return true;
                }
                else
                {

                    int RetryCount = 0;
                    bool DoRetryFileIORequest = false;

                    do
                    {
                        Ex = null;
                        CallbackStatus CallbackStatus = null;
                        try
                        {
                            // When no source id was given, the source id of the callback found is
                            // written back to SourceId, so a retry looks up that same callback by
                            // source id instead of picking any callback again.
                            if (SourceId == Guid.Empty)
                            {
                                CallbackStatus = FileIOConnectionSet.FindAnyCallbackConnectionToAgent();
                                if (CallbackStatus != null)
                                {
                                    SourceId = FileIOConnectionSet.SourceIdFromSessionId(CallbackStatus.SessionId);
                                }
                            }
                            else
                            {
                                // At present there are no exceptions being handled downstream so there is no need to test for the CallbackStatus Virgin state
                                CallbackStatus = this.FileIOConnectionSet.FindCallbackConnectionForSourceId(SourceId);
                            }
                            // This throw lands in the inner catch and is treated like any send
                            // failure, so it can be retried.
                            if (CallbackStatus == null)
                            {
                                throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                            }

                            // Counted here and decremented in the finally only when a callback
                            // was found, so the counter stays balanced.
                            this.FileIOConnectionSet.FileIOIncrementTotalActiveRequests();

                            using (new OperationContextScope(CallbackStatus.OperationContext))
                            {
                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", JobId);
                                MELRADEXMsgHeader<string>.SetCurrent("Action", "CallbackPingCopyBlockTask");
                                MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", TaskId);
                                MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                CallbackStatus.OperationContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"CallbackPingCopyBlockTask for {CallbackStatus.DisplayName}, SourceId={SourceId}, SessionId={CallbackStatus.OperationContext.SessionId}");

                                // The high-resolution start time is handed to ComputePingTime once
                                // the call returns.
                                var Start = SPIBaseW.HighResTimer();

                                IFileIOCallback FileIOCallback = CallbackStatus.OperationContext.GetCallbackChannel<IFileIOCallback>();
                                FileIOCallback.CallbackPingCopyBlockTask(TaskId);
                                SPIBaseSource.cSPI.LogTaskId = OldLogTaskId;

                                CallbackStatus.LastIOTime = DateTime.UtcNow;

                                ComputePingTime(Start);
                            }
                            // Returning from inside the try still runs the finally, which lowers
                            // the count and releases the callback.
                            return true;
                        }
                        catch (Exception ex)
                        {
                            SPIBaseSource.cSPI.LogTaskId = OldLogTaskId;
                            Ex = SaveCommunicationsException(ex, 0, CallbackStatus != null);
                            // The error is kept here; the finally decides whether to retry, and
                            // the error is thrown after the loop when no retry follows.
                        }
                        finally
                        {
                            if (CallbackStatus != null)
                            {
                                this.FileIOConnectionSet.FileIODecrementTotalActiveRequests();
                            }
                            AsyncRequestItem AsyncReq = null;
                            // RetryCount carries over between iterations; unlike FileIOTrySend, no
                            // maximum is passed here.
                            DoRetryFileIORequest = ShouldTransmissionBeRetried(ref Ex, ref AsyncReq, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, CallbackStatus != null);
                            if (CallbackStatus != null)
                            {
                                // The callback is released after every attempt, successful or not;
                                // a retry looks it up again.
                                FileIOConnectionSet.ReleaseBusyCallback(CallbackStatus);
                            }
                        }
                    } while (DoRetryFileIORequest);
                }
            }
            catch(SPIException Rethrow)
            {
                SPIBaseSource.cSPI.LogTaskId = OldLogTaskId;
                Ex = Rethrow;
            }
            catch(Exception ex)
            {
                SPIBaseSource.cSPI.LogTaskId = OldLogTaskId;
                Ex = SaveCommunicationsException(ex, 0, false);
            }
            finally
            {
                if (TargetService != null)
                {
                    FileIOConnectionSet.ReleaseBusyDirectConnection(TargetService, Ex == null ? true : false);
                    TargetService = null;
                }
                SPIBaseSource.cSPI.SPIExit(ETWPing);
            }
            if (Ex != null)
            {
                // Ex holds the last error after the retries ended; it is thrown only after the
                // finally has released any direct item.
                throw Ex;
            }
            return true;
        }

        /// <summary>
        /// Browses on the computer over a direct file I/O connection. The service answers through
        /// the callback (ProcessFileIOCallback_BrowseResponseReceived), and that reply is returned
        /// in place of the request; a failure or timeout is thrown.
        /// </summary>
        public async Task<BrowseRequest> FileIOBrowseAsync(BrowseRequest Request)
        {
            await Task.Delay(0);
            int RoutineIdx = 0;
            SPIException Ex = null;
            FileIOConnectionItem TargetService = null;
            AsyncRequestItem AsyncReqItem = null;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOBrowseAsync");
                // Browsing always uses a direct connection chosen by the connector set's job id,
                // never a callback.
                TargetService = FileIOConnectionSet.FindDirectConnection("", m_ConnectorSet.JobId, false);
                if (TargetService == null)
                {
                    throw new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
                }
                if (Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }
                // The wait item is created before the send and keyed by RequestId, which is why an
                // empty id is replaced first.
                AsyncReqItem = new AsyncRequestItem(m_Connector, this, m_ConnectorSet, AsyncRequestItem.ServiceTypes.FileIOService, Request.RequestId);
                TargetService.FileIOBrowse(Request);
                // The same five minutes a file task request waits by default.
                FileIOWait(AsyncReqItem, DateTime.UtcNow.AddMinutes(5));
                // With no Context passed, FileIOWait judges liveness through FileIOConnected
                // unless this is the hub service.
                Ex = AsyncReqItem.Ex;
                // If the wait succeeded but no reply was stored, the original request is returned
                // unchanged.
                if (Ex == null && AsyncReqItem.BrowseRequest != null)
                {
                    Request = AsyncReqItem.BrowseRequest;
                }
            }
            catch (SPIException Rethrow)
            {
                Ex = Rethrow;
            }
            catch (Exception ex)
            {
                Ex = SaveCommunicationsException(ex, 0, false);
            }
            finally
            {
                if (TargetService != null)
                {
                    // The item is released with true only when the browse finished without error.
                    FileIOConnectionSet.ReleaseBusyDirectConnection(TargetService, Ex == null);
                }
                // Disposed on every path, including when the send threw before the wait started.
                AsyncReqItem?.Dispose();
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
            if (Ex != null)
            {
                throw Ex;
            }
            return Request;
        }

        /// <summary>
        /// Asks the file I/O service of the computer to test its outbound connection to another
        /// computer; the service's answer (or the failure) is returned.
        /// </summary>
        public async Task<SPIException> FileIOTestOutboundConnectionAsync(string DestComputerName, Guid DestConfigId, SPIStdEnumLib.MFTEnums.TestConnection_Options Options)
        {
            await Task.Delay(0);
            // Unlike the other methods, a missing connection is returned as a value, not thrown.
            FileIOConnectionItem TargetService = FileIOConnectionSet.FindDirectConnection("", m_ConnectorSet.JobId, false);
            if (TargetService == null)
            {
                return new SPIException(SPIBaseSource.cSPI, null, 0, $"No direct connection is available from {MachineName.LocalMachine.ComputerName} to {ComputerName}. ", SPIBase.EventSeverity.MELRADEX_Error, SPIBase.EventCategory.MELRADEX_Connection);
            }
            SPIException Ex = null;
            try
            {
                // Exceptions from this call are not caught here and reach the caller, but the
                // finally still releases the item.
                Ex = TargetService.FileIOTestOutboundConnection(Guid.NewGuid(), DestComputerName, DestConfigId, Options);
            }
            finally
            {
                // The second argument comes from FileIOConnected after the call, not from whether
                // Ex is null.
                FileIOConnectionSet.ReleaseBusyDirectConnection(TargetService, TargetService.FileIOConnected);
            }
            return Ex;
        }
    }
}
