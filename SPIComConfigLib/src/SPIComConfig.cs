using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;

namespace SPIComConfigLib
{
    /// <summary>
    /// The communication configuration database: the computers, their services, listening
    /// configurations and connections (DBAgentConfig), kept as an XML file at ConfigPath. It
    /// builds the ComputerConfig/ServiceConfig views callers use and the WCF bindings for
    /// net.tcp, named pipes and UDP with their encryption types.
    /// </summary>
    public class SPIComConfig
    {
        private const string ModuleName = "SPIComConfig";
        /// <summary>Default TCP port of the services.</summary>
        public const int DefaultPort = 8022;

        private readonly SPIBase cSPI;
        /// <summary>The SPIBase this configuration traces through.</summary>
        public SPIBase Spi => cSPI;
        private readonly object m_Lock = new object();
        private readonly Dictionary<string, ComputerConfig> m_ComputerConfigs = new Dictionary<string, ComputerConfig>(StringComparer.OrdinalIgnoreCase);
        private List<ServiceConfig> m_ServiceConfigList;
        internal DBAgentConfig DB { get; private set; } = new DBAgentConfig();

        public string ServiceName_FileIOService => "FileIOService";
        public string ServiceName_UdpFileIOService => "UdpFileIOService";
        public string ServiceName_JrnlService => "SPIFileJrnl";
        public string ServiceName_StatusService => "SPIStatus";
        public string ServiceName_HubService => "MFTHub";
        /// <summary>Name of the configuration element of the communication server.</summary>
        public string ComServerConfigName => "ComServer";

        /// <summary>How a server's certificate is looked up (the X509FindType values stored as CertFindType).</summary>
        public enum CertMatchWhere { SubjectName = System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName }

        public int DefaultTCPPort => DefaultPort;
        public string PortDescription => string.Format("Default TCP port is {0}.", DefaultTCPPort);
        public int DefaultMaxBuffSize => 4 * 1024 * 1024;
        public int DefaultIOMaxBuffSize => 16 * 1024 * 1024;
        /// <summary>Schema version written to the source database rows.</summary>
        public int DBSchemaVersion => 93;

        public SPIBase.ProductIds ProductId { get; set; }
        /// <summary>The program's category, read when asked: SPIBase throws for ids outside its list.</summary>
        public SPIBase.ProductCategories ProductCategory => cSPI.ProductCategory;
        /// <summary>The XML file of the configuration database.</summary>
        public string ConfigPath { get; set; }

        public SPIComConfig(SPIBase clsSPI, SPIBase.ProductIds ProductId = SPIBase.ProductIds.None)
        {
            cSPI = clsSPI;
            this.ProductId = ProductId != SPIBase.ProductIds.None ? ProductId : clsSPI.SPI_ProductId;
            ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPI", "SPIComConfig.xml");
        }

        /// <summary>True when the dataset has changes not yet written.</summary>
        public bool DBHasChanges { get { lock (m_Lock) return DB.HasChanges(); } }
        public bool AnyChangesPending => DBHasChanges;

        /// <summary>Names of this computer's network adapters (up, not loopback or tunnel).</summary>
        public List<string> AllAdapters =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).Select(n => n.Name).ToList();

        /// <summary>Loads the configuration file.</summary>
        public void InitServiceConfig()
        {
            InitServiceConfig2(false, false);
        }

