using System;
using System.Collections.Generic;
using System.Linq;
using BraleLix;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPICommunicatorFactoryLib;
using static SPIStdEnumLib.MFTEnums;

namespace SPIComServiceSetLib
{
    /// <summary>
    /// The service items of one program: one ComServiceItem per remote computer whose services
    /// (status, file I/O, journal) it talks to, over the connector set and the communicators the
    /// factory gives each connector. Connection events are raised with the service item.
    /// </summary>
    public class ComServiceSet : MELRADEXConnectorSet
    {
        private const string ModuleName = "ComServiceSet";

        /// <summary>Encryption level offered for new destination connections.</summary>
        public static int EncryptionLevelForDestConns = (int)ConnectionConfig.DefaultEncryptionType;

        public new delegate void ConnectionLostEventHandler(ComServiceItem ServiceItem, SPIException exMELRADEX, string ServiceName);
        public new delegate void ConnectionEstablishedEventHandler(ComServiceItem ServiceItem);
        public new delegate void PingCopyBlockTaskEventHandler(ComServiceItem ServiceItem, Guid TaskId);
        public new event ConnectionLostEventHandler ConnectionLost;
        public new event ConnectionEstablishedEventHandler ConnectionEstablished;
        public new event PingCopyBlockTaskEventHandler PingCopyBlockTask;

        private readonly SPIBase m_cSPI;
        private readonly Dictionary<Guid, ComServiceItem> m_Items = new Dictionary<Guid, ComServiceItem>();

        /// <summary>Hours trace files are kept; 0 keeps them.</summary>
        public int TraceRetention { get; set; }
        /// <summary>Retransmits per second last measured on the network.</summary>
        public float RetransmitsPerSecond { get; set; }

        public ComServiceSet(SPIBase clsSPI, SPIComConfig clsSPIComConfig)
        {
            m_cSPI = clsSPI;
            this.clsSPIComConfig = clsSPIComConfig;
            CommunicatorFactory = new SPICommunicatorFactory();
            CommunicatorSet = CommunicatorFactory.GetCommunicatorSet(clsSPI, BindingTypes.TCPBinding, this);
            base.ConnectionLost += (Connector, Ex) => ConnectionLost?.Invoke(ItemOf(Connector), Ex, "");
            base.SessionDropped += (Connector, Ex, ServiceName, SessionId) => ConnectionLost?.Invoke(ItemOf(Connector), Ex, ServiceName);
            base.ConnectionEstablished += Connector => ConnectionEstablished?.Invoke(ItemOf(Connector));
            base.PingCopyBlockTask += (Connector, TaskId) => PingCopyBlockTask?.Invoke(ItemOf(Connector), TaskId);
        }

        internal SPIBase cSPI => m_cSPI;

        /// <summary>The service item of a connector, made on first use.</summary>
        internal ComServiceItem ItemOf(SPIConnector Connector)
        {
            if (Connector == null) return null;
            lock (m_Items)
            {
                ComServiceItem Item;
                if (!m_Items.TryGetValue(Connector.ConnectorId, out Item))
                {
                    Item = new ComServiceItem(this, Connector);
                    m_Items.Add(Connector.ConnectorId, Item);
                }
                return Item;
            }
        }

        /// <summary>The service item of the local computer.</summary>
        public new ComServiceItem LocalServiceItem => ItemOf(base.LocalServiceItem);

        public int Count => ConnectorList.Count;

        /// <summary>All service items.</summary>
        public IEnumerable<ComServiceItem> Values => ConnectorList.Select(ItemOf).ToList();

        /// <summary>
        /// The item of a computer, created (with its configuration entry) when there is none.
        /// The access name and flags apply only when it is created.
        /// </summary>
        public ComServiceItem FindOrCreateServiceItem(string ComputerName, string AccessName = "", AgentConfig_Flags ConfigFlags = AgentConfig_Flags.Default)
        {
            int RoutineIdx = m_cSPI.SPIEnter(ModuleName + ".FindOrCreateServiceItem");
            try
            {
                return ItemOf(FindOrCreateConnector(MapToLocalMachine(ComputerName), BindingTypes.TCPBinding, Server_ServiceConfigsFlags.None, AccessName, ConfigFlags));
            }
            finally
            {
                m_cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>The same, for a computer whose service flags are known.</summary>
        public ComServiceItem FindOrCreateServiceItem(string ComputerName, Server_ServiceConfigsFlags ServiceFlags, string AccessName, AgentConfig_Flags ConfigFlags)
        {
            return ItemOf(FindOrCreateConnector(MapToLocalMachine(ComputerName), BindingTypes.TCPBinding, ServiceFlags, AccessName, ConfigFlags));
        }

        /// <summary>The item of a computer, or null.</summary>
        public ComServiceItem FindServiceByComputerName(string ComputerName)
        {
            return ItemOf(FindConnectorByComputerName(ComputerName ?? ""));
        }

        /// <summary>Drops the item's connections and removes it.</summary>
        public void RemoveComServiceItem(ComServiceItem ServiceItem)
        {
            if (ServiceItem == null) return;
            lock (m_Items) m_Items.Remove(ServiceItem.Connector.ConnectorId);
            RemoveConnector(ServiceItem.Connector);
        }

        /// <summary>Drops and removes every item.</summary>
        public void DropAllServiceItemClasses()
        {
            foreach (SPIConnector Connector in ConnectorList)
            {
                lock (m_Items) m_Items.Remove(Connector.ConnectorId);
                RemoveConnector(Connector);
            }
        }

        /// <summary>Raises ConnectionEstablished for an agent that connected to this service.</summary>
        public void AgentConnectionEstablished(ComServiceItem ServiceItem)
        {
            SignalAgentConnectionEstablished(ServiceItem.Connector);
        }

        /// <summary>
        /// Traces an aborted file request. The pending requests live in the communicators, which
        /// give no way to cancel one from here, so a late response is dropped there.
        /// </summary>
        public void FileIORequestAborted(Guid RequestId)
        {
            if (m_cSPI.cSPILog.LogIsActive) m_cSPI.cSPILog.InsertMsg(ModuleName + ".FileIORequestAborted RequestId=" + RequestId, true, true);
        }

        /// <summary>
        /// Traces the abort of a job's requests; as with FileIORequestAborted, the communicators
        /// hold them.
        /// </summary>
        public void AbortJobRequests(Guid JobId)
        {
            if (m_cSPI.cSPILog.LogIsActive) m_cSPI.cSPILog.InsertMsg(ModuleName + ".AbortJobRequests JobId=" + JobId, true, true);
        }
    }
}
