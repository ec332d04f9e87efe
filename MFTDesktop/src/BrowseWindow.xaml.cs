/*
 * A WPF dialog that lets the user pick a folder, or build a list of subfolder masks, by browsing
 * either the shell namespace of a remote agent through a communication service item or Azure and
 * Amazon storage reached through that same service. GetFolder and GetSubFolders are the two entry
 * points: each primes shared state, starts enumeration and then blocks in ShowDialog until OK or
 * Cancel. ServerChanged and the tree's load-on-demand handler start paged browse requests on pool
 * tasks, and each page of results is added to ObservableCollections bound to the tree, through the
 * Dispatcher when the collection is already on screen. The fields shared across threads are
 * m_AgentService, the root collection m_EnumeratedObjects, and m_EnumCompleteEvent, which lets
 * FindShellObj wait for a worker to finish. In subfolder mode, check-box changes on ShellObjects
 * are turned into edits of m_clsRuleMasks, and m_InternallyUpdatingCheckState keeps programmatic
 * check changes from being read as user edits.
 */
using Microsoft.Win32;
using MFTCommonLib;
using MFTConnectorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SPIComServiceSetLib;
using WelreRix;
using JalmeDor;
using VelvaTec;
using LandaRia;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using SPIWPFLib;
using MFTDbHubLib;
using MFTObjSecurityLib;
using Telerik.Windows.Controls;
using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for BrowseWindow.xaml
    /// </summary>
    public partial class BrowseWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for the trace entry name in Ok_Click, combined with the running method's name;
        /// the other methods pass literal "BrowseWindow.Name" strings instead.
        /// </summary>
        private const string ModuleName = "BrowseWindow";

        /// <summary>
        /// Service item that every shell and cloud browse request goes through. ServerChanged,
        /// LoadRootsForTree and rtvFolders_LoadOnDemand set it, and Ok_Click clears it after
        /// sending the close request; while it is null, enumeration stops with an alert or a quiet
        /// return.
        /// </summary>
        ComServiceItem m_AgentService;
        /// <summary>
        /// Request object reused by every Azure enumeration and kept between calls, so Ok_Click can
        /// send a CloseEnumeration for the same RequestId. Shell and Amazon enumerations build
        /// their own local requests and never touch this field.
        /// </summary>
        BrowseRequest m_BrowseRequest;
        readonly object m_BrowseRequestLock = new object();
        /// <summary>
        /// Top-level collection of the tree, exposed through EnumeratedObjects for binding once
        /// Loaded sets DataContext to this window. It holds ShellObjects in shell mode and
        /// CloudObjects in cloud mode, and the code that casts its items to ShellObject expects
        /// shell mode.
        /// </summary>
        ObservableCollection<object> m_EnumeratedObjects = new ObservableCollection<object>();
        /// <summary>
        /// Process-subfolders option passed to GetSubFolders; while it is true, the path box's
        /// mouse handlers rebuild the check states whenever the typed text has changed.
        /// </summary>
        bool m_DoSubs;
        /// <summary>
        /// Current subfolder rule set. SetObjectRuleState rebuilds it from text,
        /// ShellObj_PropertyChanged edits it as boxes are ticked, and GetSubFolders returns its
        /// AllDirMasks on OK.
        /// </summary>
        RuleMasks m_clsRuleMasks;
        bool m_SelectRuleSubdirs;
        /// <summary>
        /// Re-entrancy guard. While it is true, ShellObj_PropertyChanged ignores IsChecked changes,
        /// so check states pushed from the masks, or cascaded to parents and children, are not read
        /// as fresh user edits that would rewrite the masks again.
        /// </summary>
        bool m_InternallyUpdatingCheckState;
        /// <summary>
        /// Manual-reset event, so once set it stays signalled until reset. EnumObjectWorker sets it
        /// in its finally block and EnumerateShellInBackground sets it on a failed connection;
        /// FindShellObj resets it before an enumeration and waits on it afterwards.
        /// </summary>
        EventWaitHandle m_EnumCompleteEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Bound to the busy text block. Any non-empty value shows the busy indicator through
        /// BusyTaskMessage_Updated, and an empty string hides it.
        /// </summary>
        string m_BusyMessage = "";
        string m_FilterRootPath = "";
        /// <summary>
        /// Service items cached by upper-case server name. LoadRootsForTree fills it with services
        /// it could connect to, and rtvFolders_LoadOnDemand reads and extends it, so roots that
        /// belong to different agents each reuse their own service.
        /// </summary>
        Dictionary<string, ComServiceItem> m_BrowseServices = new Dictionary<string, ComServiceItem>();
        /// <summary>
        /// Keeps SubscribeToEvents from attaching the handlers twice, which would make every
        /// prepared item, load and close run its handler twice.
        /// </summary>
        bool EventsSubscribed;

        /// <summary>
        /// Signature used with Dispatcher.Invoke: element 0 of the array is the ShellObject and
        /// element 1 is the collection it is added to.
        /// </summary>
        private delegate void AddShellObjectToCollectionDelegate(Object[] args);

        /// <summary>
        /// Agent whose file system is browsed; its registers go into every shell request, and
        /// rtvFolders_LoadOnDemand may switch it to the server id stored on an expanded root.
        /// </summary>
        public Server SelectedAgent { get; set; }
        /// <summary>
        /// Null means shell browsing; any other value means cloud browsing, and its StorageType
        /// chooses the Azure, Amazon or Google branch throughout the class.
        /// </summary>
        public Server SelectedStorage { get; set; }

        /// <summary>
        /// Incremented on entry to EnumerateShellObject and decremented in its finally block, so it
        /// counts the calls in progress; the value is only written to the log.
        /// </summary>
        private int EnumerateShellObject_runningcount = 0;    //keep track of how many times the enumerate shell folder gets called.

        /// <summary>
        /// Server id to Server map set by GetFolder or GetSubFolders. rtvFolders_LoadOnDemand and
        /// LoadRootsForTree look servers up in it and expect it to be set.
        /// </summary>
        Dictionary<int, Server> _AgentDictionary = null;
        public Dictionary<int, Server> AgentDictionary
        {
            get { return _AgentDictionary; }
        }

        /// <summary>
        /// Carries one enumeration from the caller to EnumObjectWorker: the node whose children are
        /// wanted, the tree item when the call started from an expand, and the collection the
        /// worker ends up filling.
        /// </summary>
        private class EnumerateArgs
        {
            public ShellObject ShellObj { get; set; }
            public RadTreeViewItem TreeItem { get; set; }
            /// <summary>
            /// Not set by callers; EnumObjectWorker fills it with the node's Children or with a new
            /// collection.
            /// </summary>
            public ObservableCollection<object> ObjectCollection { get; set; }
        }

        /// <summary>
        /// The handlers are attached right after InitializeComponent, so rtvFolders exists, and
        /// before the window is shown, so Loaded is not missed.
        /// </summary>
        public BrowseWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;

            EventsSubscribed = true;
            rtvFolders.ItemPrepared += rtvFolders_ItemPrepared;
            this.Loaded += BrowseFolderForm_Loaded;
            Closed += BrowseFolderForm_Closed;
        }

        public ObservableCollection<object> EnumeratedObjects
        {
            get { return m_EnumeratedObjects; }
        }

        /// <summary>
        /// Raises PropertyChanged only when the text actually changes, so setting the same message
        /// again does not retrigger the binding; pool threads set it during connection and
        /// enumeration.
        /// </summary>
        public String BusyMessage
        {
            get { return m_BusyMessage; }
            set
            {
                if (value != m_BusyMessage)
                {
                    m_BusyMessage = value;
                    if (this.PropertyChanged != null)
                        this.PropertyChanged(this, new PropertyChangedEventArgs("BusyMessage"));
                }
            }
        }

        private bool _ProcessingGetSubFolders;

        /// <summary>
        /// Set to true by GetSubFolders. While it is true, EnumerateShellObject applies the rule
        /// masks to every new child and subscribes to its PropertyChanged, so the tree shows check
        /// boxes that edit the masks.
        /// </summary>
        public Boolean ProcessingGetSubFolders
        {
            get
            { return _ProcessingGetSubFolders; }
            set
            {
                if (value != _ProcessingGetSubFolders)
                {
                    _ProcessingGetSubFolders = value;
                    if (this.PropertyChanged != null)
                        this.PropertyChanged(this, new PropertyChangedEventArgs("ProcessingGetSubFolders"));
                }
            }
        }
        /// <summary>
        /// This gets a folder path from a given Server
        /// </summary>
        /// <param name="AgentId"></param>
        /// <param name="FolderPath"></param>
        /// <returns></returns>
        public bool GetFolder(ref int AgentId, ref String FolderPath, Dictionary<int,Server> AgentDictionary, Server StorageServer, bool LockServerSelection, String BackupVolumePath = "")
        {
            // Puts the window in single-folder mode. It stores the root filter, the agent map and
            // the starting path, shows the storage label for cloud storage, preselects the agent
            // and starts enumerating it before ShowDialog blocks. It returns true only when the
            // dialog is accepted and then writes the chosen path and agent id back through the ref
            // parameters; any exception is reported and returns false.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.GetFolder", SPIBase.EnterExitTraceLevels.DEBUG);

                m_FilterRootPath = BackupVolumePath;
                _AgentDictionary = AgentDictionary;
                txtPath.Text = FolderPath;

                //if a storage server was passed, use that instead.
                if (StorageServer != null && StorageServer.StorageType != (int)MFTEnums.StorageTypes.Local)
                {
                    // Local storage leaves SelectedStorage null, so it is browsed like any shell
                    // path; only non-local storage switches the window into cloud mode.
                    SelectedStorage = StorageServer;
                    panelStorage.Visibility = Visibility.Visible;

                    // Sets the label text from the storage type with the storage name appended,
                    // and falls back to the bare name for types not listed.
                    switch ((MFTEnums.StorageTypes)StorageServer.StorageType)
                    {
                        case MFTEnums.StorageTypes.Local:
                            {
                                lblStorage.Text = "Windows file system";
                                break;
                            }
                        case MFTEnums.StorageTypes.Azure:
                            {
                                lblStorage.Text = $"Acure Container: {StorageServer.ServerStorageName}";
                                break;
                            }
                        case MFTEnums.StorageTypes.Amazon:
                            {
                                lblStorage.Text = $"Amazon Path: {StorageServer.ServerStorageName}";
                                break;
                            }
                        case MFTEnums.StorageTypes.Google:
                            {
                                lblStorage.Text = $"Google Path: {StorageServer.ServerStorageName}";
                                break;
                            }
                        case MFTEnums.StorageTypes.FtpServer:
                        case MFTEnums.StorageTypes.Ftps:
                            {
                                lblStorage.Text = $"FTP Path: {StorageServer.ServerStorageName}";
                                break;
                            }
                        default:
                            {
                                lblStorage.Text = StorageServer.ServerStorageName;
                                break;
                            }

                    }
                }

                // Stops the user from picking another agent, for callers that fix the server.
                if (LockServerSelection)
                    rcbAgents.IsEnabled = false;

                Server s;
                // Zero means no agent is preselected. An id missing from the map leaves
                // SelectedAgent as it was, and nothing is enumerated until the user picks an
                // agent.
                if (AgentId != 0)
                {
                    s = null;
                    if (AgentDictionary.TryGetValue(AgentId, out s))
                    {
                        SelectedAgent = s;
                        // Called before ShowDialog so that enumeration is already running on pool
                        // tasks while the modal window opens.
                        ServerChanged();
                    }
                }

                // ShowDialog returns a nullable bool, and null is treated the same as Cancel.
                if (!(ShowDialog() ?? false))
                    return (false);

                // Reads the text box, not the tree selection, so a path the user typed by hand is
                // returned as is.
                FolderPath = txtPath.Text;

                //update the Server id in case they changed it.
                if (SelectedAgent != null)
                    AgentId = SelectedAgent.ServerId;

                // AgentId still holds the caller's value when no agent was selected.
                return (true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return (false);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// This gets called when the user changes the Server in the drop downs.
        /// </summary>
        public void ServerChanged()
        {
            // Runs when the agent changes or from GetFolder. It clears the tree, finds or creates
            // the agent's service item, then starts the right enumeration on a pool task: the
            // shell top level when no storage is set, otherwise the Azure or Amazon top level.
            // Google storage only shows an alert.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.ServerChanged", SPIBase.EnterExitTraceLevels.DEBUG);

                // Cleared first so the previous agent's nodes disappear even when a later check
                // stops the method.
                m_EnumeratedObjects.Clear();

                // Without an agent there is no server name with which to find a service.
                if (SelectedAgent == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must select an Agent from the drop down list.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                //find and connect to our desired service.
                m_AgentService = Globals.ServiceSet.FindOrCreateServiceItem(SelectedAgent.ServerName, "", MFTEnums.AgentConfig_Flags.FTPService);
                // A null service item means no communication service could be found or created for
                // that server name.
                if (m_AgentService == null)
                {
                    Globals.g_WPFThemes.DisplayAlert($"Could not find Agent for server {SelectedAgent.ServerName}", null, null,
                                    WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // No storage means shell browsing; the label text is changed to match the kind of
                // path the user is to type.
                if (SelectedStorage == null)
                {
                    atPathLabel.Text = "Root _Path";

                    // Such a service opens the connection itself, so this window cannot connect to
                    // it for browsing.
                    if (m_AgentService.ClientCreatesConnection)
                    {
                        Globals.g_WPFThemes.DisplayAlert($"You cannot browse the Communication Service on {m_AgentService.ComServerName} because it is configured to create the connection. ", this, null,
                        WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }

                    //start with our enumeration
                    var ea = new EnumerateArgs();
                    // Builds a synthetic root with an empty ParseName, which asks for the top
                    // level. Its Children is the bound root collection, so EnumObjectWorker finds
                    // a collection and routes each add through the Dispatcher; NotFromShell keeps
                    // the returned items from getting a ParentObject, which is how the rest of the
                    // class recognises roots.
                    ea.ShellObj = new ShellObject();
                    ea.ShellObj.ServerIdx = 0;
                    ea.ShellObj.ParseName = string.Empty;
                    ea.ShellObj.Children = m_EnumeratedObjects;
                    ea.ShellObj.NotFromShell = true;
                    // Null because no tree item exists for the synthetic root.
                    ea.TreeItem = null;
                    // Runs on a pool thread so the window stays responsive while the connection is
                    // made; EnumerateShellInBackground then starts the worker on a task of its
                    // own.
                    System.Threading.Tasks.Task.Factory.StartNew(() => EnumerateShellInBackground(ea));

                }
                else
                {
                    // In cloud mode a null node asks EnumerateAzure or EnumerateAmazonS3 for the
                    // top level, and the results go into m_EnumeratedObjects.
                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Azure)
                    {
                        atPathLabel.Text = "Azure _Container";

                        System.Threading.Tasks.Task.Factory.StartNew(() => EnumerateAzure(null));
                    }
                    else if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Amazon)
                    {
                        atPathLabel.Text = "Amazon _Path";

                        System.Threading.Tasks.Task.Factory.StartNew(() => EnumerateAmazonS3(null));
                    }
                    else if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Google)
                    {
                        // Nothing is enumerated for Google storage; rtvFolders_ItemPrepared and
                        // rtvFolders_LoadOnDemand also turn its expanders off.
                        atPathLabel.Text = "Google _Path";
                        Globals.g_WPFThemes.DisplayAlert("Google browse is not implemented. ", null, null,
                                                                    WindowStartupLocation.CenterOwner, null, 400);

                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        private void EnumerateShellInBackground(EnumerateArgs eargs)
        {
            // Called on a pool thread from ServerChanged and on the UI thread from
            // rtvFolders_LoadOnDemand and FindShellObj. It connects if needed and then hands the
            // browse to EnumObjectWorker on its own task. On a failed connection it returns
            // without starting the worker and sets m_EnumCompleteEvent itself.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.EnumerateShellInBackground", SPIBase.EnterExitTraceLevels.DEBUG);

                // With no service item there is nothing to connect to. The alert only appears when
                // the agent combo has no selection, and in either case the method returns without
                // starting a worker.
                if (m_AgentService == null)
                {
                    if (rcbAgents.SelectedItem == null)
                    {
                        Globals.DisplayAlert("Please select an Server from the drop down list.", this, null,
                                                    WindowStartupLocation.CenterOwner, null, 400);
                    }
                    return;
                }

                // A service on the local machine is used without a file I/O connection; any other
                // service connects here the first time.
                if (!m_AgentService.OnLocalMachine)
                {
                    if (!(m_AgentService.FileIOConnected))
                    {
                        BusyMessage = $"Connecting to {m_AgentService.AccessName}";

                        SPIException nSPIException_Err = null;
                        // The error comes back through the ref parameter and may stay null, so
                        // both alert forms are needed.
                        if (!(m_AgentService.FileIOConnectToService(ref nSPIException_Err)))
                        {
                            if (nSPIException_Err == null)
                                Globals.DisplayAlert("Cannot connect to desired service.", this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);
                            else
                                Globals.DisplayAlert("Cannot connect to desired service. " + nSPIException_Err.Message, this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);

                            BusyMessage = "";
                            // Set even though no worker ran, so a caller blocked in FindShellObj's
                            // WaitOne is released.
                            m_EnumCompleteEvent.Set();
                            return;
                        }
                    }
                }

                BusyMessage = $"Starting enumeration on {m_AgentService.AccessName}";

                // The argument is copied into a local before the lambda captures it.
                var LocalEnumArgs = eargs;
                // The enumeration runs on its own task, so when this method is called on the UI
                // thread it returns before any children arrive.
                System.Threading.Tasks.Task.Factory.StartNew(() => EnumObjectWorker(LocalEnumArgs));
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// The user pressed f1.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.DisplayHelpTopic("1");
        }

        /// <summary>
        /// Fires when the busy text's binding updates its target, and keeps the indicator in step
        /// with the text: non-empty shows it, empty hides it. Errors are swallowed so a binding
        /// update cannot raise an alert.
        /// </summary>
        private void BusyTaskMessage_Updated(object sender, DataTransferEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(tbBusy.Text))
                {
                    if (!BusyIndicator.IsBusy)
                        BusyIndicator.IsBusy = true;

                }
                else
                {
                    if (BusyIndicator.IsBusy)
                        BusyIndicator.IsBusy = false;
                }
            }
            catch (Exception)
            {
                //do not alert
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return false.
            DialogResult = false;
        }

        /// <summary>
        /// Before closing, this sends CloseEnumeration on the shared Azure request, but only when
        /// that request has been used (a non-empty RequestId) and the service is still connected.
        /// It then drops the service item and accepts the dialog. If the close request throws,
        /// DialogResult is never set and the window stays open.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            int nSPIEnterLevel = 0;
            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.DEBUG);
                BusyMessage = "Closing enumeration.";

                if (m_BrowseRequest != null)
                {
                    if (m_BrowseRequest.RequestId != Guid.Empty)
                    {
                        m_BrowseRequest.RequestType = BrowseRequest.RequestTypes.CloseEnumeration;
                        // The result list is cleared so the close request carries no objects from
                        // the last page.
                        m_BrowseRequest.EnumeratedObjects = null;

                        if (m_AgentService != null)
                        {
                            if (m_AgentService.FileIOConnected)
                            {
                                m_AgentService.FileIOBrowse(ref m_BrowseRequest);
                                // The service item is dropped only after a successful close call,
                                // so a later ServerChanged or expand looks it up again.
                                m_AgentService = null;
                            }
                        }
                    }
                }

                DialogResult = true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                BusyMessage = "";
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Walks the tree to the path typed in the box, loading folders on the way, and then
        /// selects, expands and scrolls to that node. Empty paths, paths with "|" or "%", and an
        /// empty tree are ignored.
        /// </summary>
        private void Expand_Click(object sender, RoutedEventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.Expand_Click", SPIBase.EnterExitTraceLevels.DEBUG);

                var DesiredPath = txtPath.Text;

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Will attempt to expand to {DesiredPath}");
                }

                if (String.IsNullOrEmpty(DesiredPath)) return;
                // IndexOf returns -1 when the character is absent, so adding 1 and testing for
                // more than 0 means it was found: for "C:\a|b", IndexOf returns 4, 4 + 1 = 5, and
                // the method returns.
                if ((DesiredPath ?? string.Empty).IndexOf("|") + 1 > 0) return;
                if ((DesiredPath ?? string.Empty).IndexOf("%") + 1 > 0) return;
                if (m_EnumeratedObjects.Count == 0) return;

                // The search starts from the first root; for a UNC path beginning with two
                // backslashes it starts from the second root when there is one.
                var nStartingNode = (ShellObject)m_EnumeratedObjects[0];
                if (DesiredPath.StartsWith(@"\\") && m_EnumeratedObjects.Count > 1)
                    nStartingNode = (ShellObject)m_EnumeratedObjects[1];

                BusyMessage = "Processing ...";
                // The trailing backslash is removed first because FindShellObj compares ParseName
                // prefixes and lengths: "C:\Data\" becomes "C:\Data", whose length can equal a
                // node's ParseName.
                var nShellObj = FindShellObj(SPIBaseSource.cSPI.SPI_NoBackslashAtEnd(DesiredPath, ""), nStartingNode);

                if (nShellObj != null)
                {
                    // Set on the data item; the tree container is then fetched by the node's
                    // search path so the window can scroll to it.
                    nShellObj.IsSelected = true;
                    nShellObj.IsExpanded = true;
                    RadTreeViewItem treeItem = rtvFolders.GetItemByPath(nShellObj.SearchPath());
                    if(treeItem != null)
                    {
                        // The container's top-left point is taken relative to the tree and its Y
                        // offset is added to the current scroll offset, which brings the item to
                        // the top of the view.
                        var position = treeItem.TransformToVisual(rtvFolders).Transform(new Point(0, 0));
                        rtvFolders.ScrollViewer.ScrollToVerticalOffset(rtvFolders.ScrollViewer.VerticalOffset + position.Y);
                    }                
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                BusyMessage = "";
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Recursive descent that compares each child's ParseName, ignoring case, as a prefix of
        /// the wanted path. When the starting node has not been enumerated, it loads the node
        /// synchronously: it resets the completion event, starts the enumeration and blocks until
        /// the worker signals. It returns the node whose ParseName has the path's full length, or
        /// null.
        /// </summary>
        private ShellObject FindShellObj(string DesiredPath, ShellObject StartingRoot)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.FindShellObj", SPIBase.EnterExitTraceLevels.DEBUG);

                if (StartingRoot.Children == null)
                {
                    var TmpEnumObj = new EnumerateArgs();
                    TmpEnumObj.TreeItem = null;
                    TmpEnumObj.ShellObj = StartingRoot;

                    // Reset before the call so a signal left over from an earlier enumeration
                    // cannot release the wait at once.
                    m_EnumCompleteEvent.Reset();
                    EnumerateShellInBackground(TmpEnumObj);
                    // Called from Expand_Click on the UI thread, so the UI is blocked here. A
                    // Dispatcher.Invoke from the worker could not run until the wait ends, which
                    // is why the node's Children must still be null at this point.
                    m_EnumCompleteEvent.WaitOne();

                    // Left null while enumerating, so EnumObjectWorker builds and attaches its own
                    // collection without the dispatcher. Set here when nothing was attached.
                    if (StartingRoot.Children == null)
                        StartingRoot.Children = new ObservableCollection<object>();

                    // A folder with no children cannot contain the wanted path.
                    if (StartingRoot.Children.Count == 0) return null;
                }

                foreach (ShellObject ChildObj in StartingRoot.Children.Cast<ShellObject>())
                {
                    // Children with an empty ParseName cannot be matched and are skipped.
                    if (!String.IsNullOrEmpty(ChildObj.ParseName) && DesiredPath.StartsWith(ChildObj.ParseName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // A prefix match of the same length is the whole path, so it is the
                        // target.
                        if (ChildObj.ParseName.Length == DesiredPath.Length) return ChildObj; //exact match.

                        // At the top level (no parent) any prefix match is followed. Deeper down,
                        // a child is followed only when the path past the parent's ParseName still
                        // has a backslash: with parent "C:\Data" and path "C:\Data\Logs", the rest
                        // is "\Logs", so a matching child is searched.
                        if (StartingRoot.ParentObject == null || DesiredPath.Substring(StartingRoot.ParseName.Length).Contains(@"\"))
                        {
                            return FindShellObj(DesiredPath, ChildObj);
                        }
                        else
                        {
                            //we don't even want to go down this path.  This keeps us from seaching c:\abc\xyz when X:\abc\xyz is passed.
                            continue;
                        }
                    }
                }

                // No child's ParseName is a prefix of the path.
                return null;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                return null;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Path text saved when the mouse enters the box, so that on leaving the box only a real
        /// change rebuilds the check states.
        /// </summary>
        private string m_SavedPath = "";
        /// <summary>
        /// In subfolder mode, leaving the box after editing it rebuilds the masks and check states
        /// from the new text; the comparison ignores case, so a case-only edit changes nothing.
        /// </summary>
        private void txtPath_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (m_DoSubs)
                {
                    if ((m_SavedPath ?? string.Empty).ToUpper() != (txtPath.Text ?? string.Empty).ToUpper())
                        SetObjectRuleState(txtPath.Text, m_DoSubs);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        private void txtPath_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (m_DoSubs)
                    m_SavedPath = txtPath.Text;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Configures each tree container as it is created. Shell folders get sorting and an
        /// expander while files do not, and in cloud mode the storage type then overrides the
        /// expander setting. Sorting is added per container, so it applies to that item's children.
        /// </summary>
        private void rtvFolders_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            int nSPIEnterLevel = 0;
            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.rtvFolders_ItemPrepared", SPIBase.EnterExitTraceLevels.DEBUG);

                RadTreeViewItem TI = e.PreparedItem;

                //Kludge up to prevent the "expander" from appearing when in a SQL Tree
                if (TI.Item is SPISQLServer)
                {
                    TI.IsLoadOnDemandEnabled = false;
                }
                else
                {
                    if (TI.Item is SPIFileIOShared.ShellObject)
                    {
                        ShellObject cshO = (SPIFileIOShared.ShellObject)(TI.Item);

                        // Only folders can be expanded; load-on-demand stays off for files.
                        if (!cshO.IsFile)
                        {
                            // Children of the node named "Network" are sorted by display name
                            // only.
                            if (cshO.DisplayName == "Network")
                                TI.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription
                                { PropertyName = "DisplayName", Direction = ListSortDirection.Ascending });
                            else if (cshO.DescriptionId == ShellObject.SHDID.COLLECTION ||
                                    cshO.DescriptionId == ShellObject.SHDID.SHDID_FS_FILE ||
                                     cshO.DescriptionId == ShellObject.SHDID.SHDID_FS_DIRECTORY)
                            {
                                // Ascending on IsFile puts false before true, so folders come
                                // before files, and each group is then sorted by name.
                                TI.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription
                                { PropertyName = "IsFile", Direction = ListSortDirection.Ascending });
                                TI.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription
                                { PropertyName = "DisplayName", Direction = ListSortDirection.Ascending });
                            }
                            TI.IsLoadOnDemandEnabled = true;
                        }
                        else
                            TI.IsLoadOnDemandEnabled = false;
                    }
                }

                // In cloud mode every item is cast to CloudObject and the expander is chosen by
                // object type.
                if (SelectedStorage != null)
                {
                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Azure)
                    {
                        // Azure folders and anything other than blobs can be expanded; a blob can
                        // be expanded only when its name contains a backslash.
                        var csdo = (SPIFileIOShared.CloudObject)(TI.Item);
                        if (csdo.ObjType == (int)SPIFileIOShared.CloudObject.ObjTypes.AzureFolder)
                            TI.IsLoadOnDemandEnabled = true;
                        else if (csdo.ObjType == (int)SPIFileIOShared.CloudObject.ObjTypes.AzureBlob)
                            TI.IsLoadOnDemandEnabled = csdo.Name.Contains('\\'); //if the file has a backslash, show it. shouldn't happen
                        else
                            TI.IsLoadOnDemandEnabled = true;
                    }

                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Amazon)
                    {
                        var csdo = (SPIFileIOShared.CloudObject)(TI.Item);
                        // Amazon files have no children; every other Amazon object can be
                        // expanded.
                        if (csdo.ObjType == (int)SPIFileIOShared.CloudObject.ObjTypes.AmazonFile)
                            TI.IsLoadOnDemandEnabled = false;
                        else
                            TI.IsLoadOnDemandEnabled = true;
                    }

                    // Google items never expand, so the method returns at once; the finally block
                    // still closes the trace.
                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Google)
                    {
                        TI.IsLoadOnDemandEnabled = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }


        /// <summary>
        /// Runs when the user expands a node. For a shell node that carries a server id (roots
        /// loaded by LoadRootsForTree), it first switches SelectedAgent to that server and makes
        /// sure m_AgentService matches it. It then starts the right enumeration for the node: the
        /// shell worker, or a pool task for Azure or Amazon.
        /// </summary>
        private void rtvFolders_LoadOnDemand(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.rtvFolders_LoadOnDemand", SPIBase.EnterExitTraceLevels.DEBUG);

                RadTreeViewItem TreeItem = e.OriginalSource as RadTreeViewItem;
                ShellObject shO = null;

                if (TreeItem.Item is ShellObject)
                {
                    shO = (ShellObject)TreeItem.Item;

                    // With no agent and no server id on the node, nothing can be browsed.
                    if (SelectedAgent == null && shO.MFTServerId == 0)
                    {
                        return;
                    }

                    if (shO.MFTServerId != 0)
                    {
                        // The agent is switched only when the node belongs to a different server
                        // than the current one.
                        if (SelectedAgent == null || SelectedAgent.ServerId != shO.MFTServerId)
                        {
                            Server s = null;
                            // When the id is missing from the map, the out parameter is null, so
                            // SelectedAgent becomes null and the expand is abandoned.
                            if (!AgentDictionary.TryGetValue((int)shO.MFTServerId, out s))
                            {
                                SelectedAgent = s;
                                return;
                            }

                            SelectedAgent = s;
                        }
                    }
                }

                if (SelectedAgent == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("SelectedAgent is not set.");
                    }
                    return;
                }

                if (shO != null)
                {
                    // The service is compared by upper-case name; a mismatch means the node
                    // belongs to a different agent than the one last browsed.
                    if (m_AgentService == null || m_AgentService.ComServerNameUpper != SelectedAgent.ServerName.ToUpperInvariant())
                    {
                        // TryGetValue writes into m_AgentService directly, and on a miss a new
                        // service item is created and cached under the same upper-case key.
                        if (!m_BrowseServices.TryGetValue(SelectedAgent.ServerName.ToUpperInvariant(), out m_AgentService))
                        {
                            var cmSrv = Globals.ServiceSet.FindOrCreateServiceItem(SelectedAgent.ServerName.ToUpperInvariant(), "", MFTEnums.AgentConfig_Flags.FTPService);
                            if (cmSrv != null)
                            {
                                m_AgentService = cmSrv;
                                m_BrowseServices.Add(SelectedAgent.ServerName.ToUpperInvariant(), cmSrv);
                            }
                            else
                            {
                                //notify them we cannot connect to the Server they selected
                                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                {
                                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Could not locate ComServiceItem for Server {SelectedAgent.ServerName}");
                                }
                                return;
                            }
                        }
                    }
                }


                if (SelectedStorage == null)
                {

                    shO = (SPIFileIOShared.ShellObject)(TreeItem.Item);

                    // Expanding a top-level node sets Children to null on every other root, so
                    // those roots are enumerated again the next time they are expanded or
                    // searched.
                    if (shO.ParentObject == null)
                    {
                        foreach (var ChildObj in m_EnumeratedObjects.Cast<ShellObject>())
                        {
                            if (ChildObj != shO)
                            {
                                ChildObj.Children = null;
                            }
                        }
                    }

                    // If this node's Children is still null, the worker builds a new collection
                    // off the UI thread and attaches it when done; otherwise each add goes through
                    // the Dispatcher.
                    var ea = new BrowseWindow.EnumerateArgs();
                    ea.ShellObj = shO;
                    ea.TreeItem = TreeItem;
                    EnumerateShellInBackground(ea);
                }
                else
                {
                    // The node is captured and passed to a pool task, so the cloud enumeration
                    // adds its children under it rather than at the top level.
                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Amazon)
                    {
                        SPIFileIOShared.CloudObject SelectedNode = null;
                        if (TreeItem != null)
                            SelectedNode = (SPIFileIOShared.CloudObject)TreeItem.Item;
                        System.Threading.Tasks.Task.Factory.StartNew(() => EnumerateAmazonS3(SelectedNode));
                    }
                    else if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Azure)
                    {
                        SPIFileIOShared.CloudObject SelectedNode = null;
                        if (TreeItem != null)
                            SelectedNode = (SPIFileIOShared.CloudObject)TreeItem.Item;
                        System.Threading.Tasks.Task.Factory.StartNew(() => EnumerateAzure(SelectedNode));
                    }
                    else if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Google)
                    {
                        // Google nodes have nothing to enumerate, so the expander is removed.
                        TreeItem.IsLoadOnDemandEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Themes the window and its panels, takes the main window's icon, and sets DataContext to
        /// this window, which is what activates the bindings to EnumeratedObjects, BusyMessage and
        /// ProcessingGetSubFolders; finally it fits the window onto the screen.
        /// </summary>
        private void BrowseFolderForm_Loaded(object sender, RoutedEventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.BrowseFolderForm_Loaded", SPIBase.EnterExitTraceLevels.DEBUG);

                Globals.g_WPFThemes.SetWindowToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelBusy);
                Globals.g_WPFThemes.SetPanelToTheme(panelTabPath);

                this.Icon = Globals.g_MainWindow.Icon;
                DataContext = this;

                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This starts the process of enumerating the whole machine.
        /// </summary>
        /// <param name="ea"></param>
        private void EnumObjectWorker(EnumerateArgs ea)
        {
            // Runs on a pool task. When the node already has a Children collection, which may
            // already be on screen, each add is marshalled to the UI thread. When Children is
            // null, a new collection is filled directly on this thread and attached at the end.
            // The finally block always clears the busy text and sets the completion event, even
            // after an error.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.EnumObjectWorker", SPIBase.EnterExitTraceLevels.DEBUG);

                ea.ObjectCollection = ea.ShellObj.Children;
                bool MustDeleagteObjCollectionAdds = true;
                if (ea.ObjectCollection == null)
                {
                    ea.ObjectCollection = new ObservableCollection<object>();
                    MustDeleagteObjCollectionAdds = false;
                }

                EnumerateShellObject(SelectedAgent, ea.ShellObj.ParseName, ea.ShellObj.PidlFromDesktop, ea.ObjectCollection, MustDeleagteObjCollectionAdds, ea.ShellObj);

                // The worker's collection is attached only when nothing else attached one to the
                // node during the enumeration.
                if (ea.ShellObj.Children == null)
                {
                    ea.ShellObj.Children = ea.ObjectCollection;
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                BusyMessage = "";
                m_EnumCompleteEvent.Set();
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        private void EnumerateShellObject(Server AgentServer, String PathToEnumerate, byte[] PidlFromDesktop, ObservableCollection<object> ObjectCollection, bool MustDeleagteObjCollectionAdds, ShellObject ParentObject)
        {
            // Pages through one folder. A new request with a fresh RequestId asks for 20 objects
            // with StartEnumeration, then repeats with ContinueEnumeration until the service sets
            // EndOfEnumeration. The request is passed by ref so the service can write the flags,
            // the pidl, the objects and any error back into it. An error shows an alert and stops
            // without adding the rest.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.EnumerateShellObject", SPIBase.EnterExitTraceLevels.DEBUG);

                EnumerateShellObject_runningcount++;
                SPIBaseSource.cSPI.cSPILog.InsertMsg($"running {EnumerateShellObject_runningcount}");

                // A bare drive such as "C:" becomes "C:\".
                if (PathToEnumerate.EndsWith(":"))
                    PathToEnumerate += "\\";

                BrowseRequest br = new BrowseRequest { RequestId = Guid.NewGuid() };
                br.Flags = BrowseRequest.BrowseFlags.None;
                // Page size: at most 20 objects come back per round trip.
                br.NumberToReturn = 20;
                br.Path = PathToEnumerate;
                br.PidlFromDesktop = PidlFromDesktop;

                br.RequestType = BrowseRequest.RequestTypes.StartEnumeration;
                // The agent's registers travel with every page request.
                br.AgentReg1 = AgentServer.AgentReg1;
                br.AgentReg2 = AgentServer.AgentReg2;

                //only do the citification process if we are doing the initial browse.
                bool FolderNotEnumerated = br.PidlFromDesktop == null;

                do
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"ComServiceName={m_AgentService.ComServerName}, LocalMachineName={MachineName.LocalMachine.ComputerName}, OnLocalMachine={m_AgentService.OnLocalMachine}");
                    // Each call returns the next page in br.EnumeratedObjects and updates
                    // br.Flags, which the loop condition tests.
                    m_AgentService.FileIOBrowse(ref br);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Browse Response: " + br.ToString());
                    }

                    // An error reported by the service ends the enumeration; objects already added
                    // stay in the collection.
                    if (br.ExceptionData != null)
                    {
                        Globals.DisplayAlert($"Error enumerating folder - {br.ExceptionData.Message}", this, null,
                                                                   WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }

                    // Only on the first browse of a node does the pidl returned by the service get
                    // stored on the parent, so later expansions of that node send it.
                    if (FolderNotEnumerated)
                        ParentObject.PidlFromDesktop = br.PidlFromDesktop; //for the next enumeration that we need to do

                    // A page with no object list ends the enumeration, even when EndOfEnumeration
                    // is not set.
                    if (br.EnumeratedObjects == null)
                    {
                        return;
                    }

                    foreach (var shO in br.EnumeratedObjects.Cast<ShellObject>())
                    {
                        // Objects with an empty display name and the node named "Network" are not
                        // added.
                        if (!String.IsNullOrEmpty(shO.DisplayName))
                        {
                            if (shO.DisplayName != "Network")
                            {
                                shO.ServerIdx = 0;
                                shO.NotFromShell = false;

                                // Children of the synthetic root keep a null ParentObject, which
                                // is how the check-state code recognises roots; real shell parents
                                // are linked.
                                if (!ParentObject.NotFromShell)
                                    shO.ParentObject = ParentObject;

                                // Subfolder mode: the masks are applied with the guard on, so
                                // ShellObj_PropertyChanged ignores this change, and only then is
                                // the handler attached, so later clicks by the user edit the
                                // masks.
                                if (ProcessingGetSubFolders)
                                {
                                    m_InternallyUpdatingCheckState = true;
                                    SetCheckState(shO);
                                    m_InternallyUpdatingCheckState = false;
                                    shO.PropertyChanged += new PropertyChangedEventHandler(ShellObj_PropertyChanged);
                                }

                                // Dispatcher.Invoke is synchronous, so the worker waits until the
                                // UI thread has added each object before it moves on.
                                if (MustDeleagteObjCollectionAdds)
                                {
                                    Object[] Args = new object[2];
                                    Args[0] = shO;
                                    Args[1] = ObjectCollection;
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new AddShellObjectToCollectionDelegate(AddShellObjectToCollection), Args);
                                }
                                else
                                {
                                    ObjectCollection.Add(shO);
                                }
                            }
                        }
                    }


                    //tell them they can send us the Handle to the next enumeration thing
                    br.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
                    br.EnumeratedObjects = null; //free up our memory

                } while ((br.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration) == 0);

                br = null;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
                // Decremented in finally so the count drops again after an error or an early
                // return.
                EnumerateShellObject_runningcount--;
            }
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke, so a collection bound to the tree is
        /// only changed on that thread.
        /// </summary>
        private void AddShellObjectToCollection(Object[] args)
        {
            var shO = (ShellObject)args[0];
            ((ObservableCollection<object>)args[1]).Add(shO);
        }


        /// <summary>
        /// Copies the selected node's path into the text box. Shell paths are then tidied by
        /// UpdateFolderPath; cloud paths have forward slashes turned into backslashes, and Azure
        /// containers and blobs also get a trailing backslash.
        /// </summary>
        private void rtvFolders_ItemSelected(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.rtvFolders_ItemSelected", SPIBase.EnterExitTraceLevels.DEBUG);

                if (SelectedStorage == null)
                {
                    var shO = (ShellObject)rtvFolders.SelectedItem;

                    //don't let the user select this.
                    if (shO.ParentObject != null)
                    {
                        // A non-root item whose parse name starts with "::{" or "\::{" is a shell
                        // namespace item with no file-system path, so the path box is left
                        // unchanged.
                        if (shO.ParseName.StartsWith(@"::{") || shO.ParseName.StartsWith(@"\::{"))
                        {
                            return;
                        }
                    }

                    txtPath.Text = shO.FullPath;
                    UpdateFolderPath();
                }
                else
                {
                    if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Amazon)
                    {
                        var shO = (SPIFileIOShared.CloudObject)rtvFolders.SelectedItem;
                        // Amazon paths only swap "/" for "\": "bucket/dir/file" becomes
                        // "bucket\dir\file".
                        txtPath.Text = shO.FullPath.Replace('/', '\\');
                    }
                    else if (SelectedStorage.StorageType == (int)MFTEnums.StorageTypes.Azure)
                    {
                        var shO = (SPIFileIOShared.CloudObject)rtvFolders.SelectedItem;
                        if (shO.ObjType == (int)SPIFileIOShared.CloudObject.ObjTypes.AzureContainer)
                        {
                            // A container becomes a drive-like path: "logs" turns into "logs:" and
                            // then "logs:\". A container path that already ends with ":" leaves
                            // the box unchanged.
                            if (shO.FullPath.EndsWith(":") == false)
                            {
                                var FullPath = shO.FullPath + ":";
                                txtPath.Text = SPIBaseSource.cSPI.SPI_BackslashAtEnd(FullPath.Replace('/', '\\'), @"\");
                            }
                        }
                        else if (shO.ObjType == (int)SPIFileIOShared.CloudObject.ObjTypes.AzureBlob)
                        {
                            // Blobs get a trailing backslash after the slash swap: "logs/app"
                            // becomes "logs\app\".
                            txtPath.Text = SPIBaseSource.cSPI.SPI_BackslashAtEnd(shO.FullPath.Replace('/', '\\'), @"\");
                        }
                        else
                        {
                            txtPath.Text = shO.FullPath.Replace('/', '\\');
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }



        /// <summary>
        /// Trims spaces and removes one trailing backslash from the path box, so "  C:\Data\ "
        /// becomes "C:\Data". Nothing changes until a service item exists and, for a remote
        /// service, is connected.
        /// </summary>
        private void UpdateFolderPath()
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.UpdateFolderPath", SPIBase.EnterExitTraceLevels.DEBUG);

                //start by cleaning up our path.
                if (m_AgentService == null) return;
                if (!m_AgentService.OnLocalMachine && !m_AgentService.FileIOConnected)
                    return;

                txtPath.Text = SPIBaseSource.cSPI.SPI_NoBackslashAtEnd((txtPath.Text ?? string.Empty).Trim(' '), "");
                var pi = new MELRADEXPathInfo(txtPath.Text, false, false, 0, true, (int)SelectedAgent.NetType, SelectedAgent.ServerName);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Only enters and leaves a trace on close; enumerations still running are not stopped
        /// here.
        /// </summary>
        private void BrowseFolderForm_Closed(object sender, EventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.BrowseFolderForm_Closed", SPIBase.EnterExitTraceLevels.DEBUG);
                return;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }

        }

        /// <summary>
        /// Go out to CloudAzure and get the buckets for a given user/key/etc.
        /// </summary>
        /// <param name="AzureObj"></param>
        private void EnumerateAzure(SPIFileIOShared.CloudObject AzureObj)
        {
            // Pages through Azure storage like EnumerateShellObject, but with the shared
            // m_BrowseRequest held under m_BrowseRequestLock for the whole loop. A null node asks
            // for the containers and adds them at the top level; otherwise children are added
            // under the node. Its RequestId is created once and kept, which lets Ok_Click close
            // the enumeration later.
            int nSPIEnterLevel = 0;
            SPIException nSPIException_Err;
            bool BrowseLockTaken = false;



            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.EnumerateAzure", SPIBase.EnterExitTraceLevels.DEBUG);

                if (m_AgentService == null)
                {
                    Globals.DisplayAlert("Please select an Server from the drop down list.", this, null,
                                                WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // Connects on demand, with the same alerts as the shell path; the method returns
                // with nothing enumerated when the connection fails.
                if (!(m_AgentService.FileIOConnected))
                {
                    BusyMessage = $"Connecting to {m_AgentService.AccessName}";

                    nSPIException_Err = null;
                    if (!(m_AgentService.FileIOConnectToService(ref nSPIException_Err)))
                    {
                        if (nSPIException_Err == null)
                            Globals.DisplayAlert("Cannot connect to desired service.", this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);
                        else
                            Globals.DisplayAlert("Cannot connect to desired service. " + nSPIException_Err.Message, this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);

                        BusyMessage = "";
                        return;
                    }
                }


                // Azure enumerations take turns, since they all use the one shared request.
                Monitor.Enter(m_BrowseRequestLock, ref BrowseLockTaken);

                // Created once and then reused, so every Azure browse in this window shares one
                // RequestId.
                if (m_BrowseRequest == null)
                {
                    m_BrowseRequest = new BrowseRequest();
                    m_BrowseRequest.RequestId = Guid.NewGuid();
                }

                m_BrowseRequest.Flags = BrowseRequest.BrowseFlags.None;
                m_BrowseRequest.NumberToReturn = 20;
                // An empty path asks for the top-level containers.
                m_BrowseRequest.Path = "";
                if (AzureObj != null)
                    m_BrowseRequest.Path = AzureObj.FullPath;

                m_BrowseRequest.PidlFromDesktop = null;

                m_BrowseRequest.RequestType = BrowseRequest.RequestTypes.StartEnumeration;
                m_BrowseRequest.AgentReg1 = "";
                m_BrowseRequest.AgentReg2 = "";
                // The storage registers travel in the SQLReg fields and the agent registers are
                // blanked, so the service uses the storage account rather than the agent.
                m_BrowseRequest.SQLReg1 = SelectedStorage.AgentReg1;
                m_BrowseRequest.SQLReg2 = SelectedStorage.AgentReg2;
                m_BrowseRequest.StorageAccessName = SelectedStorage.StorageAccessName;
                m_BrowseRequest.StorageRegion = "";
                m_BrowseRequest.StorageType = SelectedStorage.StorageType;
                do
                {
                    BusyMessage = $"Enumerating containers on {SelectedStorage.ServerName}";
                    m_AgentService.FileIOBrowse(ref m_BrowseRequest);

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Browse Response: " + m_BrowseRequest.ToString());
                    }

                    if (m_BrowseRequest.ExceptionData != null)
                    {
                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                        {
                            SPIBaseSource.cSPI.cSPILog.InsertMsg($"{m_BrowseRequest.ExceptionData.CreateMELRADEXException(SPIBaseSource.cSPI).ToString()}");
                        }

                        Globals.DisplayAlert($"Error enumerating containers on {SelectedStorage.ServerName} - {m_BrowseRequest.ExceptionData.Message}", this, null,
                                                                   WindowStartupLocation.CenterOwner, null, 400);

                        return;
                    }

                    // An empty page ends the enumeration and turns off the node's expander, even
                    // on a later page after objects were already added.
                    if (m_BrowseRequest.EnumeratedObjects == null || m_BrowseRequest.EnumeratedObjects.Count() == 0)
                    {
                        //stop it from saying it has sub folders if we don't well...have any sub folders
                        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
                        {
                            // Changed directly on the UI thread; from a pool thread the same
                            // change is marshalled through the Dispatcher.
                            if (AzureObj != null)
                                AzureObj.IsLoadOnDemandEnabled = false;
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
                            {
                                if (AzureObj != null)
                                    AzureObj.IsLoadOnDemandEnabled = false;
                            });
                        }
                        return;
                    }

                    // Each object is added either under the expanded node, whose child collection
                    // is created on first use, or to the root collection, on the UI thread or
                    // through the Dispatcher.
                    foreach (var ContainerObj in m_BrowseRequest.EnumeratedObjects.Cast<SPIFileIOShared.CloudObject>())
                    {
                        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
                        {
                            if (AzureObj != null)
                            {
                                if (AzureObj.Children == null)
                                    AzureObj.Children = new ObservableCollection<CloudObject>();

                                // The parent link lets a later expand of this object pass its own
                                // full path.
                                ContainerObj.ParentObject = AzureObj; 
                                AzureObj.Children.Add(ContainerObj);
                            }
                            else
                            {
                                if (m_EnumeratedObjects == null)
                                    m_EnumeratedObjects = new ObservableCollection<object>();
                                // Top-level containers can be expanded only when this page's flags
                                // include ReturnedMoreThanRequested.
                                ContainerObj.IsLoadOnDemandEnabled = ((m_BrowseRequest.Flags & BrowseRequest.BrowseFlags.ReturnedMoreThanRequested) != 0);
                                m_EnumeratedObjects.Add(ContainerObj);
                            }
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
                            {
                                if (AzureObj != null)
                                {
                                    if (AzureObj.Children == null)
                                        AzureObj.Children = new ObservableCollection<CloudObject>();

                                    ContainerObj.ParentObject = AzureObj;
                                    AzureObj.Children.Add(ContainerObj);
                                }
                                else
                                {
                                    if (m_EnumeratedObjects == null)
                                        m_EnumeratedObjects = new ObservableCollection<object>();
                                    ContainerObj.IsLoadOnDemandEnabled = ((m_BrowseRequest.Flags & BrowseRequest.BrowseFlags.ReturnedMoreThanRequested) != 0);
                                    m_EnumeratedObjects.Add(ContainerObj);
                                }
                            });
                        }
                    }

                    // Asks the service for the next page of the same enumeration, which it
                    // recognises by the shared request.
                    m_BrowseRequest.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
                    m_BrowseRequest.EnumeratedObjects = null; //free up our memory

                } while ((m_BrowseRequest.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration) == 0);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                BusyMessage = "";
                // The lock is released only when Monitor.Enter actually took it, so an early
                // return before the lock, or an error before it, does not call Exit on a lock this
                // thread does not hold.
                if (BrowseLockTaken)
                    Monitor.Exit(m_BrowseRequestLock);
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Go out to S3 and get the buckets for a given user/key/etc.
        /// </summary>
        /// <param name="AmazonObj"></param>
        private void EnumerateAmazonS3(SPIFileIOShared.CloudObject AmazonObj)
        {
            // Same paging as EnumerateAzure, but with a local request, so it needs no lock, and
            // Amazon's region goes in StorageRegion. A null node lists the buckets at the top
            // level. After reporting an exception the method rethrows it, so the task it runs on
            // ends faulted.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.EnumerateAmazonS3", SPIBase.EnterExitTraceLevels.DEBUG);

                // Assumes m_AgentService is set, since both callers start this only after a
                // service has been chosen.
                if (!(m_AgentService.FileIOConnected))
                {
                    BusyMessage = $"Connecting to {m_AgentService.AccessName}";

                    SPIException nSPIException_Err = null;
                    if (!(m_AgentService.FileIOConnectToService(ref nSPIException_Err)))
                    {
                        if (nSPIException_Err == null)
                            Globals.DisplayAlert("Cannot connect to desired service.", this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);
                        else
                            Globals.DisplayAlert("Cannot connect to desired service. " + nSPIException_Err.Message, this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);

                        BusyMessage = "";
                        return;
                    }
                }

                BrowseRequest br = new BrowseRequest { RequestId = Guid.NewGuid() };
                br.Flags = BrowseRequest.BrowseFlags.None;
                br.NumberToReturn = 20;
                br.Path = "";
                if (AmazonObj != null)
                    br.Path = AmazonObj.FullPath;

                br.PidlFromDesktop = null;

                br.RequestType = BrowseRequest.RequestTypes.StartEnumeration;
                br.AgentReg1 = "";
                br.AgentReg2 = "";
                br.SQLReg1 = SelectedStorage.AgentReg1;
                br.SQLReg2 = SelectedStorage.AgentReg2;
                br.StorageAccessName = "";  
                // The storage access name is sent as the region for Amazon and the access name
                // field is left empty.
                br.StorageRegion = SelectedStorage.StorageAccessName; //the access name is actually the region for Amazon
                br.StorageType = SelectedStorage.StorageType;

                do
                {
                    BusyMessage = $"Enumerating objects for {SelectedStorage.ServerName}";
                    m_AgentService.FileIOBrowse(ref br);
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("Browse Response: " + br.ToString());
                    }
                    if (br.ExceptionData != null)
                    {
                        Globals.DisplayAlert($"Error enumerating {SelectedStorage.ServerName} - {br.ExceptionData.Message}", this, null,
                                                                   WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }


                    // As with Azure, an empty page turns off the node's expander and ends the
                    // enumeration.
                    if (br.EnumeratedObjects == null || br.EnumeratedObjects.Count() == 0)
                    {
                        //stop it from saying it has sub folders if we don't well...have any sub folders
                        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
                        {
                            if (AmazonObj != null)
                                AmazonObj.IsLoadOnDemandEnabled = false;
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
                            {
                                if (AmazonObj != null)
                                    AmazonObj.IsLoadOnDemandEnabled = false;
                            });
                        }
                        return;

                    }

                    // Each object goes under the expanded node, or into the root list when none
                    // was given, with the update made on the UI thread.
                    foreach (var CloudObj in br.EnumeratedObjects.Cast<SPIFileIOShared.CloudObject>())
                    {
                        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
                        {
                            if (AmazonObj != null)
                            {
                                if (AmazonObj.Children == null)
                                    AmazonObj.Children = new ObservableCollection<CloudObject>();

                                CloudObj.ParentObject = AmazonObj;
                                AmazonObj.Children.Add(CloudObj);
                            }
                            else
                            {
                                if (m_EnumeratedObjects == null)
                                    m_EnumeratedObjects = new ObservableCollection<object>();
                                m_EnumeratedObjects.Add(CloudObj);
                            }
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
                            {
                                if (AmazonObj != null)
                                {
                                    if (AmazonObj.Children == null)
                                        AmazonObj.Children = new ObservableCollection<CloudObject>();

                                    CloudObj.ParentObject = AmazonObj;
                                    AmazonObj.Children.Add(CloudObj);
                                }
                                else
                                {
                                    if (m_EnumeratedObjects == null)
                                        m_EnumeratedObjects = new ObservableCollection<object>();
                                    m_EnumeratedObjects.Add(CloudObj);
                                }
                            });

                        }
                    }

                    br.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
                    br.EnumeratedObjects = null; //free up our memory

                } while ((br.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration) == 0);

                br = null;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                throw;
            }
            finally
            {
                BusyMessage = "";
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Gets the actual folder selected.
        /// </summary>
        /// <param name="SubFolderList"></param>
        /// <param name="RootPaths"></param>
        /// <param name="AgentDictionary"></param>
        /// <param name="ParentForm"></param>
        /// <param name="ProcSubfolders"></param>
        /// <returns></returns>
        public bool GetSubFolders(ref string SubFolderList, List<RootPathObject> RootPaths, Dictionary<int, Server> AgentDictionary, Window ParentForm, Boolean ProcSubfolders)
        {
            // Puts the window in subfolder-mask mode. It turns on check-box handling, retitles the
            // window and hides the agent picker and the expand button, loads one root per root
            // path, and seeds the path box with the current list, or "\" when there is none. The
            // masks and check states are built before ShowDialog, and on OK the caller gets the
            // masks' AllDirMasks rather than the raw text.
            int nSPIEnterLevel = 0;
            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.GetSubFolders", SPIBase.EnterExitTraceLevels.DEBUG);

                //setup options
                _AgentDictionary = AgentDictionary;
                m_DoSubs = ProcSubfolders;
                ProcessingGetSubFolders = true;
                m_SelectRuleSubdirs = true;

                m_EnumeratedObjects.Clear();
                this.Title = "Select Subfolder";
                var at = new AccessText();
                at.Text = "Specify a subfolder using any of the Root _Folders";
                lblPath.Content = at;
                cmdExpand.Visibility = Visibility.Collapsed;
                // A MaxLength of 0 means the text box has no length limit.
                txtPath.MaxLength = 0;
                rcbAgents.Visibility = Visibility.Collapsed;
                lblAgents.Visibility = Visibility.Collapsed;

                //setup the services
                if (LoadRootsForTree(RootPaths) == false) return false;

                txtPath.MaxLength = 0;
                if ((SubFolderList ?? string.Empty).Length != 0)
                    txtPath.Text = SubFolderList;
                else
                    txtPath.Text = @"\";

                // Builds the masks from the seeded text and pushes them onto the roots' check
                // boxes while the guard is on.
                SetObjectRuleState(txtPath.Text, ProcSubfolders);


                Owner = ParentForm;
                if (ShowDialog() ?? false)
                {
                    // The text box may hold text the user typed, but the value returned is rebuilt
                    // from the masks.
                    SubFolderList = m_clsRuleMasks.AllDirMasks;
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// This returns a list of root paths that can be displayed using the browse window
        /// </summary>
        /// <param name="RootPaths"></param>
        /// <returns></returns>
        /// <remarks>RootPaths are more or less a "virtual UI" for the specific filpath.. for example \\computer\share.
        /// in this case \\computer\ will be the Communication service name.  \\computer\share will be the root path. The
        /// ShellObj returned will contain the formatted Display name which may be share:backups or whatever we want it to be.  This way
        /// we can use RootPaths to represent non computer locations.</remarks>
        public bool LoadRootsForTree(List<RootPathObject> RootPaths)
        {
            // Two passes. The first finds and connects one service per distinct server, caches it
            // in m_BrowseServices and prefers a local-machine service as m_AgentService. The
            // second asks each root's service to validate the path and adds a root ShellObject for
            // each one that passes. A connection failure in the second pass returns false, which
            // makes GetSubFolders return false before the dialog opens.
            int nSPIEnterLevel = 0;
            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.LoadRootsForTree", SPIBase.EnterExitTraceLevels.DEBUG);

                ComServiceItem cmSrv;

                //1.  First we need to see if we can find all the FTP services.
                m_BrowseServices.Clear();
                Server s;
                foreach (var r in RootPaths)
                {
                    s = null;
                    // Root paths whose agent id is not in the map are skipped in both passes.
                    if (AgentDictionary.TryGetValue(r.AgentId, out s))
                    {
                        if (!(m_BrowseServices.ContainsKey(s.ServerName.ToUpperInvariant())))
                        {
                            cmSrv = Globals.ServiceSet.FindOrCreateServiceItem(s.ServerName, "", MFTEnums.AgentConfig_Flags.FTPService);
                            if (cmSrv == null)
                            {
                                var computer = s.ServerName;
                                Globals.g_WPFThemes.DisplayAlert($"Communication Service {computer} not found. ", this, null,
                                                                            WindowStartupLocation.CenterOwner, null, 400);
                                continue;
                            }
                            else
                            {
                                // Services that open the connection themselves are only logged;
                                // they are not cached, so their roots are skipped in the second
                                // pass.
                                if (cmSrv.ClientCreatesConnection)
                                {
                                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                                    {
                                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"You cannot browse the Communication Service on {s.ServerName} because it is configured to create the connection. ");
                                    }
                                }
                                else
                                {
                                    SPIException nSPIException_Err = null;
                                    if (!(cmSrv.FileIOConnectToService(ref nSPIException_Err)))
                                    {
                                        var computer = s.ServerName;
                                        Globals.g_WPFThemes.DisplayAlert($"Error connecting to Communication Service {computer}, {nSPIException_Err.Message}", this, null,
                                                                                  WindowStartupLocation.CenterOwner, null, 400);
                                        continue;
                                    }
                                    m_BrowseServices.Add(cmSrv.ComServerNameUpper, cmSrv);

                                    //if our service object is null find one that is marked as local if we can
                                    if (m_AgentService == null)
                                        m_AgentService = cmSrv;
                                    else
                                    {
                                        if (cmSrv.OnLocalMachine)
                                            m_AgentService = cmSrv;
                                    }
                                }
                            }
                        }
                    }
                }

                //Get our shortcut icon
                var imgRelation = (Viewbox)Application.Current.Resources["RelationsIcon"];

                //2. Setup our Rooted paths
                var pip = new MELRADEXPathInfo();
                foreach (var p in RootPaths)
                {
                    var Path = "\\";
                    var UserName = "";
                    var Password = "";

                    // Each root's path and path credentials come from the root path object.
                    Path = p.ObjectName;
                    UserName = p.FtpRegister1;
                    Password = p.FtpRegister2;

                    // 3.  get the FTPService for each SPIFolderDesc.ftp_id
                    s = null;
                    if (AgentDictionary.TryGetValue(p.AgentId, out s))
                    {
                        // Only roots whose server has a cached, connected service are validated.
                        if (m_BrowseServices.TryGetValue(s.ServerName.ToUpperInvariant(), out cmSrv))
                        {
                            SPIException nSPIException_Err = null;
                            if (!(cmSrv.FileIOConnectToService(ref nSPIException_Err)))
                            {
                                Globals.DisplayAlert("Unable to validate path. " + nSPIException_Err.Message, this, null,
                                                        WindowStartupLocation.CenterOwner, null, 400);
                                return false;
                            }

                            // A root with ServerId 0 falls back to its agent id for the server
                            // lookup.
                            var ServerID = p.ServerId;
                            if (ServerID == 0)
                                ServerID = p.AgentId;

                            Server serv = null;
                            if (AgentDictionary.TryGetValue(ServerID, out serv))
                            {
                                // The path gets a trailing backslash before it is parsed, so
                                // "\\host\share" becomes "\\host\share\".
                                pip = new MELRADEXPathInfo(SPIBaseSource.cSPI.SPI_BackslashAtEnd(Path, "\\"), true, false, 0, true,
                                                                            (int)serv.NetType, serv.ServerName);

                                // A folder-permissions task on one action path, carrying the
                                // server's registers and the root's credentials; the root is shown
                                // only if this request succeeds.
                                var br = new FileTaskRequest((int)MFTEnums.ActiveTasks.DoFolderList);
                                br.RequestId = Guid.NewGuid();
                                br.AgentReg1 = serv.AgentReg1;
                                br.AgentReg2 = serv.AgentReg2;
                                br.ComServerName = cmSrv.ComServerName;
                                br.ComServiceAccessName = cmSrv.AccessName;
                                br.FileAction = FileTaskRequest.ActionRequests.FolderPermissions;
                                br.IsFolder = true;

                                var ap = br.ActionPaths[0];
                                ap.ActionResult = ActionPath.ActionResults.Pending;
                                ap.AgentReg1 = serv.AgentReg1;
                                ap.AgentReg2 = serv.AgentReg2;
                                ap.ComServerName = cmSrv.ComServerName;
                                ap.ComServiceAccessName = cmSrv.AccessName;
                                ap.RootPath = pip.FullPath;
                                ap.PathUserId = UserName;
                                ap.PathPassword = Password;

                                nSPIException_Err = null;
                                if (!(cmSrv.FileIOConnectToService(ref nSPIException_Err)))
                                {
                                    Globals.DisplayAlert("Unable to validate path. " + nSPIException_Err.Message, this, null,
                                                            WindowStartupLocation.CenterOwner, null, 400);
                                    return false;
                                }

                                var IsUNC = pip.IsUNC;
                                var rrpath = cmSrv.FileIOFileTaskRequest(br);
                                // Only a successful result adds the root; a failed or pending one
                                // leaves it out with no alert.
                                if (rrpath.ActionPaths[0].ActionResult == ActionPath.ActionResults.Success)
                                {
                                    //add a ShellObject that represents a root
                                    var shO = new ShellObject();
                                    shO.Attributes = 0;
                                    // Shown as "[server] path", while ParseName keeps the bare
                                    // path that FindShellObj and the masks compare against.
                                    shO.DisplayName = string.Format("[{0}] {1}", cmSrv.ComServerName, Path);
                                    shO.ParseName = Path; //this is the actual path UI.
                                    shO.ServerIdx = 0;
                                    // Stores the server id so that expanding this root lets
                                    // rtvFolders_LoadOnDemand switch to its agent.
                                    shO.MFTServerId = s.ServerId;
                                    shO.NotFromShell = false;
                                    shO.ItemImage = null; //do the image virtually
                                    // The handler is attached so that ticking a root edits the
                                    // masks.
                                    shO.PropertyChanged += new PropertyChangedEventHandler(ShellObj_PropertyChanged);
                                    m_EnumeratedObjects.Add(shO);
                                }
                            }
                        }

                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Turns a user's tick or untick into rule-mask edits, then shows the rebuilt masks in the
        /// path box. The guard is set for the whole update, because cascading states to children,
        /// ancestors and other roots raises IsChecked changes on those nodes, and this handler must
        /// ignore them. The finally block clears it again, even after an error.
        /// </summary>
        private void ShellObj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.ShellObj_PropertyChanged", SPIBase.EnterExitTraceLevels.DEBUG);

                // Only IsChecked changes matter; any other property returns at once.
                if (e.PropertyName.ToLower() != "ischecked") return;

                var MonitorNode = (SPIFileIOShared.ShellObject)sender;
                if (m_InternallyUpdatingCheckState) return;

                m_InternallyUpdatingCheckState = true;
                // The node's path from its root is normalised before it is used as a mask key.
                var ProperPath = MFTCommon.ProperSubDir(MonitorNode.ParsePathFromRoot);
                // Ticked: with subfolders on, every loaded descendant is ticked and their own
                // masks are dropped because this folder now covers them. Ancestors become
                // indeterminate, and the folder's mask is replaced by one added with the flag
                // false.
                if (MonitorNode.IsChecked == true) //adding a rule
                {
                    if (m_clsRuleMasks.ProcessSubDirs)
                    {
                        SetChildNodesCheckState(MonitorNode, true); //the check they placed supersedes anything we find in the child obj.
                        m_clsRuleMasks.RemoveChildFolders(ProperPath);
                    }
                    SetParentNodeIndeterminate(MonitorNode);
                    m_clsRuleMasks.RemoveFolder(ProperPath);
                    m_clsRuleMasks.AddFolder(ProperPath, false);
                }
                else if (MonitorNode.IsChecked == false)
                {
                    // Unticked with subfolders on: descendants are unticked. At a root the masks
                    // are reset to empty; under an unticked parent only child masks go; under a
                    // ticked parent the folder is added again with the flag true.
                    if (m_clsRuleMasks.ProcessSubDirs)
                    {
                        SetChildNodesCheckState(MonitorNode, false);
                        if (MonitorNode.ParentObject == null)
                        {
                            m_clsRuleMasks.Initialize("", "", m_clsRuleMasks.ProcessSubDirs, false, true, false);
                        }
                        else
                        {
                            if (MonitorNode.ParentObject.IsChecked == false)
                            {
                                m_clsRuleMasks.RemoveChildFolders(ProperPath);
                            }
                            else
                            {
                                m_clsRuleMasks.RemoveChildFolders(ProperPath);
                                SetParentNodeIndeterminate(MonitorNode);
                                m_clsRuleMasks.RemoveFolder(ProperPath);
                                m_clsRuleMasks.AddFolder(ProperPath, true);
                            }
                        }
                    }
                    else
                    {
                        SetParentNodeIndeterminate(MonitorNode);
                        m_clsRuleMasks.RemoveFolder(ProperPath);
                        m_clsRuleMasks.AddFolder(ProperPath, true);
                    }
                }

                //For rootpaths. the set rule paths into the enumerated objects iist
                if (MonitorNode.ParentObject == null)
                    CloneRootNodeCheck(MonitorNode);

                // The box shows the full mask list, not the clicked path.
                txtPath.Text = m_clsRuleMasks.AllDirMasks;

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                m_InternallyUpdatingCheckState = false;
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Sets all the child nodes of the ShellObject that gets marked.
        /// </summary>
        private void SetChildNodesCheckState(ShellObject ParentShellObj, bool? NewState)
        {
            // Only children already loaded are visited; folders not enumerated yet get their state
            // from SetCheckState when they are loaded in subfolder mode.
            if (ParentShellObj.Children != null)
            {
                foreach (ShellObject s in ParentShellObj.Children)
                {
                    s.IsChecked = NewState;
                    SetChildNodesCheckState(s, NewState);
                }
            }
        }

        /// <summary>
        /// Marks every ancestor indeterminate, recursing up to the root, and copies the root's
        /// state to the other roots once it is reached. ShellObj_PropertyChanged calls it with the
        /// guard on, so the ancestors' changes do not edit the masks.
        /// </summary>
        private void SetParentNodeIndeterminate(ShellObject ShellObj)
        {
            try
            {
                //set all the parents to indeterminate state
                if (ShellObj.ParentObject != null)
                {
                    var ParNode = ShellObj.ParentObject;
                    ParNode.IsChecked = null;
                    SetParentNodeIndeterminate(ParNode);
                    if (ParNode.ParentObject == null)
                        CloneRootNodeCheck(ParNode);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Copies the rule masks into the enumerated objects list of rootpaths
        /// </summary>
        /// <param name="SourceShellObj"></param>
        private void CloneRootNodeCheck(ShellObject SourceShellObj)
        {
            // All roots share one rule set, so every other root is given this root's check state
            // and the roots always show the same state.
            try
            {
                if (SourceShellObj == null) return;

                foreach (var DestShellObj in m_EnumeratedObjects.Cast<ShellObject>())
                {
                    if (DestShellObj != SourceShellObj)
                    {
                        DestShellObj.IsChecked = SourceShellObj.IsChecked;
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex);
            }
        }

        /// <summary>
        /// Rebuilds m_clsRuleMasks from text such as the path box and applies it to the tree, with
        /// the guard on for the whole update. The root chosen is the first one with loaded
        /// children, or the first root when none has any; for example, with roots A (not loaded)
        /// and B (three children), B is chosen. Empty text builds the masks but sets no check
        /// states.
        /// </summary>
        private void SetObjectRuleState(String SubFolderText, bool DoSubs)
        {
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.SetObjectRuleState", SPIBase.EnterExitTraceLevels.DEBUG);

                m_InternallyUpdatingCheckState = true;
                m_clsRuleMasks = new RuleMasks();
                m_clsRuleMasks.Initialize(SubFolderText, "", DoSubs, false, false, false);
                ShellObject RootObject = null;
                foreach (var sO in m_EnumeratedObjects.Cast<ShellObject>())
                {
                    RootObject = sO;
                    // Stops at the first root with loaded children; otherwise the choice is
                    // cleared and the scan goes on.
                    if (sO.Children != null && sO.Children.Count != 0) break;
                    RootObject = null;
                }

                //if we still do not have a shell object but we have a single root path,
                //we should set it
                if ((RootObject == null) && (m_EnumeratedObjects.Count != 0))
                {
                    RootObject = (ShellObject)m_EnumeratedObjects.First();
                }

                if (RootObject != null)
                {
                    if ((SubFolderText ?? string.Empty).Length > 0)
                    {
                        // Only the chosen root's subtree is walked; the other roots copy its
                        // state.
                        SetCheckState(RootObject);

                        // For rootpaths. the set rule paths into the enumerated objects iist
                        if (RootObject.ParentObject == null)
                            CloneRootNodeCheck(RootObject);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                m_InternallyUpdatingCheckState = false;
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

        /// <summary>
        /// Walks the tree and sets recursively sets the check state for each node to the rules
        /// </summary>
        /// <param name="ShellObj"></param>
        private void SetCheckState(ShellObject ShellObj)
        {
            // Sets one node from the masks, then recurses into its loaded children. A folder the
            // masks include is ticked, or indeterminate when some subfolder under it is excluded;
            // a folder they do not include is unticked, or indeterminate when a mask includes
            // something beneath it.
            int nSPIEnterLevel = 0;

            try
            {
                nSPIEnterLevel = SPIBaseSource.cSPI.SPIEnter("BrowseWindow.SetCheckState", SPIBase.EnterExitTraceLevels.DEBUG);

                //Trim off the protocol stuff/etc.
                var FullPath = ShellObj.ParsePathFromRoot;
                // Protocol and root parts are stripped first, so the masks are tested against a
                // relative subfolder path.
                FullPath = MFTCommon.ProperSubDir(FullPath);

                if (m_clsRuleMasks.TestSubFolder(FullPath))
                {
                    ShellObj.IsChecked = true;

                    //if there are any exceptions to this check state on in the children, set the node to indeterminated.
                    if (m_clsRuleMasks.AnySubfolderExclusions(FullPath))
                        ShellObj.IsChecked = null;
                }
                else
                {
                    ShellObj.IsChecked = false;

                    //might have a child folder that we are included
                    if (m_clsRuleMasks.AnySubfolderMasks(FullPath))
                    {
                        ShellObj.IsChecked = null;
                    }
                }

                // Folders that are not loaded yet are skipped; EnumerateShellObject applies the
                // masks to them when they arrive.
                if (ShellObj.Children != null)
                {
                    foreach (var ChildObj in ShellObj.Children.Cast<ShellObject>())
                        SetCheckState(ChildObj);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nSPIEnterLevel);
            }
        }

       
    }
}
