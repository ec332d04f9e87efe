/*
 * Holds the desktop's process-wide state in static fields and links the hub connections to the
 * main window. Assigning ServiceSet or ConnectorSet moves the event handlers onto the new object.
 * Those handlers turn status and connection events into alert counts and messages on the main
 * window. HubComService and HubConnector look up the hub's server name in the database when first
 * read, and keep the result until it disconnects or g_DBHubId changes. g_cMFTDb, ServiceSet,
 * ConnectorSet, g_MainWindow and g_WPFThemes must already be assigned for these properties and
 * handlers to do their work.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using MFTEnums = SPIStdEnumLib.MFTEnums; // MFT Standard Enums
using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
    static internal class Globals
    {   private const string ModuleName = "Globals";

        /// <summary>
        /// Static and null until assigned elsewhere; nothing in this class reads it.
        /// </summary>
        internal static MFTLicenseLib.SyncLicense g_cSyncLicense = null;

        // SPICrypto object instance - all we ever want.
        internal static SPICryptoLib.SPICrypto g_cCrypto = null;

        // SPIW object instance - all we ever want.
        internal static SPIStdBaseWLib.SPIBaseW g_cSPIW = null;

        /// <summary>
        /// Defaults to false as a static bool; this class only stores the value and never reads it.
        /// </summary>
        internal static bool g_DisplayAlphaFeatures;

        /// <summary>
        /// Replaced as a whole by RefreshSecurityTable with an untracked snapshot of every Security
        /// row, so changes to these objects are not saved back.
        /// </summary>
        internal static List<MFTDbHubLib.Security> g_SecurityTable = null;

        /// <summary>
        /// Used for alerts and for DebugNotify in every catch block here, so the handlers below
        /// assume it is already set.
        /// </summary>
        internal static SPIWPFLib.WPFTheme g_WPFThemes = null;
        internal static string g_HelpTopicId = "";
        internal static MFTDbHubLib.MFTDbHub g_cMFTDb = null;
        internal static MFTDesktopRoots g_MFTDesktopRoots = null;
        /// <summary>
        /// Starts on the GettingStarted tab until other code records another selection.
        /// </summary>
        internal static MainWindow.SelectedTabType g_SelectedRibbonTab = MainWindow.SelectedTabType.GettingStarted;
        /// <summary>
        /// Read by every event handler below without a null check; an exception raised before the
        /// window exists is caught and passed to DebugNotify.
        /// </summary>
        internal static MainWindow g_MainWindow = null;
        internal static Splash g_SplashWindow = null;

        // The shared SPIBase and this machine's name, as the editors read them through Globals.
        internal static LandaRia.SPIBase cSPI => SPIBaseSource.cSPI;
        /// <summary>
        /// Both are read-through properties, so each access fetches the current SPIBaseSource
        /// instance and machine name instead of a stored copy.
        /// </summary>
        internal static string CurMachineName => SPIStdBaseWLib.MachineName.LocalMachineName;

        /// <summary>
        /// Created lazily by CurUserSecurityGroups when still null; RefreshSecurityTable needs it
        /// set before it can seed default security rows.
        /// </summary>
        internal static MFTObjSecurityLib.MFTObjSecurity g_ObjSecurity = null;

        /// <summary>
        /// Object caches keyed by Guid, except servers, which are keyed by an int id; they start
        /// empty and are filled by other code.
        /// </summary>
        internal static Dictionary<Guid, RootPathObject> g_RootPathDictionary = new Dictionary<Guid, RootPathObject>();
        internal static Dictionary<Guid, RuleObject> g_RuleDictionary = new Dictionary<Guid, RuleObject>();
        internal static Dictionary<Guid, RuleSetObject> g_RuleSetDictionary = new Dictionary<Guid, RuleSetObject>();
        internal static Dictionary<Guid, DesktopFolderObject> g_RuleSetGroupDictionary = new Dictionary<Guid, DesktopFolderObject>();
        internal static Dictionary<int, ServerObject> g_ServerDictionary = new Dictionary<int, ServerObject>();


        // SPI service set instance - used by all membership tree items.
        private static SPIComServiceSetLib.ComServiceSet _ServiceSet = null;
        /// <summary>
        /// Replacing the service set detaches all three handlers from the old instance before
        /// attaching them to the new one. The old object therefore stops calling into this class,
        /// and assigning the same instance again does not add duplicate handlers.
        /// </summary>
        internal static SPIComServiceSetLib.ComServiceSet ServiceSet
        {   [System.Diagnostics.DebuggerNonUserCode]
            get { return _ServiceSet; }
            // Synchronized on a static setter locks on the Globals type, so two threads that swap
            // the service set at once cannot interleave detaching and attaching.
            [System.Diagnostics.DebuggerNonUserCode]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_ServiceSet != null)
                {
                    // Disconnect events.
                    _ServiceSet.StatusPackagesEvent -= ServiceSet_StatusPackages;
                    _ServiceSet.ConnectionLost -= ServiceSet_ConnectionLost;
                    _ServiceSet.ConnectionEstablished -= ServiceSet_ConnectionEstablished;
                }
                _ServiceSet = value;
                if (value != null)
                {
                    // Connect events.
                    _ServiceSet.StatusPackagesEvent += ServiceSet_StatusPackages;
                    _ServiceSet.ConnectionLost += ServiceSet_ConnectionLost;
                    _ServiceSet.ConnectionEstablished += ServiceSet_ConnectionEstablished;
                }
            }
        }

        /// <summary>
        /// Row type for g_HubList, pairing a hub's numeric id with its display name.
        /// </summary>
        public class HubListItem
        {
            public int HubId { get; set; }
            public string HubName { get; set; }
        }
        /// <summary>
        /// An ObservableCollection so bound WPF controls see adds and removes. The property is
        /// get-only, so callers change the contents, never the instance.
        /// </summary>
        public static ObservableCollection<HubListItem> g_HubList { get; } = new ObservableCollection<HubListItem>();

        // MFT connector set object.
        private static MFTConnectorLib.MFTConnectorSet _ConnectorSet = null;
        /// <summary>
        /// Same detach-then-attach pattern as ServiceSet, under the same type-wide lock, for the
        /// four connector events.
        /// </summary>
        internal static MFTConnectorLib.MFTConnectorSet ConnectorSet
        {   [System.Diagnostics.DebuggerNonUserCode]
            get { return _ConnectorSet; }
            [System.Diagnostics.DebuggerNonUserCode]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_ConnectorSet != null)
                {   // Disconnect events.
                    _ConnectorSet.HubDBUpdates -= ConnectorSet_HubDBUpdates;
                    _ConnectorSet.HubStatuses -= ConnectorSet_HubStatuses;
                    _ConnectorSet.ConnectionEstablished -= ConnectorSet_ConnectionEstablished;
                    _ConnectorSet.ConnectionLost -= ConnectorSet_ConnectionLost;
                }
                _ConnectorSet = value;
                if (value != null)
                {   // Connect events.
                    _ConnectorSet.HubDBUpdates += ConnectorSet_HubDBUpdates;
                    _ConnectorSet.HubStatuses += ConnectorSet_HubStatuses;
                    _ConnectorSet.ConnectionEstablished += ConnectorSet_ConnectionEstablished;
                    _ConnectorSet.ConnectionLost += ConnectorSet_ConnectionLost;
                }
            }
        }

        internal static bool g_DesktopInitialized = false;

        internal static bool g_RunDBRepair = false;

        private static short _DBHubId = 0;

        /// <summary>
        /// Setting a new hub id while one is already set drops every service item class and hub
        /// connection first. Both cached hub objects are then cleared, so the next read of
        /// HubComService or HubConnector resolves the hub again. When the previous id is 0, nothing
        /// is dropped, so ServiceSet and HubConnector are only needed once an id has been set.
        /// </summary>
        internal static short g_DBHubId
        {
            get { return _DBHubId; }
            set { 
                // This reads HubConnector, which may query the database and create a connector
                // just so DropConnections can be called on it.
                if (_DBHubId != 0) {
                    ServiceSet.DropAllServiceItemClasses();
                    HubConnector.DropConnections();
                }
                _DBHubId = value; _HubComService = null; _HubConnector = null;
            }
        }


        // Well-known SPI service (comm) ID for Hub.
        private static SPIComServiceSetLib.ComServiceItem _HubComService = null;
        /// <summary>
        /// The cached item is reused only while it reports StatusConnected; otherwise a new
        /// database context is opened and the hub server is looked up again.
        /// </summary>
        internal static SPIComServiceSetLib.ComServiceItem HubComService
        {
            get
            {   if (_HubComService == null || !_HubComService.StatusConnected)
                {   using (MFTDbHubLib.MftEntities EntitiesContext = g_cMFTDb.CreateMftEntitiesContext(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        // The lookup tries, in order: the ServerName of the first active hub row;
                        // then the Servers.ServerName joined on ServerId for any hub row, active
                        // or not; and finally the local machine name. For example, with one
                        // inactive hub row pointing at server "HUB1", the first query returns
                        // null, the join returns "HUB1", and the service item is created for HUB1.
                        var HubServerName = EntitiesContext.HubControls
                            .Where(h => h.IsHub && h.IsActive)
                            .Select(h => h.ServerName)
                            .FirstOrDefault();
                        // if there's no hub defined, fall back on the computer the desktop is running on.
                        if (string.IsNullOrEmpty(HubServerName)) HubServerName = EntitiesContext.HubControls.Join(EntitiesContext.Servers, h => h.ServerId, s => s.ServerId, (h, s) => new { h, s })
                                .Where(h => h.h.IsHub)
                                .Select(h => h.s.ServerName).FirstOrDefault();

                        if (string.IsNullOrEmpty(HubServerName))
                        {   if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Failed to find Hub name. Using current machine. ", true, true);
                            HubServerName = SPIStdBaseWLib.MachineName.LocalMachineName;
                        }
                        // FindOrCreateServiceItem is given the resolved name, so a lost connection
                        // to the same server is replaced through the service set rather than by a
                        // new object here.
                        _HubComService = ServiceSet.FindOrCreateServiceItem(HubServerName, "", MFTEnums.AgentConfig_Flags.UsesMFTHubService);
                    }
                }
                return _HubComService;
            }
        }

        // Well-known MFT connector for HIS.
        private static MFTConnectorLib.MFTConnector _HubConnector = null;
        /// <summary>
        /// Resolves the hub server the same way as HubComService, but caches an MFTConnector from
        /// ConnectorSet and re-resolves whenever HubConnected is false.
        /// </summary>
        internal static MFTConnectorLib.MFTConnector HubConnector
        {
            get
            {
                if (_HubConnector == null || !_HubConnector.HubConnected)
                {
                    using (MFTDbHubLib.MftEntities EntitiesContext = g_cMFTDb.CreateMftEntitiesContext(System.Data.IsolationLevel.ReadCommitted, 0, false))
                    {
                        var HubServerName = EntitiesContext.HubControls
                            .Where(h => h.IsHub && h.IsActive)
                            .Select(h => h.ServerName)
                            .FirstOrDefault();
                        // if there's no hub defined, fall back on the computer the desktop is running on.
                        if (string.IsNullOrEmpty(HubServerName)) HubServerName = EntitiesContext.HubControls.Join(EntitiesContext.Servers, h => h.ServerId, s => s.ServerId, (h, s) => new { h, s })
                                .Where(h => h.h.IsHub)
                                .Select(h => h.s.ServerName).FirstOrDefault();

                        if (string.IsNullOrEmpty(HubServerName))
                        {   if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Failed to find Hub name. Using current machine. ", true, true);
                            HubServerName = SPIStdBaseWLib.MachineName.LocalMachineName;
                        }
                        _HubConnector = ConnectorSet.FindOrCreateMFTConnector(HubServerName, "", MFTEnums.AgentConfig_Flags.UsesMFTHubService);
                    }
                }
                return _HubConnector;
            }
        }

        //Generic description text window
        static internal void DisplayAlert(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null,
                                        int Width = 400)
        {
            try
            {
                // WPF windows must be created on the dispatcher thread. On that thread the alert
                // is shown directly; from any other thread, Dispatcher.Invoke runs it there and
                // blocks the caller until it finishes.
                if (Thread.CurrentThread == Application.Current.Dispatcher.Thread) g_WPFThemes.DisplayAlert(Message, Owner, Header, DialogStartupLocation, null, Width);
                else Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => g_WPFThemes.DisplayAlert(Message, Owner, Header, DialogStartupLocation, null, Width)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends one database change to the hub as a batch of one. It returns without sending when
        /// no connector can be resolved, or when the connector is still disconnected after a
        /// status-service connect attempt.
        /// </summary>
        internal static void SendDbUpdateToHub(JalmeDor.MFTDBUpdate Update)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                // If the Hub hasn't been defined, return.
                if (HubConnector == null) return;
                // A connect attempt is made before the HubConnected check, so a send can bring the
                // link up first; each HubConnector read below may itself re-resolve the connector.
                g_MainWindow.MFTMainControl.ConnectToHubStatusService();
                if (!HubConnector.HubConnected) return;

                List<JalmeDor.MFTDBUpdate> DBUpdateLst = new List<JalmeDor.MFTDBUpdate>();
                DBUpdateLst.Add(Update);

                JalmeDor.MFTDBUpdates Updates = new JalmeDor.MFTDBUpdates();
                Updates.DBUpdates = DBUpdateLst;
                // The batch is marked NotAnEcho and given a fresh RequestId on every call, so two
                // sends of the same update still carry different ids.
                Updates.Flags = JalmeDor.MFTDBUpdates.MFTDBUpdates_Flags.NotAnEcho;
                Updates.RequestId = Guid.NewGuid();

                // Failures reported as returned exception data are only logged; thrown exceptions
                // reach the catch block and go to DebugNotify.
                SPIFileIOShared.MELRADEXExceptionData ExData = HubConnector.HubUIUpdates(Updates);
                if (ExData != null) {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive) SPIBaseSource.cSPI.cSPILog.InsertMsg("Error sending database updates - " + ExData.ToString(), true, true);
                }
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// Only the first package sets the alert count and status message. Every package, including
        /// the first, is then queued to the main control for object refreshes. An empty array
        /// changes nothing.
        /// </summary>
        private static void ServiceSet_StatusPackages(SPIFileIOShared.StatusPackage[] StatusPackages, Guid ComServiceId)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                if (StatusPackages.Count() > 0)
                {   SPIFileIOShared.StatusPackage Status = StatusPackages[0];
                    g_MainWindow.NumSystemAlerts = Status.NumSystemAlerts;
                    // set some status messages.
                    if ((Status.Flags & SPIFileIOShared.StatusPackage.StatusPkg_Flags.HistoryDeleteActive) != 0) g_MainWindow.StatusMessage = "History deleting active. ";
                    else g_MainWindow.StatusMessage = "";
                }

                // notify all the objects.
                foreach (var Status in StatusPackages)
                    g_MainWindow.MFTMainControl.QueueObjectChanges(Status);
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// PerfHandle stays 0 if SPIEnter throws, and SPIExit in finally is still called with that
        /// value; the other handlers follow the same pattern.
        /// </summary>
        private static void ConnectorSet_HubDBUpdates(JalmeDor.MFTDBUpdates MFTDBUpdates)
        {   int PerfHandle = 0;
            try
            {
                PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // do nothing for now.
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// The alert count changes only when the package carries SystemStatistics, but the status
        /// message is set or cleared on every package from the HistoryDeleteActive flag.
        /// </summary>
        private static void ConnectorSet_HubStatuses(JalmeDor.MFTFileStatusPkg FileStatusPkg)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                if (FileStatusPkg.SystemStatistics != null) g_MainWindow.NumSystemAlerts = FileStatusPkg.SystemStatistics.UnresolvedAlerts;
                // set some status messages.
                if ((FileStatusPkg.Flags & JalmeDor.MFTFileStatusPkg.MFTFileStatusPkg_Flags.HistoryDeleteActive) != 0) g_MainWindow.StatusMessage = "History deleting active. ";
                else g_MainWindow.StatusMessage = "";
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        // Current Users Security Groups - added for External Access users.
        private static string CurUserSecurityGroups_SavedUserGroups = null;
        /// <summary>
        /// Fetched once and cached in a private field that only this getter assigns, so group
        /// changes made after the first read are not seen here. A value starting with "*" is stored
        /// encrypted and is decrypted before caching.
        /// </summary>
        internal static string CurUserSecurityGroups
        {
            get
            {
                if (CurUserSecurityGroups_SavedUserGroups == null)
                {
                    if (g_ObjSecurity == null) g_ObjSecurity = new MFTObjSecurityLib.MFTObjSecurity(SPIBaseSource.cSPI, g_cSPIW, g_cMFTDb);
                    CurUserSecurityGroups_SavedUserGroups = g_ObjSecurity.GetUserGroups();
                    if (CurUserSecurityGroups_SavedUserGroups.StartsWith("*")) // encrypted.
                        CurUserSecurityGroups_SavedUserGroups = SPICryptoLib.SPICrypto.Symmetric.TranslateFrom(
                                                                CurUserSecurityGroups_SavedUserGroups, 0); // sc_keyLegacy);
                }
                return CurUserSecurityGroups_SavedUserGroups;
            }
        }
        private static string CurUserSecurityGroupsEncrypted_SecUserGroups = null;
        /// <summary>
        /// Built from the plain CurUserSecurityGroups value and encrypted with the same symmetric
        /// translation. An empty result is cached as is without encrypting, and a null result stays
        /// null and is retried on the next read.
        /// </summary>
        internal static string CurUserSecurityGroupsEncrypted
        {
            get
            {
                if (CurUserSecurityGroupsEncrypted_SecUserGroups == null)
                {
                    CurUserSecurityGroupsEncrypted_SecUserGroups = CurUserSecurityGroups;
                    if ((CurUserSecurityGroupsEncrypted_SecUserGroups ?? String.Empty).Length > 0) CurUserSecurityGroupsEncrypted_SecUserGroups =
                            SPICryptoLib.SPICrypto.Symmetric.TranslateTo(CurUserSecurityGroupsEncrypted_SecUserGroups, 0); // sc_keyLegacy);
                }
                return CurUserSecurityGroupsEncrypted_SecUserGroups;
            }
        }

        /// <summary>
        /// Acts only when a property sheet is open and the selected tree node is a computer, and it
        /// casts PropertySheetsItem to ServerObject on that basis. FTP and FTPS servers then drop
        /// their cached FTP profiles so the next use rebuilds them with the changed options.
        /// </summary>
        internal static void OptionsChanged()
        {
            if (g_MFTDesktopRoots.PropertySheetsItem != null && g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Computer)
            {
                ServerObject Svr = (ServerObject)g_MFTDesktopRoots.PropertySheetsItem;
                var svrST = Svr.StorageType;
                if (svrST == MFTEnums.StorageTypes.FTP || svrST == MFTEnums.StorageTypes.FTPS) Svr.ClearFtpProfiles();
            }
        }

        /// <summary>
        /// Events from other service items are ignored once the hub item is known. The comparison
        /// reads HubComService, which can re-query the database when the cached item is
        /// disconnected. Before any hub item is resolved, a loss from any item sets the message.
        /// </summary>
        private static void ServiceSet_ConnectionLost(SPIComServiceSetLib.ComServiceItem ServiceItem, LandaRia.SPIException exMELRADEX, string ServiceName)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                if (_HubComService != null && ServiceItem != HubComService) return;
                g_MainWindow.HubConnectionMsg = "Not Connected to the MFT Hub Service. ";
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// The message reflects both links. With the connector already connected the message is
        /// cleared; otherwise it shows a waiting message. ConnectToHubStatusService then runs in a
        /// separate task, so the event callback does not wait for the connection.
        /// </summary>
        private static void ServiceSet_ConnectionEstablished(SPIComServiceSetLib.ComServiceItem ServiceItem)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // If not the HIS, exit.
                if (_HubComService != null && ServiceItem != HubComService) return;
                if (_HubConnector == null || !HubConnector.HubConnected)
                {   g_MainWindow.HubConnectionMsg = "Waiting for MFT Hub to initialize. ";
                    System.Threading.Tasks.Task.Factory.StartNew(() => g_MainWindow.MFTMainControl.ConnectToHubStatusService());
                }
                else g_MainWindow.HubConnectionMsg = null;
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// Mirror of ServiceSet_ConnectionEstablished from the connector side. The message clears
        /// only when the status service is also connected; otherwise a status connection is started
        /// in a separate task.
        /// </summary>
        private static void ConnectorSet_ConnectionEstablished(MFTConnectorLib.MFTConnector Hub)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                if (_HubConnector != null && Hub != HubConnector) return;
                if (_HubComService == null || !HubComService.StatusConnected)
                {   g_MainWindow.HubConnectionMsg = "Waiting for status connection to Hub. ";
                    System.Threading.Tasks.Task.Factory.StartNew(() => g_MainWindow.MFTMainControl.ConnectToHubStatusService());
                }
                else g_MainWindow.HubConnectionMsg = null;
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// With the connector lost, the message depends on the status service. If it is still
        /// connected, the hub is treated as initializing; if it is down too, the desktop is shown
        /// as not connected at all.
        /// </summary>
        private static void ConnectorSet_ConnectionLost(MFTConnectorLib.MFTConnector Hub, LandaRia.SPIException exMELRADEX)
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                if (_HubConnector != null && Hub != HubConnector) return;

                if (_HubComService == null || !HubComService.StatusConnected)
                    g_MainWindow.HubConnectionMsg = "Not Connected to the MFT Hub Service. ";
                else g_MainWindow.HubConnectionMsg = "Waiting for MFT Hub to initialize. ";
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex, g_MainWindow); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }


        // signal all the tree objects that the security settings have changed and that they need to be refreshed if necessary.
        internal static void RefreshSecurityTable()
        {   int PerfHandle = 0;
            // Reloads every Security row into g_SecurityTable and then signals tree items to
            // re-check security. A failure at any step goes to DebugNotify, and
            // SignalSecurityChange is skipped.
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                using (MFTDbHubLib.MFTEntitiesWrapper EntitiesWrapper = g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {   var _entities = EntitiesWrapper.MFTEntities;

                    // ExecuteLinqQuery is given a lambda plus a label instead of the query's
                    // result, so the query runs inside that helper.
                    g_SecurityTable = WelreRix.EntityHelper.ExecuteLinqQuery(() => _entities.Securities
                                    .AsNoTracking()
                                    .Select(s => s).ToList(), "g_SecurityTable");

                    // insert default security records
                    if (g_SecurityTable.Count() == 0)
                    {   foreach (var SecType in Enum.GetValues(typeof(MFTEnums.DesktopRootNodeTypes)).Cast<int>())
                        {   if (SecType != (int)MFTEnums.DesktopRootNodeTypes.None)
                            {   List<MFTDbHubLib.Security> NewSecurities = g_ObjSecurity.CreateDefaultSecurity((MFTEnums.DesktopRootNodeTypes)SecType, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, 0);
                                // When the table is empty, default rows are created for each
                                // DesktopRootNodeTypes value except None, with empty Guids and 0
                                // as arguments. The changes are saved after each type, so a
                                // failure partway keeps the types already saved.
                                if (NewSecurities.Count() > 0)
                                {   foreach (MFTDbHubLib.Security Sec in NewSecurities) _entities.Securities.Add(Sec);
                                }
                                g_cMFTDb.SaveChanges(_entities);
                            }
                        }
                        // The table is read again after seeding, so g_SecurityTable holds the rows
                        // as the database now returns them.
                        g_SecurityTable = WelreRix.EntityHelper.ExecuteLinqQuery(() => _entities.Securities
                                    .AsNoTracking()
                                    .Select(s => s).ToList(), "g_SecurityTable");
                    }

                    SecurityItem.SignalSecurityChange();
                }
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// An empty or missing topic id falls back to topic "1".
        /// </summary>
        public static void DisplayHelpTopic(string HelpTopicId = "")
        {   int PerfHandle = 0;
            try
            {   PerfHandle = SPIBaseSource.cSPI.SPIEnter("Globals.DisplayHelpTopic", LandaRia.SPIBase.EnterExitTraceLevels.Partial);

                if (string.IsNullOrEmpty(HelpTopicId)) HelpTopicId = "1";

                // The language folder comes from the UI culture; for example, de-DE gives "de", so
                // the path tried is AppPath + "de\MFT.de.chm". If that file is missing, AppPath +
                // "MFT.chm" is used without checking that it exists.
                string LangPath = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                string HelpFilePath = SPIBaseSource.AppPath + LangPath + "\\MFT." + LangPath + ".chm";
                if (!System.IO.File.Exists(HelpFilePath)) HelpFilePath = SPIBaseSource.AppPath + "MFT.chm";

                // This changes the working directory of the whole process, not just of the help
                // viewer, to the folder holding the chosen help file.
                Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpFilePath);

                // A new, never-shown WinForms Form is passed as the help window's parent, since
                // ShowHelp needs a Control and this is a WPF app.
                System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Form(), HelpFilePath,
                                                    System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
            }
            catch (Exception ex) { g_WPFThemes.DebugNotify(ex); }
            finally
            {   SPIBaseSource.cSPI.SPIExit(PerfHandle);
            }
        }

        /// <summary>
        /// Adds items to the collection the caller passes in without clearing it first. Interval
        /// sets come first, sorted by name, when IncludeIntervals is true; schedules follow, sorted
        /// by name, with " (Schedule)" appended. For example, interval set "Daily" and schedule
        /// "Nightly" give "Daily", then "Nightly (Schedule)".
        /// </summary>
        internal static void AddSchedulingDisplayObjects(ObservableCollection<SchedulingDisplayObject> SchedulingObjs, bool IncludeIntervals)
        {
            using(var nowEnt = g_cMFTDb.CreateMftEntitiesWrapper())
            {
                if (IncludeIntervals)
                {
                    // ToList runs each query to the end before any item is added, so the database
                    // read is complete before bound controls react to the collection changes.
                    foreach (var Set in nowEnt.MFTEntities.IntervalSets.OrderBy(i => i.IntervalSetName).Select(i => new SchedulingDisplayObject { ID = i.IntervalSetId, Name = i.IntervalSetName, IsIntervalSet = true }).ToList())
                        SchedulingObjs.Add(Set);
                }
                foreach (var Sched in nowEnt.MFTEntities.Schedules.OrderBy(s => s.ScheduleName).Select(s => new SchedulingDisplayObject { ID = s.ScheduleId, Name = s.ScheduleName + " (Schedule)", IsIntervalSet = false }).ToList())
                    SchedulingObjs.Add(Sched);

            }
        }
    }
}
