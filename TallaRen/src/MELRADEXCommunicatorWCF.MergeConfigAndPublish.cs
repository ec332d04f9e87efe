/*
 * Sends configuration data and status publications from this communicator to the connector's
 * status service. A hub service goes through the in-process service bus, a direct connection uses
 * m_StatusClient, and configuration merges can also go over an agent callback channel found on the
 * bus. All three methods share one retry pattern: take the m_LockStatusClient mutex while reading
 * shared connection state, drop it before the network call, then in a finally block ask
 * ShouldTransmissionBeRetried whether to loop, decrement m_ActiveRequestCount, call SPIExit and
 * release the mutex if it is still held. Whatever error is left in ExConnect after the last pass
 * is thrown to the caller. StatusPublishAsync stores a copy of each publication in
 * SavedPublisherInfo so that SendSavedPublish can resend it later.
 */
#region usings
using System;
using System.ServiceModel.Discovery;
#endregion
using System.ServiceModel;
using System.Threading;
using JalmeDor;
using BraleLix;
using LandaRia;
using IxlaLia;
using TallaRen.SPIStatusProxy;
using MELRADEXServiceBusLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIComConfigLib;
using System.Threading.Tasks;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        /// <summary>
        /// Sends ConnectionDB as a merge-configuration request and returns true, or throws the last
        /// SPIException once retries stop. A hub service, or an agent below the version threshold,
        /// gets the string whole. Otherwise it goes in pieces of at most 32768 characters, tagged
        /// by the two segment bits OR'd into Options. The caller's other Options bits pass through
        /// unchanged on every call.
        /// </summary>
        public async Task<bool> StatusMergeConfigAsync(string ConnectionDB, 
            string JobDisplayId, 
            int Options)
        {
            // Set on every piece except the last, so the receiver knows more pieces follow.
            const int StatusMergeConfig_MoreSegments = 1;
            // Set only on the first piece, so a single-piece send carries this bit and not
            // MoreSegments.
            const int StatusMergeConfig_FirstSegment = 2;

            // Task.Delay(0) returns an already completed task, so this await does not yield and
            // the method keeps running synchronously.
            await Task.Delay(0);

            int RoutineIdx = 0;
            // The return value is ignored; the direct-connection branch checks StatusConnected
            // again before deciding to reconnect.
            StatusConnected();

            SPIException ExConnect = null;
            bool ClientLocked = false;
            bool RetryTransmission = false;
            int RetryCount = 0;
            string SaveLogTaskId = "";

            // Captured once so the catch and finally blocks can put the caller's log task id back
            // after each pass.
            SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            do
            {
                // Cleared at the top of each pass; only the finally block sets it again, from
                // ShouldTransmissionBeRetried.
                RetryTransmission = false;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusMergeConfigAsync");

                    // The mutex guards the shared client and connector state while this pass picks
                    // its channel. ClientLocked records ownership so the finally block releases
                    // the mutex only on paths that still hold it.
                    m_LockStatusClient.WaitOne();
                    ClientLocked = true;
                    // Counts this request as in flight; the finally block decrements it on every
                    // way out of the try, continue included.
                    Interlocked.Increment(ref m_ActiveRequestCount);

                    MELRADEXStatusClient LocalClient = null;
                    OperationContext StatusOpContext = null;
                    ISPIStatusCallback CallbackToStatus = null;

                    // Without a direct connection, the agent's callback channel registered on the
                    // service bus is used instead of m_StatusClient.
                    if (!m_Connector.UseDirectConnection)
                    {
                        // Looked up by the agent's upper-case computer name and this connector
                        // set's source id.
                        StatusOpContext = MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId);

                        if (StatusOpContext == null)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Client {0} is not connected to the status service.",
                                    ComputerName),
                                    true);

                            // continue in a do-while runs the finally block and then tests the
                            // loop condition. ExConnect is left untouched here, so the outcome
                            // depends on what ShouldTransmissionBeRetried decides.
                            continue;
                        }

                        CallbackToStatus = StatusOpContext.GetCallbackChannel<ISPIStatusCallback>();

                        // Stamped as soon as the callback channel is obtained, before any piece is
                        // sent.
                        m_Connector.StatusLastMsgTime = DateTime.UtcNow;
                    }
                    else
                    {
                        if (!StatusConnected())
                        {
                            // Reconnects when needed. A failure comes back in MELRADEXEx and is
                            // thrown, so the catch block turns it into ExConnect through
                            // SaveCommunicationsException.
                            var r = await StatusConnectToServiceAsync(Guid.Empty, true,true);
                            if (r.MELRADEXEx != null)
                            {
                                throw r.MELRADEXEx;
                            }
                        }

                        // A hub service has no status client: the whole configuration goes over
                        // the service bus in one call. The finally block releases the lock.
                        if (m_Connector.IsHubService)
                        {
                            // A non-null result means the bus reported an error, which becomes
                            // ExConnect for the retry check.
                            MELRADEXExceptionData clsMELRADEXExceptionData = MELRADEXStatusBus.MergeConfig(ConnectionDB, JobDisplayId, Options);
                            if (clsMELRADEXExceptionData != null)
                            {
                                ExConnect = clsMELRADEXExceptionData.CreateMELRADEXException(SPIBaseSource.cSPI);
                                continue;
                            }
                            m_Connector.StatusLastMsgTime = DateTime.UtcNow;
                            // Cleared only after a send succeeds, so a failed pass leaves the
                            // connector still flagged as needing its configuration.
                            m_Connector.NeedToSendConfiguration = false;
                            continue;
                        }

                        // The shared client reference is copied while the mutex is held, so the
                        // piece loop keeps using this instance even if m_StatusClient is
                        // reassigned after the lock is dropped.
                        LocalClient = m_StatusClient;
                    }//!m_Connector.UseDirectConnection

                    // Released before the piece sends, which may be long, so other requests can
                    // reach the client meanwhile. ClientLocked is cleared so the finally block
                    // does not release the mutex a second time.
                    m_LockStatusClient.ReleaseMutex();
                    ClientLocked = false;

                    //First segment
                    Options |= StatusMergeConfig_FirstSegment | StatusMergeConfig_MoreSegments;

                    // Example with 70,000 characters. The first call sends characters 0–32767 with
                    // both bits set, and the second sends 32768–65535 with only MoreSegments. The
                    // third sends the last 4,464 with neither bit, which ends the loop.
                    int MaxSegmentCharacters = 32768;
                    // Agents whose AgentVersion is below the value BytesToInt builds get one call.
                    // int.MaxValue makes the remaining-length test below true at once, since no
                    // string is longer.
                    if (m_Connector.AgentVersion < SPIBaseSource.cSPI.BytesToInt(new byte[] { 8, 0, 10, 0 }))
                    {
                        MaxSegmentCharacters = int.MaxValue;
                    }

                    int RemainingCharacters = 0;
                    // Declared inside the retry loop, so a retry after a failed piece starts again
                    // from the first character. The OR above has already restored FirstSegment.
                    int IdxStringStart = 0;
                    // Set when a piece returns error data, so the success bookkeeping after the
                    // loop is skipped.
                    bool SegmentFailed = false;
                    do
                    {
                        MELRADEXExceptionData CallExceptionData = null;
                            // Characters not yet sent. An empty ConnectionDB gives 0, and
                            // therefore one final call carrying an empty string.
                            RemainingCharacters = ConnectionDB.Length - IdxStringStart;
                            if (RemainingCharacters <= MaxSegmentCharacters)
                            {
                                // Clearing this bit tells the receiver nothing follows and also
                                // ends the do-while below.
                                Options &= ~StatusMergeConfig_MoreSegments;

                                if (m_Connector.UseDirectConnection)
                                {
                                    // Headers set inside the scope go on the outgoing message of
                                    // the call made within it. They name the job, the action and
                                    // the source and destination machines.
                                    using (var _ = new OperationContextScope(LocalClient.InnerChannel))
                                    {
                                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                        MELRADEXMsgHeader<string>.SetCurrent("Action", "MergeConfig");
                                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                                            MachineName.LocalMachine.ComputerNameUpper);
                                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                        // Substring(IdxStringStart) sends everything left, which
                                        // in this branch is at most MaxSegmentCharacters.
                                        CallExceptionData =
                                            LocalClient.MergeConfig(ConnectionDB.Substring(IdxStringStart), JobDisplayId,
                                                Options);
                                    }
                                }
                                else
                                {
                                    // Scope built on the callback OperationContext, so the headers
                                    // travel with the callback to the agent.
                                    using (var _ = new OperationContextScope(StatusOpContext))
                                    {
                                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                        MELRADEXMsgHeader<string>.SetCurrent("Action", "MergeConfig");
                                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                                            MachineName.LocalMachine.ComputerNameUpper);
                                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                        // The timeout is set on the callback channel before each
                                        // call, from the connector's resolved value in seconds.
                                        StatusOpContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                                $"Calling MergeConfigCallback IdxStringStart={IdxStringStart:n0}, Options={Options}");

                                        // Callback into the agent carrying the last or only piece.
                                        CallExceptionData = CallbackToStatus.MergeConfigCallback(ConnectionDB.Substring(IdxStringStart),
                                            JobDisplayId, Options);
                                    }
                                }//!m_Connector.UseDirectConnection
                            }
                            else
                            {
                                if (m_Connector.UseDirectConnection)
                                {
                                    using (var _ = new OperationContextScope(LocalClient.InnerChannel))
                                    {
                                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                        MELRADEXMsgHeader<string>.SetCurrent("Action", "MergeConfig");
                                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                                            MachineName.LocalMachine.ComputerNameUpper);
                                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                        // A full piece of exactly MaxSegmentCharacters characters.
                                        CallExceptionData =
                                            LocalClient.MergeConfig(ConnectionDB.Substring(IdxStringStart, MaxSegmentCharacters),
                                                JobDisplayId,
                                                Options);
                                    }
                                }
                                else
                                {
                                    using (var _ = new OperationContextScope(StatusOpContext))
                                    {
                                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                        MELRADEXMsgHeader<string>.SetCurrent("Action", "MergeConfig");
                                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                                            MachineName.LocalMachine.ComputerNameUpper);
                                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                        StatusOpContext.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg(
                                                $"Calling MergeConfigCallback IdxStringStart={IdxStringStart:n0}, Options={Options}");

                                        // The same full piece, sent over the agent's callback
                                        // channel instead of the direct client.
                                        CallExceptionData = CallbackToStatus.MergeConfigCallback(
                                            ConnectionDB.Substring(IdxStringStart, MaxSegmentCharacters),
                                            JobDisplayId, Options);
                                    }
                                }//!m_Connector.UseDirectConnection
                                // The index advances only after a full piece; the last-piece
                                // branch leaves it alone because the loop ends there.
                                IdxStringStart += MaxSegmentCharacters;
                            }//More Segments

                        // Any error data stops the piece loop; nothing here undoes pieces the
                        // receiver has already accepted.
                        if (CallExceptionData != null)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Error from MergeConfig: " +
                                                                     CallExceptionData.ToString());

                            // Severity above 30, or running as the converter program, turns the
                            // error into ExConnect. Otherwise ExConnect stays null and the error
                            // is only logged.
                            if (((int) CallExceptionData.EventSeverity > 30) ||
                                (SPIBaseSource.cSPI.SPIProgramId ==
                                 LandaRia.SPIBase.SPIProgramIds.MELRADEXComCnvtrProgram))
                            {

                                ExConnect = CallExceptionData.CreateMELRADEXException(SPIBaseSource.cSPI);
                            }

                            SegmentFailed = true;
                            // break leaves only the piece loop; the check after it then continues
                            // the retry loop.
                            break;
                        }

                        //Subsequent segments
                        Options &= ~StatusMergeConfig_FirstSegment;
                    } while ((Options & StatusMergeConfig_MoreSegments) != 0);

                    // Skips the timestamp and NeedToSendConfiguration updates and goes straight to
                    // the finally block.
                    if (SegmentFailed)
                        continue;

                    // Reached only when every piece came back with null error data.
                    m_Connector.StatusLastMsgTime = DateTime.UtcNow;

                    m_Connector.NeedToSendConfiguration = false;

                    LocalClient = null;
                    StatusOpContext = null;
                    CallbackToStatus = null;
                    // Ends the retry loop unless the retry check in the finally block sets
                    // RetryTransmission.
                    continue;

                }
                catch (Exception Ex)
                {
                    // Restored before SaveCommunicationsException turns the caught exception into
                    // the SPIException kept in ExConnect.
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    ExConnect = SaveCommunicationsException(Ex, 0, false, "Error while sending configuration values. ");
                    continue;
                }

                finally
                {
                    // Runs on every exit from the try: success, any continue, or after the catch.
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    AsyncRequestItem clsAsyncRequest = null;
                    // ExConnect and RetryCount are passed by reference, so the check can change
                    // both, and RetryCount carries across passes.
                    RetryTransmission = ShouldTransmissionBeRetried(ref ExConnect,
                        ref clsAsyncRequest,
                        ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);

                    // True only on paths that left the try before the mutex was handed back. These
                    // are the hub branch, the missing-callback-context branch, and an exception
                    // thrown while locked.
                    if (ClientLocked)
                    {
                        m_LockStatusClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            } while (RetryTransmission);

            // Only the error left by the last pass reaches the caller.
            if (ExConnect != null)
            {
                throw ExConnect;
            }

            return true;
        }

        /// <summary>
        /// Publishes one PublisherInfo to the connector's status service and returns true, or
        /// throws the last error once retries stop. It goes over the service bus for a hub service,
        /// or over m_StatusClient on a direct connection; callback-only connections are rejected.
        /// </summary>
        public async Task<bool> StatusPublishAsync(PublisherInfo PublisherInfo)
        {

            await Task.Delay(0);

            int RoutineIdx = 0;
            StatusConnected();

            SPIException ExConnect = null;
            bool ClientLocked = false;
            bool RetryTransmission = false;
            int RetryCount = 0;
            string SaveLogTaskId = "";

            SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            do
            {
                // Only on passes after the first; the first attempt keeps the caller's RequestId.
                if (RetryTransmission)
                {
                    //RequestId needs to be unique or it will be "marked" as a
                    //duplicate request and not processed.
                    PublisherInfo.RequestId = Guid.NewGuid();
                }

                RetryTransmission = false;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusPublishAsync");

                    // Held while the saved copy, the connection state and the client reference are
                    // read.
                    m_LockStatusClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    // The copy for SendSavedPublish is taken before sending, so it is stored even
                    // if this publish fails.
                    SavedPublisherInfo =
                        PublisherInfo.Clone(PublisherInfo.StatusChangeFlags.MultiStatusPublish);

                    if (!StatusConnected())
                    {
                        // A connection failure is thrown here and handled by the catch block like
                        // any other.
                        var r = await StatusConnectToServiceAsync(Guid.Empty, true, false);
                        if (r.MELRADEXEx != null)
                        {
                            throw r.MELRADEXEx;
                        }
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(PublisherInfo.ToString());

                    if (m_Connector.IsHubService)
                    {
                        // Marks the message as routed through the bus before handing it over.
                        PublisherInfo.ViaServiceBus = true;
                        MELRADEXExceptionData clsMELRADEXExceptionData = MELRADEXStatusBus.Publish(PublisherInfo);

                        SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                        if (clsMELRADEXExceptionData != null)
                        {
                            ExConnect = clsMELRADEXExceptionData.CreateMELRADEXException(SPIBaseSource.cSPI);
                        }

                        // The mutex is still held at this point; the finally block releases it
                        // because ClientLocked is true.
                        continue;//Retry loop
                    }

                    // The exception thrown below is caught by this method's own catch block, so it
                    // becomes ExConnect and still goes through the retry check.
                    if (!m_Connector.UseDirectConnection)
                    {
                        //We should never get here, as the above coded option was resolved for this service type
                        throw new
                            NotImplementedException(
                                "StatusPublish is not supported when using callbacks. ");
                    }

                    // Copied under the lock; the lock is then dropped so throttling and the
                    // network call run unlocked.
                    var LocalStatusClient = m_StatusClient;

                    m_LockStatusClient.ReleaseMutex();
                    ClientLocked = false;

                    //Instrumentation - Throttle by bandwith
                    if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
                        //'Don't count local chatter in EC2
                        if ((m_ConnectorSet.SystemLimitBytesPerMS > 0)
                            || (m_Connector.LimitBytesPerMS > 0))
                        {
                            // Throttles only when the destination is another machine and a
                            // system-wide or per-connector byte limit is positive. The size passed
                            // is the serialized size of the message, cast to int.
                            m_ConnectorSet.ThrottleSend((int) SerializeHelper.SerializedSize(PublisherInfo), m_Connector); 
                        }

                    //'End instrumentation

                    using (new OperationContextScope(LocalStatusClient.InnerChannel))
                    {
                        // Besides the headers the merge path sends, these add RequestId and
                        // ClassSize.
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", PublisherInfo.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "Publish");
                        MELRADEXMsgHeader<int>.SetCurrent("ClassSize", PublisherInfo.ClassSize);
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                            MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                        // Non-null data means the service reported an error; continue then skips
                        // the timestamp update.
                        MELRADEXExceptionData PublisherResponseData = LocalStatusClient.Publish(PublisherInfo);
                        if (PublisherResponseData != null)
                        {
                            ExConnect = PublisherResponseData.CreateMELRADEXException(SPIBaseSource.cSPI);
                            continue; //Retry loop
                        }

                    }
                        // Using OperationContextScope

                    if (StatusConnected())
                        m_Connector.StatusLastMsgTime = DateTime.UtcNow;

                    // Only successful sends get here. The check above refreshes StatusLastMsgTime
                    // only if the connection is still reported up.
                    continue; //Continue the retry loop
                }
                catch (Exception Ex)
                {
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    // Same conversion as the merge path, but with an empty message prefix.
                    ExConnect = SaveCommunicationsException(Ex, 0, false, "");
                    continue;
                }

                finally
                {
                    // Same cleanup as the merge path, except that the log task id is not restored
                    // here.
                    AsyncRequestItem clsAsyncRequest = null;
                    RetryTransmission = ShouldTransmissionBeRetried(ref ExConnect,ref clsAsyncRequest, 
                        ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);

                    Interlocked.Decrement(ref m_ActiveRequestCount);


                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);

                    if (ClientLocked)
                    {
                        m_LockStatusClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            } while (RetryTransmission);


            if (ExConnect != null)
            {
                throw ExConnect;
            }

            return true;
        }

        /// <summary>
        /// Resends the copy stored by StatusPublishAsync, synchronously, with the same hub or
        /// direct routing and retry loop. It returns quietly when nothing has been saved, and
        /// throws the last error otherwise.
        /// </summary>
        public void SendSavedPublish()
        {
            int RoutineIdx = 0;
            // The return value is ignored.
            StatusConnected();

            SPIException ExConnect = null;

            // SavedPublisherInfo is assigned by StatusPublishAsync; null means there is nothing to
            // resend.
            if (SavedPublisherInfo == null)
            {
                return;
            }
            bool ClientLocked = false;
            bool RetryTransmission = false;
            int RetryCount = 0;
            string SaveLogTaskId = "";


            SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;

            // A new RequestId is set on every pass, the first included. StatusPublishAsync, by
            // contrast, changes it only on retries.
            do
            {

                //RequestId needs to be unique or it will be "marked" as a
                //duplicate request and not processed.
                SavedPublisherInfo.RequestId = Guid.NewGuid();

                RetryTransmission = false;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SendSavedPublish");

                    // Held while the connection type and the client reference are read.
                    m_LockStatusClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(SavedPublisherInfo.ToString());

                    if (m_Connector.IsHubService)
                    {
                        // Sets the flag on the saved copy itself, so it stays set for any later
                        // resend.
                        SavedPublisherInfo.ViaServiceBus = true;
                        MELRADEXExceptionData clsMELRADEXExceptionData = MELRADEXStatusBus.Publish(SavedPublisherInfo);

                        SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                        if (clsMELRADEXExceptionData != null)
                        {
                            ExConnect = clsMELRADEXExceptionData.CreateMELRADEXException(SPIBaseSource.cSPI);
                        }

                        continue; //Next retry loop
                    }

                    if (!m_Connector.UseDirectConnection)
                    {
                        //We should never get here, as the above coded option was resolved for this service type
                        throw new
                            NotImplementedException(
                                "SendSavedPublish is not supported when using ClientCreatesConnection. ");
                    }

                    // Copied under the lock before the mutex is dropped.
                    var LocalStatusClient = m_StatusClient;

                    
                    m_LockStatusClient.ReleaseMutex();
                    // The throttle call below always runs, without the other-machine and
                    // positive-limit checks that StatusPublishAsync applies.
                    ClientLocked = false;

                    //Instrumentation - Throttle by bandwith
                    m_ConnectorSet.ThrottleSend((int) SerializeHelper.SerializedSize(SavedPublisherInfo), m_Connector);


                    //'End instrumentation

                    using (new OperationContextScope(LocalStatusClient.InnerChannel))
                    {
                        // The same headers as StatusPublishAsync, with the saved copy's new
                        // RequestId and its ClassSize.
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", SavedPublisherInfo.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "Publish");
                        MELRADEXMsgHeader<int>.SetCurrent("ClassSize", SavedPublisherInfo.ClassSize);
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine",
                            MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                        // Success leaves ExConnect null and, unlike StatusPublishAsync, does not
                        // refresh StatusLastMsgTime.
                        MELRADEXExceptionData PublisherResponseData = LocalStatusClient.Publish(SavedPublisherInfo);
                        if (PublisherResponseData != null)
                        {
                            ExConnect = PublisherResponseData.CreateMELRADEXException(SPIBaseSource.cSPI);
                            continue; //Retry loop
                        }

                    }
                        // Using OperationContextScope

                    continue; //Continue the retry loop
                }
                catch (Exception Ex)
                {
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    // Converts the caught exception into ExConnect, so it still goes through the
                    // retry check in the finally block.
                    ExConnect = SaveCommunicationsException(Ex, 0, false, "");
                    continue;
                }

                finally
                {
                    // Decides whether to resend; a retry gets a new RequestId at the top of the
                    // loop.
                    AsyncRequestItem clsAsyncRequest = null;
                    RetryTransmission = ShouldTransmissionBeRetried(ref ExConnect,ref clsAsyncRequest, 
                        ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);

                    if (ClientLocked)
                    {
                        m_LockStatusClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            } while (RetryTransmission);


            // The error left by the last pass is thrown; success just returns.
            if (ExConnect != null)
            {
                throw ExConnect;
            }
        }
    }
}
