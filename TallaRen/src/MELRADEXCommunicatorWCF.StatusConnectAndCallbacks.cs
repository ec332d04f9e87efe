/*
 * Opens and checks a duplex WCF status connection for one connector, and receives the callbacks
 * that a journal service sends back to this client. StatusConnectToServiceAsync holds
 * m_LockStatusClient across a retry loop in which each pass builds an endpoint and binding,
 * creates a proxy bound to the shared status callback, asks the service for its status and
 * version, and on success replays the connector's stored trace requests. Only the proxy made for
 * an empty AgentConfigId is kept in m_StatusClient; proxies made for other ids are aborted after
 * the loop. MELRADEXFileJrnlCallback forwards each incoming callback either to one of its events,
 * to the parent connector set's journal delegates or to the journal bus. Failures in both parts
 * are returned as exception data rather than thrown to the caller or to the service.
 */
using System;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Runtime.CompilerServices;

namespace TallaRen
{
    #region "MELRADEXCommunicator"

    /// <summary>
    /// Client Required code that can perform service operations connecting to the service and calling the service.
    /// This is a specialized class that can be customized for a particular Client contract and callback contract pair.
    /// </summary>
    public partial class SPICommunicatorWCF : BraleLix.ISPICommunicator
    {
        /// <summary>
        /// Connects the status proxy, checks the service version and resends pending trace
        /// requests. An empty AgentConfigId means the real status proxy, which is kept in
        /// m_StatusClient. Any other id builds a temporary proxy only to collect data, and that
        /// proxy is closed before returning. Errors are returned in Response.MELRADEXEx rather than
        /// thrown. m_LockStatusClient is held from the wait below until each return.
        /// </summary>
        public async Task<BraleLix.SPIConnector.ConnectToServiceResponse> StatusConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = false, bool AutoPubSubscribe = false)
        {
            // The delay in milliseconds awaited before any work; at 0, Task.Delay hands back an
            // already completed task, so the await continues without yielding.
            int TimeSpanMsec = 0;

            await Task.Delay(TimeSpanMsec);

            // The single result object for every path; on success its MELRADEXEx stays null, and
            // DestConnection records the outbound connection chosen on the last pass.
            var Response = new BraleLix.SPIConnector.ConnectToServiceResponse();

            // Filled in just after the mutex is taken, so it describes the state before this call
            // changed anything.
            var ConnectedBefore = false;

            // Returns before SPIEnter and before the mutex wait, so this exit needs neither
            // SPIExit nor ReleaseMutex.
            if (m_Connector.IsHubService)
                return Response;

            bool StatusTransmissionShouldBeRetried;
            AsyncRequestItem AsyncReqItem;

            int ClientTraceDepth;
            System.ServiceModel.EndpointAddress endpointClientStatus;
            System.ServiceModel.Channels.Binding endpointBinding;
            // The proxy built on the current pass; it may be kept as m_StatusClient or aborted
            // after the loop, depending on AgentConfigId.
            SPIStatusProxy.MELRADEXStatusClient try0;
            // True only until the first pass reaches the data-collection check, which lets a later
            // pass tell that it is a retry.
            bool dataCollectionRequired;
            // Counter passed by ref to ShouldTransmissionBeRetried; set to 10 on each pass when
            // RetryTimeouts is false.
            int ZeroConfigTrans;

            endpointClientStatus = null;
            dataCollectionRequired = true;

            // Returns the trace depth that every matching SPIExit call below hands back.
            ClientTraceDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StatusConnectToServiceAsync");
            // Every return after this point must call ReleaseMutex and MELRADEXExit first, as the
            // early returns inside the loop do.
            m_LockStatusClient.WaitOne();

            ResetConnectionList();

            // Read after the mutex is taken, so no other status connect can change the connection
            // state between this check and the work below.
            ConnectedBefore = StatusConnected();

            StatusTransmissionShouldBeRetried = false;
            ZeroConfigTrans = 0;

            AsyncReqItem = null;
            endpointBinding = null;
            try0 = null;

            {
                // Loops while a binding was found and either a retry was requested or an error
                // remains. Example: pass 1 gets a binding but the status call throws, so
                // MELRADEXEx is set and a second pass starts; if pass 2 finds no binding, the loop
                // ends with the error from pass 2 or the one kept from earlier.
                do // while ( TransmissionShouldBeRetried )
                {
                    StatusTransmissionShouldBeRetried = false;
                    // The break leaves the loop with no error set, so the normal exit path below
                    // still calls SPIExit and releases the mutex.
                    if (DroppingConnections)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring request because DroppingConnection=True", true, true);
                        }
                        break;
                    }

                    var leaveLoop = false;
                    try
                    {
                        try
                        {
                            // Paired with the Decrement in the finally block, which also runs when
                            // the early returns inside this try leave the method.
                            System.Threading.Interlocked.Increment(ref m_ActiveRequestCount);
                            // Connectors not using a direct connection never build a proxy here:
                            // the status bus context is looked up only to log when it is missing,
                            // and the empty Response is returned in both cases.
                            if (!m_Connector.UseDirectConnection)
                            {
                                var serviceOperationContext = MELRADEXServiceBusLib.MELRADEXStatusBus.GetServiceOperationContext(m_Connector.ComputerNameUpper, m_ConnectorSet.SourceId);
                                if (serviceOperationContext == null && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"{ComputerName} is not connected to the status service.", true, true);
                                }
                                // The finally block still runs after this return, so the request
                                // count is decremented and ShouldTransmissionBeRetried is called
                                // after the mutex has been released.
                                SPIBaseSource.cSPI.SPIExit(ClientTraceDepth);
                                m_LockStatusClient.ReleaseMutex();
                                return Response;
                            }


                            // Parses as (AgentConfigId == Guid.Empty) == true, which is the same
                            // test as AgentConfigId == Guid.Empty.
                            if (AgentConfigId == Guid.Empty == true)
                            {
                                // An existing live status connection is reused for the empty id
                                // with no error set; other ids always build their own proxy.
                                if (StatusConnected())
                                {
                                    // Already connected.
                                    SPIBaseSource.cSPI.SPIExit(ClientTraceDepth);
                                    m_LockStatusClient.ReleaseMutex();
                                    return Response;
                                };
                            };

                            // On pass 1 the flag is cleared and the connect goes ahead. On a later
                            // pass with a non-empty id, leaveLoop is set, so a data-collection
                            // proxy gets only one connect attempt and the loop breaks after the
                            // finally block.
                            if (dataCollectionRequired)
                            {

                                // ignore first time, too early to collect data
                                dataCollectionRequired = false;
                                // DBDateSafeMax appears to mark that no status message time has
                                // been set; it is replaced with now plus one minute, for example
                                // 10:00 UTC becomes 10:01 UTC.
                                if (m_Connector.StatusLastMsgTime == LandaRia.SPIBase.DBDateSafeMax)
                                    m_Connector.StatusLastMsgTime = DateTime.UtcNow.AddMinutes(Convert.ToDouble(1));

                            }
                            else if (AgentConfigId != Guid.Empty)
                            {
                                // don't return getServiceStatusResult just collect set data
                                leaveLoop = true;
                            };

                            if (!leaveLoop)
                            {
                                SPIComConfigLib.OutboundConnection outboundConn;
                                // Response.MELRADEXEx is still set from the previous pass here.
                                // For a dest exchange, a failure in that pass leaves the binding
                                // null, which ends the loop.
                                if (ComputerConfig.DestExchangeConfig != null && Response.MELRADEXEx != null)
                                {
                                    // When a dest exchange connection already failed, do not look for an outbound connection.
                                    endpointBinding = null;
                                }
                                else
                                {
                                    // Look for an outbound connection and its binding.
                                    outboundConn = null;
                                    // Fills endpointClientStatus and outboundConn through their
                                    // ref parameters and returns null when no outbound connection
                                    // can be used for the status service.
                                    endpointBinding = CreateEndPointAndBinding(m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, ref endpointClientStatus, AgentConfigId, ref outboundConn);
                                    // Stored even when the binding is null, so the caller can see
                                    // which connection was tried.
                                    Response.DestConnection = outboundConn;
                                }

                                // A null binding also ends the do-while, since its condition needs
                                // endpointBinding to be non-null.
                                if (endpointBinding == null)
                                {
                                    // An error left from an earlier pass is kept, so the caller
                                    // sees the real failure rather than this generic message.
                                    if (Response.MELRADEXEx == null)
                                    {
                                        Response.MELRADEXEx = new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, "No outbound connection is available. ", LandaRia.SPIBase.EventSeverity.SPIErr, LandaRia.SPIBase.EventCategory.SPICAT_ZONE);
                                    }
                                }
                                else
                                {
                                    // This call will only set up proxy parameters, it should not use any network transport right away.
                                    var tryctx = new InstanceContext(MELRADEXCommunicatorSetWCF.s_CommunicatorSet.StatusCallback);
                                    // endpointClientStatus was set by CreateEndPointAndBinding in
                                    // this pass, since the binding is non-null here.
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating Status client for: " + endpointClientStatus.Uri.ToString(), true, true);
                                    // The InstanceContext wraps the shared StatusCallback, so
                                    // service callbacks on every status proxy reach that one
                                    // object.
                                    try0 = new SPIStatusProxy.MELRADEXStatusClient(tryctx, endpointBinding, endpointClientStatus);


                                    // The previous real proxy is aborted before being replaced, so
                                    // a retry pass does not leave an earlier channel open in
                                    // m_StatusClient.
                                    if (AgentConfigId == Guid.Empty)
                                    {
                                        // Only the real status proxy is saved.
                                        if (m_StatusClient != null)
                                        {
                                            m_StatusClient.Abort();
                                        };
                                        m_StatusClient = try0;

                                        // Records on the connector which outbound connection the
                                        // kept proxy uses.
                                        m_Connector.StatusDestConnection = Response.DestConnection;
                                    };

                                    {
                                        var withBlock = try0;
                                        // Relies on DestConnection being set whenever a binding
                                        // was returned; if it is null, the exception is caught
                                        // below and returned as a connection error.
                                        var encryptionType = Response.DestConnection.EncryptionTypeResolved;
                                        // The binding type is checked first: a named-pipe binding
                                        // always allows Impersonation, whatever encryption type is
                                        // resolved.
                                        if (endpointBinding is System.ServiceModel.NetNamedPipeBinding)
                                        {
                                            withBlock.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                                        }
                                        else if (encryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.AES256_Cert_Windows_SaltedCredentialsBasic)
                                        {
                                            // only file jrnl status server is windows https
                                            withBlock.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous; // this is just for WCF TCP over cert dual
                                        }
                                        else if (encryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.AES256_Cert_Windows_SaltedWindows)
                                        {
                                            // Of the resolved encryption types, only
                                            // AES256_Cert_Windows_SaltedWindows allows
                                            // impersonation; every other type, including None,
                                            // sets Anonymous.
                                            withBlock.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                                        }
                                        else if (encryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.None)
                                        {
                                            withBlock.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
                                        }
                                        else
                                        {
                                            withBlock.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
                                        };
                                    }
                                    // Copies m_StatusClient, not try0, so a data-collection pass
                                    // leaves this field pointing at the real proxy.
                                    m_StatusClientICom = m_StatusClient;

                                    // try0 is passed explicitly, so the version check runs on the
                                    // proxy just built rather than on m_StatusClient.
                                    var response = await StatusGetServiceStatusAsync(true, RetryTimeouts, JalmeDor.StatusServiceStatus.Status_Flags.None, try0);
                                    // On a version mismatch, StatusLastMsgTime is set to
                                    // BlockPingsTime, an error is stored and the proxy is closed.
                                    // For an empty id, m_StatusClient still refers to this closed
                                    // proxy.
                                    if ((response.Flags & JalmeDor.StatusServiceStatus.Status_Flags.VersionMismatch) != 0)
                                    {
                                        Response.MELRADEXEx = new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, $"The communications service on '{m_Connector.DisplayTraceName}' is at version level {response.ServiceVersionString} and does not support this client program version of {SPIBaseSource.SPI_AssemblyFileVersion()}. ", LandaRia.SPIBase.EventSeverity.SPIErr, LandaRia.SPIBase.EventCategory.SPICAT_RUNTIME);
                                        m_Connector.StatusLastMsgTime = m_ConnectorSet.BlockPingsTime;
                                        try0.Close();
                                    }
                                    else
                                    {
                                        // A version string that cannot be parsed gives 0, which
                                        // the next test lets through so the connect goes ahead.
                                        var intVersion = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(response.ServiceVersionString));
                                        // Example: if the service reports a version whose packed
                                        // value is below MinSuppoortedAgentVersion, the connect
                                        // fails the same way as a mismatch; a value of 0 skips
                                        // this test.
                                        if (intVersion > 0 && intVersion < m_ConnectorSet.MinSuppoortedAgentVersion)
                                        {
                                            Response.MELRADEXEx = new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, $"The communications service on '{m_Connector.DisplayTraceName}' is at version level {response.ServiceVersionString}. {m_ConnectorSet.MinSuppoortedAgentVersionString} is the minimum version supported by this client program, version={SPIBaseSource.SPI_AssemblyFileVersion()}. ", LandaRia.SPIBase.EventSeverity.SPIErr, LandaRia.SPIBase.EventCategory.SPICAT_RUNTIME);
                                            m_Connector.StatusLastMsgTime = m_ConnectorSet.BlockPingsTime;
                                            try0.Close();
                                        }
                                        else
                                        {
                                            // Clears any error kept from earlier passes, so a
                                            // success on a retry pass reports no error.
                                            Response.MELRADEXEx = null;
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg("StatusConnectToService successfully connected, so far. ", true, true);

                                            // Set after the status call, so the resolved timeout
                                            // covers the trace resends and later calls but not the
                                            // version check itself.
                                            try0.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);

                                            // The queue is a copy taken under the dictionary's
                                            // lock, so the awaited resends below run without
                                            // holding that lock and are not affected by later
                                            // changes to the dictionary.
                                            Queue<JalmeDor.RequestTrace> locQueue = null;
                                            lock (m_Connector.StatusTraceRequests)
                                                locQueue = new Queue<JalmeDor.RequestTrace>(m_Connector.StatusTraceRequests.Values);
                                            foreach (var traceRequest in locQueue)
                                            {

                                                // The first failed resend stops the loop and its
                                                // error becomes the connect result, so later
                                                // requests are not resent on this pass.
                                                Response.MELRADEXEx = await StatusTraceRequestAsync(traceRequest);
                                                if (Response.MELRADEXEx != null)
                                                    break;
                                            }

                                            if (Response.MELRADEXEx == null)
                                            {
                                                // Saved publish and subscribe requests are resent
                                                // only after every trace request has been resent
                                                // without error.
                                                if (AutoPubSubscribe)
                                                {
                                                    SendSavedPublish();
                                                    SendSavedSubscribeRequest(m_Connector.SavedSubscribeRequest);
                                                }

                                                // Updated only on full success; the failure paths
                                                // above set this time to BlockPingsTime instead.
                                                m_Connector.StatusLastMsgTime = DateTime.UtcNow;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // So SaveCommunicationsException result can be returned.
                            Response.MELRADEXEx = SaveCommunicationsException(ex, 0, false, "An error occurred while trying to create a connection to the Status service. ");
                        }
                    }
                    finally
                    {
                        // Runs on every pass, including the early returns and leaveLoop passes, so
                        // the count always returns to its value from before the pass.
                        System.Threading.Interlocked.Decrement(ref m_ActiveRequestCount);
                        // Without RetryTimeouts, ZeroConfigTrans is forced to 10 on each pass
                        // before the retry decision reads it.
                        if (RetryTimeouts == false)
                        {
                            // The message will not actually be retried, but should let Transmissionshouldberetried know that this is the last one.
                            ZeroConfigTrans = 10;
                        }

                        // ShouldTransmissionBeRetried takes the error by ref and can replace or
                        // clear it; its result is written back to Response. AsyncReqItem is reset
                        // each pass, so no item carries over from an earlier pass.
                        var ex = Response.MELRADEXEx;
                        AsyncReqItem = null;
                        StatusTransmissionShouldBeRetried = ShouldTransmissionBeRetried(ref ex, ref AsyncReqItem, ref ZeroConfigTrans, m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService, false, 3);
                        Response.MELRADEXEx = ex;
                    }

