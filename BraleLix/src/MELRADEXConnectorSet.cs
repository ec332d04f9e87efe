/*
 * Keeps the SPIConnector objects a process uses to reach services, indexed by computer name and by
 * connector id, and relays their connection, status and file-IO events to subscribers. The
 * constructor starts a long-running timer task. It wakes every 30 s, or every 5 s once any
 * connector has been seen unconnected. On each pass it queues pings for connectors quiet for 15 s
 * and disposes orphaned wait handles that have since been signalled. A single drainer task empties
 * that queue, and a one-slot semaphore lets one PingServices call run at a time; its outcome can
 * raise ConnectionLost or ConnectionRecovered. ThrottleSend paces outgoing writes against system,
 * connector and job byte rates. EnqueueFileIOResponse normalises file-task responses before
 * handing them on, and Dispose stops the timer task and disposes the communicator set and the
 * connectors.
 */
using SPICryptoLib;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static SPIStdEnumLib.SPIEnums;
using static SPIStdEnumLib.MFTEnums;
namespace BraleLix
{
    public class MELRADEXConnectorSet : IDisposable
    {
        /// <summary>
        /// Prefix for the routine names passed to SPIEnter, so traces read as
        /// "MELRADEXConnectorSet.&lt;method&gt;".
        /// </summary>
        private string ModuleName = "MELRADEXConnectorSet";
        /// <summary>
        /// Cache for GetEncryptedUserGroups; null or empty means not yet built, and a failed build
        /// leaves it unset so the next call tries again.
        /// </summary>
        private string GetEncryptedUserGroups_SavedUserGroups = null;
        private SPICrypto m_cMELRADEXCrypto;
        /// <summary>
        /// Never reset. The WaitOne on it in TimerTask serves as the interval sleep, and Dispose
        /// sets it so that sleep ends at once and the loop sees disposedValue.
        /// </summary>
        private readonly ManualResetEvent m_TimerWait = new ManualResetEvent(false);
        private Task m_TimerTask = null;
        /// <summary>
        /// Milliseconds between timer passes once any connector has been seen without a hub
        /// connection; until then each pass waits 30000 ms.
        /// </summary>
        private int m_TimerConnectInterval = 5000;
        /// <summary>
        /// Connectors waiting to be pinged, guarded by their own lock; a connector's PingBusy flag
        /// keeps it from being queued twice.
        /// </summary>
        private Queue<SPIConnector> m_PingQueue = new Queue<SPIConnector>();
        /// <summary>
        /// The maximum count of 1 limits the number of pings in flight to one; it starts free, so
        /// the first queued ping runs. See PingQueueTask and PingServices.
        /// </summary>
        private Semaphore m_PingQueueSemaphore = new Semaphore(1, 1);
        /// <summary>
        /// The task draining m_PingQueue, or null when none runs; read and written only under the
        /// m_PingQueue lock, so at most one drainer exists at a time.
        /// </summary>
        private Task m_PingTask = null;
        // for services to block outgoing pings, so our own messages flow in and our own connection
        // status does not get set offline. Subscribers should set to current time, when Subscribe is processed.
        // Alert Publishers should set after having issued a notify on their own.
        // File IO/Transfer should set after successfully connecting to a send or receive.
        public DateTime BlockPingsTime = DateTime.MinValue;
        // Used by the Hub in MachineLocal.cs only...
        public delegate void QueueFileTaskRequestDelegate(JalmeDor.FileTaskRequest Request);
        public QueueFileTaskRequestDelegate QueueFileTaskRequest;
        public delegate JalmeDor.MELRADEXExceptionData JrnlQueueRequestDelegate(JalmeDor.RequestMonitor MonitorRequest);
        // Queues a trace request to be sent to Jrnl Service on another thread.
        public JrnlQueueRequestDelegate JrnlQueueRequest;
        public delegate JalmeDor.MELRADEXExceptionData JrnlExecuteRequestDelegate(JalmeDor.RequestTrace Request);
        // Sends a trace request to be executed on an MFT Agent.
        public JrnlExecuteRequestDelegate JrnlExecuteRequest;
        /// <summary>
        /// Log task id that TraceToAgent copies into LogTaskId when the program is one of the agent
        /// services.
        /// </summary>
        public string ServiceLogTaskId;
        // Used for version reporting...
        internal byte[] ClientVersion;
        /// <summary>
        /// The same parsed file version as ClientVersion, packed into one int by BytesToInt.
        /// </summary>
        public int ClientVersionInt = 0;
        private SPIStdEnumLib.SPIEnums.LogDetailLevels _LogDetailLevel = SPIStdEnumLib.SPIEnums.LogDetailLevels.NoDetail;
        /// <summary>
        /// Handles here are disposed by TimerTask or OrphanWaitHandle once they test signalled; the
        /// list itself is the lock object for those sweeps.
        /// </summary>
        private List<System.Threading.WaitHandle> m_OrphanedWaitHandles = new List<System.Threading.WaitHandle>();  // events left when request disposed before signal
        /// <summary>
        /// Keys are case-insensitive, and every lookup also upper-cases the name; this dictionary
        /// is the lock object for both it and the id map updates.
        /// </summary>
        private Dictionary<string, SPIConnector> m_ConnectorsByName = new Dictionary<string, SPIConnector>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Mirrors m_ConnectorsByName keyed by ConnectorId; being concurrent, it can be read by id
        /// without a lock, while adds and removes happen inside the name-map lock.
        /// </summary>
        public ConcurrentDictionary<Guid, SPIConnector> ConnectorsById = new ConcurrentDictionary<Guid, SPIConnector>();
        /// <summary>
        /// Generated fresh for each instance in the constructor and only read afterwards through
        /// SourceId.
        /// </summary>
        private Guid _SourceId;
        // CommunicatorFactory
        public ISPICommunicatorFactory CommunicatorFactory;
        // Main connection configuration.
        public SPIComConfigLib.SPIComConfig clsSPIComConfig { get; set; }
        // Minimum supported agent version (used to inform users if service needs upgrade)
        public int MinSuppoortedAgentVersion { get; set; }
        public string MinSuppoortedAgentVersionString { get; set; }
        // Window title, shared by all
        public string TraceTitle { get; set; }
        // List of active jobs, shared by all.
        public HashSet<Guid> JobIdList { get; set; }
        public SPIEnums.LogDetailLevels LogDetailLevel
        {
            get
            {
                return _LogDetailLevel;
            }
            set
            {
                // Only a real change is stored and logged, so assigning the current level again
                // adds no log line.
                if (value != _LogDetailLevel)
                {
                    _LogDetailLevel = value;
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("LogDetailLevel=" + _LogDetailLevel.ToString(), true, true);
                }
            }
        }
        public List<SPIConnector> ConnectorList
        {
            get
            {
                List<SPIConnector> l_ConnectorList = null;
                // Copies the values under the lock, so callers such as Dispose can enumerate the
                // snapshot while other threads add or remove connectors.
                lock (m_ConnectorsByName)
                {
                    l_ConnectorList = new List<SPIConnector>(m_ConnectorsByName.Values);
                }
                return l_ConnectorList;
            }
        }
        private SPIConnector _LocalServiceItem = null;
        public SPIConnector LocalServiceItem
        {
            get
            {
                // Lazy creation without a lock: two first readers may both get here, but
                // FindOrCreateConnector returns the existing entry for the same name, so both end
                // with the one connector.
                if (_LocalServiceItem == null)
                {
                    // The local computer name is both the key and the access name; this is the
                    // connector ThrottleSend compares against to skip throttling of local sends.
                    _LocalServiceItem = this.FindOrCreateConnector(
                        SPIStdBaseWLib.MachineName.LocalMachine.ComputerName,
                        BindingTypes.TCPBinding,
                        Server_ServiceConfigsFlags.None,
                        SPIStdBaseWLib.MachineName.LocalMachine.ComputerName,
                        AgentConfig_Flags.Default
                    );

                    //MachineLocal can figure out who to connect to...
                    if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.MachineLocal_Service)
                    {
                        _LocalServiceItem.AttemptDirectConnect = true;
                    }
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("New LocalServiceItem set.", true, true);
                }
                return _LocalServiceItem;
            }
        }
        public Dictionary<string, float> ConnectionsLatency { get; set; } = new Dictionary<string, float>();
        private Guid _JobKey = System.Guid.Empty;
        public Guid JobKey
        {
            get
            {
                // Empty means unset, so a key is generated on first read; assigning Guid.Empty
                // makes the next read generate a fresh one.
                if (_JobKey == System.Guid.Empty)
                {
                    _JobKey = System.Guid.NewGuid();
                }
                return _JobKey;
            }
            set
            {
                _JobKey = value;
            }
        }
        // Key, what this user would recognize, like: "TestSubscribe"
        private string _JobDisplayId = "";
        public string JobDisplayId
        {
            get
            {
                return _JobDisplayId;
            }
            set
            {
                _JobDisplayId = value;
            }
        }
        public Guid JobId { get; set; }
        /// <summary>
        /// Gives the set its own source id and client version (this library's file version) and starts the timer task (pings, loss and reconnect
        /// signalling) that Dispose stops.
        /// </summary>
        public MELRADEXConnectorSet()
        {
            _SourceId = Guid.NewGuid();
            ClientVersion = SPIBaseSource.cSPI.ParseVersionString(SPIBaseSource.SPI_AssemblyFileVersion());
            ClientVersionInt = SPIBaseSource.cSPI.BytesToInt(SPIBaseSource.cSPI.ParseVersionString(SPIBaseSource.SPI_AssemblyFileVersion()));
            // The task loops until SPI_TerminateProgram or disposal; Dispose waits on it, so
            // TimerTask must keep checking disposedValue after each wait.
            m_TimerTask = SPIBaseSource.cSPI.StartNewTask(TimerTask, TaskCreationOptions.LongRunning);
        }
        // Shared IDs...which shared services need to be able to distinguish incoming requests as to source.
        public Guid SourceId
        {
            get
            {
                return _SourceId;
            }
        }

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        bool AutoConnect
        {
            get
            {
                // In the hub service only connectors that once connected are pinged by TimerTask;
                // every other program pings any quiet connector, including ones that never
                // connected.
                return SPIBaseSource.cSPI.SPIProgramId != SPIBase.SPIProgramIds.HubService;
            }
        }
        // Which service module needs to handle communications.
        public ISPICommunicatorSet CommunicatorSet { get; set; }
        // Find BindingTypes.ConnectionInfo by ServerName.
        public SPIConnector FindConnectorByComputerName(string ComputerName)
        {
            SPIConnector ServiceItem = null;
            lock (m_ConnectorsByName)
            {
                // Returns null for an unknown name; a null ComputerName throws on
                // ToUpperInvariant.
                m_ConnectorsByName.TryGetValue(ComputerName.ToUpperInvariant(), out ServiceItem);
            }
            // The lookup runs under the lock and the logging outside it, so log writes never hold
            // up other users of the connector map.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                if (ServiceItem != null)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("FindConnectorByComputerName Found {0}", ServiceItem.ComputerNameUpper), true, true);
                }
                else
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("FindConnectorByComputerName did not find {0}", ComputerName), true, true);
                }
            }
            return ServiceItem;
        }
        public ISPICommunicator FindCommunicatorByComputerName(string ComputerName)
        {
            ISPICommunicator Communicator = null;
            SPIConnector ServiceItem = null;
            lock (m_ConnectorsByName)
            {
                // The communicator is read while the lock is still held; null comes back both for
                // an unknown name and for a connector whose communicator is null.
                if (m_ConnectorsByName.TryGetValue(ComputerName.ToUpperInvariant(), out ServiceItem))
                {
                    Communicator = ServiceItem.m_Communicator;
                }
            }
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
            {
                if (ServiceItem != null)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("FindConnectorByComputerName Found {0}", ServiceItem.ComputerNameUpper), true, true);
                }
                else
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("FindConnectorByComputerName did not find {0}", ComputerName), true, true);
                }
            }
            return Communicator;
        }
        // Find or create a new Service Item
        public SPIConnector FindOrCreateConnector(
            string ComputerName,
            BindingTypes BindingType = BindingTypes.TCPBinding,
            Server_ServiceConfigsFlags ServiceFlags = Server_ServiceConfigsFlags.None,
            string AccessName = "",
            AgentConfig_Flags ConfigFlags = AgentConfig_Flags.Default
            )
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FindOrCreateConnector");
                lock (m_ConnectorsByName)
                {
                    SPIConnector ServiceItem = null;
                    // An existing connector is returned unchanged; the binding, flags and access
                    // name passed in are used only when a new connector is made.
                    if (m_ConnectorsByName.TryGetValue(ComputerName.ToUpperInvariant(), out ServiceItem))
                    {
                        return ServiceItem;
                    }
                    // Creating and adding inside one lock means concurrent callers with the same
                    // name, in any letter case, share one connector.
                    ServiceItem = new SPIConnector(ComputerName, AccessName, this, ConfigFlags, BindingType, ServiceFlags);
                    m_ConnectorsByName.Add(ServiceItem.ComputerNameUpper, ServiceItem);
                    // The id map is filled in the same locked step, so under the lock a connector
                    // is in both maps or in neither.
                    ConnectorsById.TryAdd(ServiceItem.ConnectorId, ServiceItem);
                    return ServiceItem;
                }
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        // Remove ConnectionInfo from the dictionary (this is rare case, used only when backup server is not the primary)
        public void RemoveConnector(SPIConnector ServiceItem)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RemoveConnector");
                // The connection is dropped before the lock is taken, so DropConnection does not
                // block lookups by other threads.
                ServiceItem.DropConnection();
                lock (m_ConnectorsByName)
                {
                    m_ConnectorsByName.Remove(ServiceItem.ComputerNameUpper);
                    SPIConnector rServiceItem = null;
                    ConnectorsById.TryRemove(ServiceItem.ConnectorId, out rServiceItem);
                }
                // Disposal comes only after both map entries are gone, so no lookup hands out the
                // disposed connector; the null assignment clears only the local parameter.
                ServiceItem.Dispose();
                ServiceItem = null;
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        public string MapToLocalMachine(string HostName)
        {
            // Upper-casing first lets every spelling of the listed localhost aliases match, e.g.
            // "LocalHost" returns the local computer name while "SERVER1" comes back unchanged.
            // The empty string also maps to the local machine, and null throws.
            switch (HostName.ToUpperInvariant())
            {
                case "127.0.0.1":
                case "LOCALHOST":
                case "LOCAL HOST":
                case "<LOCALHOST>":
                case "(LOCALHOST)":
                case "<LOCAL HOST>":
                case "(LOCAL HOST)":
                case "":
                    return SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
                default:
                    return HostName;
            }
        }
        // Return name of user's domain and groups
        public string GetEncryptedUserGroups()
        {
            // After one successful build, every call returns the cached encrypted string.
            if ((GetEncryptedUserGroups_SavedUserGroups ?? "").Length > 0)
            {
                return GetEncryptedUserGroups_SavedUserGroups;
            }
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetEncryptedUserGroups");
                int nNamePos = 0;
                WindowsIdentity uCurrent = null;

                // Get Domain.User
                string sDomain = Environment.UserDomainName;
                StringBuilder sbRet = new StringBuilder(2048);
                // With no user domain the computer name stands in, so the list always begins with
                // a qualifier.
                if (String.IsNullOrEmpty(sDomain))
                {
                    sDomain = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
                }

                // The first entry is always DOMAIN/USER with a forward slash, whatever separator
                // Windows uses.
                sbRet.Append(sDomain + "/" + Environment.UserName);

                // Get user group membership
                SPIBaseSource.cSPI.SPI_ErrClear();
                uCurrent = WindowsIdentity.GetCurrent();
                // A system account gets the single extra entry ",System" and no walk over its
                // groups.
                if (uCurrent.IsSystem)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Running as a system account.", true, true);
                    }
                    sbRet.Append(",System");
                }
                else
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} Groups found", uCurrent.Groups.Count), true, true);
                    }

                    string sGroup = null;
                    foreach (IdentityReference UserGroup in uCurrent.Groups)
                    {
                        try
                        {
                            // Both translations run before anything is appended, so a group whose
                            // name or SID fails to translate is skipped wholly by the catch below
                            // and leaves no stray comma.
                            sGroup = UserGroup.Translate(typeof(NTAccount)).Value;
                            SecurityIdentifier GroupSid = (SecurityIdentifier)UserGroup.Translate(typeof(SecurityIdentifier));
                            sbRet.Append(",");
                            // nNamePos is the index of the separator, so Substring(nNamePos + 1)
                            // below is the bare group name.
                            nNamePos = sGroup.IndexOf("\\");
                            if (nNamePos == -1)
                            {
                                // The forward slash is probably used only in file pathing rules...
                                nNamePos = sGroup.IndexOf("/");
                            }
                            if (nNamePos != -1)
                            {
                                // Name the domain, then SID
                                sbRet.Append(sDomain);
                                sbRet.Append("/");
                                // Account SIDs are listed only as DOMAIN/name; any other SID gets
                                // a braced SID entry followed by a DOMAIN/name entry as well.
                                if (GroupSid.IsAccountSid())
                                {
                                    sbRet.Append(sGroup.Substring(nNamePos + 1));
                                }
                                else
                                {
                                    sbRet.Append("{" + GroupSid.Value + "}");
                                    // Support same group with different domain prefix..
                                    sbRet.Append(",");
                                    sbRet.Append(sDomain);
                                    sbRet.Append("/");
                                    sbRet.Append(sGroup.Substring(nNamePos + 1));
                                    // Applies when the user's domain equals the local computer
                                    // name, adding COMPUTER/{SID} beside the entries above.
                                    if (SPIStdBaseWLib.MachineName.LocalMachine.ComputerNameUpper == sDomain.ToUpperInvariant())
                                    {
                                        // ...support a local user belonging to a group that exists both on the local machine and our domain by name
                                        sbRet.Append(",");
                                        sbRet.Append(SPIStdBaseWLib.MachineName.LocalMachine.ComputerName);
                                        sbRet.Append("/");
                                        sbRet.Append("{" + GroupSid.Value + "}");
                                    }
                                }
                            }
                            else
                            {
                                // No domain qualifier means this is a globaly known name
                                // NT AUTHORITY\BATCH,NT AUTHORITY\INTERACTIVE,NT AUTHORITY\{S-1-5-3},NT AUTHORITY\{S-1-5-32-574},NT AUTHORITY\{S-1-5-32-579}
                                sbRet.Append(sGroup);
                                // Only adds a diagnostic log line in debug mode; the entry
                                // appended is the same either way.
                                if (!GroupSid.IsAccountSid())
                                {
                                    if (SPIBaseSource.cSPI.DebugMode)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("GroupName={0} is groupSecurityID={1}", sGroup, GroupSid.Value), true, true);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing group is logged and skipped, so one untranslatable group
                            // does not cost the whole list.
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(LandaRia.SPIException.SPI_ExceptionMessage(ex), true, true);
                            }
                        }
                    }
                }
                // The whole list, user and groups, is upper-cased before encryption, so
                // "CORP/Users" is stored as "CORP/USERS".
                GetEncryptedUserGroups_SavedUserGroups = sbRet.ToString().ToUpperInvariant();

                // TranslateTo runs only on a non-empty string, and its result is what gets cached
                // and returned.
                if (!String.IsNullOrEmpty(GetEncryptedUserGroups_SavedUserGroups))
                {
                    GetEncryptedUserGroups_SavedUserGroups = SPICryptoLib.SPICrypto.Symmetric.TranslateTo(GetEncryptedUserGroups_SavedUserGroups, 0);
                }

                return GetEncryptedUserGroups_SavedUserGroups;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                // On failure "" is returned and the cache stays unset, so a later call rebuilds
                // the list.
                return "";
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        // Periodically queue pings to connectors that have been quiet, and release completed orphaned events...
        private void TimerTask()
        {
            int RoutineIdx = 0;
            bool Firstime = true;
            try
            {
                // TraceToAgent runs before SPIEnter so the entry trace already carries the agent's
                // log task id.
                TraceToAgent();
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".TimerTask");
                while (!SPIBaseSource.cSPI.SPI_TerminateProgram && !this.disposedValue)
                {
                    // Passes wait 30 s until a pass finds any connector unconnected. After that
                    // Firstime stays false, and every later pass waits m_TimerConnectInterval
                    // (5000 ms). Example: while all connectors stay connected, passes are 30 s
                    // apart; one drop switches every later pass to 5 s for the life of the task.
                    int Interval = 30000;
                    if (Firstime == false)
                    {
                        Interval = m_TimerConnectInterval;
                    }
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0}.{1} waiting on Interval={2:n0}", ModuleName, "TimerTask", Interval), true, true);
                    }
                    // Returns early when Dispose sets m_TimerWait; the check below then ends the
                    // loop.
                    m_TimerWait.WaitOne(Interval);
                    if (SPIBaseSource.cSPI.SPI_TerminateProgram || this.disposedValue)
                    {
                        return;
                    }
                    // A connector counts as quiet when its last hub message is at least 15 s old.
                    // Example: a message 20 s ago qualifies, while one 10 s ago waits for a later
                    // pass.
                    DateTime MinusFifteen = DateTime.UtcNow.AddSeconds(-15);
                    lock (m_ConnectorsByName)
                    {
                        foreach (SPIConnector ServiceItem in m_ConnectorsByName.Values)
                        {
                            if (!ServiceItem.HubConnected)
                            {
                                Firstime = false;
                            }
                            // All three must hold: no ping already pending, the reconnect time
                            // reached, and no hub message for 15 s.
                            if (
                                (!ServiceItem.PingBusy)
                                && (DateTime.UtcNow >= ServiceItem.NextReconnectTime)
                                && (ServiceItem.HubLastMsgTime <= MinusFifteen)
                                )
                            {
                                if (AutoConnect || ServiceItem.HadSuccessfulConnect)
                                {
                                    // Set before enqueueing so later passes cannot queue the
                                    // connector again; PingServices clears it in its finally.
                                    ServiceItem.PingBusy = true;
                                    // Lock order here is connector map, then ping queue; code that
                                    // takes both must keep that order.
                                    lock (m_PingQueue)
                                    {
                                        m_PingQueue.Enqueue(ServiceItem);
                                        // A drainer starts only if none exists. PingQueueTask
                                        // clears m_PingTask under this same lock when it finds the
                                        // queue empty, so an item added after that sees null and
                                        // starts a new drainer.
                                        if (m_PingTask == null)
                                        {
                                            // The current LogTaskId is captured and set again
                                            // inside the new task, so the drainer's log lines
                                            // carry the same task id.
                                            string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                                            m_PingTask = SPIBaseSource.cSPI.StartNewTask(
                                                () =>
                                                {
                                                    SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                                                    PingQueueTask();
                                                },
                                                TaskCreationOptions.None
                                            );
                                        }
                                    }
                                }
                            }
                        }
                    }
                    lock (m_OrphanedWaitHandles)
                    {
                        // The walk goes backwards so RemoveAt does not shift entries not yet
                        // visited; WaitOne(0) tests the handle without blocking.
                        int OrphanCnt = m_OrphanedWaitHandles.Count;
                        // Release completed, orphaned events...
                        for (int i = m_OrphanedWaitHandles.Count - 1; i >= 0; i--)
                        {
                            if (m_OrphanedWaitHandles[i].WaitOne(0))
                            {
                                m_OrphanedWaitHandles[i].Dispose();
                                m_OrphanedWaitHandles[i] = null;
                                m_OrphanedWaitHandles.RemoveAt(i);
                            }
                        }
                        // Logs only when this pass released something, giving the number freed.
                        if (m_OrphanedWaitHandles.Count != OrphanCnt)
                        {
                            // Let us know when a leak starts to happen
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("{0:n0} Orphaned events released. ", OrphanCnt - m_OrphanedWaitHandles.Count), true, true);
                            }
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // Exceptions raised once disposal has begun are not reported.
                if (!this.disposedValue)
                {
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                }
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Drains m_PingQueue one connector at a time. Each dequeued connector waits for the
        /// semaphore, so a new PingServices task starts only after the previous one releases the
        /// slot in its finally. The loop exits, clearing m_PingTask under the queue lock, once the
        /// queue is empty.
        /// </summary>
        private void PingQueueTask()
        {
            int RoutineIdx = 0;
            try
            {
                TraceToAgent();
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".PingQueueTask");
                while (true)
                {
                    SPIConnector ServiceToTest = null;
                    lock (m_PingQueue)
                    {
                        if (m_PingQueue.Count == 0)
                        {
                            // Clearing inside the lock pairs with TimerTask's null check, so a
                            // connector enqueued after this point starts a fresh drainer.
                            m_PingTask = null;
                            break;
                        }
                        ServiceToTest = m_PingQueue.Dequeue();
                    }
                    if (SPIBaseSource.cSPI.SPI_TerminateProgram || this.disposedValue)
                    {
                        break;
                    }
                    // Blocks while a ping is in flight; PingServices releases the slot when it
                    // finishes, whatever its outcome.
                    m_PingQueueSemaphore.WaitOne();
                    if (SPIBaseSource.cSPI.SPI_TerminateProgram || this.disposedValue)
                    {
                        break;
                    }
                    string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                    // The started task is not awaited. This loop only keeps pings in queue order,
                    // and the semaphore keeps them one at a time.
                    SPIBaseSource.cSPI.StartNewTask(
                        async () =>
                        {
                            SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                            await PingServices(ServiceToTest);
                        },
                        TaskCreationOptions.None
                    );
                }
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Checks one connector by asking its hub for service status and turns the outcome into
        /// ConnectionLost or ConnectionRecovered. Returns false on the early exits and on an
        /// unexpected failure, and true otherwise, including when a lost connection was signalled.
        /// </summary>
        private async Task<bool> PingServices(SPIConnector ServiceItem)
        {
            int RoutineIdx = 0;
            TraceToAgent();
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".PingServices");
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Pinging {0}, HadSuccessfulConnect={1}", ServiceItem.ComputerName, ServiceItem.HadSuccessfulConnect), true, true);
                }
                DateTime MinusFifteen = DateTime.UtcNow.AddSeconds(-15.0);
                bool ConnRecovered = false;
                string RecoveredServiceName = "";

                // Rechecked because a message may have arrived between queueing and this run; if
                // so the connector is left alone and true is returned.
                if (ServiceItem.HubLastMsgTime <= MinusFifteen)
                {
                    // Captured before the call, so a change from unconnected to connected can be
                    // detected afterwards.
                    bool WasFaulted = !ServiceItem.HubConnected;
                    try
                    {
                        // Marks the timestamp with BlockPingsTime. If it still holds that value
                        // when the call fails, nothing updated it during the ping, and the failure
                        // is treated as a lost connection. The early returns below leave this
                        // marker in place.
                        ServiceItem.HubLastMsgTime = BlockPingsTime;
                        if (DateTime.UtcNow < ServiceItem.NextReconnectTime)
                        {
                            return false;
                        }
                        if (SPIBaseSource.cSPI.SPI_TerminateProgram || this.disposedValue)
                        {
                            return false;
                        }
                        await ServiceItem.HubGetServiceStatusAsync();
                        // Recovery means unconnected before the call and connected after it; the
                        // hub service name from clsSPIComConfig goes with the event.
                        if (ServiceItem.HubConnected & WasFaulted)
                        {
                            ConnRecovered = true;
                            RecoveredServiceName = clsSPIComConfig.ServiceName_HubService;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other value means HubLastMsgTime was updated while the ping ran, so
                        // the fault is only logged and the connection is not signalled as lost.
                        if (ServiceItem.HubLastMsgTime == BlockPingsTime)
                        {
                            LandaRia.SPIException exMELRADEX = new LandaRia.SPIException(SPIBaseSource.cSPI, ex);
                            ServiceItem.SignalConnectionLost(exMELRADEX);
                        }
                        else
                        {
                            // We are having trouble connecting, so spare the log
                            // Likely our PING just happened to conflict with someone sending msgs out to test that the
                            // link is working, after they restarted. This is breaking, but they did it to themselves...
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg("Ignoring fault after recovery: " + Environment.NewLine + ex.ToString(), true, true);
                            }
                        }
                    }
                    // Set after success and after a handled failure alike, so the connector counts
                    // as quiet again only 15 s later.
                    ServiceItem.HubLastMsgTime = DateTime.UtcNow;
                }
                // Raised after the timestamp is updated; LogTaskId is restored afterwards in case
                // a handler changed it.
                if (ConnRecovered)
                {
                    string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                    ConnectionRecovered?.Invoke(ServiceItem, RecoveredServiceName);
                    SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                }
                return true;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return false;
            }
            finally
            {
                // Clearing PingBusy lets TimerTask queue the connector again, and releasing the
                // semaphore lets PingQueueTask start the next ping; both run on every exit, early
                // returns included.
                ServiceItem.PingBusy = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                m_PingQueueSemaphore.Release();
            }
        }
        /// <summary>
        /// In the agent service programs, sets LogTaskId to ServiceLogTaskId; other programs keep
        /// theirs. With SkipMFT true it does nothing when the product category is Fsp.
        /// </summary>
        public void TraceToAgent(bool SkipMFT = false)
        {
            if (SkipMFT && SPIBaseSource.cSPI.ProductCategory == SPIBase.ProductCategories.Fsp)
            {
                return;
            }

            if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.AgentService
                || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.AgentService2)
            {
                SPIBaseSource.cSPI.LogTaskId = ServiceLogTaskId;
            }
        }
        // This client has a event wait, setup event.Set in Dispose, so this class can
        // release it after we are done with it...
        public void OrphanManualResetEvent(ManualResetEvent ManualResetEvent)
        {
            // An already signalled event is disposed at once; an unsignalled one is kept until a
            // later sweep finds it signalled.
            if (ManualResetEvent.WaitOne(0) == true)
            {
                ManualResetEvent.Dispose();
            }
            else
            {
                OrphanWaitHandle(ManualResetEvent);
            }
        }
        /// <summary>
        /// Adds the handle, then sweeps the whole list, so each call also frees earlier handles
        /// signalled since. This set disposes the handle from now on, so the caller must not.
        /// </summary>
        public void OrphanWaitHandle(WaitHandle WaitHandleToOrphan)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".OrphanWaitHandle");
                lock (m_OrphanedWaitHandles)
                {
                    m_OrphanedWaitHandles.Add(WaitHandleToOrphan);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Saving un-signaled event as an orphan. OrphanedWaitHandles.Count={0:n0}", m_OrphanedWaitHandles.Count), true, true);
                    }
                    // Release completed, orphaned events...
                    for (int i = m_OrphanedWaitHandles.Count - 1; i >= 0; i--)
                    {
                        if (m_OrphanedWaitHandles[i].WaitOne(0) == true)
                        {
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Releasing orphaned event. OrphanedWaitHandles.Count={0:n0}", (m_OrphanedWaitHandles.Count - 1)), true, true);
                            }
                            m_OrphanedWaitHandles[i].Dispose();
                            m_OrphanedWaitHandles[i] = null;
                            m_OrphanedWaitHandles.RemoveAt(i);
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
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #region throttling
        // target client machine, delay between bytes, calculated time of next permitted write

        public double SystemLimitBytesPerMS
        {
            get
            {
                // Reading either limit goes through LocalServiceItem, which creates the local
                // connector if it does not exist yet.
                return LocalServiceItem.ComputerConfig.SystemLimitBytesPerMS;
            }
        }
        public double SystemLimitPercentOfNet
        {
            get
            {
                return LocalServiceItem.ComputerConfig.SystemLimitPercentOfNet;
            }
        }
        /// <summary>
        /// One lock guards all throttle state below, across every connector and job.
        /// </summary>
        private object ThrottleSend_LockThrottling = new object();
        /// <summary>
        /// Timer value before which no write may start under the system-wide rate; 0.0 means no
        /// system booking is pending.
        /// </summary>
        private double ThrottleSend_SystemNextWriteAllowed = 0.0;
        /// <summary>
        /// Next-write time per job id; an entry is added on that job's first throttled write.
        /// </summary>
        private Dictionary<Guid, double> ThrottleSend_JobThrottles = new Dictionary<Guid, double>();
        /// <summary>
        /// Extra milliseconds added to a waiter's sleep. It grows by 0.1 for each caller that finds
        /// the link busy and resets to 0 when a write goes ahead.
        /// </summary>
        private double ThrottleSend_NewWaiterDelay = 0.0;
        // delay plus some is spread over all the new waiters
        public void ThrottleSend(int BytesToSend, SPIConnector Connector, double JobLimitBytesPerMS = 0, Guid? JobId = null)
        {
            // Sends to the local connector never wait.
            if (Connector == LocalServiceItem)
            {
                // i.e. not going to be throttled, nobody should call here, but...
                return;
            }
            // With every rate at 0.0 nothing is limited, and no throttle state is read or changed.
            if (SystemLimitBytesPerMS == 0.0 && Connector.LimitBytesPerMS == 0.0 && JobLimitBytesPerMS == 0.0)
            {
                // not going to be throttled
                return;
            }
            while (true)
            {
                double WaitMS = 0.0;
                bool MustWait = false;
                double PerfHR = SPIStdBaseWLib.SPIBaseW.HighResTimer();
                lock (ThrottleSend_LockThrottling)
                {
                    // Starts from the connector's own next-write time and raises it to the system
                    // or job time when either is later, ending with the latest of the three.
                    double ConnectorNextWriteAllowed = Connector.NextWriteAllowed;
                    if (ThrottleSend_SystemNextWriteAllowed != 0.0 && ThrottleSend_SystemNextWriteAllowed > ConnectorNextWriteAllowed)
                    {
                        // System is next more restrictive waiter
                        ConnectorNextWriteAllowed = ThrottleSend_SystemNextWriteAllowed;
                    }
                    // Job throttling applies only with a non-zero job rate and a non-null,
                    // non-empty job id.
                    if (JobLimitBytesPerMS != 0.0 && JobId != null && JobId != System.Guid.Empty)
                    {
                        double JobNextWriteAllowed = 0;
                        if (ThrottleSend_JobThrottles.TryGetValue(JobId.Value, out JobNextWriteAllowed))
                        {
                            if (JobNextWriteAllowed != 0 && JobNextWriteAllowed > ConnectorNextWriteAllowed)
                            {
                                // Job Socket is next more restrictive waiter
                                ConnectorNextWriteAllowed = JobNextWriteAllowed;
                            }
                        }
                    }
                    // Is there a conflict?
                    if (ConnectorNextWriteAllowed > PerfHR)
                    {
                        // Hey, go away for a while... we are using xx ms worth of link...
                        WaitMS = ConnectorNextWriteAllowed - PerfHR + ThrottleSend_NewWaiterDelay;
                        ThrottleSend_NewWaiterDelay += 0.1D;
                        MustWait = true;
                    }
                    else
                    {
                        // Clear throttling delay, set new target for the single active waiter
                        ThrottleSend_NewWaiterDelay = 0.0;
                        ThrottleSend_SystemNextWriteAllowed = 0.0;
                        // Every message which is transmitted adds to the allowed line...
                        if (SystemLimitBytesPerMS != 0.0)
                        {
                            ThrottleSend_SystemNextWriteAllowed = PerfHR + BytesToSend / SystemLimitBytesPerMS;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Sending {0:n0} bytes to {1}. System send duration={2:n3}ms", BytesToSend, Connector.ComputerName, BytesToSend / SystemLimitBytesPerMS), true, true);
                            }
                        }
                        // A connector with no rate of its own keeps 0.0 here.
                        Connector.NextWriteAllowed = 0.0;
                        if (Connector.LimitBytesPerMS != 0.0)
                        {
                            Connector.NextWriteAllowed = PerfHR + BytesToSend / Connector.LimitBytesPerMS;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Sending {0:n0} bytes to {1}. Destination send duration={2:n3}ms", BytesToSend, Connector.ComputerName, BytesToSend / Connector.LimitBytesPerMS), true, true);
                            }
                        }
                        if (JobLimitBytesPerMS != 0.0 && JobId != null && JobId != System.Guid.Empty)
                        {
                            double JobBytesPerMS = 0;
                            // The job's entry is created on its first throttled write and then set
                            // to the end of this write's booking.
                            if (!ThrottleSend_JobThrottles.TryGetValue(JobId.Value, out JobBytesPerMS))
                            {
                                ThrottleSend_JobThrottles.Add(JobId.Value, 0);
                            }
                            ThrottleSend_JobThrottles[JobId.Value] = PerfHR + BytesToSend / JobLimitBytesPerMS;
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("Sending {0:n0} bytes to {1}. Job send duration={2:n3}ms", BytesToSend, Connector.ComputerName, BytesToSend / JobLimitBytesPerMS), true, true);
                            }
                        }
                    }
                }
                if (!MustWait)
                {
                    break; // deliver bytes...
                }
                // Do not hold lock when waiting...
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format(@"Write to {0} waiting {1:n3}ms, ", Connector.ComputerName, WaitMS)
                        + Environment.NewLine
                        + string.Format(@"    JobLimitBytesPerMS={0:n0}, SystemLimitBytesPerMS={1:n0}", JobLimitBytesPerMS, SystemLimitBytesPerMS)
                        , true, true);
                }
                // Sleeps outside the lock and then loops to recheck, since another writer may have
                // booked the link during the sleep.
                SPIBaseW.SleepHighRes(WaitMS, false);
            }
        }
        #endregion throttling
        #region file IO operations
        /// <summary>
        /// Prepares a file-task response and passes it to CommunicatorSet.SaveFileIOResponse. When
        /// no outstanding request matches, the five listed actions are dispatched through
        /// CopyBlockEvent as new work, and any other action is logged.
        /// </summary>
        public void EnqueueFileIOResponse(JalmeDor.FileTaskRequest Response)
        {
            int RoutineIdx = 0;
            try
            {
                if (SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.AgentService
                    || SPIBaseSource.cSPI.SPIProgramId == SPIBase.SPIProgramIds.AgentService2)
                {
                    // In the agent services the job's display id becomes the log task id before
                    // SPIEnter, so the whole call logs under that job.
                    SPIBaseSource.cSPI.LogTaskId = Response.JobDisplayId;
                }
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".EnqueueFileIOResponse");
                // A null ActionPaths becomes an empty array, so the code below and later handlers
                // get a non-null array.
                if (Response.ActionPaths == null)
                {
                    Response.ActionPaths = new JalmeDor.ActionPath[0];
                }
                //
                // Clean Exception info up for transfer...
                //
                if (Response.exData != null)
                {
                    Response.ex = Response.exData.CreateMELRADEXException(SPIBaseSource.cSPI);
                    Response.exData = null;
                }
                // ActionPaths is never null here after the step above; the length check skips the
                // scan for an empty array.
                if (Response.ActionPaths != null && Response.ActionPaths.Length != 0)
                {
                    int MaxIdxPath = -1;
                    bool CompacktionReq = false;
                    // One pass converts each path's result exception data and checks whether each
                    // non-null path sits at the index its IdxPath names, recording the largest
                    // IdxPath.
                    for (int nIdx = 0; nIdx <= Response.ActionPaths.GetUpperBound(0); nIdx++)
                    {
                        if (Response.ActionPaths[nIdx] != null)
                        {
                            JalmeDor.ActionPath ActionPath = Response.ActionPaths[nIdx];
                            if ((int)ActionPath.IdxPath != nIdx)
                            {
                                CompacktionReq = true;
                            }
                            if (ActionPath.IdxPath > MaxIdxPath)
                            {
                                MaxIdxPath = ActionPath.IdxPath;
                            }
                            if (ActionPath.ResultExData != null)
                            {
                                ActionPath.ResultEx = ActionPath.ResultExData.CreateMELRADEXException(SPIBaseSource.cSPI);
                                ActionPath.ResultExData = null;
                            }
                        }
                    }
                    // Rebuilds the array so each path lands at index IdxPath. Example: paths with
                    // IdxPath 0 and 3 at positions 0 and 1 give a new array of length 4 with
                    // entries 1 and 2 null. Two paths with the same IdxPath leave the later one.
                    if (CompacktionReq == true)
                    {
                        JalmeDor.ActionPath[] ActionPaths = new JalmeDor.ActionPath[MaxIdxPath + 1];
                        for (int nIdx = 0; nIdx <= Response.ActionPaths.GetUpperBound(0); nIdx++)
                        {
                            if (Response.ActionPaths[nIdx] != null)
                            {
                                ActionPaths[(int)Response.ActionPaths[nIdx].IdxPath] = Response.ActionPaths[nIdx];
                            }
                        }
                        Response.ActionPaths = ActionPaths;
                    }
                }
                // False means the communicator set matched this response to no outstanding
                // request.
                if (CommunicatorSet.SaveFileIOResponse(Response) == false)
                {
                    // Given service restarts, this "failure" is not unexpected...
                    if (Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.KillTask
                        && Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.IsBackupMode
                        && Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.IsRestoreMode
                        && Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.ServiceTaskNotification
                        && Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.ForwardRequest
                        )
                    {
                        // The exception object is built but not thrown; the response text is
                        // logged when logging is active.
                        LandaRia.SPIException spie = new LandaRia.SPIException(SPIBaseSource.cSPI, true, null, 0, "Callback response failed to match any outstanding request. ", SPIBase.EventSeverity.Event_None, SPIBase.EventCategory.None);
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg(Response.ToString(), true, true);
                        }
                    }
                    else
                    {
                        // Find where request originated...
                        // Many calls from client to serviceA, then serviceA wants to forward work to client side serviceB
                        // Receiving end needs to understand where the request to do work came from,
                        // comServiceName is the name of the computer, which the service is allowed to talk to when it needs to
                        // originate requests to other services...
                        string ComputerName = Response.OriginComServerName;
                        // OriginComServerName is used only when its flag is set; otherwise the
                        // response's own ComServerName names the origin.
                        if ((Response.Flags2 & JalmeDor.FileTaskRequest.RequestFlags2.OriginComServerName) == 0)
                        {
                            ComputerName = Response.ComServerName;
                        }
                        SPIConnector ComService = this.FindConnectorByComputerName(ComputerName);
                        // A response whose origin connector is not on this machine is rewritten as
                        // ForwardRequest, keeping its action in ForwardedFileAction; one already
                        // marked ForwardRequest is not wrapped again.
                        if (ComService.OnLocalMachine == false && Response.FileAction != JalmeDor.FileTaskRequest.ActionRequests.ForwardRequest)
                        {
                            // Translate to a new request format, so shared services can determine where their request is from
                            Response.ForwardedFileAction = Response.FileAction;
                            Response.FileAction = JalmeDor.FileTaskRequest.ActionRequests.ForwardRequest;
                        }
                        if (Response.FileAction == JalmeDor.FileTaskRequest.ActionRequests.ForwardRequest)
                        {
                            // Every ForwardRequest, rewritten here or arriving as one, carries its
                            // origin connector.
                            Response.ServiceItem = ComService;
                        }
                        // LogTaskId is saved and restored around the event, as handlers may change
                        // it.
                        string LocalLogTaskId = SPIBaseSource.cSPI.LogTaskId;
                        if (CopyBlockEvent != null)
                        {
                            CopyBlockEvent(Response);
                        }
                        SPIBaseSource.cSPI.LogTaskId = LocalLogTaskId;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Hands each byte array a request holds back to BufferManager: the main buffer, each file
        /// buffer, the delta needs and each find member's security data. Each field gets back
        /// whatever the release leaves in the ref variable.
        /// </summary>
        public void ReleaseBuffers(JalmeDor.FileTaskRequest Request)
        {
            // Null or empty main and delta buffers are skipped; file buffers and find-member
            // security data are passed on without a length check.
            if (Request.Buffer != null && Request.Buffer.Buffer != null && Request.Buffer.Buffer.Length != 0)
            {
                byte[] Buffer = Request.Buffer.Buffer;
                BufferManager.ReleaseBuffer(ref Buffer);
                Request.Buffer.Buffer = Buffer;
            }
            if (Request.FileBuffers != null)
            {
                foreach (JalmeDor.FileBuffer FileBuffer in Request.FileBuffers)
                {
                    byte[] Buffer = FileBuffer.Buffer;
                    BufferManager.ReleaseBuffer(ref Buffer);
                    FileBuffer.Buffer = Buffer;
                }
            }
            if (Request.DeltaRequest != null && Request.DeltaRequest.Needs != null && Request.DeltaRequest.Needs.Length != 0)
            {
                byte[] Buffer = Request.DeltaRequest.Needs;
                BufferManager.ReleaseBuffer(ref Buffer);
                Request.DeltaRequest.Needs = Buffer;
            }
            if (Request.FindData != null && Request.FindData.FindDataMembers != null)
            {
                foreach (JalmeDor.MELRADEXFindDataMember FindDataMember in Request.FindData.FindDataMembers)
                {
                    byte[] Buffer = FindDataMember.Security;
                    BufferManager.ReleaseBuffer(ref Buffer);
                    FindDataMember.Security = Buffer;
                }
            }
        }
        #endregion file-io
        /// <summary>
        /// Like the other Signal methods, raises its event on the caller's thread; with no
        /// subscribers the null-conditional call does nothing.
        /// </summary>
        public void SignalAgentDiscovered(SPIConnector Connector)
        {
            this.AgentDiscovered?.Invoke(Connector);
        }
        public void SignalAgentConnectionEstablished(SPIConnector ServiceItem)
        {
            // Unlike SignalConnectionEstablished, this restores the caller's LogTaskId after the
            // handlers run.
            string LocalTaskId = SPIBaseSource.cSPI.LogTaskId;
            this.ConnectionEstablished?.Invoke(ServiceItem);
            SPIBaseSource.cSPI.LogTaskId = LocalTaskId;
        }
        public void SignalConnectionRecovered(SPIConnector ServiceItem, string RecoveredServiceName)
        {
            string LocalTaskId = SPIBaseSource.cSPI.LogTaskId;
            this.ConnectionRecovered?.Invoke(ServiceItem, RecoveredServiceName);
            SPIBaseSource.cSPI.LogTaskId = LocalTaskId;
        }
        #region PubSub Events

        public delegate void HubStatusesEventHandler(
            JalmeDor.MFTFileStatusPkg FileStatusPkg);

        public delegate void HubDBUpdatesEventHandler(
            JalmeDor.MFTDBUpdates MFTDBUpdates);

        public delegate void AgentDiscoveredEventHandler(
            SPIConnector Connector);

        public delegate void ConnectionLostEventHandler(
            SPIConnector Connector, LandaRia.SPIException exMELRADEX);

        public delegate void ConnectionRecoveredEventHandler(
            SPIConnector Connector, string RecoveredServiceName);

        public delegate void ConnectionEstablishedEventHandler(
            SPIConnector Connector);

        public delegate void StatusObjectChangeEventHandler(
            JalmeDor.ObjectChange ObjectChange,
            Guid ComServiceId);

        public delegate void StatusPackagesEventHandler(
            JalmeDor.StatusPackage[] StatusPackages,
            Guid ComServiceId);

        public delegate void StatusPublisherRequestEventHandler(
            JalmeDor.PublisherRequest StatusNeedChangeInfo);

        public delegate void StatusCommandEventHandler(
            JalmeDor.CommandRequest CommandRequest,
            Guid ComServiceId);

        public delegate void StatusLicenseUpdateEventHandler(
            JalmeDor.LicenseUpdate ServiceLicenses,
            JalmeDor.LicenseUpdate SchedLicenses);

        public delegate void LockListFromServiceEventHandler(
            JalmeDor.LockList LockList);

        public delegate void MonitorEventsEventHandler(
            JalmeDor.ResponseMonitorEvents ResponseMon, ref bool SendMoreEvents);

        public delegate void QueryJournalEventHandler(
            JalmeDor.ResponseQueryJournal ResponseQuery);

        public delegate void ResponseEventHandler(
            JalmeDor.ResponseToRequest ResponseReq);

        public delegate void DelayFileCopiesChangedEventHandler(
            SPIConnector ComService);

        public delegate void SessionDroppedEventHandler(
            SPIConnector ServiceItem, LandaRia.SPIException exMELRADEX, string ServiceName, string SessionId);

        public delegate void FileIOLastCallbackChannelDroppedEventHandler(
            SPIConnector ServiceItem, Guid SourceId, LandaRia.SPIBase.SPIProgramIds ProgramId);

        public delegate void FileIOCallbackChannelSavedEventHandler(
            SPIConnector ServiceItem, Guid SourceId);

        public delegate void PingCopyBlockTaskEventHandler(
            SPIConnector ServiceItem, Guid TaskId);

        public delegate void CopyBlockEventEventHandler(
            JalmeDor.FileTaskRequest Request);

        /// <summary>
        /// Raised through the Signal methods; ConnectionRecovered is also raised directly by
        /// PingServices, and CopyBlockEvent by EnqueueFileIOResponse.
        /// </summary>
        public event HubStatusesEventHandler HubStatuses;
        public event HubDBUpdatesEventHandler HubDBUpdates;
        public event AgentDiscoveredEventHandler AgentDiscovered;
        public event ConnectionLostEventHandler ConnectionLost;
        public event ConnectionRecoveredEventHandler ConnectionRecovered;
        public event ConnectionEstablishedEventHandler ConnectionEstablished;
        public event StatusObjectChangeEventHandler StatusObjectChange;
        public event StatusPackagesEventHandler StatusPackagesEvent;
        public event StatusPublisherRequestEventHandler StatusPublisherRequest;
        public event StatusCommandEventHandler StatusCommand;
        public event StatusLicenseUpdateEventHandler StatusLicenseUpdate;
        public event LockListFromServiceEventHandler LockListFromService;
        public event MonitorEventsEventHandler MonitorEvents;
        public event QueryJournalEventHandler QueryJournal;
        public event ResponseEventHandler Response;

        public event DelayFileCopiesChangedEventHandler DelayFileCopiesChanged;
        public event SessionDroppedEventHandler SessionDropped;
        public event FileIOLastCallbackChannelDroppedEventHandler FileIOLastCallbackChannelDropped;
        public event FileIOCallbackChannelSavedEventHandler FileIOCallbackChannelSaved;
        public event PingCopyBlockTaskEventHandler PingCopyBlockTask;
        public event CopyBlockEventEventHandler CopyBlockEvent;

        // Various status, client would escape process upon service restart...
        public void SignalHubStatuses(
            JalmeDor.MFTFileStatusPkg FileStatusPkg)
        {
            this.HubStatuses?.Invoke(FileStatusPkg);
        }

        // Various status, client would escape process upon service restart...
        public void SignalHubDBUpdates(
            JalmeDor.MFTDBUpdates MFTDBUpdates)
        {
            this.HubDBUpdates?.Invoke(MFTDBUpdates);
        }
        public void SignalStatusObjectChange(
            JalmeDor.ObjectChange ObjectChange, Guid ComServiceId)
        {
            this.StatusObjectChange?.Invoke(ObjectChange, ComServiceId);
        }

        public void SignalStatusPackagesEvent(
            JalmeDor.StatusPackage[] StatusPackages, Guid ComServiceId)
        {
            this.StatusPackagesEvent?.Invoke(StatusPackages, ComServiceId);
        }

        public void SignalStatusPublisherRequest(
            JalmeDor.PublisherRequest StatusNeedChangeInfo)
        {
            this.StatusPublisherRequest?.Invoke(StatusNeedChangeInfo);
        }

        public void SignalStatusCommand(
            JalmeDor.CommandRequest CommandRequest, Guid ComServiceId)
        {
            this.StatusCommand?.Invoke(CommandRequest, ComServiceId);
        }

        public void SignalStatusLicenseUpdate(
            JalmeDor.LicenseUpdate ServiceLicenses,
            JalmeDor.LicenseUpdate SchedLicenses
            )
        {
            this.StatusLicenseUpdate?.Invoke(ServiceLicenses, SchedLicenses);
        }

        public void SignalLockListFromService(JalmeDor.LockList LockList)
        {
            this.LockListFromService?.Invoke(LockList);
        }

        // For any Service
        public void SignalMonitorEvents(
            JalmeDor.ResponseMonitorEvents ResponseMon, ref bool SendMoreEvents)
        {
            // All handlers share the one SendMoreEvents variable, so each sees the value left by
            // the one before, and the caller gets the last handler's value.
            this.MonitorEvents?.Invoke(ResponseMon, ref SendMoreEvents);
        }

        public void SignalQueryJournal(
            JalmeDor.ResponseQueryJournal ResponseQuery)
        {
            this.QueryJournal?.Invoke(ResponseQuery);
        }

        public void SignalResponse(
            JalmeDor.ResponseToRequest ResponseReq)
        {
            this.Response?.Invoke(ResponseReq);
        }
        // For Job and Request contexts only
        public void SignalDelayFileCopiesChanged(SPIConnector ComService)
        {
            this.DelayFileCopiesChanged?.Invoke(ComService);
        }

        public void SignalSessionDropped(SPIConnector ServiceItem, LandaRia.SPIException exMELRADEX, string ServiceName, string SessionId)
        {
            this.SessionDropped?.Invoke(ServiceItem, exMELRADEX, ServiceName, SessionId);
        }

        public void SignalFileIOLastCallbackChannelDropped(SPIConnector ServiceItem, Guid SourceId, LandaRia.SPIBase.SPIProgramIds ProgramId)
        {
            this.FileIOLastCallbackChannelDropped?.Invoke(ServiceItem, SourceId, ProgramId);
        }

        public void SignalFileIOCallbackChannelSaved(SPIConnector ServiceItem, Guid SourceId)
        {
            this.FileIOCallbackChannelSaved?.Invoke(ServiceItem, SourceId);
        }

        public void SignalPingCopyBlockTask(SPIConnector ServiceItem, Guid TaskId)
        {
            this.PingCopyBlockTask?.Invoke(ServiceItem, TaskId);
        }

        public void SignalCopyBlockEvent(JalmeDor.FileTaskRequest Request)
        {
            this.CopyBlockEvent?.Invoke(Request);
        }
        #endregion

        #region Connection Statuses
        public void SignalConnectionEstablished(SPIConnector Connector)
        {
            this.ConnectionEstablished?.Invoke(Connector);
        }

        /// <summary>
        /// Aborts the connector's active requests on every call, but raises ConnectionLost only
        /// while ReportConnectionLost is true and then clears it, so repeated failures report once
        /// while the flag stays false.
        /// </summary>
        public void SignalConnectionLost(SPIConnector Connector, LandaRia.SPIException exMELRADEX)
        {
            string LocalTaskId = SPIBaseSource.cSPI.LogTaskId;
            SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("SignalConnectionLost Connector={0}", Connector.ComputerName), true, true);
            Connector.AbortActiveRequests();
            if (Connector.ReportConnectionLost == false)
            {
                return;
            }
            Connector.ReportConnectionLost = false;
            ConnectionLost?.Invoke(Connector, exMELRADEX);
            SPIBaseSource.cSPI.LogTaskId = LocalTaskId;
        }
        #endregion
        #region Dispose, etc.
        #region IDisposable Support
        // To detect redundant calls
        private bool disposedValue = false;

        // ReSharper disable once UnusedParameter.Local
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue is set first, so TimerTask's loop and the ping code stop before
            // starting more work; a second call does nothing.
            if (!disposedValue)
            {
                disposedValue = true;
                if (disposing)
                {
                    int RoutineIdx = 0;
                    try
                    {
                        RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Dispose");
                        // Wakes TimerTask from its wait, so m_TimerTask.Wait returns promptly
                        // instead of after up to 30 s.
                        m_TimerWait.Set();
                        if (m_TimerTask != null)
                        {
                            m_TimerTask.Wait();
                            m_TimerTask.Dispose();
                            m_TimerTask = null;
                        }
                        if (CommunicatorSet != null)
                        {
                            CommunicatorSet.Dispose();
                            CommunicatorSet = null;
                        }
                        // Enumerates the ConnectorList snapshot, so disposing connectors never
                        // touches the dictionary being enumerated; the map is cleared afterwards.
                        foreach (SPIConnector ConnectionInfo in ConnectorList)
                        {
                            ConnectionInfo.Dispose();
                        }
                        lock (m_ConnectorsByName)
                        {
                            m_ConnectorsByName.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported and not rethrown.
                        SPIBaseSource.SPI_AssertErrAttach(ex);
                    }
                    finally
                    {
                        SPIBaseSource.cSPI.SPIExit(RoutineIdx);
                    }
                }
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
