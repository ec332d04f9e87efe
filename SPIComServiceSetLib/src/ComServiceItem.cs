using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using BraleLix;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPICryptoLib;
using SPIStdBaseWLib;
using VelvaTec;
using ZalveDor;
using static LandaRia.SPIBase;

namespace SPIComServiceSetLib
{
    /// <summary>
    /// The services of one remote computer as a program sees them: the status, file I/O and
    /// journal calls go through the computer's connector and its communicator. On the service
    /// side it also keeps the callback channels that the computer's clients opened here, by
    /// session, so replies can go back over them.
    /// </summary>
    public partial class ComServiceItem
    {
        /// <summary>A client's callback channel: its session, source id and context.</summary>
        private class CallbackItem
        {
            internal string SessionId;
            internal Guid SourceId;
            internal OperationContext Context;
            internal bool IsOpen => Context.Channel != null && Context.Channel.State == CommunicationState.Opened;
        }

        private readonly ComServiceSet m_ServiceSet;
        private readonly List<CallbackItem> m_Callbacks = new List<CallbackItem>();

        /// <summary>The connector this item calls through.</summary>
        public SPIConnector Connector { get; }

        internal ComServiceItem(ComServiceSet ServiceSet, SPIConnector Connector)
        {
            m_ServiceSet = ServiceSet;
            this.Connector = Connector;
            MachineName = new MachineName(Connector.ComputerName);
        }

        #region Properties
        public MachineName MachineName { get; }
        public string ComServerName => Connector.ComputerName;
        public string ComServerNameUpper => Connector.ComputerNameUpper;
        public Guid ComServerGuid => Connector.ComServerGuid;
        public string AccessName => Connector.AccessName;
        public bool OnLocalMachine => Connector.OnLocalMachine;
        public bool ClientCreatesConnection => Connector.ClientCreatesConnection;
        public bool AttemptDirectConnect { get => Connector.AttemptDirectConnect; set => Connector.AttemptDirectConnect = value; }
        public bool UseDirectConnection => Connector.UseDirectConnection;
        public bool FileIOConnected => Connector.FileIOConnected;
        public bool StatusConnected => Connector.StatusConnected;
        public bool JrnlConnected => Connector.JrnlConnected;
        public double LimitPercentOfNet => Connector.LimitPercentOfNet;
        public string FileSvcDLLVersion => Connector.FileSvcDLLVersion;
        public string OSVersionString => Connector.OSVersionString;
        public double Latency { get => Connector.Latency; set => Connector.Latency = value; }
        /// <summary>Latency of each computer's connection, by upper-case name, shared by the whole set.</summary>
        public Dictionary<string, float> ConnectionsLatency => m_ServiceSet.ConnectionsLatency;
        public int ResolvedTimeoutSeconds => Connector.ResolvedTimeoutSeconds;
        public string DisplayTraceName => Connector.DisplayTraceName;
        public ComputerConfig ComputerConfig => Connector.ComputerConfig;
        public int AgentVersion => Connector.AgentVersion;
        /// <summary>The program that connected from this computer.</summary>
        public SPIProgramIds ClientType { get; set; }

        /// <summary>The computer's name, with the name it is reached by when that differs and is asked for.</summary>
        public string DisplayName(bool IncludeAccessName)
        {
            if (IncludeAccessName && (AccessName ?? "").Length > 0 && !string.Equals(AccessName, ComServerName, StringComparison.OrdinalIgnoreCase))
                return string.Format("{0} ({1})", ComServerName, AccessName);
            return ComServerName;
        }

        public void SetAgentVersion(int AgentVersion)
        {
            Connector.AgentVersion = AgentVersion;
        }

        /// <summary>
        /// Encrypts a credential with the computer's public certificate, marked "*7"; returned
        /// unchanged when empty, already marked, or when the computer sent no certificate.
        /// </summary>
        public string ProcessValue(string Item)
        {
            if (string.IsNullOrEmpty(Item) || Item.StartsWith("*7") || string.IsNullOrEmpty(Connector.PublicCert))
                return Item;
            using (var Crypto = new SPICrypto.Asymmetric())
                return "*7" + Crypto.Encrypt(new SPICrypto.Data { Text = Item }, Connector.PublicCert).Base64;
        }
        #endregion