                    // Tested after the finally block, so even a data-collection retry pass goes
                    // through the count decrement and the retry decision.
                    if (leaveLoop)
                        break;

                    // Runs only when the error is final for this pass: a dest exchange records its
                    // failure time, and any other connection is marked failed so that a later pass
                    // or call can pick another connection.
                    if (!StatusTransmissionShouldBeRetried && Response.MELRADEXEx != null)
                    {
                        if (ComputerConfig.DestExchangeConfig != null)
                        {
                            // This is a Dest exchange connecting, put in delay handling because it can get no server in bad failure testing.
                            ComputerConfig.DestExchangeConfig.LastDestFailureTime = DateTime.UtcNow;
                        }
                        else
                        {
                            MarkConnectionAsFailed(); // try switching dest connection when status trans fails.
                        }
                    };
                }
                while (endpointBinding != null && (StatusTransmissionShouldBeRetried || Response.MELRADEXEx != null));
            }


            // Runs once, after the loop or after a DroppingConnections break; returns from inside
            // the loop skip this block.
            if (AgentConfigId == Guid.Empty == true)
            {
                // Real Status proxy 
                if (Response.MELRADEXEx == null)
                {
                    // SignalAgentConnectionEstablished fires only when the connection goes from
                    // not connected to connected, not on a repeated success.
                    m_Connector.HadSuccessfulConnect = true;
                    if (!ConnectedBefore)
                        m_ConnectorSet.SignalAgentConnectionEstablished(m_Connector);
                }
            }
            else
            {
                // Abort the proxy that was only used to collect data: Mono's Close of a duplex
                // channel waits out the whole close timeout.
                if (try0 != null)
                {
                    // For an empty id, try0 is the same object as m_StatusClient and is kept; only
                    // proxies built for other ids are aborted here.
                    try0.Abort();
                    try0 = null;
                };
            }


            if (Response.MELRADEXEx != null)
            {
                // Set on any final error, including one from a data-collection proxy.
                m_StatusConnectionDropEventNeeded = true;
            };

            // The communicator's own description is logged only when it was not connected before
            // this call.
            if (!ConnectedBefore == true && SPIBaseSource.cSPI.cSPILog.LogIsActive)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(this.ToString(), true, true);

            SPIBaseSource.cSPI.SPIExit(ClientTraceDepth);

            // Released after SPIExit, in the same order as the early returns inside the loop.
            m_LockStatusClient.ReleaseMutex();

            return Response;
        } // StatusConnectToServiceAsync
    } // MELRADEXCommunicatorWCF
    #endregion

    #region MELRADEXFileJrnlCallback

    /// <summary>
    /// This is the callback class because MELRADEXJrnlClient cannot be the callback class for svcutil.exe.
    /// Implement methods here that the service needs to call back on.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    internal class MELRADEXFileJrnlCallback : SPIFileJrnlProxy.ISPIFileJrnlCallback
    {
        /// <summary>
        /// Raised from CallbackLockList, and from CallbackLockListWithReply through it, on a task
        /// started by RunAsTask.
        /// </summary>
        internal event LockListFromServiceEventHandler LockListFromService;

        internal delegate void LockListFromServiceEventHandler(JalmeDor.LockList LockList);
        internal event MonitorEventsEventHandler MonitorEvents;

        /// <summary>
        /// A handler sets SendMoreEvents through the ref parameter to tell the service whether more
        /// monitor events should be sent.
        /// </summary>
        internal delegate void MonitorEventsEventHandler(JalmeDor.ResponseMonitorEvents ResponseMon, ref bool SendMoreEvents);
        internal event QueryJournalEventHandler QueryJournal;

        internal delegate void QueryJournalEventHandler(JalmeDor.ResponseQueryJournal ResponseQuery);
        internal event ResponseEventHandler Response;

        internal delegate void ResponseEventHandler(JalmeDor.ResponseToRequest ResponseReq);

        /// <summary>
        /// Supplies the JrnlQueueRequest and JrnlExecuteRequest delegates; when it is null, queue
        /// and execute callbacks return an error instead.
        /// </summary>
        internal BraleLix.MELRADEXConnectorSet ParentServiceSet { get; set; }

        /// <summary>
        /// Returns false when no MonitorEvents handler is attached. Otherwise the returned value is
        /// whatever the handler has stored in the captured SendMoreEvents by the time RunAsTask
        /// returns.
        /// </summary>
        public bool CallbackMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon)
        {
            bool SendMoreEvents = false;
            if (MonitorEvents != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    // SendMoreEvents is captured by the lambda, so the handler's write through ref
                    // reaches the local that this method returns.
                    MonitorEvents(ResponseMon, ref SendMoreEvents);    // Dispatch event has synchronous execution fix.
                    return true;
                });
            }
            return SendMoreEvents;
        }

        /// <summary>
        /// Raises QueryJournal through RunAsTask and sends nothing back to the service.
        /// </summary>
        public void CallbackQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery)
        {
            if (QueryJournal != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    QueryJournal(ResponseQuery);    // Dispatch event has synchronous execution fix.
                    return true;
                });
            }
        }

        /// <summary>
        /// Raises the Response event through RunAsTask; with no handler attached the callback is
        /// dropped.
        /// </summary>
        public void CallbackResponse(JalmeDor.ResponseToRequest ResponseReq)
        {
            if (Response != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    Response(ResponseReq);        // Dispatch event has synchronous execution fix.
                    return true;
                });
            }
        }



        // Methods below correspond to request/reply declarations in the service's callback contract.

        public IAsyncResult BeginCallbackMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackMonitorEvents is not implemented. ");
        }

        public IAsyncResult BeginCallbackQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackQueryJournal is not implemented. ");
        }

        public IAsyncResult BeginCallbackResponse(JalmeDor.ResponseToRequest ResponseReq, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackResponse is not implemented. ");
        }

        public bool EndCallbackMonitorEvents(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackMonitorEvents is not implemented. ");
        }

        public void EndCallbackQueryJournal(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackQueryJournal is not implemented. ");
        }

        public void EndCallbackResponse(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackResponse is not implemented. ");
        }

        public IAsyncResult BeginCallbackLockList(JalmeDor.LockList LockList, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackLockList is not implemented. ");
        }

        /// <summary>
        /// Raises LockListFromService through RunAsTask; with no handler attached the lock list is
        /// dropped.
        /// </summary>
        public void CallbackLockList(JalmeDor.LockList LockList)
        {
            if (LockListFromService != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                 {
                     LockListFromService(LockList);    // Dispatch event has synchronous execution fix.
                     return true;
                 });
            }
        }

        public void EndCallbackLockList(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackLockList is not implemented. ");
        }


        // New 2-way call backs below

        public IAsyncResult BeginCallbackLockListWithReply(JalmeDor.LockList LockList, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackLockListWithReply is not implemented. ");
        }
        public IAsyncResult BeginCallbackQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackQueryJournalWithReply is not implemented. "); 
        }
        public IAsyncResult BeginCallbackResponseWithReply(JalmeDor.ResponseToRequest ResponseReq, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackResponseWithReply is not implemented. ");
        }

        /// <summary>
        /// Runs the one-way CallbackLockList inside another RunAsTask and always replies null, so
        /// the reply carries no result from the handler.
        /// </summary>
        public string CallbackLockListWithReply(JalmeDor.LockList LockList)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                CallbackLockList(LockList);
                return true;
            });
            return null;
        }
        /// <summary>
        /// Same wrapping as CallbackLockListWithReply: the query journal handler runs through
        /// RunAsTask and the reply is always null.
        /// </summary>
        public string CallbackQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                CallbackQueryJournal(ResponseQuery);
                return true;
            });
            return null;
        }
        /// <summary>
        /// Same wrapping again for the Response event, with a null reply.
        /// </summary>
        public string CallbackResponseWithReply(JalmeDor.ResponseToRequest ResponseReq)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                CallbackResponse(ResponseReq);
                return true;
            });
            return null;
        }

        public string EndCallbackLockListWithReply(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackLockListWithReply is not implemented. ");
        }

        public string EndCallbackQueryJournalWithReply(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackQueryJournalWithReply is not implemented. ");
        }

        public string EndCallbackResponseWithReply(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackResponseWithReply is not implemented. ");
        }

        #region MELRADEXJrnlClient implementation

        /// <summary>
        /// Returns what ProcessCallbackQueueRequest produces, run through RunAsTask; null means the
        /// request was queued without error.
        /// </summary>
        public JalmeDor.MELRADEXExceptionData CallbackQueueRequest(JalmeDor.RequestMonitor Request)
        {
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                return ProcessCallbackQueueRequest(Request);
            });
        }

        // This is the way to get FileJrnlProxy.CallbackQueueRequest at runtime from the service side.
        public JalmeDor.MELRADEXExceptionData ProcessCallbackQueueRequest(JalmeDor.RequestMonitor Request)
        {
            // Stays null on success; any failure below puts an exception data object here rather
            // than throwing back to the service.
            JalmeDor.MELRADEXExceptionData RetrySend;
            RetrySend = null;

            try
            {
                // Only in the two journal program ids is LogTaskId set to the job's display id, so
                // log lines from this client line up with that job's log lines.
                if (SPIBaseSource.cSPI.SPIProgramId == LandaRia.SPIBase.SPIProgramIds.MELRADEXJrnl || SPIBaseSource.cSPI.SPIProgramId == LandaRia.SPIBase.SPIProgramIds.MELRADEXJrnlPrvt)
                {

                    // Set program track log line counter to jrnl track id so that bus to client log tracking lines up properly.
                    // This allows correct logging across laptop sleep disconnect/connections.
                    SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                }

                // The result of the parent's JrnlQueueRequest is returned as-is, so a null from
                // the delegate also means success.
                if (ParentServiceSet != null && ParentServiceSet.JrnlQueueRequest != null)
                    RetrySend = ParentServiceSet.JrnlQueueRequest(Request);
                else
                {
                    // With no parent set or delegate, the request is logged and a "Could not
                    // queue" error is returned.
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    RetrySend = new JalmeDor.MELRADEXExceptionData(new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, $"Could not queue to service.", LandaRia.SPIBase.EventSeverity.SPIErr, LandaRia.SPIBase.EventCategory.SPICAT_JRNL_BUS));
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the delegate or from the logging above, is reported
                // through SPI_AssertErrAttach and returned as exception data with the original
                // exception attached.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                RetrySend = new JalmeDor.MELRADEXExceptionData(new LandaRia.SPIException(SPIBaseSource.cSPI, ex, 0, "Exception caught.", LandaRia.SPIBase.EventSeverity.MELRADEXErrAttach, LandaRia.SPIBase.EventCategory.SPICAT_JRNL_BUS));
            }
            return RetrySend;
        }

        public IAsyncResult BeginCallbackQueueRequest(JalmeDor.RequestMonitor Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXExceptionData EndCallbackQueueRequest(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Passes the lock list straight to the journal bus on the calling thread, unlike the
        /// WithReply form, which goes through RunAsTask.
        /// </summary>
        public void CallbackExchangeLockLists(JalmeDor.LockList LockList)
        {
            MELRADEXServiceBusLib.MELRADEXJrnlBus.ExchangeLockLists(LockList);
        }


        public IAsyncResult BeginCallbackExchangeLockLists(JalmeDor.LockList LockList, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public void EndCallbackExchangeLockLists(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public string CallbackExchangeLockListsWithReply(JalmeDor.LockList LockList)
        {
            // Replies with an empty string once the bus has taken the lock list; an exception from
            // the bus is not caught here.
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                MELRADEXServiceBusLib.MELRADEXJrnlBus.ExchangeLockLists(LockList);
                return "";
            });
        }

        public IAsyncResult BeginCallbackExchangeLockListsWithReply(JalmeDor.LockList LockList, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public string EndCallbackExchangeLockListsWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs ProcessCallbackExecuteRequest through RunAsTask and returns its result, where null
        /// means success.
        /// </summary>
        public JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(JalmeDor.RequestTrace Request)
        {
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                return ProcessCallbackExecuteRequest(Request);
            });
        }

        // This is the way to get FileJrnlProxy.CallbackExecuteRequest at runtime from the service side.
        public JalmeDor.MELRADEXExceptionData ProcessCallbackExecuteRequest(JalmeDor.RequestTrace Request)
        {
            // Follows the same rules as ProcessCallbackQueueRequest but calls JrnlExecuteRequest:
            // null on success, exception data on a missing delegate or on any exception.
            JalmeDor.MELRADEXExceptionData RetrySend;
            RetrySend = null;

            try
            {
                // LogTaskId is changed only in the journal program ids, keeping log lines in line
                // with the job being executed.
                if (SPIBaseSource.cSPI.SPIProgramId == LandaRia.SPIBase.SPIProgramIds.MELRADEXJrnl || SPIBaseSource.cSPI.SPIProgramId == LandaRia.SPIBase.SPIProgramIds.MELRADEXJrnlPrvt)
                {

                    // Set program track log line counter to jrnl track id so that bus to client log tracking lines up properly.
                    // This allows correct logging across laptop sleep disconnect/connections.
                    SPIBaseSource.cSPI.LogTaskId = Request.JobDisplayId;
                }

                // A null result from the parent's JrnlExecuteRequest is passed back to the service
                // as success.
                if (ParentServiceSet != null && ParentServiceSet.JrnlExecuteRequest != null)
                    RetrySend = ParentServiceSet.JrnlExecuteRequest(Request);
                else
                {
                    // The request is logged before the error is built, so its contents can be
                    // found in the log.
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    RetrySend = new JalmeDor.MELRADEXExceptionData(new LandaRia.SPIException(SPIBaseSource.cSPI, null, 0, $"Could not queue to service.", LandaRia.SPIBase.EventSeverity.SPIErr, LandaRia.SPIBase.EventCategory.SPICAT_JRNL_BUS));
                }
            }
            catch (Exception ex)
            {
                // The caught exception is attached to the returned data with MELRADEXErrAttach
                // severity, so the service receives the cause instead of a fault.
                SPIBaseSource.SPI_AssertErrAttach(ex, "", "");
                RetrySend = new JalmeDor.MELRADEXExceptionData(new LandaRia.SPIException(SPIBaseSource.cSPI, ex, 0, "Exception caught.", LandaRia.SPIBase.EventSeverity.MELRADEXErrAttach, LandaRia.SPIBase.EventCategory.SPICAT_JRNL_BUS));
            }
            return RetrySend;
        }

        public IAsyncResult BeginCallbackExecuteRequest(JalmeDor.RequestTrace Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXExceptionData EndCallbackExecuteRequest(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Answers the service's status query from the journal bus, run through RunAsTask; the five
        /// arguments are passed on unchanged.
        /// </summary>
        public JalmeDor.JrnlServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
        {
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                return MELRADEXServiceBusLib.MELRADEXJrnlBus.GetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags);
            });
        }

        public IAsyncResult BeginCallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.JrnlServiceStatus EndCallbackGetServiceStatus(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public void EndCallbackMELRADEXSerialized(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
    #endregion
}
