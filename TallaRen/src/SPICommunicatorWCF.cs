/*
 * Sends requests to a hub service over WCF and turns failures into categorized exceptions. Both
 * hub calls follow one pattern: a per-attempt loop that takes m_LockHubClient only while it
 * connects and captures m_HubClient, sets message headers inside an OperationContextScope, makes
 * the call, and lets ShouldTransmissionBeRetried decide in the finally block whether to go round
 * again. CreateEndPointAndBinding picks an OutboundConnection, with GetOutboundConnection as one
 * of its routes, and builds the endpoint address and binding for it. Any exception caught along
 * the way passes through SaveCommunicationsException, which uses IsCommunicationsException to set
 * the category and message text that the retry decision and callers see.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.ServiceModel.Description;
using ProtoBuf.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;

using System.IO;
using System.Xml.Linq;
using System.Security.Principal;
using JalmeDor;
using SPIComConfigLib;
using BraleLix;
using TallaRen.MELRADEXHubProxy;
using IxlaLia;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using JalviLia;

namespace TallaRen
{
    public partial class SPICommunicatorWCF : ISPICommunicator, IDisposable
    {
        /// <summary>
        /// Queries the hub's service status, records the server clock offset, and throws the last
        /// saved exception if the retries end with an error. It returns null without locking or
        /// retrying when the connector is dropping connections.
        /// </summary>
        public async Task<MFTServiceStatus> HubGetServiceStatusAsync(bool SkipConnect, bool RetryTimeouts, MFTServiceStatus.Status_Flags ClientFlags = default)
        {
            string Source = ModuleName + ".HubGetServiceStatusAsync";
            // Task.Delay(0) returns an already completed task, so this await does not yield; the
            // method runs synchronously up to the first real await in HubConnectToServiceAsync.
            await Task.Delay(0);
            MFTServiceStatus tempHubGetServiceStatus = null;
            int RoutineIdx = 0;
            HubConnected();
            SPIException ExConnect = null;
            if (m_Connector.DroppingConnections)
            {
                return null; // go to exit routine.
            }
            var ClientLocked = false;
            bool MustRetry = false;
            int RetryCount = 0;
            // The log task id is restored in the catch block, so entries written after a failure
            // belong to the task that was current when the method was entered.
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            do
            {
                MustRetry = false;
                ExConnect = null;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(Source);
                    // The mutex guards only the check and connect of m_HubClient. It is released
                    // before the network call, and ClientLocked tells the finally block whether it
                    // is still held, for example when the connect attempt throws.
                    m_LockHubClient.WaitOne();
                    ClientLocked = true;
                    Interlocked.Increment(ref m_ActiveRequestCount);
                    if (!SkipConnect)
                    {
                        if (!HubConnected())
                        {
                            // A connect failure is returned rather than thrown, and it is rethrown
                            // here so the catch and finally path below classifies it and decides
                            // on a retry.
                            ExConnect = await HubConnectToServiceAsync(Guid.Empty, RetryTimeouts);
                            if (!ReferenceEquals(ExConnect, null))
                            {
                                throw ExConnect;
                            }
                        }
                    }
                    double PrePingTime = SPIBaseW.HighResTimer();
                    // The client reference is copied while the lock is held, so the call below
                    // goes to this client even if another thread replaces m_HubClient after the
                    // release.
                    var LocalhubClient = m_HubClient;
                    m_LockHubClient.ReleaseMutex();
                    ClientLocked = false;
                    string LocalVersion = SPIBaseSource.SPI_AssemblyFileVersion();
                    // Headers set with SetCurrent attach only to outgoing messages sent inside
                    // this scope, so they must be set before GetServiceStatus and within the using
                    // block.
                    using (new OperationContextScope(LocalhubClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "GetServiceStatus");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        tempHubGetServiceStatus = LocalhubClient.GetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, MachineName.LocalMachine.ComputerName, LocalVersion, (int)ClientFlags);
                    }
                    // The ping time is recorded only when the connection step was not skipped.
                    if (SkipConnect == false)
                    {
                        m_Connector.ComputePingTime(PrePingTime);
                    }

                    // A null status is turned into an exception, which the catch block converts
                    // and offers to the retry logic like any transport error.
                    if (ReferenceEquals(tempHubGetServiceStatus, null))
                    {
                        throw new ApplicationException("You appear to have forgotten to update the Hub client references with <ProtoBuf.ServiceModel.ProtoBehavior()>.");
                    }
                    // The local clock is moved back by half the round trip to estimate when the
                    // server stamped CurrentUTCTime. If the round trip took 200 ms and the
                    // server's time is 400 ms ahead of (now minus 100 ms), ServerTimeDiff is 400
                    // ms. PingTime is used directly as milliseconds.
                    double PingTime = SPIBaseW.HighResTimer() - PrePingTime;
                    m_Connector.ServerTimeDiff = tempHubGetServiceStatus.CurrentUTCTime - DateTime.UtcNow.AddMilliseconds(-PingTime / 2d);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(m_Connector.ComputerNameUpper + ": " + tempHubGetServiceStatus + "\r\n" + string.Format("ServerTimeDiff={0}", m_Connector.ServerTimeDiff), true, true);
                    }
                    if (HubConnected())
                    {
                        m_Connector.HubLastMsgTime = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    ExConnect = SaveCommunicationsException(ex);
                }
                finally
                {
                    // RetryCount is passed by reference and carries over between attempts. When
                    // RetryTimeouts is false it is set to 10 on every attempt before
                    // ShouldTransmissionBeRetried sees it.
                    if (!RetryTimeouts)
                    {
                        RetryCount = 10;
                    }
                    AsyncRequestItem null_AsyncRequestItem = null;
                    // ShouldTransmissionBeRetried takes ExConnect by reference, so the exception
                    // thrown after the loop is whatever it leaves there.
                    MustRetry = ShouldTransmissionBeRetried(ref ExConnect, ref null_AsyncRequestItem, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, false, 3);
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                    if (ClientLocked)
                    {
                        m_LockHubClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            }
            while (MustRetry == true);
            if (!ReferenceEquals(ExConnect, null))
            {
                throw ExConnect;
            }
            return tempHubGetServiceStatus;
        }

        /// <summary>
        /// Chooses the destination connection for ServiceName and builds its EndpointAddress
        /// (through the ref parameter) and a binding whose encoder may be wrapped for counting. It
        /// returns null, with EndPoint null, when no connection qualifies. Any failure, including
        /// an invalid binding type, is rethrown as an SPIException with Information severity, and
        /// SPIExit still runs in finally.
        /// </summary>
        internal System.ServiceModel.Channels.Binding CreateEndPointAndBinding(string ServiceName, ref EndpointAddress EndPoint, Guid AgentConfigId, ref OutboundConnection DestConnection)
        {
            string Source = ModuleName + ".CreateEndPointAndBinding";
            int RoutineIdx = 0;
            Binding B = null;
            EndPoint = null;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(Source);
                DestConnection = null;
                // For the status service with an exchange config and no specific agent, the
                // exchange config is used if it has not failed within the last hour. Otherwise the
                // first outbound connection that has not failed recently is used, whatever its
                // binding type. If none qualifies, DestConnection stays null and the method
                // returns null.
                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService && ComputerConfig.DestExchangeConfig != null && AgentConfigId == Guid.Empty)
                {
                    var LongAgo = DateTime.UtcNow.AddHours(-1);
                    if (ComputerConfig.DestExchangeConfig.LastDestFailureTime <= LongAgo)
                    {
                        DestConnection = ComputerConfig.DestExchangeConfig;
                    }
                    else
                    {
                        foreach (var C in m_OutboundConnections)
                        {
                            if (C.LastDestFailureTime <= LongAgo)
                            {
                                DestConnection = C;
                                break;
                            }
                        }
                    }
                }
                else if (AgentConfigId != Guid.Empty)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Selecting specific AgentConfigId={0}", AgentConfigId), true, true);
                    }
                    // When an agent is named, the first connection with that AgentConfigId is
                    // taken, whatever its failure time; no match yields null.
                    DestConnection = m_OutboundConnections.Where(c => c.AgentConfigId == AgentConfigId).FirstOrDefault();
                }
                else
                {
                    // All other cases use GetOutboundConnection, which skips UDP connections and
                    // also sets ComputerConfig.CurrentConnectionConfig.
                    DestConnection = GetOutboundConnection();
                }
                if (ReferenceEquals(DestConnection, null))
                {
                    return default;
                }
                MFTEnums.BindingTypes BindingType = DestConnection.BindingType;
                // A connection timeout of 0 means not set, and the configured default replaces it.
                m_Connector.ResolvedTimeoutSeconds = DestConnection.TimeoutSeconds;
                if (m_Connector.ResolvedTimeoutSeconds == 0) // When creating a binding, the timeout is as an integer.
                {
                    m_Connector.ResolvedTimeoutSeconds = ConnectionConfig.DefaultTimeoutSeconds;
                }
                MFTEnums.EncryptionTypes EncryptionType = DestConnection.EncryptionType;
                if (BindingType == MFTEnums.BindingTypes.UDP || BindingType == MFTEnums.BindingTypes.NamedPipe)
                {
                    EncryptionType = MFTEnums.EncryptionTypes.None; // UDP and Named Pipes must have EncryptionType=None.
                }
                else
                {
                    // Unknown encryption falls back to the configured default.
                    // EncryptionTypeDefaulted is set except for the status service when an
                    // exchange config exists.
                    if (EncryptionType == MFTEnums.EncryptionTypes.Unknown)
                    {
                        if (ServiceName != m_ConnectorSet.clsSPIComConfig.ServiceName_StatusService || ReferenceEquals(ComputerConfig.DestExchangeConfig, null))
                        {
                            m_Connector.EncryptionTypeDefaulted = true; // If true, then we should retry with specific settings if needed
                        }
                        EncryptionType = ConnectionConfig.DefaultEncryptionType;
                    }
                }
                // The endpoint name is the service name with the encryption enum's integer
                // appended; an enum value of 2 on a service named X gives X2. Client and server
                // must agree on this name.
                string EndPointName = ServiceName;
                EndPointName += Convert.ToInt32(EncryptionType).ToString();
                DnsEndpointIdentity EndPointIdentity = null;
                if (EncryptionType == MFTEnums.EncryptionTypes.SSL_WellKnown)
                {
                    string WellKnownCommonName = "SureSyncSSL";
                    EndPointIdentity = new DnsEndpointIdentity(WellKnownCommonName);
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Using DnsEndpointIdentity=" + WellKnownCommonName, true, true);
                }

                // Routed addresses put /Routing/{DestinationConfigId}/ before the endpoint name.
                // Routing supports only named pipe and TCP, so a UDP connection that needs routing
                // falls to the default case and throws.
                if (DestConnection.NeedRoutingService)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Creating routing endpoint for ServiceConfigId={0}, AgentConfigId={1}", ComputerConfig.ServiceConfigId, DestConnection.AgentConfigId), true, true);
                    }
                    switch (BindingType)
                    {
                        case MFTEnums.BindingTypes.NamedPipe:
                            {
                                // Named pipe addresses always use the local computer name, never
                                // DestConnection.AccessName.
                                EndPoint = new EndpointAddress(string.Format("net.pipe://{0}/{1}", MachineName.LocalMachine.ComputerName, EndPointName));
                                break;
                            }

                        case MFTEnums.BindingTypes.TCP:
                            {
                                // The DNS identity, set only for SSL_WellKnown, makes WCF check
                                // the server certificate against that fixed name rather than the
                                // host name in the URI.
                                if (!ReferenceEquals(EndPointIdentity, null))
                                {
                                    EndPoint = new EndpointAddress(new Uri(string.Format("net.tcp://{0}:{1}/Routing/{2}/{3}", DestConnection.AccessName, m_Connector.ResolvedPortNumber(BindingType, DestConnection.Port), DestConnection.DestinationConfigId.ToString(), EndPointName)), EndPointIdentity);
                                }
                                else
                                {
                                    EndPoint = new EndpointAddress(new Uri(string.Format("net.tcp://{0}:{1}/Routing/{2}/{3}", DestConnection.AccessName, m_Connector.ResolvedPortNumber(BindingType, DestConnection.Port), DestConnection.DestinationConfigId.ToString(), EndPointName)));
                                }
                                break;
                            }

                        default:
                            {
                                throw new ApplicationException("Invalid BindingType=" + BindingType.ToString());
                            }
                    }
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Creating endpoint for ServiceConfigId={0}, AgentConfigId={1}", ComputerConfig.ServiceConfigId, DestConnection.AgentConfigId), true, true);
                    }
                    switch (BindingType)
                    {
                        case MFTEnums.BindingTypes.NamedPipe:
                            {
                                EndPoint = new EndpointAddress(string.Format("net.pipe://{0}/{1}", MachineName.LocalMachine.ComputerName, EndPointName));
                                break;
                            }

                        case MFTEnums.BindingTypes.TCP:
                            {
                                if (!ReferenceEquals(EndPointIdentity, null))
                                {
                                    EndPoint = new EndpointAddress(new Uri(string.Format("net.tcp://{0}:{1}/{2}", DestConnection.AccessName, m_Connector.ResolvedPortNumber(BindingType, DestConnection.Port), EndPointName)), EndPointIdentity);
                                }
                                else
                                {
                                    EndPoint = new EndpointAddress(new Uri(string.Format("net.tcp://{0}:{1}/{2}", DestConnection.AccessName, m_Connector.ResolvedPortNumber(BindingType, DestConnection.Port), EndPointName)));
                                }
                                break;
                            }

                        case MFTEnums.BindingTypes.UDP:
                            {
                                EndPoint = new EndpointAddress(new Uri(string.Format("soap.udp://{0}:{1}/{2}", DestConnection.AccessName, m_Connector.ResolvedPortNumber(BindingType, DestConnection.Port), EndPointName)));
                                break;
                            }

                        default:
                            {
                                throw new ApplicationException("Invalid BindingType=" + BindingType.ToString());
                            }
                    }
                }

                // Buffer size is chosen in this order: the general default, then the file IO
                // default for the file IO service, then 65507 for UDP, which overrides both.
                int MaxBuffSize = m_ConnectorSet.clsSPIComConfig.DefaultMaxBuffSize;
                if (ServiceName == m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService)
                {
                    MaxBuffSize = m_ConnectorSet.clsSPIComConfig.DefaultIOMaxBuffSize;
                }
                if (BindingType == MFTEnums.BindingTypes.UDP)
                {
                    MaxBuffSize = 65507; // standard maximum value for a UDP datagram.
                }
                // The final buffer size is kept to pass to the counting encoder as its buffer pool
                // size.
                int MaxBuffPoolSizeInUse = MaxBuffSize;

                // Create the binding to support the endpoint
                B = m_ConnectorSet.clsSPIComConfig.CreateBinding(BindingType, EncryptionType, MaxBuffSize, true, m_Connector.ResolvedTimeoutSeconds);

                var CustomBindingLocal = new CustomBinding(B); // Add the throttle binding element so the top element is a transport

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    foreach (BindingElement BE in CustomBindingLocal.Elements)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("BindingElement Type={0}, IsMessageEncodingBindingElement={1}", BE.GetType().ToString(), BE is MessageEncodingBindingElement), true, true);
                    }
                }
                // UpdateBinding adjusts the custom binding before the loop below wraps or modifies
                // its elements.
                m_ConnectorSet.clsSPIComConfig.UpdateBinding(CustomBindingLocal, BindingType, EndPointName);
                // The element count is read once before the loop starts. Each element is replaced
                // in place, so the count does not change during the loop.
                for (int I = 0, loopTo = CustomBindingLocal.Elements.Count - 1; I <= loopTo; I++)
                {
                    // Each message encoder is replaced by a CountingEncoderBindingElement around
                    // it when the binding type allows it, and B then becomes the custom binding.
                    // If nothing is wrapped, B stays the binding that CreateBinding returned, and
                    // the UDP changes below stay only on the unused copy.
                    if (CustomBindingLocal.Elements[I] is MessageEncodingBindingElement && CountingEncoderBindingElement.CanWrap(BindingType))
                    {
                        var CelNew = new CountingEncoderBindingElement(SPIBaseSource.cSPI, (MessageEncodingBindingElement)CustomBindingLocal.Elements[I], EndPoint.Uri.Authority, ServiceName, MaxBuffPoolSizeInUse);
                        CelNew.Endpoint = EndPoint;
                        CustomBindingLocal.Elements[I] = CelNew;
                        B = CustomBindingLocal; // New version of Binding
                    }
                    // UDP requires specific adjustments to binding elements from 32767 to 65507
                    else if (BindingType == MFTEnums.BindingTypes.UDP)
                    {
                        // The UDP transport type is loaded by assembly name and created through
                        // reflection. A throwaway instance is made only to get its runtime type,
                        // so that TimeToLive is set to 128 on the matching element alone.
                        var UdpBindElAssembly = System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("System.ServiceModel.Channels, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"));
                        if (!ReferenceEquals(UdpBindElAssembly, null))
                        {
                            TransportBindingElement Tbe = (TransportBindingElement)UdpBindElAssembly.CreateInstance("System.ServiceModel.Channels.UdpTransportBindingElement");
                            var BET = CustomBindingLocal.Elements[I].GetType();
                            var TbeType = Tbe.GetType();
                            if (BET == TbeType)
                            {
                                var pSizeProperty = BET.GetProperty("TimeToLive");
                                pSizeProperty.SetValue(CustomBindingLocal.Elements[I], 128, null);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                throw new SPIException(SPIBaseSource.cSPI, true, Ex, 0, "Error creating connection configuration. ", SPIBase.EventSeverity.Information, SPIBase.EventCategory.Communications);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
            return B;
        }

        /// <summary>
        /// Returns the first connection, in list order, that matches the UDP filter, has not failed
        /// within the last hour and is not the exchange config, and makes it
        /// ComputerConfig.CurrentConnectionConfig. With UdpOnly false, UDP connections are skipped;
        /// with UdpOnly true, only UDP connections are considered.
        /// </summary>
        private OutboundConnection GetOutboundConnection(bool UdpOnly = false)
        {
            OutboundConnection ReturnRef = null;
            ReturnRef = null;
            var LongAgo = DateTime.UtcNow.AddHours(-1);
            OutboundConnection BestAlternateConnection = null;
            foreach (var C in m_OutboundConnections)
            {
                if (UdpOnly == false && C.BindingType == MFTEnums.BindingTypes.UDP) // UDP connections are only for ServiceStatus
                {
                    continue;
                }
                else if (UdpOnly == true && C.BindingType != MFTEnums.BindingTypes.UDP) // UDP connections are only for ServiceStatus
                {
                    continue;
                }

                if (C.LastDestFailureTime <= LongAgo)
                {
                    // A healthy exchange config is kept aside rather than returned, so that any
                    // later healthy connection still wins. With the list [Exchange, A] and both
                    // healthy, A is returned.
                    if (C == ComputerConfig.DestExchangeConfig)
                    {
                        BestAlternateConnection = C; // Use the exchange binding only when there are no alternatives
                    }
                    else
                    {
                        ComputerConfig.CurrentConnectionConfig = C;
                        return C;
                    }
                }
            }
            // If no other connection qualified, the exchange config becomes current. If it did not
            // qualify either, null is returned and CurrentConnectionConfig is left unchanged.
            if (!ReferenceEquals(BestAlternateConnection, null)) // return exchange binding config
            {
                // The exchange connection is the only one that is not previously failed, so it will be used.
                ComputerConfig.CurrentConnectionConfig = BestAlternateConnection;
                ReturnRef = BestAlternateConnection;
            }
            return ReturnRef;
        }

        /// <summary>
        /// Sends a hub request and waits for its reply, which arrives asynchronously and is tracked
        /// by an AsyncRequestItem keyed on Request.RequestId. Errors are never thrown to the
        /// caller. The method always returns a response; on failure it is a placeholder carrying
        /// the request and connector ids, with the error appended to Message and IsWarning set.
        /// </summary>
        public async Task<MFTHubResponse> HubRequestAsync(MFTHubRequest Request)
        {
            string Source = ModuleName + ".HubRequestAsync";
            await Task.Delay(0);
            MFTHubResponse tempHubRequest = null;
            int RoutineIdx = 0;
            AsyncRequestItem AsyncReq = null;
            HubConnected();
            SPIException ExConnect = null;
            var ClientLocked = false;
            var MustRetry = true;
            int RetryCount = 0;
            var SaveLogTaskId = SPIBaseSource.cSPI.LogTaskId;
            tempHubRequest = null;
            // Each attempt starts with no exception and no response, so a retry cannot return
            // stale data from an earlier attempt.
            while (MustRetry)
            {
                MustRetry = false;
                ExConnect = null;
                tempHubRequest = null;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(Source);
                    m_LockHubClient.WaitOne();
                    ClientLocked = true;
                    Interlocked.Increment(ref m_ActiveRequestCount);
                    if (!HubConnected())
                    {
                        ExConnect = await HubConnectToServiceAsync(Guid.Empty, true);
                        if (!ReferenceEquals(ExConnect, null))
                        {
                            throw ExConnect;
                        }
                    }
                    if (!ReferenceEquals(AsyncReq, null))
                    {
                        AsyncReq.Dispose();  // Same request has been re-queued because of failed ack.  Don't reuse DupCheckId.
                        AsyncReq = null;
                    }
                    var LocalhubClient = m_HubClient;
                    m_LockHubClient.ReleaseMutex();
                    ClientLocked = false;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    }
                    // The tracking item must exist before HubRequest is sent so that a reply
                    // arriving quickly can be matched to it.
                    AsyncReq = new AsyncRequestItem(m_Connector, this, m_ConnectorSet, AsyncRequestItem.ServiceTypes.SPIHub, Request.RequestId);
                    AsyncReq.CanDisposeEvent = true;
                    using (new OperationContextScope(LocalhubClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "HubRequest");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", ComputerName);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        // A non-null result means the hub rejected the request at once. The
                        // continue leaves the scope and runs the finally block, where the retry
                        // decision is made; the wait below is skipped.
                        MELRADEXExceptionData Ede = LocalhubClient.HubRequest(Request);
                        if (!ReferenceEquals(Ede, null))
                        {
                            ExConnect = Ede.CreateMELRADEXException(SPIBaseSource.cSPI);
                            continue;
                        }
                    }

                    // The reply is awaited for at most five minutes. HubWait reports failure,
                    // including timeout handling, through AsyncReq.Ex rather than by throwing
                    // here.
                    DateTime TimeoutExpireError = DateTime.UtcNow.AddMinutes(5d);

                    HubWait(AsyncReq, true, TimeoutExpireError);
                    ExConnect = AsyncReq.Ex;
                    if (!ReferenceEquals(ExConnect, null))
                    {
                        continue;
                    }
                    tempHubRequest = AsyncReq.HubResponse;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Response: " + tempHubRequest, true, true);
                    }
                }
                catch (Exception ex)
                {
                    SPIBaseSource.cSPI.LogTaskId = SaveLogTaskId;
                    ExConnect = SaveCommunicationsException(ex, 0, false, "Error occurred while trying to send a command. ");
                }
                finally
                {
                    // ShouldTransmissionBeRetried receives AsyncReq by reference along with the
                    // exception and counter, so it can alter or clear the item used by the next
                    // attempt.
                    MustRetry = ShouldTransmissionBeRetried(ref ExConnect, ref AsyncReq, ref RetryCount, m_ConnectorSet.clsSPIComConfig.ServiceName_HubService, false, 3);
                    Interlocked.Decrement(ref m_ActiveRequestCount);
                    // A placeholder response is built whenever no reply was obtained, so the error
                    // text below always has an object to go into.
                    if (ReferenceEquals(tempHubRequest, null))
                    {
                        tempHubRequest = new MFTHubResponse
                        {
                            RequestId = Request.RequestId,
                            RequesterConnectorId = m_Connector.ConnectorId
                        };
                    }
                    // The exception message is appended after any existing message, on a new line.
                    if (!ReferenceEquals(ExConnect, null))
                    {
                        if (tempHubRequest.Message is null)
                        {
                            tempHubRequest.Message = "";
                        }
                        if ((tempHubRequest.Message ?? "") .Length > 0)
                        {
                            tempHubRequest.Message += Environment.NewLine;
                        }
                        tempHubRequest.Message += SPIException.SPI_ExceptionMessage(ExConnect);
                        tempHubRequest.IsWarning = true;
                    }
                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                    if (ClientLocked)
                    {
                        m_LockHubClient.ReleaseMutex();
                        ClientLocked = false;
                    }
                }
            }

            // The last tracking item is disposed once the loop ends. Earlier items are disposed at
            // the start of each retry.
            if (!ReferenceEquals(AsyncReq, null))
            {
                AsyncReq.Dispose();
            }

            return tempHubRequest;
        }

        /// <summary>
        /// Returns the byte length of MsgItem when serialized with protobuf-net, by writing the
        /// whole message into an in-memory stream. Zero is returned only if serialization writes
        /// nothing.
        /// </summary>
        private static long SerializedSize<T>(T MsgItem)
        {
            long ReturnRef = 0L;
            ReturnRef = 0L;
            using (MemoryStream ShPtr = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(ShPtr, MsgItem);
                ReturnRef = ShPtr.Length;
            }
            return ReturnRef;
        }

        /// <summary>
        /// Decides whether an exception counts as a communications problem. Null gives false. A
        /// match on the listed event categories gives true without changing the category. A match
        /// on the exception type names in the message text, or on a timeout, aborted or
        /// communication inner exception, also sets the category to TCMConnection.
        /// </summary>
        private bool IsCommunicationsException(SPIException ExConnect)
        {
            if (ReferenceEquals(ExConnect, null))
            {
                return false;
            }
            if (ExConnect.EventCategory == SPIBase.EventCategory.Timeout || (int)ExConnect.EventCategory == 149 || ExConnect.EventCategory == SPIBase.EventCategory.Security || ExConnect.EventCategory == SPIBase.EventCategory.TransmitQuestionableSecurity || ExConnect.EventCategory == SPIBase.EventCategory.Authorization || (int)ExConnect.EventCategory == 145 || (int)ExConnect.EventCategory == 147)
            {
                return true;
            }
            if (ExConnect.Message.Contains("System.TimeoutException") || ExConnect.Message.Contains("CommunicationObjectAbortedException") || ExConnect.Message.Contains("CommunicationException") || ExConnect.Message.Contains("EndpointNotFoundException") || ExConnect.Message.Contains("Sockets.SocketException") || ExConnect.Message.Contains("CommunicationObjectFaultedException") || ExConnect.Message.Contains("SessionKeyExpiredException") || ExConnect.Message.Contains("SecuritySessionKeyIsStale") || !ReferenceEquals(ExConnect.InnerException, null) && (ExConnect.InnerException is TimeoutException || ExConnect.InnerException is CommunicationObjectAbortedException || ExConnect.InnerException is CommunicationException))
            {
                ExConnect.EventCategory = SPIBase.EventCategory.TCMConnection;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts any exception into an SPIException that carries a category and a message naming
        /// both machines. An SPIException passed in is returned as the same object with only
        /// SuffixMsg added, so it is not reclassified and no callback note is added. A null
        /// exception produces a new Error/Communications exception.
        /// </summary>
        internal SPIException SaveCommunicationsException(Exception ex, int TimeoutSeconds = 0, bool ViaCallback = false, string SuffixMsg = "")
        {
            string MsgText = SuffixMsg;
            if (ViaCallback)
            {
                MsgText += "Connection was via a callback. ";
            }
            if (ReferenceEquals(ex, null))
            {
                string FullMsg = string.Format("Unexpected error when transmitting from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                return new SPIException(SPIBaseSource.cSPI, null, 0, FullMsg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.Communications);
            }

            SPIException ExConnect = null;
            if (ex is SPIException)
            {
                ExConnect = (SPIException)ex;
                ExConnect.AddMessage(SuffixMsg);
                return ExConnect;
            }
            else
            {
                Exception SomeEx = ex;
                ExConnect = new SPIException(SPIBaseSource.cSPI, SomeEx, 0, "", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Communications);
            }

            // A non-communications error keeps the Communications category it was created with and
            // gets the generic prefix plus the suffix text.
            if (!IsCommunicationsException(ExConnect))
            {
                ExConnect.SetMessage(string.Format("Unexpected error when transmitting from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText + ExConnect.Message);
                return ExConnect;
            }

            // Communications errors are first set to TCMConnection, which also replaces a category
            // such as Security that matched in IsCommunicationsException. The branches below then
            // change it to Timeout for security, unreachable-endpoint and timeout cases.
            ExConnect.EventCategory = SPIBase.EventCategory.TCMConnection;
            if (ex is System.ServiceModel.Security.MessageSecurityException)
            {
                MsgText = "You cannot exchange messages with the server because your computer clock is inaccurate. Your clock setting must be within 5 minutes of the true time of day. Since computers, by default, synchronize their clocks via the Internet with an accurate time source, you probably have your time zone set incorrectly. This error only occurs with encrypted transmissions. Please correct your clock settings and try again. " + Environment.NewLine + string.Format("Transmission attempted from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                ExConnect.EventCategory = SPIBase.EventCategory.Timeout;
            }

            else if (ex is System.ServiceModel.EndpointNotFoundException)
            {
                MsgText = "The Fabrikam Communications Agent Service does not appear to be running or is currently unreachable on your network. " + Environment.NewLine + string.Format("Transmission attempted from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                ExConnect.EventCategory = SPIBase.EventCategory.Timeout;
            }

            else if (ex is TimeoutException | TimeoutSeconds > 0)
            {
                ExConnect.EventCategory = SPIBase.EventCategory.Timeout;
                if (TimeoutSeconds >= 2 * 60)
                {
                    MsgText = string.Format("A transmission timed out after {0:n0} minutes when transmitting from {1} to {2}. ", TimeoutSeconds / 60, MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                }
                else if (TimeoutSeconds == 0)
                {
                    MsgText = string.Format("A Timeout Exception occurred during a transmission when transmitting from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                }
                else
                {
                    MsgText = string.Format("A transmission timed out after {0:n0} seconds when transmitting from {1} to {2}. ", TimeoutSeconds, MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
                }
            }
            else
            {
                MsgText = string.Format("Unexpected error when transmitting from {0} to {1}. ", MachineName.LocalMachine.ComputerName, ComputerName) + MsgText;
            }

            // The new text goes before the message the exception already had, so the machine names
            // and suffix appear first.
            ExConnect.SetMessage(MsgText + ExConnect.Message);
            return ExConnect;
        }
    }
}