        #region Connections
        public bool StatusConnectToService(ref SPIException ExConnect)
        {
            return StatusConnectToService(Guid.Empty, ref ExConnect);
        }

        public bool StatusConnectToService(Guid AgentConfigId, ref SPIException ExConnect, bool AutoPubSubscribe = true)
        {
            ExConnect = Connector.StatusConnectToService(AgentConfigId, true, AutoPubSubscribe).MELRADEXEx;
            return ExConnect == null;
        }

        public bool JrnlConnectToService(ref SPIException ExConnect)
        {
            return Connector.JrnlConnectToService(ref ExConnect);
        }

        public bool JrnlConnectToService(Guid AgentConfigId, ref SPIException ExConnect)
        {
            return Connector.JrnlConnectToService(AgentConfigId, ref ExConnect);
        }

        public bool FileIOConnectToService(ref SPIException ExConnect)
        {
            ExConnect = Connector.FileIOConnectToService(Guid.Empty, m_ServiceSet.JobId, m_ServiceSet.JobDisplayId).MELRADEXEx;
            return ExConnect == null;
        }

        public bool FileIOConnectToService(Guid AgentConfigId, ref SPIException ExConnect)
        {
            ExConnect = Connector.FileIOConnectToService(AgentConfigId, m_ServiceSet.JobId, m_ServiceSet.JobDisplayId).MELRADEXEx;
            return ExConnect == null;
        }

        public bool FileIOConnectToService(Guid AgentConfigId, ref SPIException ExConnect, Guid JobId, string JobDisplayId, bool RetryTimeouts)
        {
            ExConnect = Connector.FileIOConnectToService(AgentConfigId, JobId, JobDisplayId, RetryTimeouts).MELRADEXEx;
            return ExConnect == null;
        }

        /// <summary>Connects to the computer's status service; a failure comes back in TestEx.</summary>
        public void EstablishStatusChannel(out SPIException TestEx)
        {
            TestEx = null;
            StatusConnectToService(ref TestEx);
        }

        // Test connections through one listening configuration (DestConfigId) of the computer;
        // RemoteEndPoint is the connection used.
        public void StatusTestConnection(Guid DestConfigId, ref SPIException ResultException, ref OutboundConnection RemoteEndPoint)
        {
            SPIConnector.ConnectToServiceResponse R = Connector.StatusTestConnection(DestConfigId);
            ResultException = R.MELRADEXEx;
            RemoteEndPoint = R.DestConnection;
        }

        public void JrnlTestConnection(Guid DestConfigId, ref SPIException ResultException, ref OutboundConnection RemoteEndPoint)
        {
            SPIConnector.ConnectToServiceResponse R = Connector.JrnlTestConnection(DestConfigId);
            ResultException = R.MELRADEXEx;
            RemoteEndPoint = R.DestConnection;
        }

        public void FileIOTestConnection(Guid DestConfigId, ref SPIException ResultException, ref OutboundConnection RemoteEndPoint, Guid JobId, string JobDisplayId)
        {
            SPIConnector.ConnectToServiceResponse R = Connector.FileIOConnectToService(DestConfigId, JobId, JobDisplayId, true, true);
            ResultException = R.MELRADEXEx;
            RemoteEndPoint = R.DestConnection;
        }

        /// <summary>Drops this computer's connections; AllowRecovery lets them reconnect later.</summary>
        public void DropConnections(bool LeaveRegistered = false, bool AlreadyDropped = false, bool AllowRecovery = false, string LogTaskId = "")
        {
            Connector.DropConnection(AlreadyDropped, AllowRecovery);
        }
        #endregion

