using System;
using System.Collections.Generic;
using BraleLix;
using LandaRia;
using SPIComConfigLib;
using SPICommunicatorFactoryLib;
using static SPIStdEnumLib.MFTEnums;

namespace MFTConnectorLib
{
    /// <summary>
    /// The hub connectors of a program (desktop, status programs): one MFTConnector per hub,
    /// each over a connector whose communicator (WCF or gRPC) the factory picks by the binding
    /// type configured for that computer. Hub statuses and database updates arrive as the
    /// connector set's events; connection events are raised with the MFTConnector.
    /// </summary>
    public class MFTConnectorSet : MELRADEXConnectorSet
    {
        public new delegate void ConnectionEstablishedEventHandler(MFTConnector Hub);
        public new delegate void ConnectionLostEventHandler(MFTConnector Hub, SPIException exMELRADEX);
        public new event ConnectionEstablishedEventHandler ConnectionEstablished;
        public new event ConnectionLostEventHandler ConnectionLost;

        private readonly Dictionary<Guid, MFTConnector> m_Connectors = new Dictionary<Guid, MFTConnector>();

        /// <summary>The program's theme (SPIWPFLib.WPFTheme) it shows its messages with.</summary>
        public object ThemesClass { get; }

        public MFTConnectorSet(SPIBase clsSPI, SPIComConfig clsSPIComConfig, Guid JobId, object ThemesClass)
        {
            this.clsSPIComConfig = clsSPIComConfig;
            this.JobId = JobId;
            this.ThemesClass = ThemesClass;
            CommunicatorFactory = new SPICommunicatorFactory();
            CommunicatorSet = CommunicatorFactory.GetCommunicatorSet(clsSPI, BindingTypes.TCPBinding, this);
            base.ConnectionEstablished += Connector => ConnectionEstablished?.Invoke(ConnectorOf(Connector));
            base.ConnectionLost += (Connector, Ex) => ConnectionLost?.Invoke(ConnectorOf(Connector), Ex);
        }

        internal MFTConnector ConnectorOf(SPIConnector Connector)
        {
            if (Connector == null) return null;
            lock (m_Connectors)
            {
                MFTConnector Hub;
                if (!m_Connectors.TryGetValue(Connector.ConnectorId, out Hub))
                {
                    Hub = new MFTConnector(this, Connector);
                    m_Connectors.Add(Connector.ConnectorId, Hub);
                }
                return Hub;
            }
        }

        /// <summary>
        /// The connector of a hub, created when there is none, with the binding type of the
        /// computer's configured connection.
        /// </summary>
        public MFTConnector FindOrCreateMFTConnector(string ComputerName, string AccessName = "", AgentConfig_Flags ConfigFlags = AgentConfig_Flags.Default)
        {
            string Name = MapToLocalMachine(ComputerName);
            BindingTypes BindingType = clsSPIComConfig.FindOrCreateComputerConfig(Name).CurConnBindingType;
            return ConnectorOf(FindOrCreateConnector(Name, BindingType, Server_ServiceConfigsFlags.None, AccessName, ConfigFlags));
        }
    }
}
