/*
 * Sends journal-service messages for one connector over WCF: trace start and stop requests,
 * monitor events, queued monitor requests and responses. Requests go to an in-process hub bus when
 * the connector is a hub service, or to a direct WCF client channel. Trace and queue requests can
 * also go to a callback channel taken from a stored operation context. All methods share the mutex
 * m_LockJrnlClient, which guards reading m_JrnlClient and reconnecting, and the counter
 * m_ActiveRequestCount, which is raised on entry and lowered in finally. JrnlTraceStartStopAsync
 * builds a RequestTrace for JrnlTraceRequestAsync, which also keeps the per-job list
 * m_Connector.JrnlTraceRequests; the other three methods reconnect if needed and retry through
 * ShouldTransmissionBeRetried.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.CodeAnalysis;


using System.ServiceModel; // WCF


using static SPIBaseSource;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using MELRADEXServiceBusLib;
using BraleLix;
using SPIComConfigLib;
using JalmeDor;
using VelvaTec;

using TallaRen.SPIFileJrnlProxy;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator
    {


        /// <summary>
        /// Fills in missing request fields, sends the trace request by the connector's route, and
        /// keeps the per-job request list up to date. Failures are returned as an SPIException
        /// rather than thrown, and null means success. A non-null result for anything but TraceStop
        /// also drops the journal connection in the finally block.
        /// </summary>
        public async Task<SPIException> JrnlTraceRequestAsync(RequestTrace Request)
        {

            // Awaiting a zero delay completes at once, so the body runs synchronously on the
            // caller's thread; this method has no other await.
            await Task.Delay(0);

            SPIException clsEx = null;
            Int32 RoutineIdx = 0;
            // Starts true so the finally block releases the mutex only when an exception struck
            // between WaitOne and ReleaseMutex.
            Boolean LockJrnlWasReleased = true;
            // Captured so LogTaskId can be put back after the hub bus call and in each catch.
            string SaveLogTaskId = cSPI.LogTaskId;

            clsEx = null;

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".JrnlTraceRequestAsync", SPIBase.EnterExitTraceLevels.MethodDetail);


                // The mutex is held only long enough to count this request and take a local
                // reference to the current client; the send itself runs outside the lock, on that
                // snapshot.
                m_LockJrnlClient.WaitOne();
                LockJrnlWasReleased = false;

                Interlocked.Increment(ref m_ActiveRequestCount);

                SPIFileJrnlClient clsJrnlClient = m_JrnlClient;

                m_LockJrnlClient.ReleaseMutex();
                LockJrnlWasReleased = true;


                // An empty RequestId is replaced with a fresh Guid; a caller-supplied id is kept.
                if (Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }


                Request.ComServiceId = m_Connector.ComServerGuid;


                if ((Request.RequesterUserId ?? "").Length == 0)
                {
                    Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                }

                if ((Request.RequesterMachine ?? "").Length == 0)
                {
                    Request.RequesterMachine = MachineName.LocalMachine.ComputerName;
                }


                // A local journal service writes traces to this process's own log folder; a remote
                // one gets an empty folder unless IsMFT is set, in which case the caller's value
                // is left as is.
                if (m_Connector.OnLocalMachine)
                {
                    Request.TraceFolder = cSPI.cSPILog.LogFolder;

                }
                else
                {
                    if (cSPI.IsMFT == false)
                    {
                        Request.TraceFolder = "";
                    }

                }

                

                // Adds the TraceLock flag with a bitwise OR, keeping whatever detail levels the
                // caller already set.
                if (m_Connector.TraceLockDriver == true)
                {
                    Request.LogDetailLevel = Request.LogDetailLevel | SPIEnums.LogDetailLevels.TraceLock;
                }

                if (cSPI.cSPILog.LogIsActive == true)
                {
                    cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                }


                // Hub route: the request runs through the in-process bus and then falls through to
                // the job-list bookkeeping below.
                if (m_Connector.IsHubService == true)
                {
                    MELRADEXExceptionData ed = MELRADEXJrnlBus.ExecuteRequest(Request);
                    cSPI.LogTaskId = SaveLogTaskId;

                    if (!(ed == null))
                    {
                        clsEx = ed.CreateMELRADEXException(cSPI);
                    }
                }
                else if (JrnlConnected() == true)
                {

                    // Direct route: headers are attached to the outgoing message through an
                    // OperationContextScope on the client channel. An error reply returns straight
                    // away, skipping the job list, and the finally block then drops the connection
                    // unless this is a TraceStop.
                    if (m_Connector.UseDirectConnection == true)
                    {
                        using (OperationContextScope scope = new OperationContextScope(clsJrnlClient.InnerChannel))
                        {

                            // Headers carry the request's own JobId, while the other methods here
                            // send m_ConnectorSet.JobId.
                            MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                            MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                            MELRADEXMsgHeader<string>.SetCurrent("Action", "ExecuteRequest");
                            MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                            MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                            MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);




                            MELRADEXExceptionData ed = clsJrnlClient.ExecuteRequest(Request);
                            if (!(ed == null))
                            {

                                clsEx = ed.CreateMELRADEXException(cSPI);
                                return clsEx;
                            }
                        }
                    }
                    else
                    {


                        // Callback route: the duplex context is looked up on the bus by the
                        // upper-case computer name. Without one the request cannot be sent, and
                        // the thrown SPIException is returned by the catch below.
                        OperationContext clsOC = MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper);
                        if (clsOC == null)
                        {
                            throw new SPIException(cSPI, null, 0, String.Format("No Journal callback connection is available to {0}. "
                                , ComputerName), SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationError);
                        }

                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg("Executing via Callback. ", true, true);
                        }


                        ISPIFileJrnlCallback clsCallback = clsOC.GetCallbackChannel<ISPIFileJrnlCallback>();
                        using (OperationContextScope scope = new OperationContextScope(clsOC))
                        {

                            MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                            MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);

                            MELRADEXMsgHeader<string>.SetCurrent("Action", "ExecuteRequest");
                            MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                            MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                            MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                            // The callback channel gets the connector's resolved timeout, in
                            // seconds, before the call.
                            clsOC.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                            MELRADEXExceptionData ed = clsCallback.CallbackExecuteRequest(Request);

                            // The last-message time is stamped after the callback returns, whether
                            // or not it reported an error.
                            m_Connector.JrnlLastMsgTime = DateTime.UtcNow;

                            if (!(ed == null))
                            {
                                clsEx = ed.CreateMELRADEXException(cSPI);
                            }

                        }
                        // The callback route returns here in every case, so its requests never
                        // reach the job list.
                        return clsEx;
                    }

                }
                else
                {
                    // With no connection the request is only logged; clsEx stays null, so a job
                    // request still falls through and is stored in the list below.
                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg("Ignoring request because JrnlConnected=False", true, true);
                    }



                }



                // Do not add to request list when there is no job, 
                // or it is a simple 
                //   (a) request for group data
                //   (b) request to send stats

                if
                (
                    (Request.JobId == Guid.Empty)
                    ||
                    (Request.RequestType == RequestTrace.RequestTypes.RequestGroupDetails)
                    ||
                    (Request.RequestType == RequestTrace.RequestTypes.RequestGroupList)
                    ||
                    (Request.RequestType == RequestTrace.RequestTypes.RequestStatsData)
                )
                {
                    return clsEx;
                }

                // The list is locked on itself, so concurrent trace requests for this connector
                // update it one at a time.
                lock (m_Connector.JrnlTraceRequests)
                {


                    // A failed TraceStop still removes its job, so no start request for that job
                    // stays behind; a failed start leaves any earlier entry for the job untouched.
                    if (!(clsEx == null))
                    {
                        if (Request.RequestType == RequestTrace.RequestTypes.TraceStop)
                        {
                            m_Connector.JrnlTraceRequests.Remove(Request.JobId);
                        }


                        return clsEx;
                    }


                    // Remove it - in case it was already in the list 
                    m_Connector.JrnlTraceRequests.Remove(Request.JobId);


                    // Do not retransmit stop trace when peer reconnects
                    // Don't add stop trace request, 

                    if (Request.RequestType != RequestTrace.RequestTypes.TraceStop)
                    {
                        // Remove followed by Add replaces any earlier request for the same JobId,
                        // so only the latest non-stop request per job is kept. A successful
                        // TraceStop ends with the job removed.
                        m_Connector.JrnlTraceRequests.Add(Request.JobId, Request);
                    }


                }

                return clsEx;
            }

            catch (SPIException ex)
            {
                // An SPIException is returned as the result rather than rethrown.
                cSPI.LogTaskId = SaveLogTaskId;
                clsEx = ex;
                return clsEx;
            }

            catch (Exception ex)
            {
                cSPI.LogTaskId = SaveLogTaskId;
                // Other exceptions are wrapped by SaveCommunicationsException with a tracing
                // message.
                clsEx = SaveCommunicationsException(ex, 0, false, "Error while setting tracing. ");
                return clsEx;
            }

            finally
            {
                // Lowered in finally, so it runs on every exit path, including the early returns.
                Interlocked.Decrement(ref m_ActiveRequestCount);

                if
                    (
                    (!(clsEx == null))
                    &&
                    (Request.RequestType != RequestTrace.RequestTypes.TraceStop)
                    )
                {
                    // Any failure except on a TraceStop drops this connector's journal connection,
                    // including a failure returned early at the no-job check above.
                    DropSingleConnection(clsEx, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService);

                }

                cSPI.SPIExit(RoutineIdx);

                // False only when an exception hit while the mutex was held; otherwise the release
                // already happened.
                if (LockJrnlWasReleased == false)
                {
                    m_LockJrnlClient.ReleaseMutex();
                    LockJrnlWasReleased = true;
                }

            }
        }

        /// <summary>
        /// Builds a trace start or stop request from the connector set and sends it through
        /// JrnlTraceRequestAsync. Returns false only if an exception escapes. The SPIException that
        /// JrnlTraceRequestAsync returns is discarded, so true means only that the call completed.
        /// </summary>
        public async Task<Boolean> JrnlTraceStartStopAsync(Boolean ForService, RequestTrace.RequestTypes RequestType)
        {

            Int32 RoutineIdx = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter(ModuleName + ".JrnlTraceStartStopAsync", SPIBase.EnterExitTraceLevels.MethodDetail);

                // None is taken as TraceStop.
                if (RequestType == RequestTrace.RequestTypes.None)
                {
                    RequestType = RequestTrace.RequestTypes.TraceStop;
                }


                // With TraceAllJobsJrnl set, stop requests are dropped and reported as success, so
                // tracing stays on; start requests go ahead.
                if ((ComputerConfig.ServiceConfigsFlags & ComputerConfig.ComFlags.TraceAllJobsJrnl) != 0)
                {
                    if (RequestType == RequestTrace.RequestTypes.TraceStop)
                    {
                        if (cSPI.cSPILog.LogIsActive == true)
                        {
                            cSPI.cSPILog.InsertMsg("Ignore stop trace request because of TraceAllJobsJrnl", true, true);
                        }


                        return true;
                    }
                }



                RequestTrace clsReq = new RequestTrace();


                clsReq.LogDetailLevel = m_ConnectorSet.LogDetailLevel;

                // A service-level request carries an empty JobId, which makes
                // JrnlTraceRequestAsync skip its per-job list.
                if (ForService == true)
                {

                    clsReq.JobId = Guid.Empty;
                    clsReq.JobKey = Guid.Empty;
                    clsReq.JobDisplayId = "";
                }
                else
                {
                    // With IsMFT set, a job request keeps whatever the new RequestTrace holds for
                    // JobId, JobKey and JobDisplayId.
                    if (cSPI.IsMFT == false)
                    {
                        // A blank TraceTitle on the connector set leaves the request's title
                        // unchanged.
                        if (!string.IsNullOrEmpty(m_ConnectorSet.TraceTitle))
                        {
                            clsReq.TraceTitle = m_ConnectorSet.TraceTitle;
                        }

                        clsReq.JobId = m_ConnectorSet.JobId;
                        clsReq.JobKey = m_ConnectorSet.JobKey;
                        clsReq.JobDisplayId = m_ConnectorSet.JobDisplayId;
                    }
                }



                clsReq.ComServiceId = m_Connector.ComServerGuid;

                if ((clsReq.RequesterUserId ?? "").Length == 0)
                {
                    clsReq.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                }

                if ((clsReq.RequesterMachine ?? "").Length == 0)
                {
                    clsReq.RequesterMachine = MachineName.LocalMachine.ComputerName;
                }




                clsReq.RequestType = RequestType;


                // JrnlTraceRequestAsync applies this same folder rule again, with the same result.
                if (m_Connector.OnLocalMachine)
                {
                    clsReq.TraceFolder = cSPI.cSPILog.LogFolder;
                }
                else
                {
                    if (cSPI.IsMFT == false)
                    {
                        clsReq.TraceFolder = "";
                    }
                }
                               

                await JrnlTraceRequestAsync(clsReq);

                return true;
            }

            catch (Exception)
            {
                return false;
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }



        /// <summary>
        /// Sends a batch of monitor events to the journal service, reconnecting first if needed,
        /// and returns the service's Boolean reply. When ShouldTransmissionBeRetried asks for
        /// another pass, the whole body runs again with a new RequestId. An exception still set
        /// after the loop is thrown.
        /// </summary>
        public async Task<Boolean> JrnlMonitorEventsAsync(ResponseMonitorEvents Events)
        {

            // Completes at once; the first real await is the reconnect below.
            await Task.Delay(0);

            Boolean tempJrnlMonitorEvents = false;

            Int32 RoutineIdx = 0;
            Boolean TempBool = JrnlConnected();

            SPIException clsExConnect = null;

            Boolean ClientLocked = false;
            Boolean RedoTransmission = false;
            Int32 RetryCount = 0;
            string SaveLogTaskId = cSPI.LogTaskId;

            tempJrnlMonitorEvents = false;

            do
            {

                // A retry gets a new RequestId, so each transmission carries its own id.
                if (RedoTransmission == true)
                {
                    Events.RequestId = Guid.NewGuid();
                }

                RedoTransmission = false;

                try
                {

                    // SPIEnter and SPIExit are paired once per pass of the loop.
                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".JrnlMonitorEventsAsync", SPIBase.EnterExitTraceLevels.MethodDetail);

                    m_LockJrnlClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    SPIConnector.ConnectToServiceResponse clsReturn;
                    SPIFileJrnlClient clsJrnlClient;



                    // The mutex is released across the reconnect await, because the continuation
                    // may run on another thread, and is taken again once it completes.
                    if (JrnlConnected() == false)
                    {
                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;

                        clsReturn = await JrnlConnectToServiceAsync(Guid.Empty, true);

                        m_LockJrnlClient.WaitOne();
                        ClientLocked = true;

                        // A failed reconnect is thrown into the catch below, so it takes part in
                        // the retry decision like a send failure.
                        if (clsReturn.MELRADEXEx != null)
                        {
                            throw clsReturn.MELRADEXEx;
                        }

                    }


                    if (Events.RequestId == Guid.Empty)
                    {
                        Events.RequestId = Guid.NewGuid();
                    }

                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(Events.ToString(), true, true);
                    }

                    // Hub route: the mutex is released before the bus call. In a do-while,
                    // continue jumps to the loop condition, so the finally block still runs and
                    // sets RedoTransmission first.
                    if (m_Connector.IsHubService == true)
                    {

                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;

                        tempJrnlMonitorEvents = MELRADEXJrnlBus.MonitorEvents(Events);
                        cSPI.LogTaskId = SaveLogTaskId;


                        continue;
                    }
                    else
                    {

                        // This message has no callback route; the NotImplementedException is
                        // caught below and passed through SaveCommunicationsException like any
                        // other failure.
                        if (m_Connector.UseDirectConnection == false)
                        {
                            throw new NotImplementedException("JrnlMonitorEvents is not supported when using callbacks. ");

                        }
                        else
                        {

                            // The client reference is taken while the mutex is held; the send runs
                            // unlocked on that reference.
                            clsJrnlClient = m_JrnlClient;

                            m_LockJrnlClient.ReleaseMutex();
                            ClientLocked = false;


                            // Throttling applies only to a remote destination, and only when the
                            // connector set or the connector has a positive bytes-per-ms limit;
                            // the serialized size of Events is the amount charged.
                            if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
                            {
                                if ((m_ConnectorSet.SystemLimitBytesPerMS>0) || (m_Connector.LimitBytesPerMS > 0))
                                {
                                    m_ConnectorSet.ThrottleSend((Int32)SerializeHelper.SerializedSize(Events), m_Connector);
                                }

                            }
                            using (OperationContextScope scope = new OperationContextScope(clsJrnlClient.InnerChannel))
                            {

                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Events.RequestId);
                                MELRADEXMsgHeader<string>.SetCurrent("Action", "MonitorEvents");
                                // ClassSize travels as a header next to the routing headers.
                                MELRADEXMsgHeader<int>.SetCurrent("ClassSize", Events.ClassSize);



                                MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                tempJrnlMonitorEvents = clsJrnlClient.MonitorEvents(Events);

                            }

                            // The last-message time is stamped only if the connection still counts
                            // as up after the call.
                            if (JrnlConnected() == true)
                            {
                                m_Connector.JrnlLastMsgTime = DateTime.UtcNow;

                            }
                        }
                    }

                }

                catch (Exception ex)
                {
                    cSPI.LogTaskId = SaveLogTaskId;
                    clsExConnect = SaveCommunicationsException(ex, 0, false, "");

                }
                finally
                {

                    AsyncRequestItem clsAsyncRequestItem = null;
                    // The exception is passed by ref, so this call can replace or clear what is
                    // thrown after the loop. RetryCount is also passed by ref and, being declared
                    // outside the loop, carries across passes.
                    RedoTransmission = ShouldTransmissionBeRetried(ref clsExConnect, ref clsAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, false, 3);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    cSPI.SPIExit(RoutineIdx);

                    // Releases the mutex when an exception left it held.
                    if (ClientLocked == true)
                    {
                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;
                    }

                }

            } while (RedoTransmission == true);

            // Thrown only once retrying has ended; on success the last reply from the bus or
            // client is returned.
            if (!(clsExConnect == null))
            {
                throw clsExConnect;

            }

            return tempJrnlMonitorEvents;


        }

        /// <summary>
        /// Queues a monitor request on the journal service after stamping job, requester, version
        /// and service ids. Unlike JrnlMonitorEventsAsync it supports the hub, callback and direct
        /// routes. Errors reported by the service become an SPIException and go through the same
        /// retry decision as thrown ones.
        /// </summary>
        public async Task<Boolean> JrnlQueueMonRequestAsync(RequestMonitor MonRequest)
        {

            await Task.Delay(0);

            Int32 RoutineIdx = 0;
            Boolean TempBool = JrnlConnected();

            SPIException clsExConnect = null;

            Boolean ClientLocked = false;
            Boolean RedoTransmission = false;
            Int32 RetryCount = 0;
            string SaveLogTaskId = cSPI.LogTaskId;

            do
            {

                if (RedoTransmission == true)
                {
                    MonRequest.RequestId = Guid.NewGuid();
                }

                RedoTransmission = false;

                try
                {

                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".JrnlQueueMonRequestAsync", SPIBase.EnterExitTraceLevels.MethodDetail);

                    m_LockJrnlClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    SPIConnector.ConnectToServiceResponse clsReturn;
                    SPIFileJrnlClient clsJrnlClient;



                    if (JrnlConnected() == false)
                    {
                        clsReturn = await JrnlConnectToServiceAsync(Guid.Empty, true);

                        if (clsReturn.MELRADEXEx != null)
                        {
                            throw clsReturn.MELRADEXEx;
                        }

                    }


                    if (MonRequest.RequestId == Guid.Empty)
                    {
                        MonRequest.RequestId = Guid.NewGuid();
                    }

                    // Without IsMFT the job fields always come from the connector set, overwriting
                    // whatever the caller set.
                    if (cSPI.IsMFT == false)
                    {
                        MonRequest.JobId = m_ConnectorSet.JobId;
                        MonRequest.JobKey = m_ConnectorSet.JobKey;
                        MonRequest.JobDisplayId = m_ConnectorSet.JobDisplayId;
                    }


                    if ((MonRequest.RequesterUserId ?? "").Length == 0)
                    {
                        MonRequest.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                    }

                    if ((MonRequest.RequesterMachine ?? "").Length == 0)
                    {
                        MonRequest.RequesterMachine = MachineName.LocalMachine.ComputerName;
                    }

                    // ClientVersion is set from the connector set on every call.
                    MonRequest.ClientVersion = m_ConnectorSet.ClientVersionInt;


                    MonRequest.ComServiceId = m_Connector.ComServerGuid;

                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(MonRequest.ToString(), true, true);
                    }

                    // Hub route: an error returned by the bus becomes clsExConnect. Both continue
                    // statements reach the finally block, where that exception decides whether to
                    // retry.
                    if (m_Connector.IsHubService == true)
                    {
                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;

                        MELRADEXExceptionData clsEx = MELRADEXJrnlBus.QueueRequest(MonRequest);
                        cSPI.LogTaskId = SaveLogTaskId;


                        if (clsEx != null)
                        {
                            clsExConnect = clsEx.CreateMELRADEXException(cSPI);

                            continue;
                        }


                        continue;
                    }
                    else
                    {

                        // Callback route: the mutex stays held through the callback call and is
                        // released in the finally block.
                        if (m_Connector.UseDirectConnection == false)
                        {

                            OperationContext clsOC = MELRADEXJrnlBus.GetJournalOperationContext(m_Connector.ComputerNameUpper);
                            if (clsOC == null)
                            {
                                throw new SPIException(cSPI, null, 0, String.Format("No Journal callback connection is available to {0}. "
                                    , ComputerName), SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationError);
                            }

                            ISPIFileJrnlCallback clsCallback = clsOC.GetCallbackChannel<ISPIFileJrnlCallback>();

                            using (OperationContextScope scope = new OperationContextScope(clsOC))
                            {

                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", MonRequest.RequestId);

                                MELRADEXMsgHeader<string>.SetCurrent("Action", "QueueRequest");
                                MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                // Timeout for the callback channel, in seconds, taken from the
                                // connector.
                                clsOC.Channel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);


                                MELRADEXExceptionData ed = clsCallback.CallbackQueueRequest(MonRequest);

                                // Stamped after the callback returns, before its reply is checked.
                                m_Connector.JrnlLastMsgTime = DateTime.UtcNow;

                                if (ed != null)
                                {
                                    clsExConnect = ed.CreateMELRADEXException(cSPI);
                                }
                                // Leaves the using scope and runs the finally block, which decides
                                // on a retry.
                                continue;
                            }

                        }
                        else
                        {
                            // Direct route: the client is taken as a snapshot under the mutex and
                            // the send runs outside it.
                            clsJrnlClient = m_JrnlClient;

                            m_LockJrnlClient.ReleaseMutex();
                            ClientLocked = false;

                            using (OperationContextScope scope = new OperationContextScope(clsJrnlClient.InnerChannel))
                            {

                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", MonRequest.RequestId);

                                MELRADEXMsgHeader<string>.SetCurrent("Action", "QueueRequest");
                                MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                MELRADEXExceptionData ed = clsJrnlClient.QueueRequest(MonRequest);

                                // A service error sets clsExConnect and skips the last-message
                                // stamp; the finally block then decides on a retry.
                                if (ed != null)
                                {
                                    clsExConnect = ed.CreateMELRADEXException(cSPI);
                                    continue;
                                }

                            }

                            if (JrnlConnected() == true)
                            {
                                m_Connector.JrnlLastMsgTime = DateTime.UtcNow;

                            }

                            // Returning from inside the loop still runs the finally block, but
                            // ends the loop whatever RedoTransmission becomes there.
                            return true;
                        }

                    }
                }

                catch (Exception ex)
                {
                    cSPI.LogTaskId = SaveLogTaskId;
                    clsExConnect = SaveCommunicationsException(ex, 0, false, "");

                }
                finally
                {

                    AsyncRequestItem clsAsyncRequestItem = null;
                    RedoTransmission = ShouldTransmissionBeRetried(ref clsExConnect, ref clsAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, false, 3);

                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    cSPI.SPIExit(RoutineIdx);

                    if (ClientLocked == true)
                    {
                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;
                    }

                }

            } while (RedoTransmission == true);

            if (!(clsExConnect == null))
            {
                throw clsExConnect;

            }

            // Reached after the hub or callback route once no exception is left.
            return true;
        }






        /// <summary>
        /// Sends a response to the journal service through the hub bus or the direct client, with
        /// the same reconnect and retry loop as JrnlMonitorEventsAsync. Returns true, or throws the
        /// exception left after the last retry.
        /// </summary>
        public async Task<Boolean> JrnlResponseAsync(ResponseToRequest Response)
        {

            await Task.Delay(0);

            Int32 RoutineIdx = 0;
            Boolean TempBool = JrnlConnected();

            SPIException clsExConnect = null;
            Boolean ClientLocked = false;
            Boolean RedoTransmission = false;
            Int32 RetryCount = 0;

            string SaveLogTaskId = cSPI.LogTaskId;

            do
            {

                RedoTransmission = false;
                try
                {

                    RoutineIdx = cSPI.SPIEnter(ModuleName + ".JrnlResponseAsync", SPIBase.EnterExitTraceLevels.MethodDetail);


                    m_LockJrnlClient.WaitOne();
                    ClientLocked = true;

                    Interlocked.Increment(ref m_ActiveRequestCount);

                    SPIConnector.ConnectToServiceResponse clsReturn;
                    SPIFileJrnlClient clsJrnlClient;





                    if (JrnlConnected() == false)
                    {
                        clsReturn = await JrnlConnectToServiceAsync(Guid.Empty, true);

                        if (clsReturn.MELRADEXEx != null)
                        {
                            throw clsReturn.MELRADEXEx;
                        }

                    }

                    // Only an empty RequestId is replaced, and retries do not reset it, so every
                    // retry resends with the first id.
                    if (Response.RequestId == Guid.Empty)
                    {
                        Response.RequestId = Guid.NewGuid();
                    }

                    if (cSPI.cSPILog.LogIsActive == true)
                    {
                        cSPI.cSPILog.InsertMsg(Response.ToString(), true, true);
                    }

                    // Hub route: the bus call has no reply to check; continue reaches the finally
                    // block and then the loop condition.
                    if (m_Connector.IsHubService == true)
                    {
                        cSPI.cSPILog.InsertMsg("IsHubService Is True.", true, true);

                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;

                        MELRADEXJrnlBus.Response(Response);
                        cSPI.LogTaskId = SaveLogTaskId;

                        continue;
                    }
                    else
                    {
                        // This message has no callback route; the exception goes through the catch
                        // and the retry decision.
                        if (m_Connector.UseDirectConnection == false)
                        {
                            throw new NotImplementedException("JrnlResponse is not supported when using callbacks. ");

                        }
                        else
                        {

                            clsJrnlClient = m_JrnlClient;


                            m_LockJrnlClient.ReleaseMutex();
                            ClientLocked = false;

                            // Same throttle rule as for monitor events, charged with the
                            // serialized size of the response.
                            if (m_Connector.ComputerNameUpper != MachineName.LocalMachine.ComputerNameUpper)
                            {
                                if ((m_ConnectorSet.SystemLimitBytesPerMS > 0) || (m_Connector.LimitBytesPerMS > 0))
                            {
                                    m_ConnectorSet.ThrottleSend((Int32)SerializeHelper.SerializedSize(Response), m_Connector);
                            }

                            }

                            using (OperationContextScope scope = new OperationContextScope(clsJrnlClient.InnerChannel))
                            {

                                MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                                MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Response.RequestId);
                                MELRADEXMsgHeader<string>.SetCurrent("Action", "Response");
                                MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                                MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                                MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);

                                // The direct call returns nothing, so only a thrown exception
                                // counts as a failure.
                                clsJrnlClient.Response(Response);

                            }

                            if (JrnlConnected() == true)
                            {
                                m_Connector.JrnlLastMsgTime = DateTime.UtcNow;

                            }


                        }

                    }

                }

                catch (Exception ex)
                {
                    cSPI.LogTaskId = SaveLogTaskId;
                    clsExConnect = SaveCommunicationsException(ex, 0, false, "");

                }
                finally
                {

                    AsyncRequestItem clsAsyncRequestItem = null;
                    // Decides from clsExConnect and the shared RetryCount whether to send again.
                    RedoTransmission = ShouldTransmissionBeRetried(ref clsExConnect, ref clsAsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService, false, 3);


                    Interlocked.Decrement(ref m_ActiveRequestCount);

                    cSPI.SPIExit(RoutineIdx);

                    if (ClientLocked == true)
                    {
                        m_LockJrnlClient.ReleaseMutex();
                        ClientLocked = false;

                    }


                }

            } while (RedoTransmission == true);

            if (!(clsExConnect == null))
            {
                throw clsExConnect;

            }

            return true;



        }





    }
}
