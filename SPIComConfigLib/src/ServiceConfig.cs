using System;
using System.Collections.Generic;
using System.Linq;
using LandaRia;
using SPIStdEnumLib;

namespace SPIComConfigLib
{
    /// <summary>
    /// The service configuration of one computer (a ServiceConfigs row) with its listening
    /// configurations. Changes go to the configuration dataset and mark it changed.
    /// </summary>
    public class ServiceConfig
    {
        private readonly SPIComConfig m_ComConfig;
        internal readonly DBAgentConfig.ServiceConfigsRow Row;

        internal ServiceConfig(SPIComConfig ComConfig, DBAgentConfig.ServiceConfigsRow Row, string ServiceName)
        {
            m_ComConfig = ComConfig;
            this.Row = Row;
            this.ServiceName = ServiceName ?? "";
        }

        public Guid ServiceConfigId => Row.ServiceConfigId;
        public string ComputerName => Row.ComputerName;
        public string ComputerNameUpper => Row.ComputerName.ToUpperInvariant();
        public string ServiceName { get; }

        /// <summary>What a server reports of its product service (a configuration request's reply).</summary>
        public SPIBase.ProductIds ProductId { get; set; }
        public string ServiceFolderName { get; set; } = "";
        public string ServiceDataFolderName { get; set; } = "";
        public bool IncludeStandAloneJobs { get; set; }
        public int EncryptionKeyIndex { get; set; }

        /// <summary>Binding and encryption of the first listening configuration (TCP and unspecified when none).</summary>
        public MFTEnums.BindingTypes BindingType => DestinationConfigs.Select(c => c.BindingType).DefaultIfEmpty(MFTEnums.BindingTypes.TCP).First();
        public MFTEnums.EncryptionTypes EncryptionType => DestinationConfigs.Select(c => c.EncryptionType).DefaultIfEmpty(MFTEnums.EncryptionTypes.Unknown).First();

        public MFTEnums.Server_ServiceConfigsFlags Flags
        {
            get { return (MFTEnums.Server_ServiceConfigsFlags)Row.Flags; }
            set { Row.Flags = (int)value; }
        }
        public MFTEnums.Server_ServiceConfigsFlags ConfigFlags { get { return Flags; } set { Flags = value; } }

        public bool DiscoverOtherServices
        {
            get { return (Flags & MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices) != 0; }
            set { Flags = value ? Flags | MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices : Flags & ~MFTEnums.Server_ServiceConfigsFlags.DiscoverOtherServices; }
        }

        /// <summary>The listening configurations of this computer.</summary>
        public List<ConnectionConfig> DestinationConfigs => m_ComConfig.ListenConfigs(ServiceConfigId);

        /// <summary>The connection flagged for status exchange with this computer, or null.</summary>
        public ConnectionConfig DestExchangeConfig => DestinationConfigs.FirstOrDefault(c => (c.Flags & ConnectionConfig.ExFlags.DestExchange) != 0);

        /// <summary>Adds a listening configuration on the default TCP port.</summary>
        public ConnectionConfig AddConnection()
        {
            DBAgentConfig.AgentConfigsRow ACRow = m_ComConfig.AddAgentConfigRow(ServiceConfigId, ComputerName, MFTEnums.BindingTypes.TCP, ConnectionConfig.DefaultConfigEncryptionType, SPIComConfig.DefaultPort, 0);
            return DestinationConfigs.First(c => c.AgentConfigId == ACRow.AgentConfigId);
        }

        public void DeleteConnection(Guid AgentConfigId)
        {
            m_ComConfig.DB.AgentConfigs.FindByAgentConfigId(AgentConfigId)?.Delete();
        }

        /// <summary>The computer that already listens under AccessName, or "" when none does.</summary>
        public string DuplicateAccessNameUse(string AccessName)
        {
            var Other = (from a in m_ComConfig.DB.AgentConfigs
                         where a.RowState != System.Data.DataRowState.Deleted && a.ServiceConfigId != ServiceConfigId && string.Equals(a.AccessName, AccessName, StringComparison.OrdinalIgnoreCase)
                         select m_ComConfig.DB.ServiceConfigs.FindByServiceConfigId(a.ServiceConfigId)).FirstOrDefault();
            return Other == null ? "" : Other.ComputerName;
        }
    }
}
