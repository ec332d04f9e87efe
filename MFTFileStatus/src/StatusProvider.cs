using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIStdEnumLib;

namespace MFTFileStatus
{
    /// <summary>
    /// Loads the hub list, sends the requests of every tab to the selected hub and hands the status
    /// packages the hub sends back (the connector set's HubStatuses event) to whoever asked: the
    /// root summary tree, the Rule Sets and Browse Files trees and the query objects.
    /// </summary>
    public class StatusProvider
    {
        private const string ModuleName = "StatusProvider";
        private HubStatus m_SelectedHubServer;
        /// <summary>Handlers of the outstanding requests by RequestId; guarded by locking the dictionary.</summary>
        private readonly Dictionary<Guid, Action<MFTFileStatusPkg>> m_PendingReplies = new Dictionary<Guid, Action<MFTFileStatusPkg>>();

        public StatusProvider()
        {
            Globals.ConnectorSet.HubStatuses += ConnectorSet_HubStatuses;
            LoadHubServers();
        }

        /// <summary>The root summary tree: one node per server, its root paths below.</summary>
        public ObservableCollection<TreeNodeObject> RootSummaryTreeObjects { get; } = new ObservableCollection<TreeNodeObject>();
        /// <summary>The Rule Sets tree (its one root node).</summary>
        public ObservableCollection<TreeNodeObject> RuleSetTreeObjects { get; } = new ObservableCollection<TreeNodeObject>() { Globals.g_RuleSetRootNode };
        /// <summary>The Browse Files tree: the root paths of the selected hub, their folders and files below.</summary>
        public ObservableCollection<TreeNodeObject> FileTreeObjects { get; } = new ObservableCollection<TreeNodeObject>();

        /// <summary>
        /// The hub chosen in the ribbon combos; choosing one loads its status and runs a startup
        /// log query if one is waiting.
        /// </summary>
        public HubStatus SelectedHubServer
        {
            get { return m_SelectedHubServer; }
            set
            {
                if (value == m_SelectedHubServer)
                    return;
                m_SelectedHubServer = value;
                if (value == null)
                    return;
                Globals.g_LastHubServerNameUpper = value.MFTConnector.ComputerNameUpper;
                LoadServersAndRuleSets(value, null);
                Globals.g_MainWindow.TrytoStartLog();
            }
        }

        /// <summary>
        /// Reads the connection configuration again and lists each computer configured as a hub.
        /// </summary>
        public void LoadHubServers()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadHubServers");
                SPIComConfig ComConfig = Globals.ServiceSet.clsSPIComConfig;
                ComConfig.InitServiceConfig();
                Globals.g_HubServers.Clear();
                foreach (ServiceConfig Config in ComConfig.ServiceConfigList())
                {
                    if ((Config.Flags & MFTEnums.Server_ServiceConfigsFlags.MFTHub) != 0)
                    {
                        Globals.g_HubServers.Add(new HubStatus(Globals.ConnectorSet.FindOrCreateMFTConnector(Config.ComputerName)));
                    }
                }
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Asks a hub for the status below a node: its root paths and rule sets when Node is null,
        /// else the subfolders of a rule set or the folders and files under a root path or folder.
        /// </summary>
        public void LoadServersAndRuleSets(HubStatus Hub, TreeNodeObject Node)
        {
            if (Hub == null)
                return;
            if (Node == null || Node == Globals.g_RuleSetRootNode)
            {
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                SendQuery(Hub, NewRequest(MFTFileStatusRequest.CommandTypes.QueryRootPaths), Pkg => ApplyStatus(Pkg, null));
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                SendQuery(Hub, NewRequest(MFTFileStatusRequest.CommandTypes.QueryRuleSets), Pkg => ApplyStatus(Pkg, null));
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                SendQuery(Hub, NewRequest(MFTFileStatusRequest.CommandTypes.QueryHubStatistics), Pkg => ApplyStatus(Pkg, null));
                return;
            }
            MFTFileStatusRequest Request = NewRequest(MFTFileStatusRequest.CommandTypes.QueryFileStates);
            Request.Flags = MFTFileStatusRequest.MFTFileStatusRequest_Flags.ReturnFiles;
            switch (Node.StatusObject)
            {
                case RuleSetStatus RuleSet:
                    Request.CommandType = MFTFileStatusRequest.CommandTypes.QuerySubfolders;
                    Request.RuleSetId = RuleSet.MFTRuleSetStatus.RuleSetId;
                    break;
                case SubfolderStatus Subfolder:
                    Request.CommandType = MFTFileStatusRequest.CommandTypes.QuerySubfolders;
                    Request.RuleSetId = Subfolder.MFTSubfolderStatus.RuleSetId;
                    Request.SubfolderPath = Subfolder.MFTSubfolderStatus.Subfolder;
                    break;
                case RootStats Root:
                    Request.RootPathId = Root.MFTRootStats.RootPathId;
                    Request.VolumeId = Root.MFTRootStats.VolumeId;
                    Request.ParentFolderId = Root.MFTRootStats.RootPathFileId;
                    break;
                case FileStatusObject File:
                    Request.VolumeId = File.MFTFileStatus.VolumeId;
                    Request.ParentFolderId = File.MFTFileStatus.FileId;
                    break;
                default:
                    return;
            }
            Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
            SendQuery(Hub, Request, Pkg => ApplyStatus(Pkg, Node));
        }