        /// <summary>
        /// Loads the configuration file when it exists, else starts empty. With CreateIfMissing
        /// a missing file is written at once; with LocalOnly only this computer's entry is made.
        /// </summary>
        public void InitServiceConfig2(bool CreateIfMissing, bool LocalOnly)
        {
            int RoutineIdx = cSPI.SPIEnter(ModuleName + ".InitServiceConfig2");
            try
            {
                lock (m_Lock)
                {
                    var NewDB = new DBAgentConfig();
                    if (File.Exists(ConfigPath))
                    {
                        NewDB.ReadXml(ConfigPath);
                        NewDB.AcceptChanges();
                    }
                    SetDataset(NewDB);
                }
                FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "", MFTEnums.AgentConfig_Flags.IsLocalAgent);
                if (CreateIfMissing && !File.Exists(ConfigPath)) WriteXMLDatabase();
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>Writes the dataset to ConfigPath and accepts its changes.</summary>
        public void WriteXMLDatabase()
        {
            int RoutineIdx = cSPI.SPIEnter(ModuleName + ".WriteXMLDatabase");
            try
            {
                lock (m_Lock)
                {
                    string Folder = Path.GetDirectoryName(ConfigPath);
                    if (Folder.Length > 0) Directory.CreateDirectory(Folder);
                    DB.AcceptChanges();
                    DB.WriteXml(ConfigPath, XmlWriteMode.IgnoreSchema);
                }
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>Deletes the configuration file and empties the dataset.</summary>
        public void DeleteXMLDatabase(SPIBase clsSPI)
        {
            lock (m_Lock)
            {
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                SetDataset(new DBAgentConfig());
            }
        }

        /// <summary>Drops the changes made since the last write or load.</summary>
        public void DiscardChanges()
        {
            lock (m_Lock)
            {
                DB.RejectChanges();
                ResetViews();
            }
        }

        /// <summary>The service configurations, one per computer.</summary>
        public List<ServiceConfig> ServiceConfigList()
        {
            lock (m_Lock)
            {
                if (m_ServiceConfigList == null)
                {
                    m_ServiceConfigList = (from s in DB.ServiceConfigs where s.RowState != DataRowState.Deleted select new ServiceConfig(this, s, "")).ToList();
                }
                return m_ServiceConfigList;
            }
        }

        /// <summary>A copy of the configuration dataset.</summary>
        public DBAgentConfig CloneConfigDataset()
        {
            lock (m_Lock)
            {
                var Copy = new DBAgentConfig();
                Copy.Merge(DB);
                return Copy;
            }
        }

        /// <summary>Replaces the whole dataset (the hub's build of it).</summary>
        public void ReplaceDataset(DBAgentConfig NewDB)
        {
            lock (m_Lock)
            {
                var Copy = new DBAgentConfig();
                Copy.Merge(NewDB);
                SetDataset(Copy);
            }
        }

        /// <summary>Merges a received dataset into this one; rows with the same key are replaced.</summary>
        public void UpdateConfiguration(DBAgentConfig NewDB, ref List<string> ErrorList)
        {
            lock (m_Lock)
            {
                try
                {
                    DB.Merge(NewDB, false, MissingSchemaAction.Ignore);
                    ResetViews();
                }
                catch (Exception Ex)
                {
                    if (ErrorList == null) ErrorList = new List<string>();
                    ErrorList.Add(Ex.Message);
                }
            }
        }

        /// <summary>Merges a configuration a client sent and writes it.</summary>
        public void MergeConfiguration(DBAgentConfig NewDB, string ClientMachine)
        {
            List<string> ErrorList = null;
            ValidateConfigDB(NewDB);
            UpdateConfiguration(NewDB, ref ErrorList);
            if (ErrorList != null)
            {
                throw new SPIException(cSPI, null, 0, string.Format("The configuration from {0} could not be merged: {1}", ClientMachine, string.Join("; ", ErrorList)), SPIBase.EventSeverity.Error, SPIBase.EventCategory.Config);
            }
            WriteXMLDatabase();
        }

        /// <summary>Checks a received dataset: every agent configuration and connection names a known service configuration.</summary>
        public void ValidateConfigDB(DBAgentConfig CheckDB)
        {
            foreach (DBAgentConfig.AgentConfigsRow AC in CheckDB.AgentConfigs)
            {
                if (AC.RowState != DataRowState.Deleted && CheckDB.ServiceConfigs.FindByServiceConfigId(AC.ServiceConfigId) == null)
                    throw new SPIException(cSPI, null, 0, "The configuration holds a listening configuration of an unknown computer. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Config);
            }
            foreach (DBAgentConfig.AgentConnectionsRow AC in CheckDB.AgentConnections)
            {
                if (AC.RowState != DataRowState.Deleted && CheckDB.ServiceConfigs.FindByServiceConfigId(AC.DestServiceConfigId) == null)
                    throw new SPIException(cSPI, null, 0, "The configuration holds a connection to an unknown computer. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Config);
            }
        }

        /// <summary>The configuration of the given computers (all when Machines is empty) as XML, for sending to an agent.</summary>
        public string CloneDBtoXML(string AgentReg1, string AgentReg2, HashSet<string> Machines)
        {
            DBAgentConfig Copy = CloneConfigDataset();
            if (Machines != null && Machines.Count > 0)
            {
                foreach (var S in Copy.ServiceConfigs.ToList())
                {
                    if (Machines.Contains(S.ComputerName)) continue;
                    foreach (var A in Copy.AgentConfigs.Where(a => a.ServiceConfigId == S.ServiceConfigId).ToList()) A.Delete();
                }
                Copy.AcceptChanges();
            }
            using (var Writer = new StringWriter())
            {
                Copy.WriteXml(Writer, XmlWriteMode.IgnoreSchema);
                return Writer.ToString();
            }
        }

        /// <summary>Throws when a computer's configuration names a sending IP address and the request came from another.</summary>
        public void ValidateSendersIPAddress(string RemoteMachineName, string RemoteIPAddress)
        {
            DBAgentConfig.ServiceConfigsRow Row;
            lock (m_Lock) Row = FindServiceConfigsRow(RemoteMachineName);
            string Allowed = Row?.SendIPAddress ?? "";
            if (Allowed.Length == 0 || (RemoteIPAddress ?? "").Length == 0) return;
            if (!IPAddress.TryParse(Allowed, out IPAddress A) || !IPAddress.TryParse(RemoteIPAddress, out IPAddress R) || A.Equals(R)) return;
            throw new SPIException(cSPI, null, 0, string.Format("Requests from {0} must come from {1}, not {2}. ", RemoteMachineName, Allowed, RemoteIPAddress), SPIBase.EventSeverity.Error, SPIBase.EventCategory.Communications);
        }

        /// <summary>The view of a computer's configuration and outbound connections, made on first use.</summary>
        public ComputerConfig FindOrCreateComputerConfig(string ComputerName)
        {
            lock (m_Lock)
            {
                if (!m_ComputerConfigs.TryGetValue(ComputerName, out ComputerConfig CC))
                {
                    CC = new ComputerConfig { ComputerName = ComputerName };
                    m_ComputerConfigs.Add(ComputerName, CC);
                }
                FillComputerConfig(CC);
                return CC;
            }
        }

        /// <summary>
        /// The service configuration of a computer; a new one is added with one listening
        /// configuration from the given access name (the computer name when empty), binding,
        /// encryption and port (0 = default port).
        /// </summary>
        public ServiceConfig FindOrCreateServiceConfig(string ComputerName, string AccessName, MFTEnums.AgentConfig_Flags ConfigFlags = MFTEnums.AgentConfig_Flags.None,
            MFTEnums.BindingTypes BindingType = MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes EncryptionType = MFTEnums.EncryptionTypes.Unknown, int PortNumber = 0,
            MFTEnums.Server_ServiceConfigsFlags lFlags = MFTEnums.Server_ServiceConfigsFlags.None)
        {
            lock (m_Lock)
            {
                var Row = FindServiceConfigsRow(ComputerName);
                if (Row == null)
                {
                    Row = DB.ServiceConfigs.NewServiceConfigsRow();
                    Row.ServiceConfigId = Guid.NewGuid();
                    Row.ComputerName = ComputerName;
                    Row.Flags = (int)lFlags;
                    Row.AlterDate = DateTime.UtcNow;
                    Row.AlterUser = "system";
                    Row.SendIPAddress = "";
                    Row.SystemLimitPercentOfNet = 1;
                    DB.ServiceConfigs.AddServiceConfigsRow(Row);
                    AddAgentConfigRow(Row.ServiceConfigId, (AccessName ?? "").Length > 0 ? AccessName : ComputerName, BindingType, EncryptionType, PortNumber, (int)ConfigFlags);
                }
                return new ServiceConfig(this, Row, AccessName);
            }
        }

        /// <summary>FindOrCreateServiceConfig by name with the default connection; a deployment path is not kept.</summary>
        public ServiceConfig FindOrCreateServiceConfig2(string ComputerName, bool CreateIfMissing, string lDeploymentPath = "", MFTEnums.AgentConfig_Flags lFlags = MFTEnums.AgentConfig_Flags.None)
        {
            return FindOrCreateServiceConfig(ComputerName, "", lFlags);
        }

        /// <summary>Adds a listening configuration to a computer unless one with the same access name, binding and port exists.</summary>
        public void AddConnection(string ComputerName, string AccessName, MFTEnums.AgentConfig_Flags ConfigFlags, MFTEnums.BindingTypes BindingType, MFTEnums.EncryptionTypes EncryptionType, int PortNumber)
        {
            lock (m_Lock)
            {
                ServiceConfig SC = FindOrCreateServiceConfig(ComputerName, AccessName, ConfigFlags, BindingType, EncryptionType, PortNumber);
                bool Exists = DB.AgentConfigs.Any(a => a.RowState != DataRowState.Deleted && a.ServiceConfigId == SC.ServiceConfigId
                    && string.Equals(a.AccessName, AccessName, StringComparison.OrdinalIgnoreCase) && a.BindingType == (int)BindingType && a.PortNumber == PortNumber);
                if (!Exists) AddAgentConfigRow(SC.ServiceConfigId, AccessName, BindingType, EncryptionType, PortNumber, (int)ConfigFlags);
            }
        }

        /// <summary>Deletes a computer's service configuration with its listening configurations and connections.</summary>
        public void DeleteServiceConfig(Guid ServiceConfigId)
        {
            lock (m_Lock)
            {
                foreach (var A in DB.AgentConfigs.Where(a => a.RowState != DataRowState.Deleted && a.ServiceConfigId == ServiceConfigId).ToList()) A.Delete();
                foreach (var C in DB.AgentConnections.Where(c => c.RowState != DataRowState.Deleted && (c.DestServiceConfigId == ServiceConfigId || c.SourceServiceConfigId == ServiceConfigId)).ToList()) C.Delete();
                DB.ServiceConfigs.FindByServiceConfigId(ServiceConfigId)?.Delete();
                ResetViews();
            }
        }

        /// <summary>
        /// A binding for the binding type and encryption: net.tcp, named pipes or UDP, message
        /// sizes from MaxBuffSize and send/receive timeouts from TimeoutSeconds. Windows and
        /// certificate encryption use transport security; the AES types are applied to the
        /// message content by the services, so their binding carries no transport security.
        /// </summary>
        public Binding CreateBinding(MFTEnums.BindingTypes BindingType, MFTEnums.EncryptionTypes EncryptionType, int MaxBuffSize, bool ForClient, int TimeoutSeconds)
        {
            TimeSpan Timeout = TimeSpan.FromSeconds(TimeoutSeconds > 0 ? TimeoutSeconds : ConnectionConfig.DefaultTimeoutSeconds);
            Binding B;
            switch (BindingType)
            {
                case MFTEnums.BindingTypes.TCP:
                    {
                        var Tcp = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = MaxBuffSize, MaxBufferSize = MaxBuffSize, MaxBufferPoolSize = MaxBuffSize };
                        Tcp.ReaderQuotas.MaxArrayLength = MaxBuffSize;
                        Tcp.ReaderQuotas.MaxStringContentLength = MaxBuffSize;
                        switch (EncryptionType)
                        {
                            case MFTEnums.EncryptionTypes.TransportWindows:
                            case MFTEnums.EncryptionTypes.Kerberos:
                            case MFTEnums.EncryptionTypes.NTLM:
                                Tcp.Security.Mode = SecurityMode.Transport;
                                Tcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
                                break;
                            case MFTEnums.EncryptionTypes.SSL_WellKnown:
                            case MFTEnums.EncryptionTypes.TransportX509Certificate:
                            case MFTEnums.EncryptionTypes.TransportPKI:
                            case MFTEnums.EncryptionTypes.Certificate:
                            case MFTEnums.EncryptionTypes.CertificateConstant:
                            case MFTEnums.EncryptionTypes.MutualCertificate:
                                Tcp.Security.Mode = SecurityMode.Transport;
                                Tcp.Security.Transport.ClientCredentialType = EncryptionType == MFTEnums.EncryptionTypes.MutualCertificate ? TcpClientCredentialType.Certificate : TcpClientCredentialType.None;
                                break;
                        }
                        B = Tcp;
                        break;
                    }
                case MFTEnums.BindingTypes.NamedPipe:
                    {
                        var Pipe = new NetNamedPipeBinding(EncryptionType == MFTEnums.EncryptionTypes.NamedPipesSecure ? NetNamedPipeSecurityMode.Transport : NetNamedPipeSecurityMode.None)
                        { MaxReceivedMessageSize = MaxBuffSize, MaxBufferSize = MaxBuffSize, MaxBufferPoolSize = MaxBuffSize };
                        Pipe.ReaderQuotas.MaxArrayLength = MaxBuffSize;
                        Pipe.ReaderQuotas.MaxStringContentLength = MaxBuffSize;
                        B = Pipe;
                        break;
                    }
                case MFTEnums.BindingTypes.UDP:
                    B = CreateUdpBinding(MaxBuffSize);
                    break;
                default:
                    throw new ApplicationException("Invalid BindingType=" + BindingType.ToString());
            }
            B.SendTimeout = Timeout;
            B.ReceiveTimeout = ForClient ? Timeout : TimeSpan.MaxValue;
            B.OpenTimeout = Timeout;
            B.CloseTimeout = Timeout;
            return B;
        }

        /// <summary>UdpBinding lives in its own assembly (System.ServiceModel.Channels), loaded only when UDP is used.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Binding CreateUdpBinding(int MaxBuffSize)
        {
            var Udp = new UdpBinding { MaxReceivedMessageSize = MaxBuffSize, MaxBufferPoolSize = MaxBuffSize };
            Udp.ReaderQuotas.MaxArrayLength = MaxBuffSize;
            return Udp;
        }

        /// <summary>Names the binding after its endpoint and sets the transport's limits to the encoder's.</summary>
        public void UpdateBinding(CustomBinding Binding, MFTEnums.BindingTypes BindingType, string EndPointName)
        {
            Binding.Name = EndPointName;
            var Transport = Binding.Elements.Find<ConnectionOrientedTransportBindingElement>();
            if (Transport != null)
            {
                Transport.ConnectionBufferSize = Math.Min(Transport.ConnectionBufferSize * 8, (int)Transport.MaxReceivedMessageSize);
            }
        }

        // ---- internal helpers ----

        internal DBAgentConfig.AgentConfigsRow AddAgentConfigRow(Guid ServiceConfigId, string AccessName, MFTEnums.BindingTypes BindingType, MFTEnums.EncryptionTypes EncryptionType, int PortNumber, int Flags)
        {
            var AC = DB.AgentConfigs.NewAgentConfigsRow();
            AC.AgentConfigId = Guid.NewGuid();
            AC.ServiceConfigId = ServiceConfigId;
            AC.AccessName = AccessName;
            AC.AlterDate = DateTime.UtcNow;
            AC.AlterUser = "system";
            AC.BindingType = (int)BindingType;
            AC.EncryptionType = (int)EncryptionType;
            AC.Flags = Flags;
            AC.LimitPercentOfNet = 1;
            AC.PortNumber = PortNumber;
            DB.AgentConfigs.AddAgentConfigsRow(AC);
            ResetViews();
            return AC;
        }

        internal List<ConnectionConfig> ListenConfigs(Guid ServiceConfigId)
        {
            lock (m_Lock)
            {
                return (from a in DB.AgentConfigs where a.RowState != DataRowState.Deleted && a.ServiceConfigId == ServiceConfigId select ToConnection(a, new ConnectionConfig())).ToList();
            }
        }

        private static T ToConnection<T>(DBAgentConfig.AgentConfigsRow a, T C) where T : ConnectionConfig
        {
            C.AgentConfigId = a.AgentConfigId;
            C.ServiceConfigId = a.ServiceConfigId;
            C.AccessName = a.AccessName;
            C.Port = a.PortNumber;
            C.BindingType = (MFTEnums.BindingTypes)a.BindingType;
            C.EncryptionType = (MFTEnums.EncryptionTypes)a.EncryptionType;
            C.Flags = (ConnectionConfig.ExFlags)a.Flags;
            C.TimeoutSeconds = a.TimeoutSeconds;
            C.LimitBytesPerMS = a.LimitBytesPerMS;
            C.LimitPercentOfNet = a.LimitPercentOfNet;
            return C;
        }

        private DBAgentConfig.ServiceConfigsRow FindServiceConfigsRow(string ComputerName)
        {
            return DB.ServiceConfigs.FirstOrDefault(s => s.RowState != DataRowState.Deleted && string.Equals(s.ComputerName, ComputerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Fills a computer's view from the dataset. Its outbound connections are the
        /// AgentConnections rows from this computer to it (through their routing agent
        /// configuration), or else its own listening configurations, in priority order.
        /// </summary>
        private void FillComputerConfig(ComputerConfig CC)
        {
            var Row = FindServiceConfigsRow(CC.ComputerName);
            if (Row == null)
            {
                // A computer not in the configuration is reached directly by its name on the default port.
                if (CC.AvailableConnectionConfigs.Count == 0)
                    CC.AvailableConnectionConfigs.Add(new OutboundConnection { AccessName = CC.ComputerName, BindingType = MFTEnums.BindingTypes.TCP });
                return;
            }
            CC.ServiceConfigId = Row.ServiceConfigId;
            CC.ServiceConfigsFlags = (MFTEnums.ServiceConfigFlags)Row.Flags;
            CC.TracePath = Row.TracePath ?? "";
            CC.SystemLimitBytesPerMS = Row.SystemLimitBytesPerMS;
            CC.SystemLimitPercentOfNet = Row.SystemLimitPercentOfNet;
            var Local = FindServiceConfigsRow(MachineName.LocalMachine.ComputerName);
            Guid LocalId = Local?.ServiceConfigId ?? Guid.Empty;
            var Conns = new List<OutboundConnection>();
            foreach (var R in DB.AgentConnections.Where(c => c.RowState != DataRowState.Deleted && c.DestServiceConfigId == Row.ServiceConfigId && c.SourceServiceConfigId == LocalId).OrderBy(c => c.Priority))
            {
                var AC = DB.AgentConfigs.FindByAgentConfigId(R.RouteAgentConfigId);
                if (AC == null) continue;
                var OC = ToConnection(AC, new OutboundConnection());
                if (R.AccessName.Length > 0) OC.AccessName = R.AccessName;
                OC.RouteServiceConfigId = R.RouteServiceConfigId;
                OC.DestinationConfigId = R.DestServiceConfigId;
                OC.Priority = R.Priority;
                OC.TimeoutSeconds = R.TimeoutSeconds;
                OC.LimitBytesPerMS = R.LimitBytesPerMS;
                OC.LimitPercentOfNet = R.LimitPercentOfNet;
                Conns.Add(OC);
            }
            if (Conns.Count == 0)
            {
                foreach (var AC in DB.AgentConfigs.Where(a => a.RowState != DataRowState.Deleted && a.ServiceConfigId == Row.ServiceConfigId))
                {
                    var OC = ToConnection(AC, new OutboundConnection());
                    if (OC.AccessName.Length == 0) OC.AccessName = CC.ComputerName;
                    OC.RouteServiceConfigId = Row.ServiceConfigId;
                    OC.DestinationConfigId = Row.ServiceConfigId;
                    Conns.Add(OC);
                }
            }
            // A failure time already recorded on a connection is kept across refreshes.
            foreach (var OC in Conns)
            {
                var Old = CC.AvailableConnectionConfigs.FirstOrDefault(o => o.AgentConfigId == OC.AgentConfigId && o.RouteServiceConfigId == OC.RouteServiceConfigId);
                if (Old != null) OC.LastDestFailureTime = Old.LastDestFailureTime;
            }
            CC.AvailableConnectionConfigs = Conns;
            CC.DestExchangeConfig = Conns.FirstOrDefault(o => (o.Flags & ConnectionConfig.ExFlags.DestExchange) != 0);
            if (CC.CurrentConnectionConfig != null)
                CC.CurrentConnectionConfig = Conns.FirstOrDefault(o => o.AgentConfigId == CC.CurrentConnectionConfig.AgentConfigId);
        }

        private void SetDataset(DBAgentConfig NewDB)
        {
            DB = NewDB;
            ResetViews();
        }

        private void ResetViews()
        {
            m_ServiceConfigList = null;
            foreach (var CC in m_ComputerConfigs.Values) FillComputerConfig(CC);
        }
    }
}