        #region Status
        public void StatusSendCommand(CommandRequest CommandRequest) { Connector.StatusSendCommand(CommandRequest); }
        public Task<bool> StatusSendCommandAsync(CommandRequest CommandRequest) { return Connector.StatusSendCommandAsync(CommandRequest); }
        public void StatusSubscribe(SubscribeRequest SubscribeRequest) { Connector.StatusSubscribe(SubscribeRequest); }
        public void StatusMergeConfig(string ConnectionDB, string JobDisplayId, int Options = 0) { Connector.StatusMergeConfig(ConnectionDB, JobDisplayId, Options); }
        public StatusServiceStatus StatusGetServiceStatus(StatusServiceStatus.Status_Flags ClientFlags = StatusServiceStatus.Status_Flags.None) { return Connector.StatusGetServiceStatus(ClientFlags); }
        public SPIException StatusTraceRequest(RequestTrace Request) { return Connector.StatusTraceRequest(Request); }
        /// <summary>Asks this computer's status service to restart its services; null when the request was sent.</summary>
        public SPIException RestartServices() { return Connector.StatusRestartServices(); }
        #endregion

        #region Journal and file I/O
        public SPIException JrnlTraceRequest(RequestTrace Request) { return Connector.JrnlTraceRequest(Request); }
        public IOServiceStatus GetIOServiceStatus() { return Connector.GetIOServiceStatus(); }

        public FileTaskRequest FileIOFileTaskRequest(FileTaskRequest Request, bool ResponseExpected = true, bool AllowAsync = true, int TimeOut = int.MaxValue)
        {
            return Connector.FileIOFileTaskRequest(Request, ResponseExpected, AllowAsync, TimeOut);
        }

        public FileTaskRequest FileIOFileTaskRequest(FileTaskRequest Request, bool ResponseExpected, int TimeOut)
        {
            return Connector.FileIOFileTaskRequest(Request, ResponseExpected, true, TimeOut);
        }

        /// <summary>
        /// Asks this computer's file I/O service about a server (a ServerInfo request, 20 s);
        /// a failure comes back in Ex with an empty ServerInfo.
        /// </summary>
        public ServerInfo GetServerInfo(string ServerName, string AgentReg1, string AgentReg2, SPIStdEnumLib.SPIEnums.TokenPrivileges RequiredPrivileges, ref SPIException Ex)
        {
            var Request = new FileTaskRequest(0)
            {
                FileAction = FileTaskRequest.ActionRequests.ServerInfo,
                ComServerName = ComServerName,
                ComServiceAccessName = AccessName,
                AgentReg1 = AgentReg1,
                AgentReg2 = AgentReg2,
                JobId = m_ServiceSet.JobId,
                JobDisplayId = m_ServiceSet.JobDisplayId,
                ServerInfo = new ServerInfo { ServerName = ServerName, RequiredPrivileges = RequiredPrivileges }
            };
            Request = FileIOFileTaskRequest(Request, true, true, 20000);
            Ex = Request.ex;
            return Request.ex != null ? new ServerInfo() : Request.ServerInfo;
        }

        /// <summary>
        /// Asks this computer's file I/O service to parse a path (a PathInfo request, 20 s); the
        /// flags follow MELRADEXPathInfo's constructor. A failure comes back in Ex with null.
        /// RequiredPrivileges has no place in the request (every caller asks for none).
        /// </summary>
        public MELRADEXPathInfo GetFilePathInfo(string FilePath, bool ExpandVariables, bool SetServerName, bool SetUNCPath, int RootPathLength, int NetType, string ServerName, SPIStdEnumLib.SPIEnums.TokenPrivileges RequiredPrivileges, string AgentReg1, string AgentReg2, ref SPIException Ex)
        {
            var Flags = MELRADEXPathRequest.MELRADEX_PathParts_Flags.None;
            if (ExpandVariables) Flags |= MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_Expand;
            if (SetServerName) Flags |= MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_SetServer;
            if (SetUNCPath) Flags |= MELRADEXPathRequest.MELRADEX_PathParts_Flags.MELRADEX_PathParts_Flag_MakeUNC;
            var Request = new FileTaskRequest(0)
            {
                FileAction = FileTaskRequest.ActionRequests.PathInfo,
                ComServerName = ComServerName,
                ComServiceAccessName = AccessName,
                AgentReg1 = AgentReg1,
                AgentReg2 = AgentReg2,
                JobId = m_ServiceSet.JobId,
                JobDisplayId = m_ServiceSet.JobDisplayId,
                PathRequest = new MELRADEXPathRequest { FilePath = FilePath, Flags = Flags, RootPathLength = RootPathLength, NetType = NetType, ServerName = ServerName }
            };
            Request = FileIOFileTaskRequest(Request, true, true, 20000);
            Ex = Request.ex;
            return Request.ex != null ? null : Request.PathRequest?.FilePathInfo;
        }

