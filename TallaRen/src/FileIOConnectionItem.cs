/*
 * Keeps one duplex WCF file I/O client to a remote service for one connector, and sends that
 * connector's file, browse, status, credential and trace calls over it.
 * FileIOConnectToServiceAsync gets a binding and endpoint from the communicator, builds the client
 * around a callback object, sends ConnectToService and checks the reply's version and product
 * before it treats the link as usable. Every outgoing call snapshots the client, opens an
 * OperationContextScope on its channel and sets the same routing headers (JobId, Action,
 * DestMachine, SourceMachine, SourceId) before the call. Replies that arrive as service callbacks
 * are run on tasks and matched to waiting AsyncRequestItem entries by RequestId. The methods share
 * the m_IsBusy flag, LastMessageTime and disposedValue. FileIODisconnectFromService waits for
 * m_IsBusy to clear, then aborts the client and disposes the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using LandaRia;
using JalmeDor;
using SPIStdEnumLib;
using VelvaTec;
using BraleLix;
using TallaRen.MELRADEXFileIOProxy;

namespace TallaRen
{
    /// <summary>
    /// One connection of the set that the owning FileIOConnectionSet holds for a connector. It owns
    /// the proxy client and its callback object. Once disposed, FileIOClientState reports Closed,
    /// so the item reads as disconnected and a new item is needed for a new connection.
    /// </summary>
    class FileIOConnectionItem : IDisposable
    {
        /// <summary>
        /// Owner set whose total active request count FileIOSendRequest raises and lowers around
        /// each send.
        /// </summary>
        private FileIOConnectionSet m_FileIOConnectionSet = null;
        private BraleLix.SPIConnector m_Connector = null;
        private BraleLix.MELRADEXConnectorSet m_ConnectorSet = null;
        private SPICommunicatorWCF m_Communicator = null;
        /// <summary>
        /// Backing field for m_FileIOClient. Assign it only through the property, so that the
        /// completion handlers are moved from the old client to the new one.
        /// </summary>
        private MELRADEXFileIOProxy.FileIOServiceClient _m_FileIOClient;
        /// <summary>
        /// Backing field for m_FileSvcClientICom, which holds the same client object seen as an
        /// ICommunicationObject so that its Closing, Faulted and Closed events can be handled.
        /// </summary>
        private ICommunicationObject _m_FileSvcClientICom;
        /// <summary>
        /// Backing field for m_FileIOCallback. The constructor creates the callback object and
        /// Dispose clears it.
        /// </summary>
        private FileIOCallback _m_FileIOCallback;
        //for when end job
        internal System.Collections.Generic.LinkedListNode<FileIOConnectionItem> BusyConnectionNode { get; set; }

        /// <summary>
        /// Setting this moves all eight completion handlers: they are taken off the old client
        /// before the field changes and put on the new one after. Assigning null therefore only
        /// detaches them, which is how each abort path lets go of a client. The Synchronized
        /// attribute makes the setter lock on this instance, so two swaps can't interleave their
        /// detach and attach steps.
        /// </summary>
        private MELRADEXFileIOProxy.FileIOServiceClient m_FileIOClient
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return this._m_FileIOClient;
            }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if ((this._m_FileIOClient != null))
                {
                    this._m_FileIOClient.BrowseCompleted -= this.m_FileSvcClient_BrowseCompleted;
                    this._m_FileIOClient.ExecuteRequestCompleted -= this.m_FileSvcClient_ExecuteRequestCompleted;
                    this._m_FileIOClient.FileIOResponseViaServiceCompleted -= m_FileSvcClient_FileIOResponseViaServiceCompleted;
                    this._m_FileIOClient.GetCopyProgressCompleted -= m_FileSvcClient_GetCopyProgressCompleted;
                    this._m_FileIOClient.GetServiceStatusCompleted -= m_FileSvcClient_GetServiceStatusCompleted;
                    this._m_FileIOClient.FileIORequestCompleted -= m_FileSvcClient_FileIORequestCompleted;
                    this._m_FileIOClient.SendConnectionStatusCompleted -= m_FileSvcClient_SendConnectionStatusCompleted;
                    this._m_FileIOClient.ConnectToServiceCompleted -= m_FileSvcClient_ConnectToService2Completed;
                }
                this._m_FileIOClient = value;
                if ((this._m_FileIOClient != null))
                {
                    this._m_FileIOClient.BrowseCompleted += this.m_FileSvcClient_BrowseCompleted;
                    this._m_FileIOClient.ExecuteRequestCompleted += this.m_FileSvcClient_ExecuteRequestCompleted;
                    this._m_FileIOClient.FileIOResponseViaServiceCompleted += m_FileSvcClient_FileIOResponseViaServiceCompleted;
                    this._m_FileIOClient.GetCopyProgressCompleted += m_FileSvcClient_GetCopyProgressCompleted;
                    this._m_FileIOClient.GetServiceStatusCompleted += m_FileSvcClient_GetServiceStatusCompleted;
                    this._m_FileIOClient.FileIORequestCompleted += m_FileSvcClient_FileIORequestCompleted;
                    this._m_FileIOClient.SendConnectionStatusCompleted += m_FileSvcClient_SendConnectionStatusCompleted;
                    this._m_FileIOClient.ConnectToServiceCompleted += m_FileSvcClient_ConnectToService2Completed;
                }
            }
        }

        /// <summary>
        /// Same pattern as m_FileIOClient for the channel's Closing, Faulted and Closed events. The
        /// connect path assigns the client here right after creating it, and every teardown path
        /// sets this to null before or with Abort, so state events from a discarded client stop
        /// reaching this item.
        /// </summary>
        private ICommunicationObject m_FileSvcClientICom
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return this._m_FileSvcClientICom;
            }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if ((this._m_FileSvcClientICom != null))
                {
                    this._m_FileSvcClientICom.Closing -= this.m_FileSvcClientICom_Closing;

                    this._m_FileSvcClientICom.Faulted -= this.m_FileSvcClientICom_Faulted;

                    this._m_FileSvcClientICom.Closed -= this.m_FileSvcClientICom_Closed;
                }
                this._m_FileSvcClientICom = value;
                if ((this._m_FileSvcClientICom != null))
                {
                    this._m_FileSvcClientICom.Closing += this.m_FileSvcClientICom_Closing;

                    this._m_FileSvcClientICom.Faulted += this.m_FileSvcClientICom_Faulted;

                    this._m_FileSvcClientICom.Closed += this.m_FileSvcClientICom_Closed;
                }
            }
        }

        /// <summary>
        /// Swaps the handlers for the four duplex callbacks: browse response, connection status,
        /// file I/O response and copy block ping. Dispose sets this to null, which detaches them.
        /// </summary>
        private FileIOCallback m_FileIOCallback
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            get
            {
                return this._m_FileIOCallback;
            }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if ((this._m_FileIOCallback != null))
                {
                    this._m_FileIOCallback.BrowseResponseReceived -= this.m_FileIOCallback_BrowseResponseReceived;

                    this._m_FileIOCallback.ConnectionStatusChange -= this.m_FileIOCallback_ConnectionStatusChange;

                    this._m_FileIOCallback.FileIOResponseReceived -= this.m_FileIOCallback_FileIOResponseReceived;

                    this._m_FileIOCallback.PingCopyBlockTask -= this.m_FileIOCallback_PingCopyBlockTask;
                }
                this._m_FileIOCallback = value;
                if ((this._m_FileIOCallback != null))
                {
                    this._m_FileIOCallback.BrowseResponseReceived += this.m_FileIOCallback_BrowseResponseReceived;

                    this._m_FileIOCallback.ConnectionStatusChange += this.m_FileIOCallback_ConnectionStatusChange;

                    this._m_FileIOCallback.FileIOResponseReceived += this.m_FileIOCallback_FileIOResponseReceived;

                    this._m_FileIOCallback.PingCopyBlockTask += this.m_FileIOCallback_PingCopyBlockTask;
                }
            }
        }

        /// <summary>
        /// Process-wide counter shared by all instances. The constructor bumps it with
        /// Interlocked.Increment, so concurrent constructions still get distinct ids: the first
        /// item gets 1, the next 2, and so on.
        /// </summary>
        private static int s_ConnectionId = 0;
        private int _ConnectionId;
        private Guid _AgentConfigId;
        private bool _IsUdp;
        private string _DisplayName;

        internal SPIComConfigLib.OutboundConnection DestConnection { get; set; } = null;
        internal int ConnectionId { get { return this._ConnectionId; } }
        internal Guid AgentConfigId { get { return this._AgentConfigId; } }
        internal bool IsUdp { get { return this._IsUdp; } }


        /// <summary>
        /// True until the first pass of FileIOConnectToServiceAsync. After that, a call with a
        /// non-empty AgentConfigId stops before building a client; see the branch that checks this
        /// flag.
        /// </summary>
        bool FileIOConnectToService_FirstAttempt = true;
        string ModuleName = "FileIOConnectionItem";
        /// <summary>
        /// Set by each outgoing call and cleared in its finally block. FileIODisconnectFromService
        /// polls it so that the disconnect message doesn't overlap a call that is in progress.
        /// </summary>
        bool m_IsBusy = false;
        /// <summary>
        /// Last state read from the client. It is refreshed on every read of FileIOClientState and
        /// has no other use.
        /// </summary>
        CommunicationState _FileIOClientState = CommunicationState.Closed;
        /// <summary>
        /// DBDateSafeMax is the value every teardown writes back and the value the first connect
        /// attempt tests for before setting a two-minute deadline.
        /// </summary>
        System.DateTime _LastMessageTime = SPIBase.DBDateSafeMax;

        /// <summary>
        /// The callback is assigned before anything else can create a client, because
        /// InstanceContext wraps this object when the client is built. Example name: connector
        /// trace name "HOSTA" and id 3 give DisplayName "HOSTA.3" and ModuleName
        /// "FileIOConnectionItem[HOSTA.3]". ModuleName gets a fixed prefix when cSPI.IsMFT is set,
        /// and it names this item in all trace output.
        /// </summary>
        public FileIOConnectionItem(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, SPICommunicatorWCF Communicator, bool IsUdp, FileIOConnectionSet FileIOConnectionSet)
        {
            m_Connector = Connector;
            m_ConnectorSet = ConnectorSet;
            m_Communicator = Communicator;
            m_FileIOConnectionSet = FileIOConnectionSet;
            m_FileIOCallback = new FileIOCallback(ConnectorSet, Connector);
            this._IsUdp = IsUdp;
            this._ConnectionId = Interlocked.Increment(ref s_ConnectionId);
            this._DisplayName = String.Format("{0}.{1}", Connector.DisplayTraceName, this.ConnectionId);
            ModuleName = ModuleName + "[" + DisplayName + "]";
            if (SPIBaseSource.cSPI.IsMFT) ModuleName = "MFT" + ModuleName;
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                SPIBaseSource.cSPI.cSPILog.InsertMsg(ModuleName + ".New connection created.", true, true);
            }
        }

        internal string DisplayName { get { return this._DisplayName; } }

        /// <summary>
        /// Reports Closed once disposed or when no client exists. Otherwise it reads the client's
        /// live WCF state, so a fault shows up at the next read without any handler having to run.
        /// </summary>
        public CommunicationState FileIOClientState
        {
            get
            {
                if (disposedValue)
                {
                    return CommunicationState.Closed;
                }
                if (m_FileIOClient == null)
                {
                    this._FileIOClientState = CommunicationState.Closed;
                }
                else
                {
                    this._FileIOClientState = m_FileIOClient.State;
                }
                return this._FileIOClientState;
            }
        }

        /// <summary>
        /// If fileio connection is operational
        /// </summary>
        public bool FileIOConnected
        {
            // Created and Opening count as connected because a WCF client opens itself on its
            // first call. A freshly built client therefore passes this check, and only Faulted,
            // Closing and Closed fail it.
            get
            {
                CommunicationState communicationState = FileIOClientState;
                return (communicationState == CommunicationState.Opened) || (communicationState == CommunicationState.Created) || (communicationState == CommunicationState.Opening);
            }
        }
        /// <summary>
        /// new DateTime(0L) is DateTime.MinValue, so any current time is past it until the Faulted
        /// handler pushes it 20 seconds ahead.
        /// </summary>
        internal DateTime NextReconnectTime { get; set; } = new DateTime(0L);

        internal DateTime LastMessageTime
        {
            get
            {
                return this._LastMessageTime;
            }
            set
            {
                // Logs only when the value actually changes, as local time to the second, so
                // repeated teardown writes of DBDateSafeMax produce one log line.
                if (value != this._LastMessageTime)
                {
                    this._LastMessageTime = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.m_Connector.DisplayTraceName}.{this.ConnectionId} FileIO LastMessageTime.ToLocalTime={this._LastMessageTime.ToLocalTime():yyyy-MM-dd HH:mm:ss}", true, true);
                    }
                }

            }
        }


        #region DisconnectFromService

        // Disconnect the client endpoint of the file IO connection
        internal bool FileIODisconnectFromService(bool EndJob, bool AlreadyDropped)
        {
            // Returns true only when the DisconnectFromService message was sent. An abort-only
            // close returns false, and so does a call that finds the item disposed or without a
            // client.
            Boolean tmpFileIODisconnectFromService = false;

            // This early return skips the finally block below, so a second disconnect on the same
            // item neither aborts nor disposes again.
            if (disposedValue || m_FileIOClient is null)
            {
                return false;
            }
            int SPI_ENTER = 0;
            tmpFileIODisconnectFromService = false;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Entry);
                // Reset before the busy wait as well as in finally, so the deadline is cleared
                // while this thread waits for in-flight calls.
                this.LastMessageTime = SPIBase.DBDateSafeMax;
                // Polls every 500 ms with no time limit, so the caller blocks until the running
                // call clears m_IsBusy in its finally block.
                while (m_IsBusy)
                {
                    Thread.Sleep(500);
                }
                // The message is sent only when the caller hasn't already dropped the link and the
                // state still counts as connected. Otherwise the client is just aborted.
                if (AlreadyDropped == false && FileIOConnected)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"{this.DisplayName} Sending DisconnectFromService EndJob={EndJob}, SessionId={m_FileIOClient.InnerChannel.SessionId}", true, true);
                    using (new OperationContextScope(m_FileIOClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "DisconnectFromService");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        // With EndJob the service receives this connector set's JobId. Otherwise
                        // it receives Guid.Empty, so the disconnect isn't tied to a job.
                        if (EndJob)
                        {
                            m_FileIOClient.DisconnectFromService(m_ConnectorSet.JobId);
                        }
                        else
                        {
                            m_FileIOClient.DisconnectFromService(Guid.Empty);
                        }
                    }
                    tmpFileIODisconnectFromService = true;
                    // Aborted rather than closed after the message, so no graceful close handshake
                    // waits on a remote end that is already shutting down the session.
                    m_FileIOClient.Abort();
                }
                else
                {
                    m_FileIOClient.Abort();
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "Error on disconnect. ", false, -1, false, SPIBase.EventSeverity.Error, SPIBase.EventCategory.All, ex);
                // A failure in SPIEnter, the header setup or the send still leaves a client to
                // release, so it is aborted here before the finally block clears it.
                if (m_FileIOClient is object)
                {
                    m_FileIOClient.Abort();
                }
            }
            finally
            {
                this.LastMessageTime = SPIBase.DBDateSafeMax;
                // Both properties are nulled so their setters detach every handler. The Dispose
                // call that follows then finds no client, and the item reports Closed from then
                // on.
                m_FileIOClient = null;
                m_FileSvcClientICom = null;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
                Dispose();
            }

            return tmpFileIODisconnectFromService;
        }

        #endregion DisconnectFromService

        #region ConnectToService

        // Build FileIO client, create communications, call ConnectToService
        internal async Task<BraleLix.SPIConnector.ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid AgentConfigId, Guid JobId, bool RetryTimeouts, string JobDisplayId, bool TestConnect, bool DropOldCallbacks)
        {
            // This call needs to be async, as the remote service may create reverse connections before it returns from this method
            await Task.Delay(0);
            // Response.MELRADEXEx is the result: null means connected. Each pass of the loop below
            // either finds the client already usable, builds a new client and handshakes, or
            // breaks with an error. ShouldTransmissionBeRetried decides after each pass whether to
            // try again.
            BraleLix.SPIConnector.ConnectToServiceResponse Response = new BraleLix.SPIConnector.ConnectToServiceResponse();
            int SPI_ENTER = 0;
            EndpointAddress EndPoint = default;
            // An empty JobId or blank JobDisplayId falls back to the connector set's current job,
            // so callers may pass Guid.Empty and null.
            if (JobId == Guid.Empty)
            {
                JobId = m_ConnectorSet.JobId;
            }
            if (string.IsNullOrEmpty(JobDisplayId))
            {
                JobDisplayId = m_ConnectorSet.JobDisplayId;
            }
            SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOConnectToServiceAsync", SPIBase.EnterExitTraceLevels.Entry);
            // Held for the whole connect, retries included, and cleared just before return, so a
            // disconnect started meanwhile waits for the handshake to finish.
            m_IsBusy = true;
            this.m_Connector.ResetConnectionList();
            // Read once before any attempt. After a successful connect it decides whether
            // SignalAgentConnectionEstablished is raised.
            bool AnyDirectConnections = m_Communicator.FileIOConnectionSet.FileIOAnyDirectConnections();
            bool ShouldRetry = false;
            // Starts at 1 and is raised to 10 in the finally block for test connects or when
            // timeouts are not to be retried. It is passed by ref, so ShouldTransmissionBeRetried
            // can change it between passes.
            int RetryMax = 1;
            Binding FileIOBinding = default;
            do
            {
                ShouldRetry = false;
                // Checked before the try, so a break here skips the finally block: no retry
                // decision is made and the connection isn't marked as failed.
                if (m_Connector.DroppingConnections)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring request because DroppingConnections=True", true, true);
                    }
                    Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "Dropping all connections. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.SessionEnd);
                    break;
                }
                try
                {
                    // Incremented inside the try and decremented in the finally block. Every break
                    // from the try still runs that finally block, so each pass leaves the count
                    // where it found it.
                    Interlocked.Increment(ref m_Connector.ActiveRequestCount);
                    // An existing usable client ends the loop with success. The status call runs
                    // only when an AgentConfigId was given, and an exception from it goes to the
                    // catch like any other connect failure.
                    if (FileIOConnected)
                    {
                        if ((AgentConfigId != Guid.Empty))
                        {
                            // This is a no-op except when it's induced by an event
                            GetIOServiceStatus();
                        }
                        Response.MELRADEXEx = null;
                        break;
                    }
                    // Only the first pass on this item may set the two-minute deadline, and only
                    // for a real connect whose LastMessageTime is still the reset value. Any later
                    // pass with a non-empty AgentConfigId breaks out and keeps whatever exception
                    // the previous pass left.
                    if (FileIOConnectToService_FirstAttempt)
                    {
                        FileIOConnectToService_FirstAttempt = false;
                        if ((TestConnect == false) && (this.LastMessageTime == SPIBase.DBDateSafeMax))
                        {
                            this.LastMessageTime = DateTime.UtcNow.AddMinutes(2L);
                        }
                    }
                    else if (AgentConfigId != Guid.Empty)
                    {
                        break;
                    }
                    // The property is copied to a local because a property can't be passed by ref.
                    // CreateEndPointAndBinding may replace the connection, and the result is
                    // written back at once.
                    SPIComConfigLib.OutboundConnection DestConnection = this.DestConnection;
                    FileIOBinding = m_Communicator.CreateEndPointAndBinding(m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService, ref EndPoint, AgentConfigId, ref DestConnection);
                    this.DestConnection = DestConnection;
                    // A null binding means no outbound route. The loop condition also requires a
                    // binding, so this break always ends the loop, with the NoOutboundConnection
                    // error unless an earlier pass set one.
                    if (FileIOBinding is null)
                    {
                        if (Response.MELRADEXEx is null)
                        {
                            Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, "No outbound connection is available. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);
                        }
                        break;
                    }
                    // Recorded from the connector's currently chosen configuration, not from the
                    // AgentConfigId argument, which may be Guid.Empty.
                    _AgentConfigId = m_Connector.ComputerConfig.CurConnAgentConfigId;
                    // Client endpoint to which callback messages should be sent
                    InstanceContext Callback = new InstanceContext(m_FileIOCallback);
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Creating client for: " + EndPoint.Uri.ToString());
                    // Create an instance of client endpoint
                    if (m_FileIOClient != null)
                    {
                        m_FileIOClient.Abort();
                        m_FileIOClient = null;
                        m_FileSvcClientICom = null;
                    }
                    m_FileIOClient = new MELRADEXFileIOProxy.FileIOServiceClient(Callback, FileIOBinding, EndPoint);
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Client created. ");
                    // BValid Values: Negotiate, None, Default, Delegation, Impersonation, Identification
                    SPIStdEnumLib.MFTEnums.EncryptionTypes EncryptionType = DestConnection.EncryptionTypeResolved;
                    if (FileIOBinding is NetNamedPipeBinding)
                    {
                        m_FileIOClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                    }
                    else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.Certificate)
                    {
                        // WebHttpBinding uses Certificate Encryption
                        m_FileIOClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
                        // The service certificate must chain to a trusted root and is checked for
                        // revocation, as the status client's default checks the same agent's.
                        m_FileIOClient.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
                        m_FileIOClient.ClientCredentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
                    }
                    else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.Kerberos)
                    {
                        m_FileIOClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
                    }
                    else if (EncryptionType == SPIStdEnumLib.MFTEnums.EncryptionTypes.NTLM)
                    {
                        m_FileIOClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
                    }
                    else
                    {
                        m_FileIOClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Anonymous;
                    }
                    // The new client's Closing, Faulted and Closed events are wired only here,
                    // after credentials are set and before the first call is made on it.
                    m_FileSvcClientICom = m_FileIOClient;
                    // The scope makes this channel's operation context current, so the header
                    // values set inside it go with the ConnectToService call made inside it and
                    // not with later calls.
                    using (new OperationContextScope(m_FileIOClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", JobId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "ConnectToService");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"SourceId={m_ConnectorSet.SourceId}, JobId={JobId}", true, true);
                        }

                        // Describes this client to the service. Flags starts at zero and gains
                        // bits below; JobKey comes from the connector set.
                        FileIOConnectData Data = new FileIOConnectData()
                        {
                            Flags = 0,
                            PublicCert = "",
                            ComputerName = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName,
                            ProductId = m_ConnectorSet.clsSPIComConfig.ProductId,
                            ProgramId = SPIBaseSource.cSPI.SPIProgramId,
                            VersionString = SPIBaseSource.SPI_AssemblyFileVersion(),
                            VersionInt = m_ConnectorSet.ClientVersionInt,
                            JobKey = m_ConnectorSet.JobKey
                        };
                        if (DropOldCallbacks)
                        {
                            Data.Flags |= FileIOConnectData.ConnectFlags.DropOldCallbacks;
                        }
                        // SendPublicCert is requested only when all three hold: this program id,
                        // an Agent product category, and a connector on the local machine.
                        if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.TODA && m_ConnectorSet.clsSPIComConfig.ProductCategory == SPIBase.ProductCategories.Agent && m_Connector.OnLocalMachine)
                        {
                            Data.Flags |= FileIOConnectData.ConnectFlags.SendPublicCert;
                        }
                        if(SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg($"ConnectToService message with SPIComServiceSetLib version: \r\n" + Data.ToString()); }

                        // A synchronous call. The reply carries the service's flags, version,
                        // product id, public certificate and any error data, and the checks below
                        // use all of these.
                        FileIOConnectData Response2 = m_FileIOClient.ConnectToService((int)SPIBaseSource.cSPI.SPIProgramId, m_ConnectorSet.LocalServiceItem.AccessName, JobId, JobDisplayId, Data);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) { SPIBaseSource.cSPI.cSPILog.InsertMsg($"ConnectToService Response with GalveZo version: \r\n" + Response2.ToString()); }

                        // We need to ping the services for familiarity before WCF attempts to use the services,
                        // Because the following can happen:
                        // Client sends FileIO ConnectToService message
                        // Server sends connect request to client
                        // Server sends FileIO ConnectToService response to client
                        // Client receives and ignores connect request
                        // Client receives response to ConnectToService
                        // Client/Server connection does not work, because the response was received before the request from the client.

                        // Implementing the fix for MFTSERV-1192 fixed the above issue by retaining the IP address (with port) found from a previous successful connect,
                        // even if that successful connect was the immediately prior try. This works because the communication source remains the same when an MFT
                        // program runs multiple fileio transfers on the same machine.

                        if (Response2.ExData is object)
                        {
                            // A service-reported error becomes the result. For every category
                            // except local services not running and no inter-service credentials,
                            // the ping deadline moves to BlockPingsTime. The client is kept here;
                            // a retry pass aborts it before building the next one.
                            Response.MELRADEXEx = Response2.ExData.CreateMELRADEXException(SPIBaseSource.cSPI);
                            if (Response.MELRADEXEx.EventCategory != SPIBase.EventCategory.LocalServicesNotRunning && Response.MELRADEXEx.EventCategory != SPIBase.EventCategory.NoInterServiceCredentials)
                            {
                                this.LastMessageTime = m_ConnectorSet.BlockPingsTime; // MFTSERV-1192 Wait for a while before pinging.
                            }
                            break;
                        }
                        if (((Response2.Flags & FileIOConnectData.ConnectFlags.NotAnMFTService) != 0))
                        {
                            // A service that sets NotAnMFTService is rejected as Unauthenticated,
                            // and its client is dropped at once. Because this error is set, a
                            // retry pass would go through the whole handshake again.
                            Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"The communications service on '{m_Connector.DisplayTraceName}' is at version level {Response2.VersionString} and does not support this client program version of {SPIBaseSource.SPI_AssemblyFileVersion()}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unauthenticated);
                            this.LastMessageTime = m_ConnectorSet.BlockPingsTime; // MFTSERV-1192 Wait for a while before pinging.
                            m_FileIOClient.Abort();
                            m_FileIOClient = null;
                            m_FileSvcClientICom = null;
                            break;
                        }
                        else
                        {
                            // A VersionInt of 0 or less skips both the minimum version check and
                            // the product checks, so such a service is accepted on its flags
                            // alone.
                            if ((Response2.VersionInt > 0))
                            {
                                if ((Response2.VersionInt < m_ConnectorSet.MinSuppoortedAgentVersion))
                                {
                                    // Example: with a minimum of 500 and a reply VersionInt of
                                    // 480, the connect fails as Unauthenticated and the client is
                                    // aborted and released.
                                    Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"The communications service on '{this.DisplayName}' is at version level {Response2.VersionString}. {m_ConnectorSet.MinSuppoortedAgentVersionString} is the minimum version supported by this client program, version={SPIBaseSource.SPI_AssemblyFileVersion()}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unauthenticated);
                                    this.LastMessageTime = m_ConnectorSet.BlockPingsTime; // MFTSERV-1192 Wait for a while before pinging.
                                    m_FileIOClient.Abort();
                                    m_FileIOClient = null;
                                    m_FileSvcClientICom = null;
                                    break;
                                }
                                else if (SPIBaseSource.cSPI.IsMFT)
                                {
                                    // MFT can talk to MFT or MFT Server
                                    if (Response2.ProductId == SPIBase.ProductIds.TODAServer || Response2.ProductId == SPIBase.ProductIds.MFTServerOIS || Response2.ProductId == SPIBase.ProductIds.TODAOIS)
                                    {
                                        // allowed
                                    }
                                    else
                                    {
                                        // When cSPI.IsMFT is set, only the three product ids in
                                        // the test above are accepted. Any other id fails as
                                        // Unauthenticated and releases the client.
                                        Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"The service product ({SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Response2.ProductId)}) is not compatible with the client product ({SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(m_ConnectorSet.clsSPIComConfig.ProductId)}) on {m_Connector.DisplayTraceName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unauthenticated);
                                        this.LastMessageTime = m_ConnectorSet.BlockPingsTime; // MFTSERV-1192 Wait for a while before pinging.
                                        m_FileIOClient.Abort();
                                        m_FileIOClient = null;
                                        m_FileSvcClientICom = null;
                                        break;
                                    }
                                }
                                // Has to be an MFT with TODA Ops, or Generic FTAssist, or MFT Sever
                                else if (Response2.ProductId == SPIBase.ProductIds.TODA || Response2.ProductId == SPIBase.ProductIds.GenericFTAssistAdvex || Response2.ProductId == SPIBase.ProductIds.GenericFTAssistSecure)
                                {
                                    // allowed
                                }
                                else
                                {
                                    // Without IsMFT, the service must report one of the three
                                    // product ids tested just above. Otherwise the same rejection
                                    // and release applies.
                                    Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"The service product ({SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(Response2.ProductId)}) is not compatible with the client product ({SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(m_ConnectorSet.clsSPIComConfig.ProductId)}) on {m_Connector.DisplayTraceName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unauthenticated);
                                    this.LastMessageTime = m_ConnectorSet.BlockPingsTime; // MFTSERV-1192 Wait for a while before pinging.
                                    m_FileIOClient.Abort();
                                    m_FileIOClient = null;
                                    m_FileSvcClientICom = null;
                                    break;
                                }
                            }
                        }
                        // Reached only when no check above broke out, so any error left from an
                        // earlier pass is cleared here.
                        Response.MELRADEXEx = null;
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("ConnectToFileIOService successfully connected, so far. ");
                        // Don't wait too long for File I/O callback!
                        m_FileIOClient.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(m_Connector.ResolvedTimeoutSeconds);
                        // Compares the stored certificate with the reply's before it is
                        // overwritten two lines below. ProcessedValues is locked on itself while
                        // it is cleared.
                        if (m_Connector.PublicCert != Response2.PublicCert)
                        {
                            // Certificate changed, the reverse IPs need to be recomputed too
                            lock (m_Communicator.ProcessedValues)
                            {
                                m_Communicator.ProcessedValues.Clear();
                            }
                        }
                        // Have to wait in case un-encrypted callback arrives
                        m_Connector.PublicCert = Response2.PublicCert;
                    }

                    // Marks a fresh successful exchange, which replaces the two-minute deadline
                    // set on the first attempt.
                    this.LastMessageTime = DateTime.UtcNow;
                    Queue<RequestTrace> FileIOTraceRequestList = null;
                    // The pending trace requests are copied under the dictionary's lock, so the
                    // network calls below run without holding that lock.
                    lock (m_Connector.FileIOTraceRequests)
                    {
                        FileIOTraceRequestList = new Queue<RequestTrace>(m_Connector.FileIOTraceRequests.Values);
                    }
                    // Respond to current requests
                    // NLB will send two Connect requests
                    int NumberGets = 1;
                    // Example: Latency 0 gives NumberGets 3, so GetIOServiceStatus runs for
                    // GetsForLatency 1, 2 and 3. Any other latency gives one call.
                    if ((m_Connector.Latency == 0))
                    {
                        // Lan (bandwidth) connection
                        NumberGets = 3;
                    }
                    for (int GetsForLatency = 1, loopTo = NumberGets; GetsForLatency <= loopTo; GetsForLatency++)
                    {
                        GetIOServiceStatus(); // wait for latency
                    }

                    // Replays each pending trace request over the new client. The first returned
                    // error stops the loop and becomes the connect result.
                    foreach (JalmeDor.RequestTrace Request in FileIOTraceRequestList)
                    {
                        Response.MELRADEXEx = FileIOTraceRequest(Request);
                        if (Response.MELRADEXEx is object)
                        {
                            break;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The communicator turns any exception into the pass's error, and the retry
                    // decision in the finally block then sees it.
                    Response.MELRADEXEx = m_Communicator.SaveCommunicationsException(ex, 0, false, "Error occurred while trying to create a connection. ");
                    // Under Mono a failed connect leaves the client Created or Opening rather than
                    // Faulted, which the next pass would take for connected: the client is let go.
                    // Where the connect failed making its channel, Abort (and removing the
                    // handlers) makes it again and throws.
                    if (m_FileIOClient != null)
                    {
                        try
                        {
                            m_FileIOClient.Abort();
                            m_FileSvcClientICom = null;
                        }
                        catch (Exception)
                        {
                        }
                        m_FileIOClient = null;
                    }
                }
                finally
                {
                    // Runs on every pass, including the early success break. With a null error,
                    // ShouldTransmissionBeRetried gets the chance to return false and the loop
                    // ends.
                    Interlocked.Decrement(ref m_Connector.ActiveRequestCount);
                    if (TestConnect || (RetryTimeouts == false))
                    {
                        RetryMax = 10;
                    }
                    AsyncRequestItem BusyConnectionRequestItem = null;
                    SPIException RetryEx = Response.MELRADEXEx;
                    // RetryEx and RetryMax are passed by ref, so the retry logic may replace or
                    // clear the error. Whatever it leaves is written back as the pass's result.
                    ShouldRetry = m_Communicator.ShouldTransmissionBeRetried(ref RetryEx, ref BusyConnectionRequestItem, ref RetryMax, m_ConnectorSet.clsSPIComConfig.ServiceName_FileIOService);
                    Response.MELRADEXEx = RetryEx;
                }
                // A final error with no retry marks the connector's connection as failed. Errors
                // that will be retried don't mark it.
                if (ShouldRetry == false && Response.MELRADEXEx is object)
                {
                    // All code paths that get here should be where communication cannot be established, so mark it as failed.
                    m_Connector.MarkConnectionAsFailed();
                }
            }
            while (FileIOBinding is object && (ShouldRetry || Response.MELRADEXEx is object || false));
            // Success flags are set only when a client exists, which the already-connected and
            // freshly built paths both guarantee.
            if ((Response.MELRADEXEx is null))
            {
                if (m_FileIOClient is object)
                {
                    m_Connector.HadSuccessfulConnect = true;
                    m_Connector.AttemptDirectConnect = true;
                }

                // If not doing any direct connections, clear associated warning status message so that
                // status can now report that the indirect connection is now active.
                if (AnyDirectConnections == false)
                {
                    m_ConnectorSet.SignalAgentConnectionEstablished(m_Connector);
                }
            }
            // Cleared on every return path, because every break exits the loop and nothing below
            // can throw before this line.
            m_IsBusy = false;
            SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            return Response;
        }
        #endregion ConnectToService

        #region OpenUDP

        // Create the client end of the UDP I/O service binding.
        internal bool FileIOOpenUdp(Guid AgentConfigId, ref SPIException returnedEx, Guid JobId, string JobDisplayId, ref IOServiceStatus ServiceStatus)
        {
            int SPI_ENTER = 0;
            EndpointAddress EndPoint = default;
            // Cleared first so that a false return with a null returnedEx can't happen on the
            // early exits below.
            returnedEx = null;
            try
            {
                if (JobId == Guid.Empty)
                {
                    JobId = m_ConnectorSet.JobId;
                }
                if ((JobDisplayId ?? "").Length == 0)
                {
                    JobDisplayId = m_ConnectorSet.JobDisplayId;
                }
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOOpenUdp", SPIBase.EnterExitTraceLevels.Entry);
                if (m_Connector.DroppingConnections)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring request because DroppingConnections=True", true, true);
                    returnedEx = new SPIException(SPIBaseSource.cSPI, null, 0, "Dropping all connections. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.SessionEnd);
                    return false;
                }
                Interlocked.Increment(ref m_Connector.ActiveRequestCount);
                SPIComConfigLib.OutboundConnection DestConnection = this.DestConnection;
                System.ServiceModel.Channels.Binding FileIOBinding = m_Communicator.CreateEndPointAndBinding(m_ConnectorSet.clsSPIComConfig.ServiceName_UdpFileIOService, ref EndPoint, AgentConfigId, ref DestConnection);
                this.DestConnection = DestConnection;
                // A null binding means no outbound route. The method returns false with a catalog
                // message instead of throwing.
                if (FileIOBinding is null)
                {
                    if (returnedEx is null)
                    {
                        returnedEx = new SPIException(SPIBaseSource.cSPI, null, 0, SPIBaseSource.SPI_Msg(6861), SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                    }
                    return false;
                }
                this._AgentConfigId = m_Connector.ComputerConfig.CurConnAgentConfigId;
                throw new ApplicationException("UDP is not supported. ");
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Unknown, default, ex);
                throw;
            }
            finally
            {
                Interlocked.Decrement(ref m_Connector.ActiveRequestCount);
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }
        #endregion OpenUDP

        #region FileSvcClient "on operation" handlers

        // Client Lost Connection, as seen by FileSvcClient
        private void m_FileSvcClientICom_Closing(object sender, EventArgs e)
        {
            // Runs on a task so the WCF event thread isn't held. LogTaskId is read before
            // TraceToAgent and written back after, so the log tag in effect on entry is what
            // remains.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                string LogTaskId = SPIBaseSource.cSPI.LogTaskId;
                this.m_ConnectorSet.TraceToAgent();
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOService on {DisplayName} Closing", true, true);
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                return true;
            });

        }

        private void m_FileSvcClientICom_Faulted(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                string LogTaskId = SPIBaseSource.cSPI.LogTaskId;
                this.m_ConnectorSet.TraceToAgent();
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOService on {DisplayName} Faulted", true, true);
                // Example: a fault seen at t gives NextReconnectTime t+20s, so any reconnect check
                // against the current UTC time holds off for 20 seconds.
                this.NextReconnectTime = System.DateTime.UtcNow.AddSeconds(20);
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                return true;
            });
        }

        private void m_FileSvcClientICom_Closed(object sender, EventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                string LogTaskId = SPIBaseSource.cSPI.LogTaskId;
                this.m_ConnectorSet.TraceToAgent();
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"FileIOService on {DisplayName} Closed", true, true);
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
                return true;
            });

        }
        #endregion FileSvcClient "on operation" handlers

        #region SendRequest

        // User wants to send a request to another node.  
        // Create a request and add it to our callback hash list ("callback hash list" ?!)
        // Send the request to the Communications Service.
        internal Exception FileIOSendRequest(FileTaskRequest Request, ref bool UsedOneWaySend)
        {
            // Failures come back as the return value and are not thrown: null means the request
            // went out. Every exception, including the not-connected one, is logged and returned.
            Exception TransactionException = null;
            int SPI_ENTER = 0;
            TransactionException = null;
            UsedOneWaySend = false;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOSendRequest", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                // Raised here and lowered in the finally block, so the set's total stays balanced
                // even when the send throws.
                m_FileIOConnectionSet.FileIOIncrementTotalActiveRequests(FileTaskRequest.ActionRequests.SourceClient);
                // Snapshot of the client, so a concurrent disconnect that nulls the property can't
                // change which client this call uses partway through.
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                // A missing RequestId is filled in on the caller's object, so the caller can match
                // the reply to the id actually sent.
                if (Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    string Log = "";
                    if (IsUdp)
                    {
                        Log = $"FileAction={Request.FileAction}, RequestId={Request.RequestId}" + "\r\n" + $"RequestOrder={Request.RequestOrder:n0}";
                    }
                    else
                    {
                        Log = $"FileAction={Request.FileAction}, RequestId={Request.RequestId}, SessionId={curFileIOClient.InnerChannel.SessionId}" + "\r\n" + $"RequestOrder={Request.RequestOrder:n0}";
                    }
                    if (Request.Buffer is object)
                    {
                        Log += $", Buffer.SequenceNumber={Request.Buffer.SequenceNumber:n0}";
                    }
                    else if (Request.FileBuffers is object && Request.FileBuffers.Count > 0)
                    {
                        if (Request.FileBuffers.Count == 1)
                        {
                            Log += $", Buffer.SequenceNumber={Request.FileBuffers[0].SequenceNumber:n0}";
                        }
                        else
                        {
                            // Example: a request with buffers numbered 5 through 9 logs
                            // "Buffer.SequenceNumber=5 thru 9"; a single buffer logs just its
                            // number.
                            Log += $", Buffer.SequenceNumber={Request.FileBuffers[0].SequenceNumber:n0} thru {Request.FileBuffers[Request.FileBuffers.Count - 1].SequenceNumber:n0}";
                        }
                    }
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(Log, true, true);
                }
                if (FileIOConnected == false)
                {
                    // was the connection intentionally dropped?
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                // For all UDP transmissions, or low bandwidth or step system limits...
                if (!object.ReferenceEquals(m_ConnectorSet.LocalServiceItem, m_Connector))
                {
                    if ((m_ConnectorSet.SystemLimitBytesPerMS > 0.0) || (m_Connector.LimitBytesPerMS > 0.0) || Request.PeakBandwidth > 0)
                    {
                        m_ConnectorSet.ThrottleSend((int)SerializeHelper.SerializedSize(Request), m_Connector, Request.PeakBandwidth, Request.JobId);
                    }
                }
                if (IsUdp)
                {
                    throw new ApplicationException("UDP is not supported. ");
                }
                {
                    using (new OperationContextScope(curFileIOClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                        // A response sets TaskId. Otherwise a pull response sets TaskIdR. If both
                        // flags are set, only TaskId is sent.
                        if ((Request.Flags & FileTaskRequest.RequestFlags.IsResponse) != 0)
                        {
                            MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", Request.OriginFileTaskId);
                        }
                        else if ((Request.Flags2 & FileTaskRequest.RequestFlags2.IsPullResponse) != 0)
                        {
                            MELRADEXMsgHeader<Guid>.SetCurrent("TaskIdR", Request.OriginFileTaskId);
                        }
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "FileIORequestWithReply");
                        curFileIOClient.FileIORequestWithReply(Request);
                    }
                }
                // Updated only after the call returns without an exception, so a failed send
                // leaves the previous time in place.
                this.LastMessageTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Unknown, default, ex);
                TransactionException = ex;
            }
            finally
            {
                m_FileIOConnectionSet.FileIODecrementTotalActiveRequests();
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }

            return TransactionException;
        }
        #region direct calls on FileIOClient to get results returned via callback
        /// <summary>
        /// Sends the browse request only; the answer comes back through the BrowseResponseReceived
        /// callback. ProcessFileIOCallback_BrowseResponseReceived finds the waiting
        /// AsyncRequestItem by the RequestId set here. Failures are logged and rethrown.
        /// </summary>
        internal void FileIOBrowse(BrowseRequest Request)
        {
            int SPI_ENTER = 0;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOBrowse", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {

                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "BrowseWithReply");
                    curFileIOClient.BrowseWithReply(Request);
                }

            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }

        /// <summary>
        /// Error data returned by the service is turned into an SPIException and thrown from inside
        /// the try, so it is logged like a transport failure. LastMessageTime moves only if the
        /// link still counts as connected after the call.
        /// </summary>
        internal void FileIOSetCredentials(JalmeDor.MELRADEXCredentials Credentials)
        {
            int SPI_ENTER = 0;
            SPIException fioEx = null;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOSetCredentials", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Credentials.JobId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "SetCredentials");
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    MELRADEXExceptionData Response = curFileIOClient.SetCredentials(Credentials);
                    if (Response is object)
                    {
                        fioEx = Response.CreateMELRADEXException(SPIBaseSource.cSPI);
                    }
                }
                if (fioEx is object)
                {
                    throw fioEx;
                }
                if (FileIOConnected)
                {
                    // The FileIO connection has successfully made communications
                    this.LastMessageTime = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }
        #endregion direct calls on FileIOClient to get results via callback
        #endregion SendRequest

        #region ResponseReceived
        /// <summary>
        /// Indicates that a request has been received at the remote contact (if ok) or denied access locally (if not ok)
        /// </summary>
        private void m_FileSvcClient_BrowseCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O Browse", null);
                return true;
            });
        }

        /// <summary>
        /// Indicates that a request has been received at the remote contact (if ok) or denied access locally (if not ok)
        /// </summary>
        private void m_FileSvcClient_ExecuteRequestCompleted(object sender, ExecuteRequestCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                try
                {
                    // Reading e.Result throws when the operation failed or was cancelled. The
                    // empty catch drops that case, and then no completion is reported for it.
                    m_Communicator.ProcessRequestCompletionEvent(sender, e, "Trace Request", e.Result);
                }
                catch (Exception)
                {
                }
                return true;
            });
        }

        private void m_FileSvcClient_FileIOResponseViaServiceCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O Response via Service", null);
                return true;
            });
        }

        private void m_FileSvcClient_GetCopyProgressCompleted(object sender, GetCopyProgressCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O GetCopyProgress", null);
                return true;
            });
        }

        private void m_FileSvcClient_GetServiceStatusCompleted(object sender, GetServiceStatusCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                try
                {
                    m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O Status Request", null);
                }
                catch (Exception)
                {
                }
                return true;
            });
        }

        /// <summary>
        /// Runs the lookup on a task so the duplex callback returns without waiting for the request
        /// list lock.
        /// </summary>
        internal void m_FileIOCallback_BrowseResponseReceived(JalmeDor.BrowseRequest BrowseRequest)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessFileIOCallback_BrowseResponseReceived(BrowseRequest);
                return true;
            });
        }
        internal void ProcessFileIOCallback_BrowseResponseReceived(BrowseRequest BrowseRequest)
        {
            int SPI_ENTER = 0;
            // Records whether log lines were being buffered on entry. If so, they are flushed on
            // exit; if not, buffering is turned off in case the processing started it.
            bool ResetBufferedLinesMax = SPIBaseSource.cSPI.cSPILog.BufferedLinesMax > 0;
            string LogTaskId = SPIBaseSource.cSPI.LogTaskId;
            try
            {
                this.m_ConnectorSet.TraceToAgent();
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".ProcessFileIOCallback_BrowseResponseReceived", SPIBase.EnterExitTraceLevels.Entry);
                // The lookup and the completion run under the shared list lock, so the entry can't
                // be removed between being found and being signalled.
                lock (AsyncRequestItem.s_LockLists)
                {
                    var ReqItem = AsyncRequestItem.FindByKey(BrowseRequest.RequestId);
                    if (ReqItem is object)
                    {
                        // The response is stored before the event is set, so a waiter woken by Set
                        // always finds BrowseRequest filled in.
                        ReqItem.BrowseRequest = BrowseRequest;
                        ReqItem.CompletionEvent.Set();
                    }
                    else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        // This will happen if the server processing the request has removed the callback from its internal list, but the request got processed very close to the timeout
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Request returned that is not in our async list. \r\n" + BrowseRequest.ToString(), true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
                if (ResetBufferedLinesMax)
                {
                    SPIBaseSource.cSPI.cSPILog.FlushBufferedLines();
                }
                else
                {
                    SPIBaseSource.cSPI.cSPILog.BufferedLinesMax = 0;
                }
                SPIBaseSource.cSPI.LogTaskId = LogTaskId;
            }
        }

        // Process network callback
        private void m_FileIOCallback_ConnectionStatusChange(JalmeDor.ConnectionStatus ConnectionStatus)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessFileIOCallback_ConnectionStatusChange(ConnectionStatus);
                return true;
            });
        }
        private void ProcessFileIOCallback_ConnectionStatusChange(ConnectionStatus ConnectionStatus)
        {
            int SPI_ENTER = 0;
            try
            {
                this.m_ConnectorSet.TraceToAgent();
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessFileIOCallback_ConnectionStatusChange", SPIBase.EnterExitTraceLevels.Entry);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(ConnectionStatus.ToString(), true, true);

                // Every status callback sets DelayFileCopies again: the sa_BadPath bit turns it
                // on, and any status without that bit turns it off.
                if ((ConnectionStatus.ConnStatus & SPICommunicatorWCF.ConnectionStatusValues.sa_BadPath) != 0)
                {
                    m_Connector.DelayFileCopies = true;
                }
                else
                {
                    m_Connector.DelayFileCopies = false;
                }

                // A status with an empty RequestId answers no request, so it only updates
                // DelayFileCopies and logs.
                if (ConnectionStatus.RequestId != Guid.Empty)
                {
                    lock (AsyncRequestItem.s_LockLists)
                    {
                        var RequestItem = AsyncRequestItem.FindByKey(ConnectionStatus.RequestId);
                        if (RequestItem is object)
                        {
                            // Any error is attached before Set, so the waiter reads Ex from the
                            // same wake-up that ends its wait.
                            if (ConnectionStatus.exData is object)
                            {
                                RequestItem.Ex = ConnectionStatus.exData.CreateMELRADEXException(SPIBaseSource.cSPI);
                            }
                            RequestItem.CompletionEvent.Set();
                        }
                        else if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            // This will happen if the server processing the request has removed the callback from its internal list, but the request got processed very close to the timeout
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("Request returned that is not in our async list. " + "\r\n" + $"RequestId={ConnectionStatus.RequestId}", true, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }

        private void m_FileIOCallback_FileIOResponseReceived(FileTaskRequest Request)
        {
        }
        /// <summary>
        /// With no client at all it returns quietly, but with a client that isn't usable it throws
        /// NoOutboundConnection. The header setup, TaskId selection and throttling match
        /// FileIOSendRequest. Failures are logged and rethrown.
        /// </summary>
        public void FileIOReturnResponseViaServiceClient(FileTaskRequest Response)
        {
            try
            {
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (curFileIOClient is null)
                {
                    return;
                }
                if (Response.RequestId == Guid.Empty)
                {
                    Response.RequestId = Guid.NewGuid();
                }
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                if (!object.ReferenceEquals(m_ConnectorSet.LocalServiceItem, m_Connector))
                {
                    // For all UDP request accounting, or low bandwidth or step system limits...
                    if ((m_ConnectorSet.SystemLimitBytesPerMS > 0.0) || (m_Connector.LimitBytesPerMS > 0.0) || Response.PeakBandwidth > 0)
                    {
                        m_ConnectorSet.ThrottleSend((int)SerializeHelper.SerializedSize(Response), m_Connector, Response.PeakBandwidth, Response.JobId);
                    }
                }
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Response.JobId);
                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Response.RequestId);
                    if ((Response.Flags & FileTaskRequest.RequestFlags.IsResponse) != 0)
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", Response.OriginFileTaskId);
                    }
                    else if ((Response.Flags2 & FileTaskRequest.RequestFlags2.IsPullResponse) != 0)
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("TaskIdR", Response.OriginFileTaskId);
                    }
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "FileIOResponseViaServiceWithReply");
                    curFileIOClient.FileIOResponseViaServiceWithReply(Response);
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Unknown, default, ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
            }
        }

        // Indicates that a FileIO request has been received at the remote node (if ok) 
        // or denied access locally at the remote node (if not ok)
        private void m_FileSvcClient_FileIORequestCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O FileRequestCompleted", null);
                return true;
            });
        }

        // Indicates that the remote contact acknowledged the connection status request of this sender. Applies to acknowledgments from 
        // the Windows service or from remote TCP/IP connections (if ok) or denied access locally (if not ok)
        private void m_FileSvcClient_SendConnectionStatusCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                m_Communicator.ProcessRequestCompletionEvent(sender, e, "File I/O SendConnectionStatusCompleted", null);
                return true;
            });
        }

        private void m_FileSvcClient_ConnectToService2Completed(object sender, ConnectToServiceCompletedEventArgs e)
        {
            // Must be a task, not a thread, or we may exceed the ThreadPool max size, if this blocks while waiting Responses to complete.
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                try
                {
                    // e.Result throws on a failed or cancelled operation, and a null Result makes
                    // ExData throw. Both cases fall into the empty catch.
                    m_Communicator.ProcessRequestCompletionEvent(sender, e, "Connect to Service", e.Result.ExData);
                }
                catch (Exception)
                {
                }
                return true;
            });
        }

        private void m_FileIOCallback_PingCopyBlockTask(Guid TaskId)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                ProcessFileIOCallback_PingCopyBlockTask(TaskId);
                return true;
            });
        }
        /// <summary>
        /// Handles the service's ping for a copy block task by forwarding the TaskId to the
        /// connector set, which relates it to this item's connector.
        /// </summary>
        private void ProcessFileIOCallback_PingCopyBlockTask(Guid TaskId)
        {
            int SPI_ENTER = 0;
            try
            {
                this.m_ConnectorSet.TraceToAgent();
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".m_FileIOCallback_PingCopyBlockTask", SPIBase.EnterExitTraceLevels.Entry);
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"TaskId={TaskId}", true, true);
                m_ConnectorSet.SignalPingCopyBlockTask(m_Connector, TaskId);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }

        /// <summary>
        /// Sends the ping for a copy block task to the remote service. TaskId goes both in a header
        /// and as the argument. Failures are logged and rethrown.
        /// </summary>
        public void FileIOPingCopyBlockTask(Guid TaskId, Guid JobId)
        {
            int SPI_ENTER = 0;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".FileIOPingCopyBlockTask", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", JobId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "PingCopyBlockTask");
                    MELRADEXMsgHeader<Guid>.SetCurrent("TaskId", TaskId);
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    curFileIOClient.PingCopyBlockTask(TaskId);
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }

        /// <summary>
        /// Has no connected check, so a call with no client fails at InnerChannel and is logged and
        /// rethrown. The timer is read before the call, and it is handed with the reply to
        /// FileIOSaveServiceStatus so the connector can relate the status to when the request left.
        /// </summary>
        public IOServiceStatus GetIOServiceStatus()
        {
            IOServiceStatus IOServiceStatus = null;
            Int32 SPI_ENTER = 0;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + ".GetIOServiceStatus", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                double LastLocalTransactionTime = SPIStdBaseWLib.SPIBaseW.HighResTimer();
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "GetServiceStatus");
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    IOServiceStatus = curFileIOClient.GetServiceStatus(m_ConnectorSet.JobId, (int)SPIBaseSource.cSPI.SPIProgramId, SPIStdBaseWLib.MachineName.LocalMachine.ComputerName);
                }
                this.LastMessageTime = DateTime.UtcNow;
                m_Connector.FileIOSaveServiceStatus(IOServiceStatus, LastLocalTransactionTime);
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Unknown, default, ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }

            return IOServiceStatus;
        }

        /// <summary>
        /// Query copy progress from the service it is being copied on.
        /// </summary>
        /// <param name="CopyProgressRequest"></param>
        /// <returns>
        /// Array of FileActionStatus, or Nothing if nothing currently copying with the specified copy request id
        /// </returns>
        /// <remarks></remarks>
        public FileActionStatus[] GetCopyProgress(CopyProgressRequest CopyProgressRequest)
        {
            // Each call may be one page. A GetAgain flag on the first element asks for another
            // call with the same RequestId. The flag is cleared before the page is kept, so
            // callers never see it.
            FileActionStatus[] FileActionStatuses = null;
            try
            {
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (CopyProgressRequest.RequestId == Guid.Empty)
                {
                    CopyProgressRequest.RequestId = Guid.NewGuid();
                }
                bool GetMore = false;
                var StatusList = new List<FileActionStatus>();
                do
                {
                    GetMore = false;
                    using (new OperationContextScope(curFileIOClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", CopyProgressRequest.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "GetCopyProgress");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(CopyProgressRequest.ToString(), true, true);
                        FileActionStatus[] ReceivedFileActionStatuses = curFileIOClient.GetCopyProgress(CopyProgressRequest);
                        // A null or empty page adds nothing. If nothing is copying, the method
                        // returns an empty array, not null.
                        if (ReceivedFileActionStatuses is object && ReceivedFileActionStatuses.Length > 0)
                        {
                            if (((ReceivedFileActionStatuses[0].Flags & FileActionStatus.FileActionFlags.GetAgain) != 0))
                            {
                                // Example: page one has 50 entries with GetAgain on [0], page two
                                // has 20 without it, so the loop ends with 70 statuses.
                                GetMore = true;
                                ReceivedFileActionStatuses[0].Flags &= ~FileActionStatus.FileActionFlags.GetAgain;
                            }
                            StatusList.AddRange(ReceivedFileActionStatuses);
                        }
                    }
                }
                while (GetMore);
                FileActionStatuses = StatusList.ToArray();
            }
            catch (Exception ex)
            {
                SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Unknown, default, ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
            }

            return FileActionStatuses;
        }
        #endregion ResponseReceived

        #region TestConnection and TraceRequests
        // User wants test a node to get contact and validate connection.
        // Create a request class and invoke the communication services TestConnection handler.
        // 
        // Send the request to the Communications Service.
        public LandaRia.SPIException FileIOTraceRequest(JalmeDor.RequestTrace Request)
        {
            // Returns the service's error data as an SPIException and throws transport failures.
            // When the link isn't usable it sends nothing and returns null.
            SPIException returnEx = null;
            Int32 SPI_ENTER = 0;
            returnEx = null;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(this.ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (Request.RequestId == Guid.Empty)
                {
                    Request.RequestId = Guid.NewGuid();
                }
                if (FileIOConnected)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    using (new OperationContextScope(curFileIOClient.InnerChannel))
                    {
                        MELRADEXMsgHeader<Guid>.SetCurrent("JobId", Request.JobId);
                        MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", Request.RequestId);
                        MELRADEXMsgHeader<string>.SetCurrent("Action", "ExecuteRequest");
                        MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                        MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                        MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                        MELRADEXExceptionData Response = curFileIOClient.ExecuteRequest(Request);
                        if (Response is object)
                        {
                            returnEx = Response.CreateMELRADEXException(SPIBaseSource.cSPI);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }

            return returnEx;

        }

        internal LandaRia.SPIException FileIOTestOutboundConnection(Guid RequestId, string DestComputerName, Guid DestConfigId, SPIStdEnumLib.MFTEnums.TestConnection_Options Options)
        {
            // Every outcome is returned, never thrown: not connected gives NoOutboundConnection,
            // and service error data is converted. An exception from the call is wrapped as
            // InvalidSetting.
            LandaRia.SPIException returnEx = null;
            Int32 SPI_ENTER = 0;
            returnEx = null;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOTestOutboundConnection", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    returnEx = new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                    return returnEx;
                }
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"RequestId={RequestId}, DestComputerName={DestComputerName}, DestConfigId={DestConfigId}, Options={Options}", true, true);
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", RequestId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "TestOutboundConnection");
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    MELRADEXExceptionData Response = curFileIOClient.TestOutboundConnection(RequestId, m_ConnectorSet.JobDisplayId, DestComputerName, DestConfigId, (int)Options);
                    if (Response is object)
                    {
                        returnEx = Response.CreateMELRADEXException(SPIBaseSource.cSPI);

                        return returnEx;
                    }
                }
            }
            catch (Exception ex)
            {
                returnEx = new SPIException(SPIBaseSource.cSPI, ex, 0, "", SPIBase.EventSeverity.Error, SPIBase.EventCategory.InvalidSetting);
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }

            return returnEx;

        }

        /// <summary>
        /// Respond to a browse request
        /// </summary>
        /// <param name="BrowseResponse"></param>
        /// <remarks></remarks>
        internal void FileIOBrowseResponse(BrowseRequest BrowseResponse)
        {
            // Sends a browse answer straight back through BrowseResponseDirect, keeping the
            // RequestId of the request being answered. Failures are logged and rethrown.
            int SPI_ENTER = 0;
            try
            {
                SPI_ENTER = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIOBrowseResponse", SPIBase.EnterExitTraceLevels.Entry);
                m_IsBusy = true;
                MELRADEXFileIOProxy.FileIOServiceClient curFileIOClient = m_FileIOClient;
                if (FileIOConnected == false)
                {
                    string Msg = $"{SPIStdBaseWLib.MachineName.LocalMachine.ComputerName} does not have a connection with the Communications Agent I/O Service on '{m_Connector.DisplayTraceName}'. ";
                    throw new SPIException(SPIBaseSource.cSPI, true, null, 0, Msg, SPIBase.EventSeverity.Error, SPIBase.EventCategory.NoOutboundConnection);   // MFTSERV-42
                }
                using (new OperationContextScope(curFileIOClient.InnerChannel))
                {
                    MELRADEXMsgHeader<Guid>.SetCurrent("JobId", m_ConnectorSet.JobId);
                    MELRADEXMsgHeader<Guid>.SetCurrent("RequestId", BrowseResponse.RequestId);
                    MELRADEXMsgHeader<string>.SetCurrent("DestMachine", m_Connector.ComputerNameUpper);
                    MELRADEXMsgHeader<string>.SetCurrent("SourceMachine", SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper);
                    MELRADEXMsgHeader<Guid>.SetCurrent("SourceId", m_ConnectorSet.SourceId);
                    MELRADEXMsgHeader<string>.SetCurrent("Action", "BrowseResponse");
                    curFileIOClient.BrowseResponseDirect(BrowseResponse);
                }

            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
            }
        }
        #endregion TestConnection and TraceRequests

        #region IDisposable Support
        /// <summary>
        /// Read by FileIOClientState and FileIODisconnectFromService. Once it is set, the item
        /// reports Closed and disconnect returns at once.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    int SPI_ENTER = 0;
                    try
                    {
                        SPI_ENTER = SPIBaseSource.cSPI.SPIEnter($"{this.ModuleName}.Dispose", SPIBase.EnterExitTraceLevels.Entry);
                        this.LastMessageTime = SPIBase.DBDateSafeMax;
                        // The callback handlers come off first, then the state handlers before
                        // Abort. Abort raises Closing and Closed, and with this order those events
                        // no longer reach this item while it is being released.
                        m_FileIOCallback = null;
                        if (m_FileIOClient is object)
                        {
                            m_FileSvcClientICom = null;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg($"Releasing {this.DisplayName}, SessionId={m_FileIOClient.InnerChannel.SessionId}", true, true);
                            m_FileIOClient.Abort();
                            m_FileIOClient = null;
                        }

                    }
                    catch (Exception)
                    {
                        // If logging or Abort threw, the client is aborted again and both
                        // properties are nulled, so every handler is detached whichever step
                        // failed.
                        if (m_FileIOClient is object)
                        {
                            m_FileIOClient.Abort();
                            m_FileIOClient = null;
                            m_FileSvcClientICom = null;
                        }
                    }
                    finally
                    {
                        this.LastMessageTime = SPIBase.DBDateSafeMax;
                        SPIBaseSource.cSPI.SPIExit(SPI_ENTER);
                    }
                }


            }
            // Set outside the disposing branch, so Dispose(false) also marks the item disposed,
            // and later calls do nothing.
            this.disposedValue = true;
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(ByVal disposing As Boolean) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }
}
