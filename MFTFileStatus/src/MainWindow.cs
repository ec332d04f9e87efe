/*
 * Hosts the main ribbon window of a status and log viewer for hub services. It builds the shared
 * SPIBase runtime, theme and trace log, restores window placement from the current user's
 * registry, and disposes the service and connector sets when the window closes. Each ribbon tab
 * change hides every content control, creates the chosen tab's control on first use, records the
 * tab in Globals.g_SelectedTabType and defaults that tab's hub combo to the last-used hub; the
 * CanExecute handlers read that tab type and the selected tree node to enable commands. Commands
 * that change hub state build an MFTHubRequest on the UI thread and send it on the thread pool,
 * and long work is announced through a queued busy message that drives BusyIndicator. Exports
 * either write the loaded grid at once or store an ExportPath, re-run the query and write the file
 * later in ExportActionsReady or ExportHistoryReady.
 */
namespace MFTFileStatus
{
    #region Namespaces
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using Microsoft.Win32;
    using MFTConnectorLib;
    using JalmeDor;
    using MFTUIDialogsLib;
    using LandaRia;
    using Telerik.Windows;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Controls.TabControl;
    using Telerik.Windows.Data;
    using static SPIBaseSource;
    #endregion

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Telerik.Windows.Controls.RadRibbonWindow, INotifyPropertyChanged
    {
        private const string ModuleName = "MainWindow";
        /// <summary>
        /// Tab content controls stay null until their tab is first selected in
        /// ribbonBar_SelectionChanged, which creates them, adds them to panelTabContent and
        /// afterwards only toggles their visibility; handlers that read them either check for null
        /// or run only for a tab type that is set after creation.
        /// </summary>
        private ActionLogControl m_ActionLogControl;
        private JobHistoryControl m_JobHistoryControl;
        private AlertsControl m_AlertsControl;
        private BrowseFilesControl m_BrowseFilesControl;
        /// <summary>
        /// Created on first use like the m_ fields but reachable from other internal code; it is
        /// null until the rule sets tab is first opened, which the rule set CanExecute handlers
        /// test for.
        /// </summary>
        internal BrowseRuleSetsControl ctlBrowseRuleSetsControl { get; set; }
        private bool MainWindow_Closed_FromClosing;
        /// <summary>
        /// Set by SubscribeToEvents on its first run so a second call attaches nothing.
        /// </summary>
        private bool EventsSubscribed;
        /// <summary>
        /// Pending busy messages, where the head belongs to the next BusyTaskEnd call. The queue is
        /// also the lock object for BusyTaskStart and BusyTaskEnd, so callers on different threads
        /// see a consistent count and head.
        /// </summary>
        private Queue<string> m_BusyTaskMsgList = new Queue<string>();

        /// <summary>
        /// Gets the list of all known hub servers.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<HubStatus> HubServerList
        {
            // Returns the shared global collection itself, so a hub added elsewhere, such as the
            // init hub in MainWindow_Loaded, appears at once in any list bound to this property.
            get
            {
                return Globals.g_HubServers;
            }
        }

        /// <summary>
        /// Gets or sets the stored value of the topic id to display when the F1 key is pressed
        /// </summary>
        public string HelpTopicId { get; set; }

        /// <summary>
        /// Delegates to Globals.g_StatusProvider, which MainWindow_Loaded creates. Before that the
        /// getter yields null, while the setter needs the provider to exist; setting raises a
        /// change notification so bindings reread the value.
        /// </summary>
        public HubStatus SelectedHubServer
        {
            get
            {
                if (Globals.g_StatusProvider == null)
                {
                    return null;
                }
                return Globals.g_StatusProvider.SelectedHubServer;
            }

            set
            {
                Globals.g_StatusProvider.SelectedHubServer = value;
                WindowPropertyChanged("SelectedHubServer");
            }
        }

        /// <summary>
        /// Collapsed when Globals.g_FromEndpoint is set, otherwise Visible; no change notification
        /// is raised for this property.
        /// </summary>
        public System.Windows.Visibility NonEndpointVisibility
        {
            get
            {
                if (Globals.g_FromEndpoint)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts the Busy Task Message Indicator
        /// Queues up messages in case Start is called while a previous request is still being handle.
        /// Duplicated messages are not added to the end of the queue.
        /// </summary>
        public void BusyTaskStart(string Message)
        {
            // The same lock guards BusyTaskEnd, so a start and an end from different threads
            // cannot interleave between the count check and the queue change.
            lock (m_BusyTaskMsgList)
            {
                // Only the head is compared. With queue [A], Start(A) is ignored and Start(B)
                // gives [A, B]; a later Start(B) still compares against A and queues a second B.
                // An ignored Start still pairs with an End: Start(A), Start(A), End empties the
                // queue and hides the indicator.
                if (m_BusyTaskMsgList.Count == 0 || Message != m_BusyTaskMsgList.Peek())
                {
                    m_BusyTaskMsgList.Enqueue(Message);
                    // The newest message is shown at once even though it sits at the tail;
                    // BusyTaskEnd later shows whatever is then at the head.
                    BusyTaskMessage = Message;
                }
            }
        }

        /// <summary>
        /// Ends the Busy Task Message Indicator
        /// If more requests in the queue, the next message is displayed.
        /// </summary>
        public void BusyTaskEnd()
        {
            lock (m_BusyTaskMsgList)
            {
                // An End on an empty queue does nothing, so surplus End calls leave the indicator
                // as it is.
                if (m_BusyTaskMsgList.Count > 0)
                {
                    m_BusyTaskMsgList.Dequeue();
                    // After the finished entry is removed, the new head becomes the message; an
                    // empty queue sets an empty string, which the BusyTaskMessage setter turns
                    // into IsBusy = false.
                    if (m_BusyTaskMsgList.Count > 0)
                    {
                        BusyTaskMessage = m_BusyTaskMsgList.Peek();
                    }
                    else
                    {
                        BusyTaskMessage = "";
                    }
                }
            }
        }

        /// <summary>
        /// The setter acts only on a change, so assigning this same text again has no effect.
        /// </summary>
        string _BusyTaskMessage = "Initializing...";
        /// <summary>
        /// Gets or sets the Busy indicator Displayed when asynchronous operation is in process.
        /// </summary>
        public string BusyTaskMessage
        {
            get
            {
                return _BusyTaskMessage;
            }

            set
            {
                // Equal values return immediately, so repeated assignments neither log nor notify;
                // the comparison runs on the caller's thread before any marshaling.
                if (value != _BusyTaskMessage)
                {
                    // Off the UI thread the assignment is re-posted to the dispatcher and this
                    // call returns, so the field, BusyIndicator and the log entry are only touched
                    // on the UI thread.
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke(new Action(() => { this.BusyTaskMessage = value; }));
                        return;
                    }

                    _BusyTaskMessage = value;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("BusyTaskMessage: {0}", _BusyTaskMessage), true);
                    }
                    // Busy state is derived from the text: null or empty means idle. IsBusy is
                    // written only when that state flips, and switching it on clears the progress
                    // text so progress from an earlier run is not shown under the new message.
                    bool NewValue = (_BusyTaskMessage ?? "").Length > 0;
                    if (NewValue != BusyIndicator.IsBusy)
                    {
                        if (NewValue == true)
                            BusyProgressMessage = "";
                        BusyIndicator.IsBusy = (((_BusyTaskMessage ?? "").Length > 0) ? true : false);
                    }
                    // The notification is posted rather than raised inline, even on the UI thread,
                    // so bound text updates after the current dispatcher work has finished.
                    Dispatcher.BeginInvoke(
                        new Action(() => 
                        {
                            WindowPropertyChanged("BusyTaskMessage");
                        }));
                }
            }
        }