        /// <summary>Browses on this computer; the reply replaces the request.</summary>
        public void FileIOBrowse(ref BrowseRequest Request) { Request = Connector.FileIOBrowse(Request); }

        /// <summary>Asks this computer's file I/O service to test its outbound connection to another computer.</summary>
        public SPIException FileIOTestOutboundConnection(string DestComputerName, Guid DestConfigId, SPIStdEnumLib.MFTEnums.TestConnection_Options Options)
        {
            return Connector.FileIOTestOutboundConnection(DestComputerName, DestConfigId, Options);
        }

        /// <summary>
        /// Returns a response to this computer: over a callback channel its client left here
        /// (the request's source first), else over the connector.
        /// </summary>
        public void FileIOResponse(FileTaskRequest Response)
        {
            CallbackItem Callback = OpenCallback(Response.SourceId);
            if (Callback != null)
                Callback.Context.GetCallbackChannel<IFileIOCallback>().FileIOResponse(Response);
            else
                Connector.FileIOResponse(Response);
        }

        /// <summary>Returns a browse reply over the callback channel of the browsing client.</summary>
        public void FileIOBrowseResponse(BrowseRequest BrowseRequest)
        {
            CallbackItem Callback = OpenCallback(BrowseRequest.SourceId);
            if (Callback == null)
                throw new SPIException(m_ServiceSet.cSPI, null, 0, string.Format("{0} has no callback channel for the browse reply. ", ComServerName), EventSeverity.Error, EventCategory.CommunicationClient);
            Callback.Context.GetCallbackChannel<IFileIOCallback>().BrowseResponse(BrowseRequest);
        }
        #endregion

        #region Callback channels (service side)
        private CallbackItem OpenCallback(Guid SourceId)
        {
            lock (m_Callbacks)
                return m_Callbacks.LastOrDefault(c => c.IsOpen && (SourceId == Guid.Empty || c.SourceId == SourceId))
                    ?? m_Callbacks.LastOrDefault(c => c.IsOpen);
        }

        /// <summary>
        /// Keeps the callback channel of a client that connected; a client without a source id
        /// gets one.
        /// </summary>
        public void SaveOperationContext(OperationContext Context, ref Guid SourceId, int ClientVersion, SPIProgramIds ProgramId)
        {
            if (SourceId == Guid.Empty) SourceId = Guid.NewGuid();
            ClientType = ProgramId;
            lock (m_Callbacks)
            {
                m_Callbacks.RemoveAll(c => c.SessionId == Context.SessionId);
                m_Callbacks.Add(new CallbackItem { SessionId = Context.SessionId, SourceId = SourceId, Context = Context });
            }
        }

        public Guid SourceIdFromSessionId(string SessionId)
        {
            lock (m_Callbacks)
                return m_Callbacks.Where(c => c.SessionId == SessionId).Select(c => c.SourceId).FirstOrDefault();
        }

        public bool FileIOAnyCallbackConnections(Guid SourceId)
        {
            lock (m_Callbacks) return m_Callbacks.Any(c => c.SourceId == SourceId && c.IsOpen);
        }

        public bool AnyCallbackConnectionsToAgent()
        {
            lock (m_Callbacks) return m_Callbacks.Any(c => c.IsOpen);
        }

        /// <summary>True when a file I/O connection to or from this computer is open.</summary>
        public bool FileIOAnyConnectionFullyOpen()
        {
            return FileIOConnected || AnyCallbackConnectionsToAgent();
        }

        public void FileIODropCallbacksForSourceId(Guid SourceId)
        {
            lock (m_Callbacks) m_Callbacks.RemoveAll(c => c.SourceId == SourceId);
        }

        public void FileIODropCallbackSession(string SessionId)
        {
            lock (m_Callbacks) m_Callbacks.RemoveAll(c => c.SessionId == SessionId);
        }
        #endregion

        public override string ToString()
        {
            return DisplayTraceName;
        }
    }
}