        /// <summary>A status query of this program.</summary>
        internal static MFTFileStatusRequest NewRequest(MFTFileStatusRequest.CommandTypes CommandType)
        {
            MFTFileStatusRequest Request = new MFTFileStatusRequest();
            Request.RequestId = Guid.NewGuid();
            Request.CommandType = CommandType;
            Request.RequesterProgramType = SPIBase.SPIProgramIds.MFTFileStatus;
            Request.RequesterMachine = Environment.MachineName;
            if (Globals.g_FromEndpoint)
                Request.Flags |= MFTFileStatusRequest.MFTFileStatusRequest_Flags.FromEndpoint;
            return Request;
        }

        /// <summary>
        /// Sends a status query to a hub on a pool thread; the hub answers with status packages and
        /// Handler gets each package of the reply on the UI thread. The caller has started the busy
        /// indicator; it ends once the query is sent.
        /// </summary>
        internal void SendQuery(HubStatus Hub, MFTFileStatusRequest Request, Action<MFTFileStatusPkg> Handler)
        {
            lock (m_PendingReplies)
            {
                m_PendingReplies[Request.RequestId] = Handler;
            }
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                int RoutineIdx = 0;
                try
                {
                    RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SendQuery");
                    ConnectHub(Hub);
                    MELRADEXExceptionData ExData = Hub.MFTConnector.Connector.HubFileStatusRequest(Request);
                    if (ExData != null)
                    {
                        lock (m_PendingReplies) m_PendingReplies.Remove(Request.RequestId);
                        Globals.g_MainWindow.Dispatcher.BeginInvoke(new Action(() => Globals.DisplayAlert(ExData.Message)));
                    }
                }
                catch (SPIException ex)
                {
                    lock (m_PendingReplies) m_PendingReplies.Remove(Request.RequestId);
                    Globals.g_MainWindow.Dispatcher.BeginInvoke(new Action(() => Globals.DisplayAlert(SPIException.SPI_ExceptionMessage(ex))));
                }
                catch (Exception ex)
                {
                    lock (m_PendingReplies) m_PendingReplies.Remove(Request.RequestId);
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                }
                finally
                {
                    Globals.g_MainWindow.BusyTaskEnd();
                    SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                }
            });
        }

        /// <summary>Connects to the hub's service when not connected; throws the connect error.</summary>
        private static void ConnectHub(HubStatus Hub)
        {
            if (!Hub.MFTConnector.HubConnected)
            {
                SPIException ExConnect = null;
                if (!Hub.MFTConnector.HubConnectToService(ref ExConnect))
                    throw ExConnect;
            }
        }

        /// <summary>
        /// Sends a request to the hub (the selected one unless given), connecting first when needed,
        /// shows the hub's message if it sent one, and ends the busy indicator the caller started.
        /// </summary>
        public void ExecuteHubRequest(MFTHubRequest Request, MainWindow Wnd, HubStatus Hub = null)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteHubRequest");
                Hub = Hub ?? SelectedHubServer;
                if (Hub == null)
                    return;
                Request.RequesterProgramType = SPIBase.SPIProgramIds.MFTFileStatus;
                Request.RequesterUserId = Environment.UserDomainName + "\\" + Environment.UserName;
                Request.RequesterMachine = Environment.MachineName;
                ConnectHub(Hub);
                MFTHubResponse Response = Hub.MFTConnector.HubRequest(Request);
                if (Response != null && !string.IsNullOrEmpty(Response.Message))
                {
                    Wnd.Dispatcher.BeginInvoke(new Action(() => Globals.DisplayAlert(Response.Message)));
                }
            }
            catch (SPIException ex)
            {
                Wnd.Dispatcher.BeginInvoke(new Action(() => Globals.DisplayAlert(SPIException.SPI_ExceptionMessage(ex))));
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                Wnd.BusyTaskEnd();
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// A status package from a hub: the reply to one of our requests goes to its handler (which
        /// is dropped at the end of the reply); other packages update the root summary.
        /// </summary>
        private void ConnectorSet_HubStatuses(MFTFileStatusPkg FileStatusPkg)
        {
            Action<MFTFileStatusPkg> Handler;
            lock (m_PendingReplies)
            {
                if (m_PendingReplies.TryGetValue(FileStatusPkg.RequestId, out Handler) &&
                    (FileStatusPkg.Flags & MFTFileStatusPkg.MFTFileStatusPkg_Flags.EndOfReply) != 0)
                {
                    m_PendingReplies.Remove(FileStatusPkg.RequestId);
                }
            }
            Handler = Handler ?? (Pkg => ApplyStatus(Pkg, null));
            Globals.g_MainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Handler(FileStatusPkg);
                }
                catch (Exception ex)
                {
                    Globals.g_WPFThemes.DebugNotify(ex, Globals.g_MainWindow);
                }
            }));
        }

        /// <summary>Puts a status package into the trees: under Node, or at the top when Node is null.</summary>
        private void ApplyStatus(MFTFileStatusPkg Pkg, TreeNodeObject Node)
        {
            // A reply may come in several packages; the first one replaces what the trees showed.
            bool StartOfReply = (Pkg.Flags & MFTFileStatusPkg.MFTFileStatusPkg_Flags.StartOfReply) != 0;
            if (Pkg.HubStatistics != null && Pkg.HubStatistics.Count > 0)
            {
                Globals.g_MainWindow.ctlRootStatusTree.ctlPerformance.gridHubStats.ItemsSource = Pkg.HubStatistics;
            }
            if (Pkg.RootPathItems != null && Pkg.RootPathItems.Count > 0 && (Node == null || Node.StatusObject is RootStats))
            {
                if (Node == null && StartOfReply)
                {
                    RootSummaryTreeObjects.Clear();
                    FileTreeObjects.Clear();
                }
                foreach (var Server in Pkg.RootPathItems.GroupBy(r => r.ServerName))
                {
                    TreeNodeObject ServerNode = new TreeNodeObject(new StatusObject(StatusObject.StatusObjectType.Server, Server.Key));
                    foreach (MFTRootStats Root in Server)
                    {
                        ServerNode.Children.Add(new TreeNodeObject(new RootStats(Root), ServerNode));
                        if (Node == null)
                            FileTreeObjects.Add(new TreeNodeObject(new RootStats(Root)));
                    }
                    RootSummaryTreeObjects.Add(ServerNode);
                }
            }
            if (Pkg.RuleSets != null && Pkg.RuleSets.Count > 0)
            {
                TreeNodeObject Parent = Node ?? Globals.g_RuleSetRootNode;
                if (Node == null && StartOfReply)
                {
                    Globals.g_RuleSetDictionary.Clear();
                    Parent.Children.Clear();
                }
                foreach (MFTRuleSetStatus RuleSet in Pkg.RuleSets)
                {
                    RuleSetStatus Status = new RuleSetStatus(RuleSet);
                    Globals.g_RuleSetDictionary[RuleSet.RuleSetId] = Status;
                    // A later status of a listed rule set replaces its node.
                    TreeNodeObject Listed = Parent.Children.FirstOrDefault(n => (n.StatusObject as RuleSetStatus)?.MFTRuleSetStatus.RuleSetId == RuleSet.RuleSetId);
                    if (Listed != null)
                        Parent.Children[Parent.Children.IndexOf(Listed)] = new TreeNodeObject(Status, Parent);
                    else
                        Parent.Children.Add(new TreeNodeObject(Status, Parent));
                }
            }
            if (Node != null && Pkg.SubfolderItems != null)
            {
                foreach (MFTSubfolderStatus Subfolder in Pkg.SubfolderItems)
                {
                    Node.Children.Add(new TreeNodeObject(new SubfolderStatus(Subfolder, Subfolder.Subfolder), Node));
                }
            }
            if (Node != null && Pkg.FileItems != null)
            {
                foreach (JalmeDor.MFTFileStatus File in Pkg.FileItems)
                {
                    Node.Children.Add(new TreeNodeObject(new FileStatusObject(File, File.FileName), Node));
                }
            }
        }
    }
}
