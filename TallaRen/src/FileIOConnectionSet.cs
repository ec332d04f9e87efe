using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using LandaRia;
using BraleLix;
using JalmeDor;
using SPIStdBaseWLib;

namespace TallaRen
{
    /// <summary>
    /// The file I/O connections of one communicator: the direct connections this computer opens
    /// to the remote file I/O service (FileIOConnectionItem), the callback connections the remote
    /// agent opened to this computer (CallbackStatus, grouped by the source id), which of them are
    /// busy, and the number of file I/O requests in progress.
    /// </summary>
    internal class FileIOConnectionSet
    {
        /// <summary>The callback connections of one source id.</summary>
        internal class CallbackConnectionSet
        {
            internal Guid SourceId { get; set; }
            internal LinkedList<CallbackStatus> Connections { get; } = new LinkedList<CallbackStatus>();
        }

        private readonly string ModuleName = "FileIOConnectionSet";
        private readonly object m_Lock = new object();
        private readonly SPIConnector m_Connector;
        private readonly MELRADEXConnectorSet m_ConnectorSet;
        private readonly SPICommunicatorWCF m_Communicator;
        private readonly List<FileIOConnectionItem> m_DirectConnections = new List<FileIOConnectionItem>();
        private readonly LinkedList<FileIOConnectionItem> m_BusyConnections = new LinkedList<FileIOConnectionItem>();
        private readonly Dictionary<Guid, CallbackConnectionSet> m_CallbackSets = new Dictionary<Guid, CallbackConnectionSet>();
        private int m_TotalActiveRequests;
        private int m_NextConnection;

        internal FileIOConnectionSet(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, SPICommunicatorWCF Communicator)
        {
            m_Connector = Connector;
            m_ConnectorSet = ConnectorSet;
            m_Communicator = Communicator;
        }

        /// <summary>Number of file I/O requests in progress on this communicator.</summary>
        internal int TotalActiveRequests => m_TotalActiveRequests;

        /// <summary>Connected direct connections that are not busy.</summary>
        internal int NumAvailableDirectConenctions
        {
            get { lock (m_Lock) return m_DirectConnections.Count(c => !c.IsUdp && c.FileIOConnected && c.BusyConnectionNode == null); }
        }

        internal bool FileIOAnyDirectConnections()
        {
            lock (m_Lock) return m_DirectConnections.Any(c => !c.IsUdp && c.FileIOConnected);
        }

        internal void FileIOIncrementTotalActiveRequests(FileTaskRequest.ActionRequests Action = default(FileTaskRequest.ActionRequests))
        {
            Interlocked.Increment(ref m_TotalActiveRequests);
        }

        internal void FileIODecrementTotalActiveRequests()
        {
            Interlocked.Decrement(ref m_TotalActiveRequests);
        }

