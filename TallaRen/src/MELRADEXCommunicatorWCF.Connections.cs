/*
 * Tears down and re-establishes the WCF connections one communicator holds to a remote machine's
 * FileIO, journal, status and hub services. A communications failure enters through
 * DropSingleConnection, which picks the per-service teardown by service name; each teardown aborts
 * or closes its client under that client's mutex and can report the loss through
 * m_ConnectorSet.SignalConnectionLost. HubConnectToServiceAsync builds the binding, creates the
 * duplex hub client, checks the service's status and version, and retries through
 * ShouldTransmissionBeRetried. HubUIUpdatesAsync and HubTraceRequestAsync take a copy of
 * m_HubClient under m_LockHubClient and then send with message headers set inside an
 * OperationContextScope. Connecting takes m_LockHubClient before m_LockConnections; DropConnection
 * takes m_LockConnections first and then waits only 15 ms for m_LockHubClient.
 */
using ProtoBuf.ServiceModel;
using TallaRen.MELRADEXFileIOProxy;
using TallaRen.SPIFileJrnlProxy;
using TallaRen.MELRADEXHubProxy;
using TallaRen.SPIStatusProxy;
using JalmeDor;
using SPIComConfigLib;
using BraleLix;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Principal;
using System.ServiceModel.Security;
using System.Runtime.CompilerServices;
using static SPIBaseSource;
using static LandaRia.SPIBase;
using static SPIStdEnumLib.MFTEnums;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator
    {

        /// <summary>
        /// Turns a failed file task into a drop of a FileIO connection. For every action except
        /// CSendAndReceiveFile it drops this communicator's FileIO connection. For
        /// CSendAndReceiveFile the drop is made on the communicator the connector set finds for
        /// Request.ComServerName instead. Any exception is passed to SPI_ErrAttach and is not
        /// rethrown.
        /// </summary>
        private void DropSingleConnection(JalmeDor.FileTaskRequest Request, CallbackStatus CallbackStatus)
        {
            try
            {
                // Only communications failures lead to a drop; other errors leave the connection
                // as it is.
                if (!IsCommunicationsException(Request.ex))
                    return;

                if (CallbackStatus != null)
                {
                    var x = CallbackStatus.OperationContext;
                }

                if (Request.FileAction != FileTaskRequest.ActionRequests.CSendAndReceiveFile)
                {
                    // A connector on the local machine whose FileIO link still reports connected
                    // is kept.
                    if (m_Connector.OnLocalMachine && FileIOConnected())
                        return;
                    DropSingleConnection(Request.ex, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService);
                    return;

                }


                // The cast expects the connector set to return a SPICommunicatorWCF. An exception
                // from the lookup or the cast ends up in the catch below.
                var ConnectionWCF = (SPICommunicatorWCF)m_ConnectorSet.FindCommunicatorByComputerName(Request.ComServerName);
                ConnectionWCF.DropSingleConnection(Request.ex,
                    m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService);


            }
            catch (Exception e1)
            {
                // The error is recorded and swallowed so the caller's task handling can continue.
                cSPI.SPI_ErrAttach(0, "", false, -1, false, default(EventSeverity), default(EventCategory), e1, "");

            }

        }


        /// <summary>
        /// Sends a connection loss to the teardown for the named service. A non-communications
        /// exception is only logged. Requests made while DroppingConnections is set are ignored, so
        /// a drop already under way is not entered again. An unknown ServiceName raises
        /// ArgumentException, which the catch hands to SPI_AssertErrAttach, so it never reaches the
        /// caller.
        /// </summary>
        internal void DropSingleConnection(LandaRia.SPIException exMELRADEX, string ServiceName)
        {
            int r1 = 0;
            try
            {
                r1 = cSPI.SPIEnter(ModuleName + ".DropSingleConnection");

                if (!IsCommunicationsException(exMELRADEX))
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("Not a connection loss exception:" +
                            Environment.NewLine + exMELRADEX.ToString(), true, true);
                    return;
                }

                if (DroppingConnections)
                {
                    {
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg("Ignoring since DroppingConnections=True.", true, true);
                    }
                    return;
                }



                // For FileIO, every direct connection in FileIOConnectionSet is dropped with the
                // terminate flag passed along. The loss is then signalled together with the
                // exception.
                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService)
                {
                    {
                        FileIOConnectionSet.DropAllDirectConnections(cSPI.SPI_TerminateProgram);
                    }
                    m_ConnectorSet.SignalConnectionLost(m_Connector, exMELRADEX);
                    return;

                }

                // The journal and status services have their own teardown and send no signal from
                // here. JrnlDropConnection signals on its own when m_JrnlConnectionDropEventNeeded
                // is set.
                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_JrnlService)
                {
                    JrnlDropConnection();
                    return;
                }

                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService)
                {
                    StatusDropConnection();
                    return;
                }

                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_HubService)
                {
                    // As for FileIO, the loss is signalled once the connection is dropped. The
                    // channel failed, so it is aborted: a Close waits out its close timeout.
                    DropConnection(true, true);
                    m_ConnectorSet.SignalConnectionLost(m_Connector, exMELRADEX);
                    return;
                }



                // Reached only when ServiceName matches none of the four configured service names.
                throw new ArgumentException("Invalid ServiceName=" + ServiceName);
            }
            catch (Exception e1)
            {
                SPIBaseSource.SPI_AssertErrAttach(e1);
            }
            finally
            {
                cSPI.SPIExit(r1);
            }
        }

        /// <summary>
        /// Waits at most 250 ms for m_LockJrnlClient and returns without dropping if the lock is
        /// missing or busy. Holding the lock, it aborts and clears m_JrnlClient and signals the
        /// loss once if a drop event is pending. Exceptions are recorded and rethrown, and the
        /// mutex is released in the finally.
        /// </summary>
        private void JrnlDropConnection(bool AlreadyDropped = false)
        {
            int r1 = 0;
            if (m_LockJrnlClient == null)
                return;
            if (!m_LockJrnlClient.WaitOne(250))
                return;

            try
            {
                r1 = cSPI.SPIEnter(ModuleName + ".JrnlDropConnection");

                if (m_JrnlClient != null)
                    try
                    {
                        // Both branches abort and never close. JrnlAbortClient skips a client that
                        // is already Closed or Faulted, while the else branch calls Abort
                        // directly.
                        if (!JrnlConnected() || AlreadyDropped)
                            JrnlAbortClient();
                        else
                            m_JrnlClient.Abort();
                    }
                    catch (Exception)
                    {
                        // If aborting throws, a second abort is attempted through the
                        // state-checked path.
                        JrnlAbortClient();
                    }
                    finally
                    {
                        // The field is cleared whatever happened, so the next journal use has to
                        // build a new client.
                        m_JrnlClient = null;
                    }

                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg("Journal connection dropped.", true, true);

                if (m_JrnlConnectionDropEventNeeded)
                {
                    // The flag is cleared before signalling, so each time it is set only one loss
                    // event is raised.
                    m_JrnlConnectionDropEventNeeded = false;
                    // The task id is saved and restored after the signal so that later log entries
                    // on this thread keep it.
                    var ZTaskId = cSPI.LogTaskId;
                    m_ConnectorSet.SignalConnectionLost(m_Connector, null);
                    cSPI.LogTaskId = ZTaskId;
                }

            }
            catch (Exception e1)
            {
                SPIBaseSource.SPI_AssertErrAttach(e1);
                throw;
            }
            finally
            {
                cSPI.SPIExit(r1);
                m_LockJrnlClient.ReleaseMutex();
            }
        }




        /// <summary>
        /// Aborts the journal client only when it exists and is neither Closed nor Faulted, then
        /// logs the abort. It takes no lock itself; JrnlDropConnection calls it while holding
        /// m_LockJrnlClient.
        /// </summary>
        private void JrnlAbortClient()
        {
            if ((m_JrnlClient != null)
                &&
                  (m_JrnlClient.State != CommunicationState.Closed) &&
                  (m_JrnlClient.State != CommunicationState.Faulted))
            {
                m_JrnlClient.Abort();
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(string.Format("{0} JrnlAbortClient", m_Connector.DisplayTraceName), true, true);
            }
        }

        /// <summary>
        /// Does nothing for a hub-service connector. Otherwise it aborts a live status client while
        /// m_LockStatusClient is held for the using block. Any exception, including one from taking
        /// the lock, is swallowed.
        /// </summary>
        private void StatusAbortClient()
        {
            if (m_Connector.IsHubService)
                return;

            try
            {
                using (var CLock = new SPIMutexWait(m_LockStatusClient))
                {
                    if ((m_StatusClient != null)
                        &&
                          (m_StatusClient.State != CommunicationState.Closed) &&
                          (m_StatusClient.State != CommunicationState.Faulted))
                    {
                        m_StatusClient.Abort();
                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg(string.Format("{0} StatusAbortClient", m_Connector.DisplayTraceName), true, true);
                    }
                }
            }
            catch (Exception)
            { }
        }


        public void AbortActiveRequests()
        {
            // Hands this communicator to AsyncRequestItem, which holds the request bookkeeping.
            AsyncRequestItem.AbortActiveRequests(this);
        }

        /// <summary>
        /// Waits without a time limit on m_LockHubClient and then aborts a live hub client. A Mutex
        /// is recursive for its owning thread, so this works when called from DropConnection, which
        /// already holds the lock. The finally balances that extra acquisition.
        /// </summary>
        private void HubAbortClient()
        {
            
            try
            {
                m_LockHubClient.WaitOne();
                if ((m_HubClient != null) &&
                    (m_HubClient.State != CommunicationState.Closed) &&
                    (m_HubClient.State != CommunicationState.Faulted))
                {
                    m_HubClient.Abort();
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(string.Format("{0} HubAbortClient", m_Connector.ComputerNameUpper), true, true);
                }
            }
            catch (Exception)
            { }
            finally
            {
                m_LockHubClient.ReleaseMutex();
            }
        }

        /// <summary>
        /// The setter moves the Faulted and Closed handlers from the previous communication object
        /// to the new one, so only the current hub client's events reach them. Assigning null just
        /// detaches them. Synchronized keeps two assignments from interleaving.
        /// </summary>
        private ICommunicationObject m_HubClientICom
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return _m_HubClientICom;
            }
            [System.Diagnostics.DebuggerNonUserCode(), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_m_HubClientICom != null)
                {
                    _m_HubClientICom.Faulted -= this.m_HubClientICom_Faulted;
                    _m_HubClientICom.Closed -= this.m_HubClientICom_Closed;
                }

                _m_HubClientICom = value;
                if (value != null)
                {
                    _m_HubClientICom.Faulted += this.m_HubClientICom_Faulted;
                    _m_HubClientICom.Closed += this.m_HubClientICom_Closed;
                }
            }
        }



        /// <summary>
        /// Logs the fault and pushes NextReconnectTime 20 s ahead. For example, a fault at time T
        /// sets it to T+20 s.
        /// </summary>
        private void m_HubClientICom_Faulted(object sender, EventArgs e)
        {
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(string.Format("MELRADEXHub on {0} Faulted", m_Connector.ComputerNameUpper), true, true);
            m_Connector.NextReconnectTime = DateTime.UtcNow.AddSeconds(20);
        }

        /// <summary>
        /// Only logs; no reconnect time is changed on a normal close.
        /// </summary>
        private void m_HubClientICom_Closed(object sender, EventArgs e)
        {
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(string.Format("MELRADEXHub on {0} Closed", m_Connector.ComputerNameUpper), true, true);
        }

        /// <summary>
        /// Waits on CompletionEvent in 15 s slices. For example, with the hub connected and
        /// EndRetries 40 s away, the timeouts at 15 s and 30 s keep waiting. At 45 s, being past
        /// EndRetries sets a timeout SPIException on Ex. The next slice then returns through the Ex
        /// check unless completion arrives first.
        /// </summary>
        private void HubWait(AsyncRequestItem AsyncReq, bool WaitIsForResponse, DateTime EndRetries)
        {
            /// <summary>
            /// Hopefully calling thread will be aborted normally. It's theorized
            /// that the thread is still busy trying to get its response, even though
            /// WCF should be returning something indicating a lost connection.
            /// Even with close, call, and abort, the host is still getting an error
            /// indicating the transmiting application is still running.
            /// We try to avoid getting into this situation.
            /// </summary>
            var StartTime = DateTime.UtcNow;

            AsyncReq.CanDisposeEvent = WaitIsForResponse;
            int WaitTime = 15000;
            while (true)
            {
                if (AsyncReq.CompletionEvent.WaitOne(WaitTime))
                    break;

                // An exception already set by another path ends the wait at once and skips the
                // CanDisposeEvent update below.
                if (AsyncReq.Ex != null)
                    return;

                if (HubConnected() && (DateTime.UtcNow < EndRetries) && !cSPI.SPI_TerminateProgram)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("{0} HubWait retrying wait because the connection appears to be active. ", m_Connector.ComputerNameUpper), true, true);
                    continue;
                }

                AsyncReq.Ex = new SPIException(cSPI, true, null, 0, m_Connector.TimeoutMessage(StartTime, WaitIsForResponse, false, "") + "Service=Hub Service. ",
                    EventSeverity.Error, EventCategory.Communications, "");
            }

            AsyncReq.CanDisposeEvent = AsyncReq.CanDisposeEvent || (AsyncReq.Ex == null);

        }

        /// <summary>
        /// Connects the hub client while holding m_LockHubClient and then m_LockConnections for the
        /// whole retry loop. It returns null on success or when already connected, and otherwise
        /// returns the error. Each pass builds the endpoint and binding, creates the duplex client,
        /// checks the service's status and version, and asks ShouldTransmissionBeRetried whether to
        /// go round again.
        /// </summary>
        public async Task<LandaRia.SPIException> HubConnectToServiceAsync(Guid AgentConfigId = default, bool RetryTimeouts = true)
        {

            SPIException ReturnedEx = null;
            bool ReturnValue = false;
            EndpointAddress EndPoint = null;
            bool FirstAttempt = true;

            // Task.Delay(0) returns a completed task, so awaiting it continues synchronously on
            // the same thread.
            await Task.Delay(0);

            int r1 = cSPI.SPIEnter(ModuleName + ".HubConnectToServiceAsync");

            m_LockHubClient.WaitOne();
            m_LockConnections.WaitOne();
            m_Connector.ResetConnectionList();

            // Remembered so that SignalConnectionEstablished fires only on a change from
            // disconnected to connected.
            bool WasConnected = HubConnected();

            Binding BindingObject = null;

            bool NeedRetry = false;
            int RetryCount = 0;
            // The loop repeats only while a binding was built, a retry is requested and no success
            // has been reached.
            do
            {
                NeedRetry = false;
                // During shutdown a warning is returned. The break leaves the loop without
                // reaching LoopExit, so the connection is not marked as failed.
                if (m_Connector.DroppingConnections)
                {
                    var S = "The BravaDor Communications service is shutting down. " +
                        String.Format("Server={0}", ComputerName);
                    ReturnedEx = new SPIException(cSPI, EventSeverity.Warning, EventCategory.ClosedOrNotFound, S);
                    break;
                }

                try
                {
                    // Counted on every pass and decremented in the finally. A goto out of the try
                    // still runs the finally.
                    Interlocked.Increment(ref m_ActiveRequestCount);

                    if (HubConnected())
                    {
                        ReturnValue = true;
                        goto LoopExit;
                    }

                    m_Connector.HubConnectionWasAttempted = true;

                    if (FirstAttempt)
                    {
                        FirstAttempt = false;
                        // DBDateSafeMax stands for an unset last-message time. The first attempt
                        // moves it to two minutes from now.
                        if (m_Connector.HubLastMsgTime == SPIBase.DBDateSafeMax)
                            m_Connector.HubLastMsgTime = DateTime.UtcNow.AddMinutes(2);
                    }

                    BindingObject = null;
                    OutboundConnection OutboundConnection = null;
                    // Fills EndPoint and OutboundConnection. A null binding means there is no
                    // outbound route: any earlier ReturnedEx is kept, and the loop condition ends
                    // retries.
                    BindingObject = CreateEndPointAndBinding(
                        m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, ref EndPoint, AgentConfigId, ref OutboundConnection);
                    if (BindingObject == null)
                    {
                        {
                            if (ReturnedEx == null)
                                ReturnedEx = new SPIException(cSPI, null, 0, "No outbound connection is available. ", EventSeverity.Error, EventCategory.ClosedOrNotFound);
                            goto LoopExit;
                        }
                    }


                    // Every hub client made here sends its callbacks to the single HubCallback
                    // held by the static connector set.
                    var InstanceContext = new InstanceContext(MELRADEXCommunicatorSetWCF.s_CommunicatorSet.HubCallback);

                    cSPI.cSPILog.InsertMsg("Creating Hub client for: " + EndPoint.Uri.ToString(), true, true);

                    // Any previous client is aborted before it is replaced, so its channel is not
                    // left open.
                    if (m_HubClient != null)
                        m_HubClient.Abort();

                    m_HubClient = new MELRADEXHubClient(InstanceContext, BindingObject, EndPoint);


                    // protobuf-net's endpoint behavior makes this endpoint's operations use
                    // protobuf serialization.
                    var CurveEnabledProtoBehavior = new ProtoEndpointBehavior();
                    this.m_HubClient.Endpoint.EndpointBehaviors.Add(CurveEnabledProtoBehavior);


                    // An unresolved encryption type falls back to the configured default before
                    // impersonation is chosen.
                    EncryptionTypes ResolvedEncryptionType = OutboundConnection.EncryptionTypeResolved;
                    if (ResolvedEncryptionType == EncryptionTypes.DefaultValue)
                        ResolvedEncryptionType = ConnectionConfig.DefaultEncryptionType;

                    // Named pipes are checked first, whatever the encryption type. Named pipes and
                    // TransportWindows allow Impersonation; TransportPKI, TransportX509Certificate
                    // and any other type get Anonymous.
                    if (BindingObject is NetNamedPipeBinding)
                    {
                        m_HubClient.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                    }
                    else
                    if (ResolvedEncryptionType == EncryptionTypes.TransportPKI)
                    {
                        m_HubClient.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Anonymous;
                    }
                    else
                    if (ResolvedEncryptionType == EncryptionTypes.TransportWindows)
                    {
                        m_HubClient.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                    }
                    else
                    if (ResolvedEncryptionType == EncryptionTypes.TransportX509Certificate)
                    {
                        m_HubClient.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Anonymous;
                    }
                    else
                    {
                        m_HubClient.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Anonymous;
                    }



                    // Hooks the Faulted and Closed handlers before the first call goes over the
                    // channel.
                    m_HubClientICom = m_HubClient;

                    // The status call is the first round trip. A failure here goes to the catch
                    // and then to the retry check.
                    var SvrStatus = await HubGetServiceStatusAsync(true, RetryTimeouts);

                    // When the status carries SvrStatusInUse, the connect is refused with the
                    // version message. HubLastMsgTime is set one day below DBDateSafeMax and the
                    // client is closed.
                    if ((SvrStatus.Flags & MFTServiceStatus.Status_Flags.SvrStatusInUse) != 0)
                    {
                        ReturnedEx = new SPIException(cSPI, null, 0, String.Format(
                            "The communications service on '{0}' is at version level {1} and does not support this client program version of {2}. ",
                            ComputerName, SvrStatus.ServiceVersionString, SPIBaseSource.SPI_AssemblyFileVersion()
                            ), EventSeverity.Error, EventCategory.IOErrors);

                        m_Connector.HubLastMsgTime = SPIBase.DBDateSafeMax.AddDays(-1);
                        m_HubClient.Close();
                        goto LoopExit;
                    }


                    // The version string is parsed to bytes and packed into an int. A result of
                    // zero or less skips the minimum-version check.
                    int ConnectVerInt = cSPI.BytesToInt(cSPI.ParseVersionString(SvrStatus.ServiceVersionString));
                    if ((ConnectVerInt > 0) && (ConnectVerInt < m_ConnectorSet.MinSuppoortedAgentVersion))
                    {
                        ReturnedEx = new SPIException(cSPI, null, 0, String.Format(
                            "The communications service on '{0}' is at version level {1}. {2} is the minimum version supported by this client program, version={3}. ",
                            ComputerName, SvrStatus.ServiceVersionString, m_ConnectorSet.MinSuppoortedAgentVersionString, SPIBaseSource.SPI_AssemblyFileVersion()
                            ), EventSeverity.Error, EventCategory.IOErrors);


                        // Same marking and close as the SvrStatusInUse case above.
                        m_Connector.HubLastMsgTime = SPIBase.DBDateSafeMax.AddDays(-1);
                        m_HubClient.Close();
                        goto LoopExit;
                    }

                    ReturnedEx = null;
                    ReturnValue = true;

                    cSPI.cSPILog.InsertMsg("HubConnectToService successfully connected. ", true, true);
                    // The per-call timeout is set only after the handshake. For example,
                    // ResolvedTimeoutSeconds of 60 gives every later hub call 60 s.
                    m_HubClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
                    m_Connector.HubLastMsgTime = DateTime.UtcNow;
                    goto LoopExit;
                }
                catch (System.Exception e1)
                {
                    // The exception is turned into an SPIException, and the finally then decides
                    // whether to retry.
                    ReturnedEx = SaveCommunicationsException(e1, 0, false, "Error occurred while trying to create a connection. ");
                    goto LoopExit;

                }
                finally
                {
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    // With RetryTimeouts off, RetryCount is forced to 10 before the check.
                    // Otherwise the count carries over from pass to pass through the ref argument.
                    if (!RetryTimeouts)
                        RetryCount = 10;
                    AsyncRequestItem AsyncReq = null;
                    // Runs on every pass, success included, and may replace ReturnedEx through the
                    // ref argument.
                    NeedRetry = ShouldTransmissionBeRetried(ref ReturnedEx, ref AsyncReq, ref RetryCount,
                        m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, false, 3);

                }

            // The connection is marked as failed only when no retry is coming and this pass did
            // not succeed.
            LoopExit:

                if (!NeedRetry && !ReturnValue)
                {
                    m_Connector.MarkConnectionAsFailed();
                }

            } while ((BindingObject != null) && (NeedRetry) && (!ReturnValue));


            // Success records HadSuccessfulConnect and sets ReportConnectionLost. The established
            // signal is sent only if the hub was not connected on entry.
            if (ReturnValue)
            {
                m_Connector.HadSuccessfulConnect = true;
                if (!WasConnected)
                    m_ConnectorSet.SignalConnectionEstablished(m_Connector);
            }

            if (ReturnValue)
                m_Connector.ReportConnectionLost = true;

            // This runs after success and failure alike, replacing the values set in the loop. For
            // example, an exit at time T leaves T−16 s.
            m_Connector.HubLastMsgTime = DateTime.UtcNow.AddSeconds(-16);   // Don't want to try immediately after failure, but we want to update it.
            cSPI.SPIExit(r1);


            // The mutexes are released in the reverse order they were taken.
            m_LockConnections.ReleaseMutex();
            m_LockHubClient.ReleaseMutex();

            return ReturnedEx;

        }

        /// <summary>
        /// Sends UI updates to the hub and returns its reply. It connects first if needed, and the
        /// retry loop follows ShouldTransmissionBeRetried. When no reply is received the caller
        /// gets null, and the error stays in ExConnect.
        /// </summary>
        public async Task<MELRADEXExceptionData> HubUIUpdatesAsync(MFTDBUpdates MFTDBUpdates)
        {

            await Task.Delay(0);

            MELRADEXExceptionData Result = null;

            int r1 = 0;
            HubConnected();
            SPIException ExConnect = null;
            bool ClientLocked = false;
            bool NeedRetry = false;
            int RetryCount = 0;
            // Saved so the task id can be put back if the call throws.
            var OldTaskId = cSPI.LogTaskId;

            do
            {
                NeedRetry = false;
                try
                {
                    r1 = cSPI.SPIEnter(ModuleName + ".HubUIUpdatesAsync");
                    m_LockHubClient.WaitOne();
                    ClientLocked = true;
                    Interlocked.Increment(ref m_ActiveRequestCount);

                    if (!HubConnected())
                    {
                        // The nested connect takes m_LockHubClient again. Mutex recursion lets the
                        // owning thread do this, and that method releases its own acquisition.
                        ExConnect = await HubConnectToServiceAsync(Guid.Empty, true);
                        if (ExConnect != null)
                            throw ExConnect;
                    }

                    // The client reference is copied and the lock released, so the remote call
                    // does not hold m_LockHubClient.
                    var ZHubClient = m_HubClient;
                    m_LockHubClient.ReleaseMutex();
                    ClientLocked = false;

                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(MFTDBUpdates.ToString(), true, true);

                    // The header SetCurrent calls are made while the scope's OperationContext is
                    // current, and UIUpdates is sent inside the same scope.
                    using (var Scope = new OperationContextScope(ZHubClient.InnerChannel))
                    {
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId, null);
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", MFTDBUpdates.RequestId, null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("Action", "UIUpdates", null);
                        JalmeDor.MELRADEXMsgHeader<int>.SetCurrent("ClassSize", MFTDBUpdates.ClassSize, null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper, null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper, null);
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId, null);

                        // The call itself is synchronous on the copied client, even though the
                        // method is async.
                        Result = ZHubClient.UIUpdates(MFTDBUpdates);
                    }
                }
                catch (Exception e1)
                {
                    cSPI.LogTaskId = OldTaskId;
                    ExConnect = SaveCommunicationsException(e1, 0, false, "Error occurred while trying to send a command. ");
                }
                finally
                {
                    AsyncRequestItem AsyncReq = null;
                    // The retry check runs on every pass. After success ExConnect is null.
                    NeedRetry = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncReq, ref RetryCount,
                        m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, false, 3);
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    cSPI.SPIExit(r1);
                    // The lock is still held only if an exception came between WaitOne and the
                    // explicit release above.
                    if (ClientLocked)
                    {
                        m_LockHubClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            } while (NeedRetry);

            return Result;

        }


        /// <summary>
        /// Sends one trace request to the hub, with no retry and no attempt to connect. It returns
        /// null when the hub is not connected or the reply is null. Otherwise it returns the reply
        /// turned into an SPIException, or wraps any thrown exception.
        /// </summary>
        public async Task<SPIException> HubTraceRequestAsync(MFTTraceRequest Request)
        {
            await Task.Delay(0);

            int r1 = 0;
            bool ClientLocked = false;

            var OldTaskId = cSPI.LogTaskId;

            {
                try
                {
                    r1 = cSPI.SPIEnter(ModuleName + ".HubTraceRequestAsync");

                    m_LockHubClient.WaitOne();
                    ClientLocked = true;
                    Interlocked.Increment(ref m_ActiveRequestCount);
                    // The client is copied under the lock, and the lock is released before the
                    // connection check and the call.
                    var LocalClient = m_HubClient;
                    m_LockHubClient.ReleaseMutex();
                    ClientLocked = false;

                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);

                    // Not being connected returns null, the same result as a call with no reply.
                    // The finally still runs the decrement and SPIExit.
                    if (!HubConnected())
                        return null;

                    using (var Scope = new OperationContextScope(LocalClient.InnerChannel))
                    {
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId, null);
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId, null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("Action", "TraceRequest", null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper, null);
                        JalmeDor.MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper, null);
                        JalmeDor.MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId, null);

                        var Response = LocalClient.TraceRequest(Request);
                        // The task id is put back once the reply arrives.
                        cSPI.LogTaskId = OldTaskId;

                        if (Response != null)
                            return Response.CreateMELRADEXException(cSPI);
                    }

                    return null;
                }
                catch (Exception e1)
                {
                    cSPI.LogTaskId = OldTaskId;
                    return new SPIException("Unexpected exception. ", e1);
                }
                finally
                {
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    cSPI.SPIExit(r1);
                    if (ClientLocked)
                    {
                        m_LockHubClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            }

        }

        /// <summary>
        /// Shuts down the hub client while holding m_LockConnections. DroppingConnections and
        /// PingBusy are set for the whole drop, so DropSingleConnection ignores new requests in the
        /// meantime. Exceptions are recorded and swallowed. The finally clears the flags and sets
        /// HubLastMsgTime according to AllowRecovery.
        /// </summary>
        public void DropConnection(bool AlreadyDropped, bool AllowRecovery)
        {
            int r1 = 0;
            /// <summary>
            /// Be aware - the hub callback class unfortunately depends on the connections 
            /// in MELRADEXConnectorSet for transport to callers. The eventHubDisconnectedHandler
            /// is one of these.
            /// </summary>
            try
            {
                r1 = cSPI.SPIEnter(ModuleName + ".DropConnection");

                m_LockConnections.WaitOne();

                m_Connector.DroppingConnections = true;
                m_Connector.PingBusy = true;
                // DBDateSafeMax is held in HubLastMsgTime while the drop runs; the finally
                // replaces it.
                m_Connector.HubLastMsgTime = SPIBase.DBDateSafeMax;

                // Without recovery, clearing HubConnectionWasAttempted marks the hub as not
                // attempted. The finally repeats this even if an exception cut the drop short.
                if (!AllowRecovery)
                    m_Connector.HubConnectionWasAttempted = false;


                /// Only one thread should attempt to kill a connection at a time. This method
                /// is called from multiple threads, including the ping hearbeat which will
                /// do so if the connection is deemed dead.  That thread may time out
                /// while waiting for eventStatusCallback events suggesting that a connetion has been
                /// dead since we tried to open it.
                /// If during an open we get an exception, we should drop connection again. We don't, we're
                /// knowlingly yielding an unusable connection.
                if (m_LockHubClient.WaitOne(15))
                    try
                    {
                        if (m_HubClient != null)
                        {
                            try
                            {
                                // A live channel that has not already failed is closed gracefully.
                                // Otherwise it is aborted, since a failed channel would only wait
                                // out its close timeout.
                                if (HubConnected() && !AlreadyDropped)
                                    m_HubClient.Close();
                                else
                                    HubAbortClient();
                            }
                            catch (Exception)
                            {
                                // HubAbortClient takes m_LockHubClient again on this same thread,
                                // which Mutex recursion permits.
                                HubAbortClient();
                            }
                            // The field is cleared after either path, so the next connect creates
                            // a new client.
                            m_HubClient = null;
                        }
                    }
                    catch (Exception e1)
                    {
                        SPI_AssertErrAttach(e1);
                        // Rethrown to the outer catch, which records it again and swallows it.
                        throw;
                    }
                    finally
                    {
                        m_LockHubClient.ReleaseMutex();
                    }

            }
            catch (Exception e1)
            {
                SPI_AssertErrAttach(e1);
            }
            finally
            {
                // With recovery, the last-message time becomes now. Without it, DBDateSafeMax
                // stays and HubConnectionWasAttempted is cleared.
                if (AllowRecovery)
                    m_Connector.HubLastMsgTime = DateTime.UtcNow;
                else
                {
                    m_Connector.HubLastMsgTime = SPIBase.DBDateSafeMax;
                    m_Connector.HubConnectionWasAttempted = false;
                }

                m_Connector.PingBusy = false;
                m_Connector.DroppingConnections = false;

                cSPI.SPIExit(r1);
                m_LockConnections.ReleaseMutex();
            }

        }

    }
}