        string _BusyProgressMessage = "";
        /// <summary>
        /// Gets or sets the Busy progress indicator Displayed when asynchronous operation is in process.
        /// </summary>
        public string BusyProgressMessage
        {
            get
            {
                return _BusyProgressMessage;
            }

            set
            {
                // A change is ignored entirely while SPIBaseSource.IsSPICommonInitialized is
                // false, so progress set before the runtime is ready is dropped rather than
                // stored.
                if ((_BusyProgressMessage != value) && SPIBaseSource.IsSPICommonInitialized)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        // Only non-empty values are traced; clearing the progress text is not
                        // logged.
                        if ((value ?? "").Length > 0)
                            SPIBaseSource.cSPI.cSPILog.InsertMsg("BusyProgressMessage=" + value, true);
                    }
                    _BusyProgressMessage = value;
                    // Unlike BusyTaskMessage, the field is set on the calling thread and only the
                    // notification is marshaled to the dispatcher when needed.
                    if (Dispatcher.CheckAccess())
                    {
                        WindowPropertyChanged("BusyProgressMessage");
                    }
                    else
                    {
                        Dispatcher.InvokeAsync(new Action(() => { this.WindowPropertyChanged("BusyProgressMessage"); }));
                    }
                }
            }
        }

        public string ProductName
        {
            get
            {
                return SPIBaseSource.cSPI.ProductName;
            }
        }

        public string ProductVersion
        {
            get
            {
                // Appends the build number of the executing assembly's file version in
                // parentheses: a file version a.b.c.d contributes c, giving the product version
                // followed by " (c)".
                return SPIBaseSource.SPI_ProductVersion() + " (" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileBuildPart.ToString() + ")";
            }
        }

        public string ProductDescription
        {
            get
            {
                return "Managed File Transfer";
            }
        }


        string _LicensedTo = "";
        public string LicensedTo
        {
            get
            {
                return _LicensedTo;
            }

            set
            {
                if (value != _LicensedTo)
                {
                    _LicensedTo = value;
                    WindowPropertyChanged("LicensedTo");
                }
            }
        }

        public int CurrentYear
        {
            get
            {
                return DateTime.Today.Year;
            }
        }

        /// <summary>
        /// Exposes the shared provider for bindings; the tab handlers raise a StatusProvider change
        /// after building a control so bindings reread the provider created in MainWindow_Loaded.
        /// </summary>
        public StatusProvider StatusProvider
        {
            get
            {
                return Globals.g_StatusProvider;
            }
        }

        /// <summary>
        /// Raises PropertyChanged on the caller's thread; the busy properties marshal to the
        /// dispatcher themselves before calling this.
        /// </summary>
        private void WindowPropertyChanged(string PropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow()
        {
            // Every SPIEnter, log and theme call in this window goes through the cSPI runtime
            // built below from this product id and name.
            SPIBase.ProductIds ProductIdHere = SPIBase.ProductIds.MFT;
            string ProductNameHere = "SureSync MFT";
            // Order matters here. cMELRADEX must exist before the theme object, which receives it,
            // and the theme must exist before InitializeComponent.
            SPIBaseSource.cSPI = new SPIBase(ProductNameHere, ProductIdHere, SPIBaseSource.SPI_ProductVersion(),
                SPIBaseSource.SPI_AssemblyFileVersion(), true, SPIBase.SPIProgramIds.MFTFileStatus);
            Globals.g_WPFThemes = new SPIWPFLib.WPFTheme(cSPI, Application.Current, "");
            InitializeComponent();

            // The naming options are applied before LogStart; the trace file prefix combines the
            // runtime's trace prefix with FileStatus, without a date in the name.
            cSPI.cSPILog.StartFileNameWithDate = false;
            cSPI.cSPILog.LogFileNamePrefix = SPIBaseSource.cSPI.ProductTracePrefix + "FileStatus";
            cSPI.cSPILog.LogStart(true, true, 1000);

            // RoutineIdx starts at 0 so the finally block can call SPIExit even if SPIEnter itself
            // throws; every handler in this window follows the same enter/exit pattern.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.New");
                Globals.g_WPFThemes.SetWindowToTheme(this);
                // g_MainWindow is published before AppInit runs, so code reached from AppInit can
                // find the window through Globals.
                Globals.g_MainWindow = this;
                AppInitializeMFTStatus AppInit = new AppInitializeMFTStatus();
                // A false result closes the window and returns; the finally block still runs, so
                // events are subscribed and the trace exit recorded either way.
                if (!AppInit.AppInit())
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through the theme instead of being thrown, so the
                // constructor still completes.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Running in finally means a failed or throwing initialization still wires Loaded,
                // Closing and Closed.
                this.SubscribeToEvents();
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Runs after the window has closed: it sets SPI_TerminateProgram on the shared runtime and
        /// disposes the service and connector sets.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.MainWindow_Closed");
                MainWindow_Closed_FromClosing = true;
                cSPI.SPI_TerminateProgram = true;

                // Each set is disposed and then nulled, so later code that tests Globals for null
                // sees it gone and this handler never disposes it twice.
                if (Globals.ServiceSet != null)
                {
                    Globals.ServiceSet.Dispose();
                    Globals.ServiceSet = null;
                }
                if (Globals.ConnectorSet != null)
                {
                    Globals.ConnectorSet.Dispose();
                    Globals.ConnectorSet = null;
                }
            }
            catch (Exception ex)
            {
                // Failures here are recorded through SPI_AssertErrAttach rather than shown in a
                // dialog.
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
                // The log is stopped last, after MELRADEXExit, so the exit of this handler is
                // still traced.
                cSPI.cSPILog.LogStop();
            }
        }

        /// <summary>
        /// Applies the theme, restores registry placement, then creates the shared StatusProvider
        /// and AlertsQueryObject that the tabs and commands depend on; anything that reads
        /// Globals.g_StatusProvider needs this handler to have run.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.MainWindow_Loaded");
                Globals.g_WPFThemes.SetControlToTheme(this);
                // RegistryValuesGet may set g_LastHubServerNameUpper from the saved LastHubName;
                // the init hub check below then overrides it.
                RegistryValuesGet();
                SPIWPFLib.WPFScreen.FitOntoScreen(this);
                // Clearing Mouse.OverrideCursor ends any application-wide cursor override set
                // earlier, such as a wait cursor.
                Mouse.OverrideCursor = null;

                Globals.g_StatusProvider = new StatusProvider();
                Globals.g_AlertsQueryObject = new AlertsQueryObject();
                // A hub supplied by initialization wins over the registry value: its upper-case
                // computer name becomes the last hub, and it is added to g_HubServers unless a
                // server with that same name is already listed.
                if (Globals.g_HubFromInit != null)
                {
                    Globals.g_LastHubServerNameUpper = Globals.g_HubFromInit.MFTConnector.ComputerNameUpper;
                    // select true followed by FirstOrDefault yields false when nothing matches, so
                    // the hub is added only when absent; with an empty list it is always added.
                    if (!(from s in Globals.g_HubServers
                          where s.MFTConnector.ComputerNameUpper == Globals.g_LastHubServerNameUpper
                          select true).FirstOrDefault())
                    {
                        Globals.g_HubServers.Add(Globals.g_HubFromInit);
                    }
                }

                // Data contexts are set after the provider exists, so bindings in the window and
                // the ribbon resolve against this window's properties.
                DataContext = this;
                ribbonBar.DataContext = this;
                // The root summary tree is fed the provider's root collection directly instead of
                // through a binding.
                ctlRootStatusTree.StatusTree.ItemsSource = Globals.g_StatusProvider.RootSummaryTreeObjects;

                // An empty or missing last hub name is treated as a first run and the user is told
                // how to identify hubs; the window still opens.
                if ((Globals.g_LastHubServerNameUpper ?? "").Length == 0)
                {
                    Globals.g_WPFThemes.DisplayAlert("This appears to be the first time you have used the File Status and Logs program. " +
                    "You need to identify the location of your Hub Services that will provide status. Use the 'Identify Hubs' button in the ribbon bar to connect to your MFT Hubs. ");
                }
                // A pending startup query switches the ribbon to the actions log tab, which
                // through ribbonBar_SelectionChanged creates g_LogQueryObject and its control;
                // TrytoStartLog is what runs and clears that query.
                if (Globals.g_StartupLogQuery != null)
                {
                    Globals.g_MainWindow.ribbonBar.SelectedValue = Globals.g_MainWindow.tabActionsLog;
                }
            }

            catch (SPIException ex)
            {
                // SPIException carries a message meant for the user and is shown as an alert; any
                // other exception goes to DebugNotify.
                Globals.DisplayAlert(SPIException.SPI_ExceptionMessage(ex));
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Runs a saved query the way the actions log query button does: it installs the row as the
        /// selected query, shows the busy message and queries the hub chosen in
        /// comboCompletedActionsHubs. It dereferences g_LogQueryObject, which exists only after the
        /// actions log tab was selected.
        /// </summary>
        void PerformStartupLogQuery(QueryDB.ActionsQueriesRow StartupQuery)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                Globals.g_LogQueryObject.SelectedQuery = StartupQuery;
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                // The hub is read when this runs; with no selection the cast of a null
                // SelectedItem yields null, and that null is passed to ExecuteQuery.
                HubStatus SelectedHub = (HubStatus)Globals.g_MainWindow.comboCompletedActionsHubs.SelectedItem;
                Globals.g_LogQueryObject.ExecuteQuery(SelectedHub, 1, 0);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Close raises Closing, which saves the registry values, and then Closed, which tears down
        /// the service sets.
        /// </summary>
        private void Exit_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the product web site, using the runtime's ProductName as the host name with .com
        /// appended; a failure to launch goes to DebugNotify.
        /// </summary>
        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://" + SPIBaseSource.cSPI.ProductName + ".com");
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Opens the connection configuration dialog over Globals.ServiceSet with an empty
        /// scheduler item list; the dialog is disposed when the using block ends.
        /// </summary>
        private void DefineHubService_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.DefineHubService_Executed");
                ObservableCollection<MELRADEXClientConfigLib.SchedulerServiceItem> SchedulerServiceItems = new ObservableCollection<MELRADEXClientConfigLib.SchedulerServiceItem>();
                using (MELRADEXClientConfigLib.MELRADEXClientConfig MELRADEXClientForm = new MELRADEXClientConfigLib.MELRADEXClientConfig(
                    SPIBaseSource.cSPI,
                    Globals.ServiceSet, Globals.g_WPFThemes, SchedulerServiceItems, null,
                    this.Dispatcher, this.Icon))
                {
                    MELRADEXClientForm.ConfigureConnections();
                    // After the dialog returns, the cached service config list is cleared and the
                    // file browse, root summary, actions log and history combos are deselected
                    // before LoadHubServers rebuilds the hubs. Index -1 is what
                    // ribbonBar_SelectionChanged tests, so those tabs pick a default hub again on
                    // their next visit.
                    Globals.ServiceSet.clsSPIComConfig.ServiceConfigList().Clear();
                    this.comboFileBrowseHubs.SelectedIndex = -1;
                    this.comboRootSummaryHubs.SelectedIndex = -1;
                    this.comboCompletedActionsHubs.SelectedIndex = -1;
                    this.comboHistoryHubs.SelectedIndex = -1;
                    Globals.g_StatusProvider.LoadHubServers();
                }
            }

            catch (SPIException ex)
            {
                Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(ex), this);
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Reloads servers and rule sets through the status provider for the hub in
        /// SelectedHubServer.
        /// </summary>
        private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.Refresh_Executed");
                Globals.g_StatusProvider.LoadServersAndRuleSets(this.SelectedHubServer, null);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
                // On failure the busy text is cleared directly, which hides the indicator without
                // dequeuing anything from m_BusyTaskMsgList.
                this.BusyTaskMessage = "";
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Shows at most one content area: everything is collapsed first, then the selected tab's
        /// control is created if needed and made visible. g_SelectedTabType, set here, is what the
        /// CanExecute and export handlers consult, and HelpTopicId feeds both help handlers.
        /// </summary>
        private void ribbonBar_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.ribbonBar_SelectionChanged");
                // A null selected tab leaves every content control exactly as it was.
                if (ribbonBar.SelectedTab == null)
                {
                    return;
                }
                if (cSPI.cSPILog.LogIsActive)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("Selecting Tab={0}", ribbonBar.SelectedTab.Name), true);
                }
                // The root status tree is collapsed without a null check, while the controls
                // created on first use may still be null and are checked.
                this.ctlRootStatusTree.Visibility = System.Windows.Visibility.Collapsed;
                if (this.m_BrowseFilesControl != null)
                {
                    this.m_BrowseFilesControl.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (this.ctlBrowseRuleSetsControl != null)
                {
                    this.ctlBrowseRuleSetsControl.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (this.m_ActionLogControl != null)
                {
                    this.m_ActionLogControl.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (this.m_JobHistoryControl != null)
                {
                    this.m_JobHistoryControl.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (this.m_AlertsControl != null)
                {
                    this.m_AlertsControl.Visibility = System.Windows.Visibility.Collapsed;
                }
                switch (ribbonBar.SelectedTab.Name)
                {
                    case "tabRootSummary":
                        this.ctlRootStatusTree.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.RootPathSummary;
                        // HelpTopicId is what Help_Click and ribbonBar_HelpRequested show while
                        // this tab is active.
                        this.HelpTopicId = "1050";
                        // Only when hubs exist and this combo has no selection: the posted action
                        // runs after this handler returns, tries the last-used hub by its
                        // upper-case name and falls back to index 0 if that matched nothing.
                        // Example: a saved name HUB2 that is not in the list leaves index -1, so
                        // the first hub is chosen.
                        if ((Globals.g_HubServers.Count > 0) && (this.comboRootSummaryHubs.SelectedIndex == -1))
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                    this.comboRootSummaryHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                if (this.comboRootSummaryHubs.SelectedIndex == -1)
                                    this.comboRootSummaryHubs.SelectedIndex = 0;
                            }));
                        }
                        // Asks WPF to re-run the CanExecute handlers, whose results depend on
                        // g_SelectedTabType, which just changed.
                        CommandManager.InvalidateRequerySuggested();
                        break;
                    case "tabBrowseFiles":
                        // First visit only: the control is bound to the shared StatusProvider and
                        // added to panelTabContent; later visits just toggle its visibility.
                        if (this.m_BrowseFilesControl == null)
                        {
                            this.m_BrowseFilesControl = new BrowseFilesControl();
                            this.m_BrowseFilesControl.DataContext = Globals.g_StatusProvider;
                            this.panelTabContent.Children.Add(this.m_BrowseFilesControl);
                        }
                        this.m_BrowseFilesControl.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.BrowseFiles;
                        this.HelpTopicId = "1051";
                        // Raising StatusProvider again makes bindings on that property reread the
                        // provider.
                        this.WindowPropertyChanged("StatusProvider");
                        if ((Globals.g_HubServers.Count > 0) && (this.comboFileBrowseHubs.SelectedIndex == -1))
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                    this.comboFileBrowseHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                if (this.comboFileBrowseHubs.SelectedIndex == -1)
                                    this.comboFileBrowseHubs.SelectedIndex = 0;
                            }));
                        }
                        break;
                    case "tabBrowseRuleSets":
                        if (this.ctlBrowseRuleSetsControl == null)
                        {
                            this.ctlBrowseRuleSetsControl = new BrowseRuleSetsControl();
                            this.ctlBrowseRuleSetsControl.DataContext = Globals.g_StatusProvider;
                            this.panelTabContent.Children.Add(this.ctlBrowseRuleSetsControl);
                        }
                        this.ctlBrowseRuleSetsControl.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.RuleSets;
                        this.HelpTopicId = "1052";
                        this.WindowPropertyChanged("StatusProvider");
                        if ((Globals.g_HubServers.Count > 0) && (this.comboRuleSetsBrowseHubs.SelectedIndex == -1))
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                    this.comboRuleSetsBrowseHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                if (this.comboRuleSetsBrowseHubs.SelectedIndex == -1)
                                    this.comboRuleSetsBrowseHubs.SelectedIndex = 0;
                            }));
                        }
                        // When a hub is already selected and the rule set root is collapsed, it is
                        // expanded after this handler returns; with no hub selected yet the root
                        // is left alone.
                        if ((this.comboRuleSetsBrowseHubs.SelectedIndex >= 0) && (Globals.g_RuleSetRootNode.IsExpanded == false))
                        {
                            Dispatcher.BeginInvoke(new Action(() => { Globals.g_RuleSetRootNode.IsExpanded = true; }));
                        }
                        break;
                    case "tabActionsLog":
                        // The query object and its control are created together, keyed on
                        // g_LogQueryObject being null, and the control is linked back through
                        // ActionLogCtl. The help topic and default hub are set only in this
                        // first-visit block.
                        if (Globals.g_LogQueryObject == null)
                        {
                            Globals.g_LogQueryObject = new LogQueryObject();
                            this.m_ActionLogControl = new ActionLogControl();
                            this.m_ActionLogControl.DataContext = Globals.g_LogQueryObject;
                            Globals.g_LogQueryObject.ActionLogCtl = this.m_ActionLogControl;
                            this.panelTabContent.Children.Add(this.m_ActionLogControl);
                            this.HelpTopicId = "1077";
                            this.WindowPropertyChanged("StatusProvider");
                            if ((Globals.g_HubServers.Count > 0) && (this.comboCompletedActionsHubs.SelectedIndex == -1))
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                        this.comboCompletedActionsHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                    if (this.comboCompletedActionsHubs.SelectedIndex == -1)
                                        this.comboCompletedActionsHubs.SelectedIndex = 0;
                                }));
                            }
                        }
                        this.m_ActionLogControl.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.ActionLog;
                        break;
                    case "tabHistory":
                        // Same first-visit pattern as the actions log, keyed on
                        // g_JobHistoryQueryObject; comboHistoryJobs is also bound to the new query
                        // object here.
                        if (Globals.g_JobHistoryQueryObject == null)
                        {
                            Globals.g_JobHistoryQueryObject = new JobHistoryQueryObject();
                            this.m_JobHistoryControl = new JobHistoryControl();
                            this.m_JobHistoryControl.DataContext = Globals.g_JobHistoryQueryObject;
                            Globals.g_JobHistoryQueryObject.JobHistoryCtl = this.m_JobHistoryControl;
                            this.comboHistoryJobs.DataContext = Globals.g_JobHistoryQueryObject;
                            this.panelTabContent.Children.Add(this.m_JobHistoryControl);
                            this.HelpTopicId = "1078";
                            this.WindowPropertyChanged("StatusProvider");
                            if ((Globals.g_HubServers.Count > 0) && (this.comboHistoryHubs.SelectedIndex == -1))
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                        this.comboHistoryHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                    if (this.comboHistoryHubs.SelectedIndex == -1)
                                        this.comboHistoryHubs.SelectedIndex = 0;
                                }));
                            }
                        }
                        // Job choices are reloaded on every visit to the tab, not only on the
                        // first.
                        Globals.g_JobHistoryQueryObject.LoadJobSelectionItems();
                        this.m_JobHistoryControl.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.History;
                        break;
                    case "tabAlerts":
                        // The alerts control binds to g_AlertsQueryObject, created in
                        // MainWindow_Loaded; here too the help topic and default hub are set only
                        // when the control is first built.
                        if (this.m_AlertsControl == null)
                        {
                            this.m_AlertsControl = new AlertsControl();
                            this.m_AlertsControl.DataContext = Globals.g_AlertsQueryObject;
                            this.panelTabContent.Children.Add(this.m_AlertsControl);
                            this.HelpTopicId = "1054";
                            if ((Globals.g_HubServers.Count > 0) && (this.comboAlertsHubs.SelectedIndex == -1))
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if ((Globals.g_LastHubServerNameUpper ?? "").Length > 0)
                                        this.comboAlertsHubs.SelectedValue = Globals.g_LastHubServerNameUpper;
                                    if (this.comboAlertsHubs.SelectedIndex == -1)
                                        this.comboAlertsHubs.SelectedIndex = 0;
                                }));
                            }
                        }
                        this.m_AlertsControl.Visibility = System.Windows.Visibility.Visible;
                        Globals.g_SelectedTabType = Globals.TabType.Alerts;
                        break;
                    default:
                        // Any other tab clears the type, which makes the tab-specific CanExecute
                        // handlers report false.
                        Globals.g_SelectedTabType = Globals.TabType.None;
                        break;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Restores window size, state and last hub name from the per-user key under the product's
        /// versioned registry base, creating the key when it is missing; a key that cannot be
        /// created raises an SPI error.
        /// </summary>
        private void RegistryValuesGet()
        {
            RegistryKey Key = null;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.RegistryValuesGet");
                Key = Registry.CurrentUser.OpenSubKey(
                    cSPI.ProductRegBaseKeyWithVer + @"\MFTFileStatus", false);
                if (Key == null)
                {
                    Key = Registry.CurrentUser.CreateSubKey(
                    cSPI.ProductRegBaseKeyWithVer + @"\MFTFileStatus");
                    if (Key == null)
                    {
                        cSPI.SPI_ErrAttach(1010, SPI_Msg(2872) + cSPI.ProductRegBaseKeyWithVer + @"\SyncStatusE");
                        cSPI.SPI_ErrRaise();
                    }
                }


                // The state is reset to Normal before sizes are applied, so saved Height and Width
                // set the normal bounds and Maximized is applied last if it was saved.
                WindowState = WindowState.Normal;
                try
                {
                    // Missing values default to 0 and are skipped, so a first run keeps the size
                    // defined for the window.
                    int WorkInt = Convert.ToInt32(Key.GetValue("WinHeight", 0));
                    if (WorkInt > 0)
                    {
                        this.Height = WorkInt;
                    }
                    WorkInt = Convert.ToInt32(Key.GetValue("WinWidth", 0));
                    if (WorkInt > 0)
                    {
                        this.Width = WorkInt;
                    }
                    // The restored size is fitted to the current screens before the saved state is
                    // applied.
                    SPIWPFLib.WPFScreen.FitOntoScreen(this);
                    // The default is the Windows Forms Normal value, and only a saved Maximized is
                    // honored. WPF WindowState and Forms FormWindowState both number Normal 0,
                    // Minimized 1 and Maximized 2, so a saved 2 maximizes while a saved 1 opens in
                    // Normal.
                    WorkInt = Convert.ToInt32(Key.GetValue("WinStateNum", Convert.ToInt32(System.Windows.Forms.FormWindowState.Normal)));
                    if (WorkInt == Convert.ToInt32(WindowState.Maximized))
                        WindowState = WindowState.Maximized;

                    // The current global value is the default, so a missing LastHubName leaves
                    // g_LastHubServerNameUpper unchanged; a stored value is converted to a string.
                    Globals.g_LastHubServerNameUpper = Key.GetValue("LastHubName", Globals.g_LastHubServerNameUpper) == null ? (string)null : Convert.ToString(Key.GetValue("LastHubName", Globals.g_LastHubServerNameUpper));

                }
                catch (Exception ex)
                {
                    // A bad value is recorded and the rest of this block is skipped, but the key
                    // is still closed in finally.
                    SPIBaseSource.SPI_AssertErrAttach(ex);
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                    Key = null;
                }
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Writes the values RegistryValuesGet reads, opening the key writable and creating it when
        /// missing; MainWindow_Closing calls it.
        /// </summary>
        private void RegistryValuesSet()
        {
            RegistryKey Key = null;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.RegistryValuesSet");
                Key = Registry.CurrentUser.OpenSubKey(
                    cSPI.ProductRegBaseKeyWithVer + @"\MFTFileStatus", true);
                if (Key == null)
                {
                    Key = Registry.CurrentUser.CreateSubKey(
                    cSPI.ProductRegBaseKeyWithVer + @"\MFTFileStatus");
                    if (Key == null)
                    {
                        cSPI.SPI_ErrAttach(1010, SPI_Msg(2872) + cSPI.ProductRegBaseKeyWithVer + @"\SyncStatusE");
                        cSPI.SPI_ErrRaise();
                    }
                }


                // Size is saved only in the Normal state, so closing while maximized keeps the
                // last normal size for the next start.
                if (WindowState == WindowState.Normal)
                {
                    cSPI.cSPILog.InsertMsg(string.Format("Height={0}, Width={1}", Height, Width), true);
                    if (Height > 0)
                    {
                        // Checked casts truncate fractions, so a height of 812.6 is stored as 812,
                        // and they throw OverflowException beyond int range; the catch then
                        // reports it and the remaining values are not written.
                        Key.SetValue("WinHeight", checked((int)Height));
                        Key.SetValue("WinWidth", checked((int)Width));
                    }
                }
                cSPI.cSPILog.InsertMsg("WindowState=" + WindowState.ToString(), true);
                // The WPF WindowState number is stored; RegistryValuesGet acts only on Maximized.
                Key.SetValue("WinStateNum", Convert.ToInt32(WindowState));

                // RegistryKey.SetValue rejects a null value with ArgumentNullException, so a null
                // last hub name ends in the catch below after the earlier values were written.
                Key.SetValue("LastHubName", Globals.g_LastHubServerNameUpper);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                    Key = null;
                }
                cSPI.SPIExit(RoutineIdx);
            }
        }

        //Saves the window settings when the MainWindow is closing.
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.MainWindow_Closing");
                // Closing fires while the window is still open and before MainWindow_Closed
                // disposes the service sets, so size and state are still readable; e.Cancel is
                // never set, so a failure here does not stop the close.
                RegistryValuesSet();
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Called on every resize so the window is pulled back onto a visible screen.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }


        /// <summary>
        /// Starts MFTEntStatus.exe from AppPath and forwards this program's trace settings to it as
        /// command-line switches.
        /// </summary>
        private void ViewEntStatus_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.ViewEntStatus_Executed");
                string FlagBuffer = "";
                // The quotes are part of FileName itself, around the full path built from AppPath.
                string ProcessName = "\"" + AppPath + "MFTEntStatus.exe\"";
                // The switch string is built piece by piece. Example: log folder C:\Logs, tracing
                // active with an open log, and DetailLevel with bit 256 set gives  /P"C:\Logs" /T
                // /TTB; bit 1024 is checked only when 256 is clear.
                if (cSPI.cSPILog.LogFolder.Length > 0)
                {
                    FlagBuffer = FlagBuffer + " /P\"" + cSPI.cSPILog.LogFolder + "\"";
                }
                if (cSPI.cSPILog.LogIsActive)
                {
                    // /TW is sent when tracing is active but no log file is open, /T when one is
                    // open.
                    if (!cSPI.cSPILog.LogIsOpen())
                    {
                        FlagBuffer = FlagBuffer + " /TW";
                    }
                    else
                    {
                        FlagBuffer = FlagBuffer + " /T";
                    }
                    if ((cSPI.cSPILog.DetailLevel & 256) != 0)
                    {
                        FlagBuffer = FlagBuffer + " /TTB";
                    }
                    else if ((cSPI.cSPILog.DetailLevel & 1024) != 0)
                    {
                        FlagBuffer = FlagBuffer + " /TTH";
                    }
                }
                // Disposing the Process object after Start only releases this side's handle; the
                // started program keeps running.
                using (System.Diagnostics.Process EntryStatus = new Process())
                {
                    EntryStatus.StartInfo.FileName = ProcessName;
                    EntryStatus.StartInfo.Arguments = FlagBuffer;
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        cSPI.cSPILog.InsertMsg("Start Process: " + EntryStatus.StartInfo.FileName + " " + EntryStatus.StartInfo.Arguments, true);
                    }
                    EntryStatus.Start();
                }
            }

            catch (SPIException ex)
            {
                Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(ex), this);
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Mirrors ViewDetailStatus_CanExecute and should be kept in step with it: it resolves a
        /// rule set id from the selected node of the visible tab and opens the detailed status for
        /// it. Root summary nodes must be root paths, while in the rule sets tab FindRuleSetNode
        /// maps the selection to its rule set node.
        /// </summary>
        private void ViewDetailStatus_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindowViewDetailStatus_Executed.");

                TreeNodeObject SelectedNode = null;
                if (Globals.g_SelectedTabType == Globals.TabType.RootPathSummary)
                {
                    // Hidden or Collapsed means another tab is showing, so nothing is opened.
                    if ((ctlRootStatusTree == null) ||
                        (ctlRootStatusTree.Visibility == System.Windows.Visibility.Hidden) ||
                        (ctlRootStatusTree.Visibility == System.Windows.Visibility.Collapsed))
                        return;
                    SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                    if (SelectedNode == null)
                        return;
                    if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RootPath)
                    {
                        RootStats TheRootStats = (RootStats)SelectedNode.StatusObject;
                        // A root path's details are shown through the id of the rule set it
                        // belongs to.
                        Globals.DisplayDetailedStatus(TheRootStats.MFTRootStats.RuleSetId);
                    }
                }
                else if (Globals.g_SelectedTabType == Globals.TabType.RuleSets)
                {
                    if ((ctlBrowseRuleSetsControl == null) ||
                        (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Hidden) ||
                        (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Collapsed))
                        return;
                    SelectedNode = (TreeNodeObject)ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                    if (SelectedNode == null)
                        return;
                    // A null result from FindRuleSetNode means no rule set node was found for the
                    // selection, and nothing is shown.
                    TreeNodeObject TheTreeNode = TreeNodeObject.FindRuleSetNode(SelectedNode);
                    if (TheTreeNode == null)
                        return;
                    Globals.DisplayDetailedStatus(((RuleSetStatus)TheTreeNode.StatusObject).MFTRuleSetStatus.RuleSetId);
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Starts disabled and enables only after every check has passed, so any early return or
        /// exception leaves the command off.
        /// </summary>
        private void ViewDetailStatus_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.ViewDetailStatus_CanExecute", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                TreeNodeObject SelectedNode = null;
                if (Globals.g_SelectedTabType == Globals.TabType.RootPathSummary)
                {
                    if ((ctlRootStatusTree == null) ||
                        (ctlRootStatusTree.Visibility == System.Windows.Visibility.Hidden) ||
                        (ctlRootStatusTree.Visibility == System.Windows.Visibility.Collapsed))
                        return;
                    SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                    if (SelectedNode == null)
                        return;
                    if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RootPath)
                    {
                        e.CanExecute = true;
                    }
                }
                else if (Globals.g_SelectedTabType == Globals.TabType.RuleSets)
                {
                    if ((ctlBrowseRuleSetsControl == null) ||
                        (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Hidden) ||
                        (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Collapsed))
                        return;
                    SelectedNode = (TreeNodeObject)ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                    if (SelectedNode == null)
                        return;
                    TreeNodeObject TheTreeNode = TreeNodeObject.FindRuleSetNode(SelectedNode);
                    if (TheTreeNode == null)
                        return;
                    e.CanExecute = true;
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Enabled for a selected root path whose flags contain RemoveThisRootPath or
        /// DisablePolicyApplied. Read with DisableRoot_CanExecute: only DisablePolicyApplied set
        /// enables both commands, RemoveThisRootPath set enables only Enable, and neither flag
        /// enables only Disable.
        /// </summary>
        private void EnableRoot_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.EnableRoot_CanExecute", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                if ((Globals.g_SelectedTabType != Globals.TabType.RootPathSummary) ||
                    (ctlRootStatusTree == null) ||
                    (ctlRootStatusTree.Visibility == System.Windows.Visibility.Hidden) ||
                    (ctlRootStatusTree.Visibility == System.Windows.Visibility.Collapsed))
                    return;
                TreeNodeObject SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                if (SelectedNode == null)
                    return;
                if (SelectedNode.StatusObject.ObjectType != StatusObject.StatusObjectType.RootPath)
                    return;
                RootStats TheRootStats = (RootStats)SelectedNode.StatusObject;
                e.CanExecute = (((TheRootStats.MFTRootStats.Flags & MFTRootPath.RootPathFlags.RemoveThisRootPath) != 0) ||
                    ((TheRootStats.MFTRootStats.Flags & MFTRootPath.RootPathFlags.DisablePolicyApplied) != 0));

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void DisableRoot_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.DisableRoot_CanExecute", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                if ((Globals.g_SelectedTabType != Globals.TabType.RootPathSummary) ||
                    (ctlRootStatusTree == null) ||
                    (ctlRootStatusTree.Visibility == System.Windows.Visibility.Hidden) ||
                    (ctlRootStatusTree.Visibility == System.Windows.Visibility.Collapsed))
                    return;
                TreeNodeObject SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                if (SelectedNode == null)
                    return;
                if (SelectedNode.StatusObject.ObjectType != StatusObject.StatusObjectType.RootPath)
                    return;
                RootStats TheRootStats = (RootStats)SelectedNode.StatusObject;
                // Enabled whenever RemoveThisRootPath is clear, regardless of
                // DisablePolicyApplied.
                e.CanExecute = ((TheRootStats.MFTRootStats.Flags & MFTRootPath.RootPathFlags.RemoveThisRootPath) == 0);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Sends an EnableRootPath request for the selected root path. Unlike its CanExecute
        /// handler it does not re-check the tab or visibility; WPF routes the command here only
        /// when CanExecute allowed it.
        /// </summary>
        private void EnableRoot_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.EnableRoot_Executed");
                TreeNodeObject SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                if (SelectedNode == null)
                    return;
                if (SelectedNode.StatusObject.ObjectType != StatusObject.StatusObjectType.RootPath)
                    return;
                RootStats TheRootStats = (RootStats)SelectedNode.StatusObject;
                if (TheRootStats != null)
                {
                    // Each request gets a fresh RequestId; InstanceId and VolumeId are 0, and both
                    // the root path id and its rule set id are filled in.
                    MFTHubRequest Request = new MFTHubRequest();
                    Request.RequestType = MFTHubRequest.RequestTypes.EnableRootPath;
                    Request.InstanceId = 0;
                    Request.RequestId = System.Guid.NewGuid();
                    Request.RootPathId = TheRootStats.MFTRootStats.RootPathId;
                    Request.RuleSetId = TheRootStats.MFTRootStats.RuleSetId;
                    Request.VolumeId = 0;
                    // The busy message starts on the UI thread before the send moves to the thread
                    // pool; the request is built here and captured by the task.
                    Globals.g_MainWindow.BusyTaskStart("Sending command...");
                    System.Threading.Tasks.Task.Factory.StartNew(() => {
                        Globals.g_StatusProvider.ExecuteHubRequest(Request, Globals.g_MainWindow);
                    });
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void DisableRoot_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.DisableRoot_Executed");

                TreeNodeObject SelectedNode = (TreeNodeObject)ctlRootStatusTree.StatusTree.SelectedItem;
                if (SelectedNode == null)
                    return;
                if (SelectedNode.StatusObject.ObjectType != StatusObject.StatusObjectType.RootPath)
                    return;
                RootStats TheRootStats = (RootStats)SelectedNode.StatusObject;
                if (TheRootStats != null)
                {
                    // The request is built and sent only when the user confirms.
                    if (Globals.g_WPFThemes.DisplayConfirm(
                        $"Are you sure you want to disable '{TheRootStats.ObjectName}'?"))
                    {
                        MFTHubRequest Request = new MFTHubRequest();
                        Request.RequestType = MFTHubRequest.RequestTypes.DisableRootPath;
                        Request.InstanceId = 0;
                        Request.RequestId = System.Guid.NewGuid();
                        Request.RootPathId = TheRootStats.MFTRootStats.RootPathId;
                        Request.RuleSetId = TheRootStats.MFTRootStats.RuleSetId;
                        Request.VolumeId = 0;
                        Globals.g_MainWindow.BusyTaskStart("Sending command...");
                        System.Threading.Tasks.Task.Factory.StartNew(() => {
                            Globals.g_StatusProvider.ExecuteHubRequest(Request, Globals.g_MainWindow);
                        });
                    }
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// A selected rule set is used directly, and a selected subfolder is mapped to its rule set
        /// through g_RuleSetDictionary by RuleSetId. Any other node type, or an id missing from the
        /// dictionary, leaves the command disabled.
        /// </summary>
        private void EnableRuleSet_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.EnableRuleSet_CanExecute", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                if ((Globals.g_SelectedTabType != Globals.TabType.RuleSets) ||
                    (ctlBrowseRuleSetsControl == null) ||
                    (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Hidden) ||
                    (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Collapsed))
                    return;
                TreeNodeObject SelectedNode = (TreeNodeObject)ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                if (SelectedNode == null)
                    return;
                RuleSetStatus RuleSetStatus = null;
                if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RuleSet)
                {
                    RuleSetStatus = (RuleSetStatus)SelectedNode.StatusObject;
                }
                else if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.Subfolder)
                {
                    SubfolderStatus SubfolderNode = (SubfolderStatus)SelectedNode.StatusObject;
                    // TryGetValue leaves RuleSetStatus null when the id is not in the dictionary.
                    Globals.g_RuleSetDictionary.TryGetValue(SubfolderNode.MFTSubfolderStatus.RuleSetId, out RuleSetStatus);
                }
                if (RuleSetStatus == null)
                {
                    e.CanExecute = false;
                    return;
                }
                // Enabled when the Disabled flag is set or IsEnabled is false; with
                // DisableRuleSet_CanExecute, a rule set with IsEnabled true and the Disabled flag
                // set enables both commands.
                e.CanExecute = ((((RuleSetStatus.MFTRuleSetStatus.RuleSetFlags & MFTRuleSet.RuleSetFlags.Disabled) != 0) ||
                    (RuleSetStatus.MFTRuleSetStatus.IsEnabled == false)));
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void DisableRuleSet_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.DisableRuleSet_CanExecute", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                if ((Globals.g_SelectedTabType != Globals.TabType.RuleSets) ||
                    (ctlBrowseRuleSetsControl == null) ||
                    (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Hidden) ||
                    (ctlBrowseRuleSetsControl.Visibility == System.Windows.Visibility.Collapsed))
                    return;
                TreeNodeObject SelectedNode = (TreeNodeObject)ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                if (SelectedNode == null)
                    return;
                RuleSetStatus RuleSetStatus = null;
                if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RuleSet)
                {
                    RuleSetStatus = (RuleSetStatus)SelectedNode.StatusObject;
                }
                else if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.Subfolder)
                {
                    SubfolderStatus SubfolderNode = (SubfolderStatus)SelectedNode.StatusObject;
                    Globals.g_RuleSetDictionary.TryGetValue(SubfolderNode.MFTSubfolderStatus.RuleSetId, out RuleSetStatus);
                }
                if (RuleSetStatus == null)
                {
                    e.CanExecute = false;
                    return;
                }
                // Decided from IsEnabled alone; the Disabled flag is not consulted here.
                e.CanExecute = (RuleSetStatus.MFTRuleSetStatus.IsEnabled);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Resolves the rule set the same way as the CanExecute handler, then lets
        /// RuleSetEnableDisableWindow choose the request type; this handler sends whatever type the
        /// dialog returns.
        /// </summary>
        private void EnableRuleSet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.EnableRuleSet_Executed");
                TreeNodeObject SelectedNode = (TreeNodeObject)this.ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                if (SelectedNode == null)
                    return;
                RuleSetStatus RuleSetStatus = null;
                if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RuleSet)
                {
                    RuleSetStatus = (RuleSetStatus)SelectedNode.StatusObject;
                }
                else if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.Subfolder)
                {
                    SubfolderStatus SubfolderNode = (SubfolderStatus)SelectedNode.StatusObject;
                    Globals.g_RuleSetDictionary.TryGetValue(SubfolderNode.MFTSubfolderStatus.RuleSetId, out RuleSetStatus);
                }
                if (RuleSetStatus == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("RuleSet was not found. ", true);
                    }
                    return;
                }

                RuleSetEnableDisableWindow RuleSetEnableDisable = new RuleSetEnableDisableWindow();
                RuleSetEnableDisable.Owner = this;
                bool bPreservehLocks = false;
                // bIsRemoving is true when RemoveThisRuleSet is set in the rule set flags; it goes
                // to the dialog with the job type, status and name.
                bool bIsRemoving = ((RuleSetStatus.MFTRuleSetStatus.RuleSetFlags & MFTRuleSet.RuleSetFlags.RemoveThisRuleSet) != 0);
                SPIStdEnumLib.SPIEnums.JobObjectStatus eStatus = RuleSetStatus.ObjectStatus;
                MFTHubRequest.RequestTypes ReqType = RuleSetEnableDisable.DisplayEnableDisableDialog(bIsRemoving, RuleSetStatus.JobType, eStatus, ref bPreservehLocks, RuleSetStatus.ObjectName, 1, 1, Globals.g_MainWindow.Icon);
                // None stops here: nothing is sent and no busy message is started.
                if (ReqType == MFTHubRequest.RequestTypes.None)
                    return;
                MFTHubRequest Request = new MFTHubRequest();
                Request.RequestType = ReqType;
                Request.InstanceId = 0;
                Request.RequestId = System.Guid.NewGuid();
                // The request carries only the rule set id; RootPathId is Guid.Empty.
                Request.RootPathId = System.Guid.Empty;
                Request.RuleSetId = RuleSetStatus.MFTRuleSetStatus.RuleSetId;
                Request.VolumeId = 0;
                Globals.g_MainWindow.BusyTaskStart("Sending command...");
                System.Threading.Tasks.Task.Factory.StartNew(() => {
                    Globals.g_StatusProvider.ExecuteHubRequest(Request, Globals.g_MainWindow);
                });
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void DisableRuleSet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.DisableRuleSet_Executed");
                TreeNodeObject SelectedNode = (TreeNodeObject)this.ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                if (SelectedNode == null)
                    return;
                RuleSetStatus RuleSetStatus = null;
                if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.RuleSet)
                {
                    RuleSetStatus = (RuleSetStatus)SelectedNode.StatusObject;
                }
                else if (SelectedNode.StatusObject.ObjectType == StatusObject.StatusObjectType.Subfolder)
                {
                    SubfolderStatus SubfolderNode = (SubfolderStatus)SelectedNode.StatusObject;
                    Globals.g_RuleSetDictionary.TryGetValue(SubfolderNode.MFTSubfolderStatus.RuleSetId, out RuleSetStatus);
                }
                if (RuleSetStatus == null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg("RuleSet was not found. ", true);
                    }
                    return;
                }

                RuleSetEnableDisableWindow RuleSetEnableDisable = new RuleSetEnableDisableWindow();
                RuleSetEnableDisable.Owner = this;
                bool bPreservehLocks = false;
                bool bIsRemoving = ((RuleSetStatus.MFTRuleSetStatus.RuleSetFlags & MFTRuleSet.RuleSetFlags.RemoveThisRuleSet) != 0);
                SPIStdEnumLib.SPIEnums.JobObjectStatus eStatus = RuleSetStatus.ObjectStatus;
                MFTHubRequest.RequestTypes ReqType = RuleSetEnableDisable.DisplayEnableDisableDialog(bIsRemoving, RuleSetStatus.JobType, eStatus, ref bPreservehLocks, RuleSetStatus.ObjectName, 1, 1, Globals.g_MainWindow.Icon);
                if (ReqType == MFTHubRequest.RequestTypes.None)
                    return;
                MFTHubRequest Request = new MFTHubRequest();
                Request.RequestType = ReqType;
                Request.InstanceId = 0;
                Request.RequestId = System.Guid.NewGuid();
                Request.RootPathId = System.Guid.Empty;
                Request.RuleSetId = RuleSetStatus.MFTRuleSetStatus.RuleSetId;
                Request.VolumeId = 0;
                // The lock choice the dialog wrote back through the ref parameter travels with the
                // request.
                Request.PreserveLocks = bPreservehLocks;
                Globals.g_MainWindow.BusyTaskStart("Sending command...");
                System.Threading.Tasks.Task.Factory.StartNew(() => {
                    Globals.g_StatusProvider.ExecuteHubRequest(Request, Globals.g_MainWindow);
                });

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        //Displays the CompletedActions dialog
        private void btnQueryCompletedFilter_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.btnQueryCompletedFilter_Click");
                // The filter window is modal and owned by this window; no query is run afterwards
                // in this handler.
                CompletedActionsFilterWindow FilterLogQueryWindow = new CompletedActionsFilterWindow();
                FilterLogQueryWindow.Owner = this;
                FilterLogQueryWindow.ShowDialog();
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// async void lets the handler yield at the await; code after the await still runs inside
        /// this try, so its exceptions reach DebugNotify and the finally runs once the query call
        /// returns.
        /// </summary>
        private async void btnQueryCompletedActions_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.btnQueryCompletedActions_Click");
                Globals.g_LogQueryObject.RebindLogGrid();
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                // Awaiting a 15 ms background sleep hands the dispatcher back before the query
                // starts, so the busy message change that was just posted can run first.
                await System.Threading.Tasks.Task.Run(() => {
                    System.Threading.Thread.Sleep(15);
                    return true;
                });
                // After the await the method resumes on the UI thread, so the combo is read and
                // ExecuteQuery is called there.
                HubStatus SelectedHub = (HubStatus)Globals.g_MainWindow.comboCompletedActionsHubs.SelectedItem;
                Globals.g_LogQueryObject.ExecuteQuery(SelectedHub, 1, 0);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void btnQueryAlertsFilter_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                AlertsFilterWindow FilterLogQueryWindow = new AlertsFilterWindow();
                FilterLogQueryWindow.Owner = this;
                FilterLogQueryWindow.ShowDialog();

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void btnQueryAlerts_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                // The alerts query runs entirely on the thread pool; no busy message is started
                // here.
                System.Threading.Tasks.Task.Factory.StartNew(() => {
                    Globals.g_AlertsQueryObject.ExecuteAlertsQuery();
                });

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Allowed only on the actions log and history tabs, when that tab's control is Visible and
        /// its grid IsVisible; those tab types are set only after the control exists, so the fields
        /// are non-null here.
        /// </summary>
        private void ExportToCSV_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                switch (Globals.g_SelectedTabType)
                {
                    case Globals.TabType.ActionLog:
                        if (m_ActionLogControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        // IsVisible is false when the grid or an ancestor is not shown, so both
                        // checks must pass.
                        e.CanExecute = m_ActionLogControl.gridActionsLog.IsVisible;
                        break;
                    case Globals.TabType.History:
                        if (m_JobHistoryControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        e.CanExecute = m_JobHistoryControl.gridJobHistory.IsVisible;
                        break;
                }
                return;
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Chooses a default file name per tab, asks for a path and exports. History, and action
        /// logs whose total fits in the loaded page, are written straight from the grid; larger
        /// action logs are re-queried and written later by ExportActionsReady.
        /// </summary>
        private async void ExportToCSV_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                string SaveFileName = "";
                switch (Globals.g_SelectedTabType)
                {
                    case Globals.TabType.ActionLog:
                        SaveFileName = "ActionsLogExport.txt";
                        if (m_ActionLogControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        // When more rows exist than g_MaxLogRecords the user must confirm a
                        // truncated export. Example: 250,000 available against a limit of 100,000
                        // asks first, and declining ends the command before the file dialog.
                        if (Globals.g_LogQueryObject.TotalItemsAvailable > Globals.g_MaxLogRecords)
                        {
                            if (Globals.g_WPFThemes.DisplayConfirm(
                                $"Your export will be truncated to {Globals.g_MaxLogRecords:n0} records. " +
                                    "You can use filters to create a smaller export. " + Environment.NewLine + "Do you want to continue with your export?") == false)
                            return;
                        }
                        break;
                    case Globals.TabType.History:
                        SaveFileName = "JobHistoryExport.txt";
                        break;
                    default:
                        return;
                }
                string SaveFileExtension = @"txt";
                // The filter text becomes CSV text files (*.txt)|*.txt|All files (*.*)|*.*, and
                // FilterIndex 1 preselects the first pair.
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = SaveFileExtension, // Default file extension
                    Filter = $"{"CSV text"} files (*.{SaveFileExtension})|*.{SaveFileExtension}|All files (*.*)|*.*", // Filter files by extension
                    FilterIndex = 1,
                    FileName = SaveFileName
                };

                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result == true)
                {
                    switch (Globals.g_SelectedTabType)
                    {
                        case Globals.TabType.ActionLog:
                            // If every available row fits in the virtual list's load size, the
                            // grid already holds them all and is exported directly. Example: 800
                            // rows with a LoadSize of 1,000 export at once; 5,000 rows take the
                            // query path below.
                            if (Globals.g_LogQueryObject.TotalItemsAvailable <= Globals.g_LogQueryObject.CompletedActionsVirtualList.LoadSize)
                            {
                                // The export-only columns are shown just for the write and hidden
                                // right after it.
                                m_ActionLogControl.ShowExportColumns();
                                using (Stream stream = dlg.OpenFile()) { this.m_ActionLogControl.gridActionsLog.Export(stream, new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Csv, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false }); };
                                m_ActionLogControl.HideExportColumns();
                                Globals.g_WPFThemes.DisplayAlert("CSV Export Complete.");
                                return;
                            }
                            // For the larger case the path is stored on the query object and the
                            // query re-run; ExportActionsReady writes the file and picks CSV only
                            // when the path ends in .csv or .txt.
                            Globals.g_LogQueryObject.RebindLogGrid();
                            Globals.g_LogQueryObject.ExportPath = dlg.FileName;
                            Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                            // The same short yield as in btnQueryCompletedActions_Click, before
                            // the query starts on the UI thread.
                            await System.Threading.Tasks.Task.Run(() => {
                                System.Threading.Thread.Sleep(15);
                                return true;
                            });
                            HubStatus SelectedHub = (HubStatus)Globals.g_MainWindow.comboCompletedActionsHubs.SelectedItem;
                            Globals.g_LogQueryObject.ExecuteQuery(SelectedHub, 1, 0);
                            break;
                        case Globals.TabType.History:
                            m_JobHistoryControl.ShowExportColumns();
                            using (Stream stream = dlg.OpenFile()) { this.m_JobHistoryControl.gridJobHistory.Export(stream, new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Csv, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false }); };
                            m_JobHistoryControl.HideExportColumns();
                            Globals.g_WPFThemes.DisplayAlert("CSV Export Complete.");
                            break;
                    }
                }
                return;
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        private void ExportToExcel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}", SPIBase.EnterExitTraceLevels.Debug);
                e.CanExecute = false;
                switch (Globals.g_SelectedTabType)
                {
                    case Globals.TabType.ActionLog:
                        if (m_ActionLogControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        e.CanExecute = m_ActionLogControl.gridActionsLog.IsVisible;
                        break;
                    case Globals.TabType.History:
                        if (m_JobHistoryControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        e.CanExecute = m_JobHistoryControl.gridJobHistory.IsVisible;
                        break;
                }
                return;
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Same flow as the CSV export, but grid exports here use the HTML format under an .xls
        /// name, and the completion alert tells the user a warning may appear on opening.
        /// </summary>
        private async void ExportToExcel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                string SaveFileName = "";
                switch (Globals.g_SelectedTabType)
                {
                    case Globals.TabType.ActionLog:
                        SaveFileName = "ActionsLogExport.xls";
                        if (m_ActionLogControl.Visibility != System.Windows.Visibility.Visible)
                            return;
                        if (Globals.g_LogQueryObject.TotalItemsAvailable > Globals.g_MaxLogRecords)
                        {
                            if (Globals.g_WPFThemes.DisplayConfirm(
                                $"Your export will be truncated to {Globals.g_MaxLogRecords:n0} records. " + 
                                    "You can use filters to create a smaller export. " + Environment.NewLine + "Do you want to continue with your export?") == false)
                                return;
                        }
                        break;
                    case Globals.TabType.History:
                        SaveFileName = "JobHistoryExport.xls";
                        break;
                    default:
                        return;
                }
                string SaveFileExtension = @"xls";
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = SaveFileExtension, // Default file extension
                    Filter = $"{"Excel"} files (*.{SaveFileExtension})|*.{SaveFileExtension}|All files (*.*)|*.*", // Filter files by extension
                    FilterIndex = 1,
                    FileName = SaveFileName
                };

                // Show save file dialog box
                bool? result = dlg.ShowDialog();

                // Process save file dialog box results
                if (result == true)
                {
                    switch (Globals.g_SelectedTabType)
                    {
                        case Globals.TabType.ActionLog:
                            if (Globals.g_LogQueryObject.TotalItemsAvailable <= Globals.g_LogQueryObject.CompletedActionsVirtualList.LoadSize)
                            {
                                m_ActionLogControl.ShowExportColumns();
                                using (Stream stream = dlg.OpenFile()) { this.m_ActionLogControl.gridActionsLog.Export(stream, new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Html, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false }); };
                                m_ActionLogControl.HideExportColumns();
                                Globals.g_WPFThemes.DisplayAlert("Excel Export Complete. " + Environment.NewLine +
                                    "Note: You may get a warning when opening the Excel file that was exported. " +
                                    "You can ignore the warning and open the file. The warning is associated with the export format used. ");
                                return;
                            }
                            Globals.g_LogQueryObject.RebindLogGrid();
                            // ExportActionsReady picks the format from this path: an .xls name
                            // gives HTML, but a .txt or .csv name typed into this dialog gives
                            // CSV.
                            Globals.g_LogQueryObject.ExportPath = dlg.FileName;
                            Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                            await System.Threading.Tasks.Task.Run(() => {
                                System.Threading.Thread.Sleep(15);
                                return true;
                            });
                            HubStatus SelectedHub = (HubStatus)Globals.g_MainWindow.comboCompletedActionsHubs.SelectedItem;
                            Globals.g_LogQueryObject.ExecuteQuery(SelectedHub, 1, 0);
                            break;
                        case Globals.TabType.History:
                            m_JobHistoryControl.ShowExportColumns();
                            using (Stream stream = dlg.OpenFile()) { this.m_JobHistoryControl.gridJobHistory.Export(stream, new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Html, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false }); };
                            m_JobHistoryControl.HideExportColumns();
                            Globals.g_WPFThemes.DisplayAlert("Excel Export Complete. " + Environment.NewLine +
                                "Note: You may get a warning when opening the Excel file that was exported. " +
                                "You can ignore the warning and open the file. The warning is associated with the export format used. ");
                            break;
                    }
                }
                return;
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Completes a deferred action-log export once the query has finished: it writes the grid
        /// to g_LogQueryObject.ExportPath with the export-only columns shown, then reports
        /// completion.
        /// </summary>
        internal void ExportActionsReady()
        {
            // Calls from other threads are re-posted and return at once, so the caller does not
            // wait for the file to be written.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => { this.ExportActionsReady(); }));
                return;
            }
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                m_ActionLogControl.ShowExportColumns();
                GridViewExportOptions ExportOptions = new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Html, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false };
                // The format follows the extension, ignoring case: report.TXT or data.csv give
                // CSV, while anything else, including .xls or no extension, gives HTML.
                if (Globals.g_LogQueryObject.ExportPath.ToUpperInvariant().EndsWith(".CSV") || Globals.g_LogQueryObject.ExportPath.ToUpperInvariant().EndsWith(".TXT"))
                {
                    ExportOptions.Format = Telerik.Windows.Controls.ExportFormat.Csv;
                }
                // File.Create replaces any existing file at the path.
                using (FileStream stream = File.Create(Globals.g_LogQueryObject.ExportPath)) { this.m_ActionLogControl.gridActionsLog.Export(stream, ExportOptions); };
                m_ActionLogControl.HideExportColumns();
                if (ExportOptions.Format == Telerik.Windows.Controls.ExportFormat.Html)
                {
                    Globals.g_WPFThemes.DisplayAlert("Excel Export Complete. " + Environment.NewLine +
                        "Note: You may get a warning when opening the Excel file that was exported. " +
                        "You can ignore the warning and open the file. The warning is associated with the export format used. ");
                }
                else
                {
                    Globals.g_WPFThemes.DisplayAlert("Your Export is Complete. ");
                }
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                // ExportPath is cleared in finally, whether or not the write succeeded.
                Globals.g_LogQueryObject.ExportPath = "";
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Same steps as ExportActionsReady for the history grid, using
        /// g_JobHistoryQueryObject.ExportPath and the same extension rule for choosing CSV or HTML.
        /// </summary>
        internal void ExportHistoryReady()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => { this.ExportHistoryReady(); }));
                return;
            }
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                m_JobHistoryControl.ShowExportColumns();
                GridViewExportOptions ExportOptions = new GridViewExportOptions() { Format = Telerik.Windows.Controls.ExportFormat.Html, ShowColumnHeaders = true, ShowColumnFooters = false, ShowGroupFooters = false };
                if (Globals.g_JobHistoryQueryObject.ExportPath.ToUpperInvariant().EndsWith(".CSV") ||
                    Globals.g_JobHistoryQueryObject.ExportPath.ToUpperInvariant().EndsWith(".TXT"))
                {
                    ExportOptions.Format = Telerik.Windows.Controls.ExportFormat.Csv;
                }
                using (FileStream stream = File.Create(Globals.g_JobHistoryQueryObject.ExportPath)) { this.m_JobHistoryControl.gridJobHistory.Export(stream, ExportOptions); };
                m_JobHistoryControl.HideExportColumns();
                if (ExportOptions.Format == Telerik.Windows.Controls.ExportFormat.Html)
                {
                    Globals.g_WPFThemes.DisplayAlert("Excel Export Complete. " + Environment.NewLine +
                        "Note: You may get a warning when opening the Excel file that was exported. " +
                        "You can ignore the warning and open the file. The warning is associated with the export format used. ");
                }
                else
                {
                    Globals.g_WPFThemes.DisplayAlert("Your Export is Complete. ");
                }
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                Globals.g_JobHistoryQueryObject.ExportPath = "";
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Shows the help topic of the current tab, falling back to the default topic when
        /// HelpTopicId is null or empty, as before any tab has set it.
        /// </summary>
        private void Help_Click(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            string HelpTopicIdString = "1050";
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.Help_Click");
                if (!string.IsNullOrEmpty(this.HelpTopicId))
                {
                    HelpTopicIdString = this.HelpTopicId;
                }
                Globals.DisplayHelpTopic(HelpTopicIdString);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        private void RestoreFiles_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}", SPIBase.EnterExitTraceLevels.Debug);
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        private void RestoreFiles_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        private void ShowHistory_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}", SPIBase.EnterExitTraceLevels.Debug);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        private void ShowHistory_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            // Set to false before the try, so the early return for other tabs, or a failure,
            // leaves Refresh disabled; it is enabled only on the file browse or rule sets tab with
            // a node selected.
            e.CanExecute = false;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}", SPIBase.EnterExitTraceLevels.Debug);
                TreeNodeObject SelectedNode = null;
                if (Globals.g_SelectedTabType == Globals.TabType.BrowseFiles)
                {
                    SelectedNode = (TreeNodeObject)m_BrowseFilesControl.FileTreeView.SelectedItem;
                }
                else if (Globals.g_SelectedTabType == Globals.TabType.RuleSets)
                {
                    SelectedNode = (TreeNodeObject)ctlBrowseRuleSetsControl.treeBrowseRuleSets.SelectedItem;
                }
                else
                    return;
                e.CanExecute = (SelectedNode != null);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

        }

        /// <summary>
        /// Reads the hub from comboCompletedActionsHubs on the UI thread, then runs the history
        /// query on the thread pool; no busy message is started here.
        /// </summary>
        private void btnQueryHistory_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                HubStatus HubServer = (HubStatus)Globals.g_MainWindow.comboCompletedActionsHubs.SelectedItem;
                System.Threading.Tasks.Task.Factory.StartNew(() => {
                    Globals.g_JobHistoryQueryObject.ExecuteQuery(HubServer, 1, 0);
                });
                return;
            }

            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Hands a pending startup query to the UI thread at most once: under g_LockStatusItems it
        /// takes the query and nulls the global, so a second caller finds nothing.
        /// MainWindow_Loaded tests the same global to switch tabs, so a query taken before Loaded
        /// no longer causes that switch.
        /// </summary>
        internal void TrytoStartLog()
        {
            QueryDB.ActionsQueriesRow StartupQuery;
            lock (Globals.g_LockStatusItems)
            {
                if (Globals.g_StartupLogQuery != null)
                {
                    StartupQuery = Globals.g_StartupLogQuery;
                    Globals.g_StartupLogQuery = null;
                    // The local copy is captured by the posted action, and PerformStartupLogQuery
                    // runs after the lock has been released.
                    Dispatcher.BeginInvoke(new Action(() => { PerformStartupLogQuery(StartupQuery); }));

                }
            }
        }

        /// <summary>
        /// Same topic choice as Help_Click, for help requested through the ribbon.
        /// </summary>
        private void ribbonBar_HelpRequested(object sender, RadRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            string HelpTopicIdString = "1050";
            try
            {
                RoutineIdx = cSPI.SPIEnter($"MainWindow.{MethodBase.GetCurrentMethod().Name}");
                if (!string.IsNullOrEmpty(this.HelpTopicId))
                {
                    HelpTopicIdString = this.HelpTopicId;
                }
                Globals.DisplayHelpTopic(HelpTopicIdString);

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Attaches the window, ribbon and query button handlers in code; the flag turns a second
        /// call into a no-op so no handler is attached twice, and the casts select the base-class
        /// events being subscribed.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed == true)
                return;
            this.EventsSubscribed = true;
            ((System.Windows.Window)this).Closed += new System.EventHandler(this.MainWindow_Closed);
            ((FrameworkElement)this).Loaded += new RoutedEventHandler(this.MainWindow_Loaded);
            ((RadTabControlBase)this.ribbonBar).SelectionChanged += new Telerik.Windows.Controls.RadSelectionChangedEventHandler(this.ribbonBar_SelectionChanged);
            ((System.Windows.Window)this).Closing += new System.ComponentModel.CancelEventHandler(this.MainWindow_Closing);
            ((System.Windows.Window)this).SizeChanged += new System.Windows.SizeChangedEventHandler(this.MainWindow_SizeChanged);
            ((ButtonBase)this.btnQueryCompletedFilter).Click += new RoutedEventHandler(this.btnQueryCompletedFilter_Click);
            ((ButtonBase)this.btnQueryCompletedActions).Click += new RoutedEventHandler(this.btnQueryCompletedActions_Click);
            ((ButtonBase)this.btnQueryAlertsFilter).Click += new RoutedEventHandler(this.btnQueryAlertsFilter_Click);
            ((ButtonBase)this.btnQueryAlerts).Click += new RoutedEventHandler(this.btnQueryAlerts_Click);

            ((ButtonBase)this.btnQueryHistory).Click += new RoutedEventHandler(this.btnQueryHistory_Click);
            this.ribbonBar.HelpRequested += new System.EventHandler<RadRoutedEventArgs>(this.ribbonBar_HelpRequested);
        }

    }
}
