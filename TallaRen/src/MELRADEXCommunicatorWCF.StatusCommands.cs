/*
 * Sends status-service requests (commands, trace settings, subscriptions and a restart request) to
 * a remote status service. A hub-service connector sends through MELRADEXStatusBus; any other
 * connector sends over the WCF status client with JobId, RequestId, Action, machine and SourceId
 * message headers. Each method holds m_LockStatusClient while it reads the shared client or
 * connector state, and most count themselves in m_ActiveRequestCount until they finish. The
 * command and subscribe methods repeat each attempt while ShouldTransmissionBeRetried says so,
 * giving the request a fresh RequestId for each retry. StatusSubscribeAsync keeps a clone of a
 * normal subscription on the connector and delivers it through SendSavedSubscribeRequest, which
 * also sends requests that carry the save-for-restore flag directly.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq;

using LandaRia;
using SPIStdBaseWLib;
using static SPIBaseSource;
using JalmeDor;
using SPIComConfigLib;
using BraleLix;
using MELRADEXServiceBusLib;
using ISPIStatusCallback = ZalveDor.ISPIStatusCallback;
using TallaRen.SPIStatusProxy;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        /// <summary>
        ///     Sends a command to the configured communcations machine. 
        /// </summary>
        /// <param name="CommandRequest">The CommandRequest fully populated.</param>
        public async Task<bool> StatusSendCommandAsync(CommandRequest CommandRequest)
        {
            // Task.Delay(0) returns an already completed task, so this await does not yield; the
            // body runs synchronously on the caller's thread up to the first real await at the
            // connect call.
            await Task.Delay(0);

            int RoutineIdx = 0;
            StatusConnected();

            SPIException ExConnect = null;

            // Set once the command is registered through AsyncCommand.StartingCommand; the finally
            // block disposes it and sets it back to null on every attempt, so a retry always
            // registers a new one.
            AsyncCommand StartedCommand = null;

            // Tracks whether this thread still owns m_LockStatusClient. The lock is given up as
            // soon as the client reference is copied, so finally releases it only when an
            // exception struck between WaitOne and that early release.
            bool ClientLocked = false;

            bool Retry = false;
            int RetryCount = 0;
            // Captured before any call can change cSPI.LogTaskId, so it can be put back after the
            // bus send and in the catch block.
            String SaveLogTaskId = cSPI.LogTaskId;

            do
            {
                if (Retry) // True if last transmission failed with retryable serviceorbusinessexception
                {
                    CommandRequest.RequestId = Guid.NewGuid(); // update RequestId after retry transmission has failed
                }
                Retry = false;
                try
                {
                    // Entered on every attempt and paired with cSPI.SPIExit in finally, so each
                    // retry is bracketed on its own.
                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".StatusSendCommandAsync");

                    m_LockStatusClient.WaitOne();
                    ClientLocked = true;
                    // Incremented inside the try and decremented in finally, so the counter shows
                    // how many sends are in progress across threads whatever the outcome.
                    Interlocked.Increment(ref m_ActiveRequestCount);
                    // Cleared so that finally sees only the error data produced by this attempt.
                    CommandRequest.ExData = null;

                    // A failed connect is thrown into the catch block, so it goes through the same
                    // retry decision as a failed send.
                    if (!StatusConnected())
                    {
                        SPIConnector.ConnectToServiceResponse ConnectToResponse = await StatusConnectToServiceAsync(Guid.Empty, true, true);

                        if (ConnectToResponse.MELRADEXEx != null) throw ConnectToResponse.MELRADEXEx;
                    }

                    // Only direct connections can send commands; the exception ends up in catch,
                    // becomes ExConnect and is reported through CommandRequest.ExData.
                    if (m_Connector.UseDirectConnection == false)
                    {
                        throw new NotImplementedException("StatusSendCommand is not supported when using callbacks. ");
                    }

                    // Stays null for a hub service. That is harmless because the hub branch below
                    // sends through the bus and never touches this client.
                    MELRADEXStatusClient LocalStatusClient = null;
                    if (m_Connector.IsHubService == false)
                    {
                        LocalStatusClient = m_StatusClient;
                    }
                    // Released before the request is filled in and sent, so a long multi-segment
                    // send does not block other users of the status client.
                    m_LockStatusClient.ReleaseMutex();
                    ClientLocked = false;

                    // A caller-supplied RequestId is kept; only an empty one is replaced.
                    if (CommandRequest.RequestId == Guid.Empty) CommandRequest.RequestId = Guid.NewGuid();

                    CommandRequest.ComServiceId = m_Connector.ComServerGuid;

                    // The requester fields are filled only when null or empty. The user id takes
                    // the form domain, backslash, user name of the running process.
                    if ((CommandRequest.RequesterUserId ?? "").Length == 0)
                    {
                        CommandRequest.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                    }

                    if ((CommandRequest.RequesterMachine ?? "").Length == 0)
                    {
                        CommandRequest.RequesterMachine = MachineName.LocalMachine.ComputerName;
                    }

                    // Missing groups come from the connector set. Supplied groups that start with
                    // "*" are sent unchanged; any others go through the symmetric translation
                    // first.
                    if ((CommandRequest.RequesterGroups ?? "").Length == 0)
                    {
                        CommandRequest.RequesterGroups = m_ConnectorSet.GetEncryptedUserGroups();
                    }
                    else
                    {
                        if (!CommandRequest.RequesterGroups.StartsWith("*"))
                        {
                            CommandRequest.RequesterGroups = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(CommandRequest.RequesterGroups, 0);
                        }
                    }

                    CommandRequest.RequesterJobId = m_ConnectorSet.JobId;
                    CommandRequest.ProgramType = cSPI.SPIProgramId;

                    StartedCommand = AsyncCommand.StartingCommand(CommandRequest);  // After this call there should not be any exits until we are done, or finally is run. 

                    // Set by the segment loops when the service returns error data. After the
                    // branches it turns the attempt into a continue, so the retry decision runs.
                    bool SendFailed = false;

                    // Over the bus the whole request is sent as one segment, numbered 1 of 1 with
                    // MoreData cleared, whatever its size.
                    if (m_Connector.IsHubService)
                    {
                        CommandRequest.SegmentNumber = 1;
                        CommandRequest.NumberOfSegments = 1;
                        CommandRequest.Flags &= ~CommandRequest.CommandFlags.MoreData;
                        CommandRequest.ViaServiceBus = true;

                        if (cSPI.cSPILog.LogIsActive)
                        {
                            cSPI.cSPILog.InsertMsg(CommandRequest.ToString(), true);
                        }

                        MELRADEXExceptionData ExData = MELRADEXStatusBus.SendCommand(CommandRequest);

                        // The bus call may change cSPI.LogTaskId, so it is restored before going
                        // on.
                        cSPI.LogTaskId = SaveLogTaskId;

                        if (ExData != null)
                        {
                            ExConnect = ExData.CreateMELRADEXException(cSPI);
                            // Inside the do/while, continue runs finally (which sets Retry) and
                            // then tests the loop condition; the wait for completion below is
                            // skipped.
                            continue;
                        }
                    }
                    else
                    {
                        // Alerts take priority over log records and over plain command text; only
                        // one of the three payloads is segmented per send.
                        if (CommandRequest.StatusAlerts != null && CommandRequest.StatusAlerts.Count > 0)
                        {
                            // We need to step through and separate into segments. 

                            List<List<StatusAlert>> Segments = new List<List<StatusAlert>>();

                            Queue<StatusAlert> AlertQueue = new Queue<StatusAlert>(CommandRequest.StatusAlerts);

                            // The limit is compared with the ClassSize sum of the alerts, not with
                            // the serialized message length.
                            int SegmentMaxSizeBytes = 20000;

                            // Packing example with alert sizes 12000, 9000 and 5000. The first
                            // segment takes 12000 and 9000, since 21000 reaches 20000 and ends it;
                            // the second segment holds 5000. The alert that crosses the limit
                            // stays in its segment, so a segment can exceed 20000, and a single
                            // oversized alert still forms its own segment.
                            do
                            {
                                int AccumulatedSize = 0;
                                List<StatusAlert> NextSegment = new List<StatusAlert>();
                                while (AlertQueue.Count > 0)
                                {
                                    var NextAlert = AlertQueue.Dequeue();
                                    NextSegment.Add(NextAlert);

                                    AccumulatedSize += NextAlert.ClassSize;

                                    if (AccumulatedSize >= SegmentMaxSizeBytes) break;
                                }
                                Segments.Add(NextSegment);
                            }
                            while (AlertQueue.Count > 0);

                            CommandRequest.SegmentNumber = 0; // will be incremented further down. 
                            CommandRequest.NumberOfSegments = (short)Segments.Count;

                            foreach (var Segment in Segments)
                            {
                                // The counter starts from zero above, so the first segment goes
                                // out as number 1.
                                CommandRequest.SegmentNumber++;
                                CommandRequest.StatusAlerts = Segment;

                                // Every segment but the last carries MoreData, so the receiver can
                                // tell when the sequence is complete. With three segments the
                                // flags are set, set, cleared.
                                if (CommandRequest.SegmentNumber == CommandRequest.NumberOfSegments)
                                    CommandRequest.Flags = CommandRequest.Flags & ~CommandRequest.CommandFlags.MoreData;
                                else
                                    CommandRequest.Flags = CommandRequest.Flags | CommandRequest.CommandFlags.MoreData;

                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(CommandRequest.ToString(), true);
                                }
                                // A new OperationContextScope is opened for each segment, so the
                                // headers are attached to this one SendCommand call only and must
                                // be set again each time.
                                using (new OperationContextScope(LocalStatusClient.InnerChannel))
                                {
                                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", CommandRequest.RequestId);
                                    MELRADEXMsgHeader<String>.SetCurrent("Action", "SendCommand");
                                    MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                    MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                    MELRADEXExceptionData exData = LocalStatusClient.SendCommand(CommandRequest);

                                    // The first error stops the remaining segments; SendFailed
                                    // then sends the attempt to the retry decision.
                                    if (exData != null)
                                    {
                                        ExConnect = exData.CreateMELRADEXException(cSPI);
                                        SendFailed = true;
                                        break;
                                    }
                                }
                                // After the first segment, later segments go out without
                                // CommandText or StatusAlertQuery and carry only their alerts.
                                CommandRequest.CommandText = null;
                                CommandRequest.StatusAlertQuery = null; //The alert list will only go out on the first command chunk.
                            }
                        }
                        else if (CommandRequest.LogRecords != null && CommandRequest.LogRecords.Count() > 0)
                        {
                            // We need to step through and separate into segments. 

                            List<List<LogRecord>> Segments = new List<List<LogRecord>>();

                            // Same packing as for alerts, here measured on LogRecord.ClassSize.
                            Queue<LogRecord> AlertQueue = new Queue<LogRecord>(CommandRequest.LogRecords);

                            int SegmentMaxSizeBytes = 20000;

                            do
                            {
                                int AccumulatedSize = 0;
                                List<LogRecord> NextSegment = new List<LogRecord>();
                                while (AlertQueue.Count > 0)
                                {
                                    var NextAlert = AlertQueue.Dequeue();
                                    NextSegment.Add(NextAlert);

                                    AccumulatedSize += NextAlert.ClassSize;

                                    if (AccumulatedSize >= SegmentMaxSizeBytes) break;
                                }
                                Segments.Add(NextSegment);
                            }
                            while (AlertQueue.Count > 0);

                            CommandRequest.SegmentNumber = 0; // will be incremented further down. 
                            CommandRequest.NumberOfSegments = (short)Segments.Count;

                            foreach (var Segment in Segments)
                            {
                                CommandRequest.SegmentNumber++;
                                // Each segment replaces the request's record array, so once the
                                // loop ends the request holds only the last segment.
                                CommandRequest.LogRecords = Segment.ToArray();

                                if (CommandRequest.SegmentNumber == CommandRequest.NumberOfSegments)
                                    CommandRequest.Flags = CommandRequest.Flags & ~CommandRequest.CommandFlags.MoreData;
                                else
                                    CommandRequest.Flags = CommandRequest.Flags | CommandRequest.CommandFlags.MoreData;

                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(CommandRequest.ToString(), true);
                                }
                                using (new OperationContextScope(LocalStatusClient.InnerChannel))
                                {
                                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", CommandRequest.RequestId);
                                    MELRADEXMsgHeader<String>.SetCurrent("Action", "SendCommand");
                                    MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                    MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                    MELRADEXExceptionData exData = LocalStatusClient.SendCommand(CommandRequest);

                                    if (exData != null)
                                    {
                                        ExConnect = exData.CreateMELRADEXException(cSPI);
                                        // Unlike the alert branch, an error here returns false at
                                        // once. Finally still runs and fills ExData, but no
                                        // further attempt is made, whatever
                                        // ShouldTransmissionBeRetried returns.
                                        return false;
                                    }
                                }
                                // Only the first log-record segment carries the command text.
                                CommandRequest.CommandText = null;
                            }
                        }
                        else
                        {
                            string SendCommandText = CommandRequest.CommandText;
                            CommandRequest.SegmentNumber = 0;
                            // The segment count is ceil(length / 20000) computed with integer
                            // division. For 45000 characters, 44999 / 20000 = 2 and 2 + 1 = 3
                            // segments; for 20000 characters, 1 segment. Null or empty text gives
                            // -1 / 20000 = 0, so 1 segment is still sent.
                            CommandRequest.NumberOfSegments = (short)((((SendCommandText ?? "").Length - 1) / 20000) + 1);

                            do
                            {
                                CommandRequest.SegmentNumber++;

                                if (CommandRequest.NumberOfSegments > 1)
                                {
                                    if (cSPI.cSPILog.LogIsActive)
                                    {
                                        cSPI.cSPILog.InsertMsg(String.Format("Sending SegmentNumber={0:n0}, NumberOfSegments={1:n0}", CommandRequest.SegmentNumber, CommandRequest.NumberOfSegments), true);
                                    }
                                }

                                // Cuts the next 20000-character piece off the front. The remainder
                                // is kept in SendCommandText, and the loop ends when it becomes
                                // empty.
                                if ((SendCommandText ?? "").Length > 20000)
                                {
                                    // this is not the last segment
                                    CommandRequest.CommandText = SendCommandText.Substring(0, 20000);
                                    SendCommandText = SendCommandText.Substring(20000);
                                    CommandRequest.Flags = CommandRequest.Flags | CommandRequest.CommandFlags.MoreData;
                                }
                                else
                                {
                                    // this is the last segment
                                    CommandRequest.CommandText = SendCommandText;
                                    // Setting the remainder to empty ends the loop after this
                                    // send. Null command text is sent as null in a single segment.
                                    SendCommandText = "";
                                    CommandRequest.Flags = CommandRequest.Flags & ~CommandRequest.CommandFlags.MoreData;
                                }
                                if (cSPI.cSPILog.LogIsActive)
                                {
                                    cSPI.cSPILog.InsertMsg(CommandRequest.ToString(), true);
                                }
                                using (new OperationContextScope(LocalStatusClient.InnerChannel))
                                {
                                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", CommandRequest.RequestId);
                                    MELRADEXMsgHeader<String>.SetCurrent("Action", "SendCommand");
                                    MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                    MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                    var ExData = LocalStatusClient.SendCommand(CommandRequest);

                                    if (ExData != null)
                                    {
                                        ExConnect = ExData.CreateMELRADEXException(cSPI);
                                        SendFailed = true;
                                        break;
                                    }
                                }
                            }
                            while ((SendCommandText ?? "").Length > 0);
                        }
                    }

                    // Any failed segment sends the attempt to finally without waiting for a reply.
                    if (SendFailed) continue;

                    // A shutdown command does not wait for completion; it returns straight after
                    // sending, and finally skips the reply log for it.
                    if (CommandRequest.CommandType == CommandRequest.CommandTypes.MelradexCommandShutdown) return true;

                    // Five minutes from now, in UTC, is the deadline passed to the wait.
                    DateTime StatusCommandAbortTime = DateTime.UtcNow.AddMinutes(5);  // Set expiration if not all activity are completed by this time.

                    StatusCommandWait(StartedCommand, StatusCommandAbortTime);

                    // An error recorded on the started command during the wait is rethrown, so the
                    // catch block and the retry decision handle it like a send failure.
                    if (StartedCommand.Ex != null) throw StartedCommand.Ex;

                    if (StatusConnected())
                    {
                        // The last-message time is updated only when the connection still reports
                        // itself connected.
                        m_Connector.StatusLastMsgTime = DateTime.UtcNow;
                    }
                } // end of try 
                catch (Exception ex)
                {
                    cSPI.LogTaskId = SaveLogTaskId;
                    // Every failure, including the connect and not-supported exceptions thrown
                    // above, is converted into ExConnect here rather than thrown to the caller.
                    ExConnect = SaveCommunicationsException(ex, 0, false, "Error occurred while trying to send a command. ");
                }
                finally
                {
                    AsyncRequestItem AsyncItem = null;
                    // ExConnect and RetryCount are passed by reference, so the helper can change
                    // or clear the error and count attempts; a true result runs the loop again
                    // with a new RequestId.
                    Retry = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService);

                    // Data already placed on the request during this attempt is kept; otherwise
                    // the final error is attached here, so the caller reads failures from
                    // CommandRequest.ExData.
                    if (CommandRequest.ExData == null)
                    {
                        if (ExConnect != null)
                        {
                            CommandRequest.ExData = new MELRADEXExceptionData(ExConnect);
                        }
                    }
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        if (!Retry)
                        {
                            if (CommandRequest.CommandType != CommandRequest.CommandTypes.MelradexCommandShutdown)
                            {
                                cSPI.cSPILog.InsertMsg("Reply: " + CommandRequest.ToString(), true);
                            }
                        }
                    }
                    // Runs whether the attempt succeeded or failed, so a retry does not leave the
                    // earlier command registered.
                    if (StartedCommand != null)
                    {
                        StartedCommand.Dispose();
                        StartedCommand = null;
                    }

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    cSPI.SPIExit(RoutineIdx);

                    // Normally false by now, because the lock was released right after the client
                    // was copied.
                    if (ClientLocked)
                    {
                        m_LockStatusClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            }
            while (Retry);  // if we have transmission error due to comconfig service error, then retry again to ensure properly working communication channel


            // Reached after the last attempt even when it failed; errors are not thrown but left
            // in CommandRequest.ExData.
            return true;
        }

        /// <summary>
        /// Sends a trace request either over the bus, through a callback channel or over the direct
        /// client, and returns the resulting SPIException or null. For job traces that succeed it
        /// then records or removes the request in m_Connector.StatusTraceRequests; on failure,
        /// unless the request is a stop, it drops the status-service connection.
        /// </summary>
        public async Task<SPIException> StatusTraceRequestAsync(RequestTrace Request)
        {
            // Completes synchronously; the method never awaits anything that can yield.
            await Task.Delay(0);

            int RoutineIdx = 0;
            bool HaveClientLock = false;
            String SaveLogTaskId = cSPI.LogTaskId;

            SPIException ExConnect = null;

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".StatusTraceRequestAsync");

                m_LockStatusClient.WaitOne();
                HaveClientLock = true;
                // Balanced by the decrement in finally on every path, including the early returns.
                Interlocked.Increment(ref m_ActiveRequestCount);

                MELRADEXStatusClient LocalStatusClient = m_StatusClient;

                // Released early; HaveClientLock lets finally release it only if an exception came
                // before this point.
                m_LockStatusClient.ReleaseMutex();
                HaveClientLock = false;

                if (Request.RequestId == Guid.Empty) Request.RequestId = Guid.NewGuid();

                Request.ComServiceId = m_Connector.ComServerGuid;

                if ((Request.RequesterUserId ?? "").Length == 0) Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                if ((Request.RequesterMachine ?? "").Length == 0) Request.RequesterMachine = MachineName.LocalMachine.ComputerName;

                // On the local machine the trace goes to this process's own log folder. For a
                // remote machine the folder is blanked unless cSPI.IsMFT is set, in which case the
                // caller's folder is kept.
                if (m_Connector.OnLocalMachine)
                {
                    Request.TraceFolder = cSPI.cSPILog.LogFolder;
                }
                else
                {
                    if (!cSPI.IsMFT) Request.TraceFolder = "";
                }

                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg(Request.ToString(), true);
                }

                if (m_Connector.IsHubService)
                {
                    MELRADEXExceptionData ExData = MELRADEXStatusBus.TraceRequest(Request);

                    // Restored because the bus call may change cSPI.LogTaskId.
                    cSPI.LogTaskId = SaveLogTaskId;

                    if (ExData != null)
                    {
                        ExConnect = ExData.CreateMELRADEXException(cSPI);
                        return ExConnect;
                    }
                }
                else
                {
                    // When not connected and not a hub service, nothing is sent, yet the job is
                    // still recorded in the tracking table below.
                    if (StatusConnected())
                    {
                        if (m_Connector.UseDirectConnection == false)
                        {
                            // Callback connections locate the service's operation context by
                            // upper-case machine name and source id. When none is found the
                            // request is silently not sent.
                            OperationContext LocalContext = MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId);
                            if (LocalContext != null)
                            {
                                ISPIStatusCallback Client = LocalContext.GetCallbackChannel<ISPIStatusCallback>();

                                using (new OperationContextScope(m_StatusClient.InnerChannel))
                                {
                                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                                    MELRADEXMsgHeader<String>.SetCurrent("Action", "TraceRequest");
                                    MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                    MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                    MELRADEXExceptionData exData = Client.CallbackTraceRequest(Request);

                                    if (exData != null)
                                    {
                                        ExConnect = exData.CreateMELRADEXException(cSPI);
                                        return ExConnect;
                                    }
                                }
                            }
                        }
                        else
                        {
                            using (new OperationContextScope(m_StatusClient.InnerChannel))
                            {
                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                                MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                                MELRADEXMsgHeader<String>.SetCurrent("Action", "TraceRequest");
                                MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                MELRADEXExceptionData exData = m_StatusClient.TraceRequest(Request);

                                if (exData != null)
                                {
                                    ExConnect = exData.CreateMELRADEXException(cSPI);
                                    return ExConnect;
                                }
                            }
                        }
                    }
                }
                // Only a successful, job-bound trace is tracked. One-shot, clear and update
                // requests change nothing in the table.
                if (Request.JobId == Guid.Empty) return null;
                if (Request.RequestType == RequestTrace.RequestTypes.MelradexServiceTraceOnce) return null;
                if (Request.RequestType == RequestTrace.RequestTypes.MelradexServiceTraceClear) return null;
                if (Request.RequestType == RequestTrace.RequestTypes.MelradexServiceTraceUpdate) return null;

                // Removing first means a repeated request for the same JobId replaces the earlier
                // entry, while a stop request leaves the job removed.
                lock (m_Connector.StatusTraceRequests)
                {
                    m_Connector.StatusTraceRequests.Remove(Request.JobId);
                    if (Request.RequestType != RequestTrace.RequestTypes.MelradexServiceTraceStop) m_Connector.StatusTraceRequests.Add(Request.JobId, Request);
                }
                return null;
            }
            catch (SPIException ex)
            {
                cSPI.LogTaskId = SaveLogTaskId;
                ExConnect = ex;
                return ExConnect;
            }
            catch (Exception ex)
            {
                cSPI.LogTaskId = SaveLogTaskId;
                ExConnect = SaveCommunicationsException(ex, 0, false, "Error while setting tracing. ");
                return ExConnect;
            }
            finally
            {
                Interlocked.Decrement(ref m_ActiveRequestCount);

                // Any error other than on a stop request drops the single status-service
                // connection, so a later call has to reconnect.
                if (ExConnect != null && Request.RequestType != RequestTrace.RequestTypes.MelradexServiceTraceStop)
                {
                    String ServiceName = m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService;

                    DropSingleConnection(ExConnect, ServiceName);
                }

                cSPI.SPIExit(RoutineIdx);

                if (HaveClientLock)
                {
                    m_LockStatusClient.ReleaseMutex();
                    HaveClientLock = false;
                }
            }
        }

        /// <summary>  
        ///     Subscribes to receive status alerts for all jobs, requests and ia-com features. 
        /// </summary>
        /// <param name="SubscribeRequest">A fully initialize request for instructing the server service, ia-com and what kind of subscription messages to send to the client.</param>
        public async Task<bool> StatusSubscribeAsync(SubscribeRequest SubscribeRequest)
        {
            // Completes synchronously; the first point that can yield is the connect call.
            await Task.Delay(0);

            int RoutineIdx = 0;
            StatusConnected();

            SPIException ExConnect = null;
            bool Retry = false;
            int RetryCount = 0;

            do
            {
                if (Retry) // True if last transmission failed with retryable serviceorbusinessexception
                {
                    SubscribeRequest.RequestId = Guid.NewGuid(); // update RequestId after retry transmission has failed
                }
                Retry = false;
                try
                {
                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".StatusSubscribeAsync");

                    // Unlike the command method, this lock is held for the whole attempt,
                    // including connect and send, and finally releases it once per attempt.
                    // SendSavedSubscribeRequest takes the same lock again inside; a Mutex can be
                    // re-entered by the thread that owns it, as long as each WaitOne is matched by
                    // one ReleaseMutex.
                    m_LockStatusClient.WaitOne();

                    // A normal subscription is cloned onto the connector before connecting, so the
                    // saved copy exists even if the connection fails; the clone is what gets sent
                    // below.
                    if ((SubscribeRequest.DetailsNeeded & SubscribeRequest.StatusDetailFlags.MelradexSubscriptionSaveForRestore) == 0)
                    {
                        m_Connector.SavedSubscribeRequest = SubscribeRequest.Clone();
                    }
                    if (!StatusConnected())
                    {
                        // A save-for-restore request is not worth a new connection. When
                        // disconnected, continue skips straight to finally and the loop test, with
                        // nothing sent.
                        if ((SubscribeRequest.DetailsNeeded & SubscribeRequest.StatusDetailFlags.MelradexSubscriptionSaveForRestore) != 0) continue;
                        SPIConnector.ConnectToServiceResponse ConnectToResponse = await StatusConnectToServiceAsync(Guid.Empty, true, true);
                        if (ConnectToResponse.MELRADEXEx != null) throw ConnectToResponse.MELRADEXEx;
                    }

                    SPIException MeException = null;

                    if ((SubscribeRequest.DetailsNeeded & SubscribeRequest.StatusDetailFlags.MelradexSubscriptionSaveForRestore) == 0)
                    {
                        // Sends the stored clone rather than the caller's object, so any changes
                        // the send makes, such as the new RequestId, land on the saved copy.
                        MeException = SendSavedSubscribeRequest(m_Connector.SavedSubscribeRequest);
                    }
                    else
                    {
                        MeException = SendSavedSubscribeRequest(SubscribeRequest);
                    }

                    // An empty value means no informational message came back; otherwise the
                    // message text is copied in below.
                    SubscribeRequest.RequesterGroups = "";
                    if (MeException != null)
                    {
                        SubscribeRequest.RequesterGroups = MeException.Message; //the RequesterGroups of the calling SubscribeRequest are missused to return some status information about this process -> should be changed in interface documentation or/and in new implementation
                    }

                    if (StatusConnected())
                    {
                        m_Connector.StatusLastMsgTime = DateTime.UtcNow;
                    }
                }
                catch (Exception e)
                {
                    // Errors from connecting or sending become ExConnect and are thrown only after
                    // retrying has ended.
                    ExConnect = SaveCommunicationsException(e, 0, false);
                }
                finally
                {
                    // This is an exact comparison, not a flag test. Only a request whose
                    // DetailsNeeded is the save-for-restore flag alone clears the saved
                    // subscription.
                    if (SubscribeRequest.DetailsNeeded == SubscribeRequest.StatusDetailFlags.MelradexSubscriptionSaveForRestore)
                    {
                        m_Connector.SavedSubscribeRequest = null;
                    }

                    AsyncRequestItem AsyncItem = null;
                    Retry = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService);

                    cSPI.SPIExit(RoutineIdx);

                    m_LockStatusClient.ReleaseMutex();
                }
            }
            while (Retry); // if we have transmission error due to comconfig service error, then retry again to ensure properly working communication channel

            // The final error is thrown to the caller. At HeadEnd severity or above, the client is
            // aborted first.
            if (ExConnect != null)
            {
                if (ExConnect.EventSeverity >= SPIException.Severities.HeadEnd)
                {
                    StatusAbortClient();
                }
                throw ExConnect;
            }
            return true;
        }

        /// <summary>
        ///     REGISTERS a status subscription with the ia-com service to be used if a connection has failed.
        /// </summary>
        /// <param name="SubscribeRequest">A fully populated status subscription. </param>
        /// <returns>MELRADEXException if there is an error. </returns>
        private SPIException SendSavedSubscribeRequest(SubscribeRequest SubscribeRequest)
        {
            SPIException ReturnMELRADEXException = null;
            int RoutineIdx = 0;
            StatusConnected();

            SPIException ExConnect = null;
            ReturnMELRADEXException = null;

            // A null request means nothing is saved; null is returned without sending or locking.
            if (SubscribeRequest == null)
            {
                return ReturnMELRADEXException;
            }

            bool HaveClientLock = false;
            bool Retry;
            int RetryCount = 0;

            String SaveLogTaskId = cSPI.LogTaskId;
            do
            {
                SubscribeRequest.RequestId = Guid.NewGuid(); // we always update RequestId for each retry transmission

                Retry = false;

                try
                {
                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".SendSavedSubscribeRequest");

                    // On the hub path the lock stays held through the bus call until finally
                    // releases it; the direct path releases it before sending.
                    m_LockStatusClient.WaitOne();
                    HaveClientLock = true;
                    // Balanced in finally on every attempt.
                    Interlocked.Increment(ref m_ActiveRequestCount);

                    if (SubscribeRequest.RequestId == Guid.Empty) SubscribeRequest.RequestId = Guid.NewGuid();

                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg(SubscribeRequest.ToString(), true);
                    }

                    if (m_Connector.IsHubService)
                    {
                        // Marks the request as sent through the bus before it is handed to
                        // MELRADEXStatusBus.
                        SubscribeRequest.ViaServiceBus = true;
                        MELRADEXExceptionData ExData = MELRADEXStatusBus.Subscribe(SubscribeRequest);

                        cSPI.LogTaskId = SaveLogTaskId;

                        if (ExData != null)
                        {
                            ExConnect = ExData.CreateMELRADEXException(cSPI);
                        }
                    }
                    else
                    {
                        // Thrown inside the try, so it becomes ExConnect, passes through the retry
                        // decision and is then thrown to the caller.
                        if (m_Connector.UseDirectConnection == false)
                        {
                            throw new NotImplementedException("SendSavedSubscribeRequest is not supported when using callbacks. ");
                        }

                        MELRADEXStatusClient LocalStatusClient = m_StatusClient;
                        m_LockStatusClient.ReleaseMutex();
                        HaveClientLock = false;

                        using (new OperationContextScope(LocalStatusClient.InnerChannel))
                        {
                            MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                            MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", SubscribeRequest.RequestId);
                            MELRADEXMsgHeader<String>.SetCurrent("Action", "Subscribe");
                            MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                            MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                            MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                            MELRADEXExceptionData exData = LocalStatusClient.Subscribe(SubscribeRequest);

                            if (exData != null)
                            {
                                // Error data above SingleCall severity counts as a failure: it
                                // takes part in the retry decision and is thrown at the end. Data
                                // at or below SingleCall is treated as an informational reply and
                                // returned without a retry.
                                if (exData.EventSeverity > LandaRia.SPIException.Severities.SingleCall)
                                {
                                    ExConnect = exData.CreateMELRADEXException(cSPI);
                                    if (cSPI.cSPILog.LogIsActive)
                                    {
                                        cSPI.cSPILog.InsertMsg("Error Returned: " + ExConnect.ToString(), true);
                                    }
                                }
                                else
                                {
                                    ReturnMELRADEXException = exData.CreateMELRADEXException(cSPI);
                                    if (cSPI.cSPILog.LogIsActive)
                                    {
                                        cSPI.cSPILog.InsertMsg("Message response: " + ReturnMELRADEXException.Message, true);
                                    }
                                }
                            }
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    cSPI.LogTaskId = SaveLogTaskId;
                    ExConnect = SaveCommunicationsException(e, 0, false);
                }
                finally
                {
                    AsyncRequestItem AsyncItem = null;
                    // Errors from the bus, from the service and from exceptions all pass through
                    // the same retry check; a true result sends the request again with a new
                    // RequestId.
                    Retry = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    cSPI.SPIExit(RoutineIdx);

                    if (HaveClientLock)
                    {
                        m_LockStatusClient.ReleaseMutex();
                        HaveClientLock = false;
                    }
                }
            }
            while (Retry); // if we have transmission error due to comconfig service error, then retry again to ensure properly working communication channel

            // Transmission errors are thrown to the caller; only the informational result is
            // returned.
            if (ExConnect != null)
            {
                throw ExConnect;
            }
            return ReturnMELRADEXException;
        }

        /// <summary>
        /// Asks the status service of the computer to restart its services (RestartService, or
        /// CallbackRestartService over a callback link); no result comes back beyond a failure to
        /// send.
        /// </summary>
        public async Task<SPIException> StatusRestartServicesAsync()
        {
            // Completes synchronously; nothing in the method yields.
            await Task.Delay(0);
            try
            {
                // When not connected, the error is built and returned without contacting the
                // service.
                if (!StatusConnected())
                {
                    return new SPIException(cSPI, null, 0, $"{MachineName.LocalMachine.ComputerName} is not connected to the status service on {ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
                }
                if (m_Connector.UseDirectConnection == false)
                {
                    OperationContext LocalContext = MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId);
                    // Over a callback link the restart is sent through the service's callback
                    // channel. If no operation context is found, nothing is sent and null is still
                    // returned.
                    LocalContext?.GetCallbackChannel<ISPIStatusCallback>().CallbackRestartService("");
                    return null;
                }
                // The direct restart sends only Action, machine and SourceId headers; there is no
                // JobId or RequestId.
                using (new OperationContextScope(m_StatusClient.InnerChannel))
                {
                    MELRADEXMsgHeader<String>.SetCurrent("Action", "RestartService");
                    MELRADEXMsgHeader<String>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<String>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    m_StatusClient.RestartService("");
                }
                return null;
            }
            catch (Exception ex)
            {
                // Failures are returned rather than thrown. This method takes no lock and does not
                // touch m_ActiveRequestCount.
                return SaveCommunicationsException(ex, 0, false, "Error while restarting services. ");
            }
        }
    }
}