        /// <summary>Opens a new direct connection to the file I/O service and keeps it when the connect succeeds.</summary>
        internal async Task<SPIConnector.ConnectToServiceResponse> CreateInitialConnectionAsync(Guid AgentConfigId, Guid JobId, string JobDisplayId, bool RetryTimeouts, bool TestConnect, bool FromHubService)
        {
            int RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateInitialConnectionAsync");
            try
            {
                var Item = new FileIOConnectionItem(m_Connector, m_ConnectorSet, m_Communicator, false, this);
                bool DropOldCallbacks;
                lock (m_Lock) DropOldCallbacks = m_DirectConnections.Count == 0;
                SPIConnector.ConnectToServiceResponse Response = await Item.FileIOConnectToServiceAsync(AgentConfigId, JobId, RetryTimeouts, JobDisplayId, TestConnect, DropOldCallbacks);
                if (Response.MELRADEXEx == null)
                {
                    lock (m_Lock) m_DirectConnections.Add(Item);
                }
                else
                {
                    Item.Dispose();
                }
                return Response;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>A connection through callbacks succeeds when the agent has a callback connection open to this computer.</summary>
        internal async Task<SPIConnector.ConnectToServiceResponse> FileIOConnectViaCallbackAsync(Guid JobId, string JobDisplayId)
        {
            await Task.Delay(0);
            var Response = new SPIConnector.ConnectToServiceResponse();
            if (!AnyCallbackConnectionsToAgent())
            {
                Response.MELRADEXEx = new SPIException(SPIBaseSource.cSPI, null, 0, $"No callback connection is available from {m_Connector.DisplayTraceName} to {MachineName.LocalMachine.ComputerName}. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.CommunicationClient);
            }
            return Response;
        }

        /// <summary>
        /// A connected direct connection, marked busy. With SameThread the job id picks the
        /// connection, so every request of one job uses the same one; otherwise the next
        /// available one is taken in turn. Null when none is connected.
        /// </summary>
        internal FileIOConnectionItem FindDirectConnection(string JobDisplayId, Guid JobId, bool SameThread)
        {
            lock (m_Lock)
            {
                var Connected = m_DirectConnections.Where(c => !c.IsUdp && c.FileIOConnected).ToList();
                if (Connected.Count == 0) return null;
                FileIOConnectionItem Found;
                if (SameThread && JobId != Guid.Empty)
                {
                    Found = Connected[(JobId.GetHashCode() & int.MaxValue) % Connected.Count];
                }
                else
                {
                    var Available = Connected.Where(c => c.BusyConnectionNode == null).ToList();
                    if (Available.Count == 0) Available = Connected;
                    Found = Available[(m_NextConnection++ & int.MaxValue) % Available.Count];
                }
                if (Found.BusyConnectionNode == null) Found.BusyConnectionNode = m_BusyConnections.AddLast(Found);
                return Found;
            }
        }

        /// <summary>A connected UDP connection, marked busy, or null.</summary>
        internal FileIOConnectionItem FindUdpConnection()
        {
            lock (m_Lock)
            {
                var Found = m_DirectConnections.FirstOrDefault(c => c.IsUdp && c.FileIOConnected);
                if (Found != null && Found.BusyConnectionNode == null) Found.BusyConnectionNode = m_BusyConnections.AddLast(Found);
                return Found;
            }
        }

        /// <summary>Ends the busy mark; a failed connection that is no longer connected is dropped.</summary>
        internal void ReleaseBusyDirectConnection(FileIOConnectionItem Connection, bool Success)
        {
            if (Connection == null) return;
            lock (m_Lock)
            {
                if (Connection.BusyConnectionNode != null)
                {
                    m_BusyConnections.Remove(Connection.BusyConnectionNode);
                    Connection.BusyConnectionNode = null;
                }
                if (Success || Connection.FileIOConnected) return;
                m_DirectConnections.Remove(Connection);
            }
            Connection.Dispose();
        }

        internal void DropAllDirectConnections(bool EndJob)
        {
            List<FileIOConnectionItem> Dropped;
            lock (m_Lock)
            {
                Dropped = m_DirectConnections.ToList();
                m_DirectConnections.Clear();
                m_BusyConnections.Clear();
            }
            foreach (var Connection in Dropped)
            {
                Connection.BusyConnectionNode = null;
                Connection.FileIODisconnectFromService(EndJob, false);
                Connection.Dispose();
            }
        }

        /// <summary>
        /// The least recently used callback connection of the source id (any source for
        /// Guid.Empty), moved to the end of its list; null when there is none.
        /// </summary>
        internal CallbackStatus FindCallbackConnectionForSourceId(Guid SourceId)
        {
            lock (m_Lock)
            {
                var Sets = SourceId == Guid.Empty ? m_CallbackSets.Values.ToList() : m_CallbackSets.Where(s => s.Key == SourceId).Select(s => s.Value).ToList();
                CallbackStatus Found = Sets.Where(s => s.Connections.Count > 0).Select(s => s.Connections.First.Value).OrderBy(c => c.LastIOTime).FirstOrDefault();
                if (Found == null) return null;
                var List = Found.ParentCallbackConnectionSet.Connections;
                List.Remove(Found.CallbackListNode);
                Found.CallbackListNode = List.AddLast(Found);
                Found.LastIOTime = DateTime.UtcNow;
                return Found;
            }
        }

        internal CallbackStatus FindAnyCallbackConnectionToAgent()
        {
            return FindCallbackConnectionForSourceId(Guid.Empty);
        }

        /// <summary>Ends the use of a callback connection; one whose channel has closed is removed.</summary>
        internal void ReleaseBusyCallback(CallbackStatus Status)
        {
            if (Status == null) return;
            lock (m_Lock)
            {
                Status.LastIOTime = DateTime.UtcNow;
                var Channel = Status.OperationContext?.Channel;
                if (Channel != null && Channel.State != CommunicationState.Opened && Status.CallbackListNode?.List != null)
                {
                    Status.ParentCallbackConnectionSet.Connections.Remove(Status.CallbackListNode);
                }
            }
        }

        internal Guid SourceIdFromSessionId(string SessionId)
        {
            lock (m_Lock)
            {
                return m_CallbackSets.Values.Where(s => s.Connections.Any(c => c.SessionId == SessionId)).Select(s => s.SourceId).FirstOrDefault();
            }
        }

        internal bool AnyCallbackConnections(Guid SourceId)
        {
            lock (m_Lock) return m_CallbackSets.TryGetValue(SourceId, out CallbackConnectionSet Set) && Set.Connections.Count > 0;
        }

        internal bool AnyCallbackConnectionsToAgent()
        {
            lock (m_Lock) return m_CallbackSets.Values.Any(s => s.Connections.Count > 0);
        }
    }
}
