/*
 * Hosts the desktop's main ribbon window. The constructor sets up the shared tracing, theme and
 * crypto objects in Globals and runs the asynchronous app initialization to completion while the
 * window stays collapsed; it then either closes the window or binds the window to itself. Loaded
 * restores size and position from the per-user registry and hands over from the splash screen. It
 * also builds security, the status bar and the tree roots, and starts a background wait that runs
 * the database upgrade check once the window is visible. ContentRendered then shows the first-time
 * setup dialog when no setup row exists. The ribbon commands act on the node selected in
 * Globals.g_MFTDesktopRoots, and closing saves the selected node and layout and disposes the
 * service and connector sets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Data.Entity;
using LandaRia;
using MFTDbHubLib;
using SPIWPFLib;
using Microsoft.Win32;
using System.IO;
using WelreRix;
using Telerik.Windows.Controls;
using SPIEMailLib;
using VelvaTec;
using MFTObjSecurityLib;
using System.DirectoryServices;
using MFTConnectorLib;
using System.ComponentModel;
using SPIStdEnumLib;
using System.Data.Entity.Core.EntityClient;
using System.Text.RegularExpressions;

namespace MFTDesktop
{
    public partial class MainWindow : RadRibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for every trace name handed to SPIEnter in this class, giving names such as
        /// "MainWindow.BuildStatusBar".
        /// </summary>
        const string ModuleName = "MainWindow";

        //
        // class fields
        //

        bool MainWindow_Closed_FromClosing = false;
        /// <summary>
        /// Set by the first ContentRendered pass, so the setup check and the saved-node selection
        /// there run only once for this window.
        /// </summary>
        bool MainWindow_ContentRendered_Initialized = false;
        SPIEnums.PermissionGrantedFlags LaunchOptions_CanExecute_Permissions;
        /// <summary>
        /// Backing field for GlobalOptionsObj; it stays null until that property is first read.
        /// </summary>
        GlobalOptions m_GlobalOptionsObj = null;
        bool EventsSubscribed = false;


        //
        // class properties
        //

        bool m_DisplayLicenseErrors = true;

        int _NumSystemAlerts = 0;
        Brush _NumSystemAlertsBackground = null;

        /// <summary>
        /// Text shown until something assigns HubConnectionMsg; BuildStatusBar raises its change
        /// notification so status bindings read whatever value it holds at that moment.
        /// </summary>
        string _HubConnectionMsg = "Not Connected to the MFT Hub Service. ";
        /// <summary>
        /// The setter raises a notification only when the text really changes, so assigning the
        /// same string again triggers no rebinding; StatusMessage and LicensedTo below follow the
        /// same pattern.
        /// </summary>
        public string HubConnectionMsg
        {
            get { return _HubConnectionMsg; }
            set
            {
                if (value != _HubConnectionMsg)
                {
                    _HubConnectionMsg = value;  
                    WindowPropertyChanged("HubConnectionMsg");
                }
            }
        }

        string _StatusMessage = "";
        public string StatusMessage
        {
            get { return _StatusMessage; }
            set
            {
                if (value != _StatusMessage)
                {
                    _StatusMessage = value;
                    WindowPropertyChanged("StatusMessage");
                }
            }
        }

        string _LicensedTo = "";
        public string LicensedTo
        {
            get { return _LicensedTo; }
            set
            {
                if (value != _LicensedTo)
                {
                    _LicensedTo = value;
                    WindowPropertyChanged("LicensedTo");
                }
            }
        }

        /// <summary>
        /// Reads straight through to the global roots object, which is null until Loaded creates
        /// it, so bindings evaluated earlier see null.
        /// </summary>
        public MFTDesktopRoots DesktopRoots
        {
            get { return Globals.g_MFTDesktopRoots; }
        }

        public string ProductName
        {
            get { return SPIBaseSource.cSPI.ProductName; }
        }
        public string ProductVersion
        {
            get { return SPIBaseSource.cSPI.ProductVersion; }
        }
        public string ProductDescription
        {
            get { return "Managed File Transfer"; }
        }

        string _BusyTaskMessage = "";
        string _BusyProgressMessage = "";



        /// <summary>
        /// Null while no database object exists in Globals; otherwise it exposes that object's
        /// most-recently-used list itself.
        /// </summary>
        public ObservableCollection<DbMRUItem> DbMRUList
        {
            get
            {
                return (Globals.g_cMFTDb == null) ? null : Globals.g_cMFTDb.DbMRUList;
            }
        }

        /// <summary>
        /// Creates one GlobalOptions on the first read and returns that same instance on every
        /// later read.
        /// </summary>
        public GlobalOptions GlobalOptionsObj
        {
            get
            {
                if (this.m_GlobalOptionsObj == null)
                {
                    this.m_GlobalOptionsObj = new GlobalOptions();
                }

                return this.m_GlobalOptionsObj;
            }
        }

        //
        // class methods
        //

        public MainWindow()
        {
            
            // Depth returned by SPIEnter; the finally block hands it back to SPIExit so the trace
            // nesting unwinds even when the body throws or returns early.
            int zEnterExitDepth = 0;

            //
            // must create and initialize the SPIBase object early
            //

            SPIBase.ProductIds productId = SPIBase.ProductIds.SureSyncMFT;
            SPIBase.SPIProgramIds spiProgramId = SPIBase.SPIProgramIds.SPIDesktopGUI;

            String product = "SureSync MFT";
            String productVersion = SPIBaseSource.SPI_ProductVersion();
            String assemblyVersion = SPIBaseSource.SPI_AssemblyFileVersion();

            SPIBaseSource.cSPI = new SPIBase(product, productId, productVersion, assemblyVersion, true, spiProgramId);

            //
            // create an SPIBaseW object
            //

            Globals.g_cSPIW = new SPIStdBaseWLib.SPIBaseW(SPIBaseSource.cSPI);
            // Must follow the creation of g_cSPIW, because IOHelper receives both the base object
            // and its wrapper.
            IOHelper.SetSPIBase(SPIBaseSource.cSPI, Globals.g_cSPIW);

            //
            // create a wpf custom visual for being the main or owner window
            //
            Globals.g_WPFThemes = new WPFTheme(SPIBaseSource.cSPI, Application.Current);

            //
            // UI initialization
            //
            InitializeComponent();

            //
            // log start
            //

            SPIBaseSource.cSPI.cSPILog.StartFileNameWithDate = false;
            // The log file name is the product trace prefix followed by "Desktop", with no date in
            // front because StartFileNameWithDate was just cleared.
            SPIBaseSource.cSPI.cSPILog.LogFileNamePrefix = SPIBaseSource.cSPI.ProductTracePrefix + "Desktop";
            SPIBaseSource.cSPI.cSPILog.LogStart(true, true);

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                Globals.g_cCrypto = new SPICryptoLib.SPICrypto(SPIBaseSource.cSPI);

                // assign a global reference to this main window to allow the application to access information of this window.
                Globals.g_MainWindow = this;
                // Keeps the window out of sight while initialization runs; Loaded collapses it
                // again, and only the splash handoff makes it visible.
                Visibility = Visibility.Collapsed;
                AppInitializeMFTDestktop mftDesktopAppinit = new AppInitializeMFTDestktop();
                // The constructor waits for the async app init, so initialization finishes before
                // the window exists to the user; the window stays collapsed until the splash hands
                // over in Loaded. The init's awaits continue on this thread, so the wait runs a
                // nested dispatcher frame (as a modal dialog does) instead of blocking the thread.
                Task<bool> appInitTask = mftDesktopAppinit.AppInitAsync();
                DispatcherFrame appInitFrame = new DispatcherFrame();
                // The continuation runs on the thread pool, so it can clear Continue even while
                // the UI thread is inside PushFrame. Clearing Continue ends the nested frame and
                // lets the constructor go on.
                appInitTask.ContinueWith(t => appInitFrame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(appInitFrame);
                // The task has already finished here, so Result does not block; if the init
                // faulted, Result rethrows the failure as an AggregateException, which the catch
                // below reports.
                bool appInitSucceeded = appInitTask.Result;

                // On failure the splash is closed and cleared, then the window closes. The return
                // leaves the constructor after the finally block, so SubscribeToEvents is never
                // reached for a failed window.
                if (!appInitSucceeded)
                {
                    if (Globals.g_SplashWindow != null)
                    {
                        Globals.g_SplashWindow.Close();
                        Globals.g_SplashWindow = null;
                    }

                    Close();
                    return;
                }
                else
                {
                    // The success path relies on the splash window still existing. DataContext =
                    // this lets XAML bindings resolve against this window's own properties.
                    Globals.g_SplashWindow.LoadStatus = "Loading Desktop...";
                    this.DataContext = this;
                }

            }
            catch (Exception mzException)
            {
                // Exceptions are only reported, so after a handled exception the constructor still
                // goes on to SubscribeToEvents.
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }


            // Reached after a successful init or after a handled exception, but not after the
            // failed-init return above.
            SubscribeToEvents();

        } // MainWindow()


        private void Website_Click(object sender, RoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // Opens the product web page through the shell's default handler for the address.
                Process.Start("https://www.vendor.example/managed-file-transfer/");
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } //Website_Click()


        private void Exit_Clicked(object sender, RoutedEventArgs e)
        {
            // Closing raises the Closed event, where the selected node and window layout are
            // saved.
            Close();
        }  // Exit_Clicked()


        private void RefreshCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled once Loaded has built the tree's roots.
            e.CanExecute = Globals.g_MFTDesktopRoots != null;
        }   // RefreshCommand_CanExecute()

        private void RefreshCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // The roots are rebuilt as a database switch rebuilds them.
                Globals.g_MFTDesktopRoots.BuildRootCollection();
                // Reapplies the saved tree selection once the root collection has been built
                // again.
                Globals.g_MFTDesktopRoots.SelectSavedTreeNode();
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        }


        private void NewRuleSet_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled when either the rule-set or the restore creation permission property allows
            // it.
            e.CanExecute = this.CanCreateRuleSet || this.CanCreateRestore;
        } // NewRuleSet_CanExecute()


        /// <summary>
        /// Creates a job under the selected job group, or a restore job when the Restores root node
        /// is selected; any other selection does nothing.
        /// </summary>
        private void NewRuleSet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                Guid parentId = Guid.Empty;

                // Without a selection the command returns before any hub connection is tried.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem == null)
                {
                    return;
                }

                // A hub connection is attempted on each use, and HubConnected is read only
                // afterwards, so a hub started since the last attempt is picked up.
                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a job. ");
                    return;
                }

                // For a job group node, the folder's id becomes the parent of the new rule set,
                // and the folder object is passed along to the wizard.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    DesktopFolderObject desktopFolderObj = (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    parentId = desktopFolderObj.DesktopFolderId;
                    RuleSetObject zRuleSetObj = new RuleSetObject(null, parentId, desktopFolderObj);
                    zRuleSetObj.CreateWithWizard(MFTObject.WizardOptionFlags.None);
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root &&
                         ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Restores)
                {
                    // For the Restores root node, the rule set has an empty parent id and no
                    // folder object.
                    parentId = Guid.Empty;
                    RuleSetObject zRuleSetObj = new RuleSetObject(null, parentId, null);
                    zRuleSetObj.CreateWithWizard(MFTObject.WizardOptionFlags.None);
                }
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } // NewRuleSet_Executed()


        private void NewRule_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.CanCreateRule;
        }  // NewRule_CanExecute()


        /// <summary>
        /// Adds a rule to the rule set that owns the selected node, provided the hub is reachable
        /// and that rule set is disabled.
        /// </summary>
        private void NewRule_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a rule. ");
                    return;
                }

                RuleSetObject zRuleSetObj = null;
                // The owning rule set is found by position. A rule-set node is used as it is; the
                // Rules root sits directly under its rule set; a rule sits under that Rules root,
                // so its grandparent is the rule set.
                MFTTreeNode zTreeItem = Globals.g_MFTDesktopRoots.SelectedTreeItem;

                if (zTreeItem == null)
                {
                    return;
                }
                else if (zTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    zRuleSetObj = (RuleSetObject)zTreeItem.NodeObject;
                }
                else if (zTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root && ((RootNodeObject)zTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Rules)
                {
                    zRuleSetObj = (RuleSetObject)zTreeItem.ParentNode.NodeObject;
                }
                else if (zTreeItem.NodeType == MFTTreeNode.MFTNodeType.Rule)
                {
                    zRuleSetObj = (RuleSetObject)zTreeItem.ParentNode.ParentNode.NodeObject;
                }
                else
                {
                    return;
                }

                // Rules can only be added while the owning job is disabled, so an enabled rule set
                // stops the command with an alert.
                if (zRuleSetObj.IsEnabled)
                {
                    Globals.g_WPFThemes.DisplayAlert("You must disable the Job, for this rule, before creating a new rule.");
                    return;
                }

                // The command parameter, if any, reaches CreateNewRule as its string form; a
                // missing parameter is passed as null.
                zRuleSetObj.CreateNewRule(e.Parameter == null ? null : e.Parameter.ToString());
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } // NewRule_Executed()


        private void NewRootPath_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.CanCreateRootPath;
        }  // NewRootPath_CanExecute()


        /// <summary>
        /// Adds a root path to the rule set that owns the selected node, after the same hub
        /// connection check used by the other create commands.
        /// </summary>
        private void NewRootPath_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a new Root Path. ");
                    return;
                }

                RuleSetObject zRuleSetObj = null;

                // Resolution by position: the rule set itself, the RootPaths root directly under
                // it (its parent), or a root path under that root (its grandparent).
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    zRuleSetObj = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root && 
                    ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.RootPaths)
                {
                    zRuleSetObj = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.NodeObject;
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RootPath)
                {
                    zRuleSetObj = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.ParentNode.NodeObject;
                }

                // Node types not listed above leave the rule set null, and the command then does
                // nothing.
                if (zRuleSetObj != null)
                {
                    zRuleSetObj.CreateNewRootPath();
                }               
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } // NewRootPath_Executed()
                

        private void Help_Click(object sender, ExecutedRoutedEventArgs e)
        {
            // Opens help at the topic id currently held in Globals.
            Globals.DisplayHelpTopic(Globals.g_HelpTopicId);
        } // Help_Click()


        /// <summary>
        /// Tears down in order: save the tree selection, save the window layout, set the program
        /// terminate flag, then dispose the service and connector sets.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                MainWindow_Closed_FromClosing = true;


                // Prevent a null reference exception if DesktopRoots failed to initialize properly.
                if (Globals.g_MFTDesktopRoots == null)
                {
                    return;
                }

                // Saved here so that later ContentRendered and Refresh calls can restore the same
                // node through SelectSavedTreeNode.
                Globals.g_MFTDesktopRoots.SaveSelectedTreeNode();

                //save window size and position to registry
                RegistryValuesSet();

                //terminate autonomous threads
                SPIBaseSource.cSPI.SPI_TerminateProgram = true;
                if (Globals.ServiceSet != null)
                {
                    // Each set is nulled after disposal, so any later code that checks it sees it
                    // as gone rather than reusing a disposed object.
                    Globals.ServiceSet.Dispose();
                    Globals.ServiceSet = null;
                }

                if (Globals.ConnectorSet != null)
                {
                    Globals.ConnectorSet.Dispose();
                    Globals.ConnectorSet = null;
                }
            }
            catch (Exception mzException)
            {
                // No owner window is passed, since this window is closing.
                Globals.g_WPFThemes.DebugNotify(mzException);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
                // Stopping the log in finally means it runs on every path, including the early
                // return above.
                SPIBaseSource.cSPI.cSPILog.LogStop();
            }
        } // MainWindow_Closed()

        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (MainWindow_ContentRendered_Initialized)
            {
                return;
            }

            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".MainWindow_ContentRendered",
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                MainWindow_ContentRendered_Initialized = true;

                //
                // check if the database needs setting up
                //
                bool NeedSetup = false;

                // Each wrapper lives only for one query and is disposed by the using block; reads
                // use ReadCommitted isolation.
                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    NeedSetup = EntityHelper.ExecuteLinqQuery(
                                () =>
                                {
                                    // FirstOrDefault yields 0 for an empty Setups table, and the
                                    // comparison with 0 turns that into "needs setup". For
                                    // example, an empty table gives 0 and so true, while a row
                                    // with SetupId 1 gives false.
                                    return w.MFTEntities.Setups.AsNoTracking().Select(s => s.SetupId).FirstOrDefault();
                                },
                                        "NeedSetup"
                                            ) == 0;
                }

                // The saved node is reselected whether or not setup is needed, before any setup
                // dialog appears.
                if (Globals.g_MFTDesktopRoots != null)
                {
                    Globals.g_MFTDesktopRoots.SelectSavedTreeNode();
                }

                if (!NeedSetup)
                {
                    return;
                }

                InitialConfigWindow initialConfig = new InitialConfigWindow();
                initialConfig.Owner = this;
                // ShowDialog blocks until the setup dialog closes, so the second query below sees
                // whatever that dialog wrote.
                initialConfig.ShowDialog();

                //
                // check if the database is now setup
                //
                NeedSetup = false;

                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    NeedSetup = EntityHelper.ExecuteLinqQuery(
                                () =>
                                {
                                    return w.MFTEntities.Setups.AsNoTracking().Select(s => s.SetupId).FirstOrDefault();
                                },
                                        "NeedSetup"
                                            ) == 0;
                }

                // If there is still no setup row after the dialog, the main window closes instead
                // of running without a configuration.
                if (NeedSetup)
                {
                    this.Close();
                }
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int zEnterExitDepth = 0;

            try
            {

                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".MainWindow_Loaded",
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // Stays collapsed until the queued splash handoff below makes the window visible.
                Visibility = Visibility.Collapsed;
                Globals.g_WPFThemes.SetWindowToTheme(this);

                Globals.g_WPFThemes.SetControlToTheme(this.panelStatus); 
                Globals.g_WPFThemes.SetPanelToTheme(this.panelProduct);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelSPI);
                Globals.g_WPFThemes.SetPanelToTheme(this.panelCopyright);

                // Restores the saved bounds, tree width and maximized state before the window is
                // shown.
                RegistryValuesGet();

                BusyIndicator.DataContext = this;
                panelStatus.DataContext = this;

                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/MFTDesktop;component/Images/MftIcon 48x48.png", UriKind.RelativeOrAbsolute));

                // Fits the window onto the screen again, which also covers the default-size path
                // in RegistryValuesGet.
                WPFScreen.FitOntoScreen(this);
                // Clears any application-wide cursor override so the normal cursor shows over the
                // window.
                Mouse.OverrideCursor = null;


                if (Globals.g_SplashWindow != null)
                {
                    // ContextIdle priority queues the handoff behind pending layout and render
                    // work. The splash is checked again inside the delegate because it may have
                    // been cleared before the delegate runs.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate ()
                    {
                        if (Globals.g_SplashWindow != null)
                        {
                            Globals.g_SplashWindow.Topmost = false;
                            Globals.g_SplashWindow.Activate();
                            Globals.g_SplashWindow.StartClose();
                            // g_MainWindow is this window, as set in the constructor.
                            Globals.g_MainWindow.Visibility = Visibility.Visible;
                        }
                    }
                    ));

                }
                
                //This is where the security setting is verified
                Globals.g_ObjSecurity = new MFTObjSecurity(SPIBaseSource.cSPI, Globals.g_cSPIW, Globals.g_cMFTDb);

                BuildStatusBar();
                Globals.g_ObjSecurity.VerifySecurityRecords();
                // Creating the roots here is what enables the Refresh command, whose CanExecute
                // tests this global.
                Globals.g_MFTDesktopRoots = new MFTDesktopRoots();

                using (MFTEntitiesWrapper w = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted))
                {
                    MftEntities EntitiesContext = w.MFTEntities;

                    if (!EntityHelper.ExecuteLinqQuery(
                            () =>
                            {
                                // Selecting true and taking FirstOrDefault gives false when there
                                // are no rule sets, which triggers the getting-started alert and
                                // help.
                                return 
                                    (from r in EntitiesContext.RuleSets
                                     select true)
                                        .FirstOrDefault();
                            },
                                    "HasRuleSets"
                        ))
                    {
                        Globals.g_WPFThemes.DisplayAlert("You currently have no Jobs defined. \r\n\r\nBefore you can create a Job, which defines rules for copying files, you need to define any SureSync MFT Communications Agents you wish to use. The next step is to create any Schedules and Monitor Intervals you wish to use. Create a new Job by selecting 'Job Groups' on the left side of the form and then selecting a Job Group below that. Use the Create Job button at the top of the form. \r\n\r\nUse the Help icon or press F1 for additional information on using SureSync MFT. Use the Video button on the ribbon for instructional videos on using SureSync MFT. ");
                        Globals.DisplayHelpTopic("1");
                    }
                }


            }
            catch (SPIException mzException)
            {
                // SPI exceptions show their message as an alert; any other exception goes to
                // SPI_AssertErrAttach.
                Globals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(mzException));
            }
            catch (Exception zException)
            {
                SPIBaseSource.SPI_AssertErrAttach(zException);
            }
            finally
            {
                // Because this sits in finally, the desktop is marked initialized even when
                // loading failed part way.
                Globals.g_DesktopInitialized = true;
                lock (MFTMainControl.m_ObjectChangeQueue)
                {
                    // if there are any notifications in the queue, signal the event that will process them
                    // This approach of checking once here and then async processing as many as there are is the most efficient way to make sure that
                    // all objects are repainted.
                    if (MFTMainControl.m_ObjectChangeQueue.Count > 0)
                    {
                        MFTMainControl.m_ObjChangeAvailable.Set();
                    }
                }

                // A background task waits for the splash handoff. It sleeps 5 seconds, reads
                // Visibility on the UI thread through a synchronous Invoke, and repeats until the
                // window is Visible.
                Task.Run(() =>
                {
                    do
                    {
                        // The first check comes at least 5 seconds after Loaded. For example, if
                        // the window becomes visible after 2 seconds, the upgrade check starts at
                        // about 5 seconds; if it becomes visible after 7 seconds, the check starts
                        // at about 10.
                        Thread.Sleep(5000);
                    } while (this.Dispatcher.Invoke((Func<Visibility>)(() => this.Visibility)) != Visibility.Visible);

                    // CheckDBUpgrade is queued back onto the UI thread and is not run on the
                    // background task.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CheckDBUpgrade();
                    }));
                });

                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }

            return;
        }




        private void BuildStatusBar()
        {

            int zEnterExitDepth = 0;

            try
            {
                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".BuildStatusBar",
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // The first entry of the most-recently-used list is taken as the current database;
                // an empty list throws here, and the catch below reports it.
                DbMRUItem selectedDb = Globals.g_cMFTDb.DbMRUList[0];

                lblHubName.Text = string.Format("Hub: {0}", Globals.g_cMFTDb.HubName);
                lblDatabase.Text = string.Format("Database: {0} on {1}",
                    selectedDb.DatabaseName,
                    selectedDb.SQLInstanceName
                );

                // Raised without any change in value, so the status bar re-reads the current hub
                // message.
                WindowPropertyChanged("HubConnectionMsg");

                CheckIfLicensed();

            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        }


        /// <summary>
        /// Reads the window layout that RegistryValuesSet saved under the per-user product key, and
        /// falls back to fixed defaults for a first run.
        /// </summary>
        void RegistryValuesGet()
        {
            RegistryKey zRegKey = null;
            double zDblVal = 0;
            int zEnterExitDepth = 0;

            try
            {

                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RegistryValuesGet",
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // Open Registry Key
                zRegKey = Registry.CurrentUser.OpenSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\MFTDesktop", false);

                //
                // check if key exists
                //
                if (zRegKey == null)
                {
                    zRegKey = Registry.CurrentUser.CreateSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\MFTDesktop");

                    if (zRegKey == null)
                    {
                        SPIBaseSource.cSPI.SPI_ErrAttach(1010,
                                                         "Unable to open registry key: " + SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\Desktop");
                        SPIBaseSource.cSPI.SPI_ErrRaise();
                    }
                }

                // The state is set to Normal first so the restored bounds apply to a normal
                // window, before Maximized may be set again.
                this.WindowState = WindowState.Normal;

                //
                // get window size and position
                //
                zDblVal = 0;

                // A missing value turns into TryParse(null), which fails and leaves 0, so a first
                // run takes the default branch below.
                Double.TryParse(zRegKey.GetValue("WinWidth") == null ? null : Convert.ToString(zRegKey.GetValue("WinWidth")), out zDblVal);

                // if zDblVal < 200, forget it - must be a first time user
                if (zDblVal > 200)
                {
                    // WinLeft
                    zDblVal = 0;

                    if (Double.TryParse(zRegKey.GetValue("WinLeft") == null ? null : Convert.ToString(zRegKey.GetValue("WinLeft")), out zDblVal))
                    {
                        Left = zDblVal;
                    }

                    // WinHeight
                    zDblVal = 0;

                    if (Double.TryParse(zRegKey.GetValue("WinHeight") == null ? null : Convert.ToString(zRegKey.GetValue("WinHeight")), out zDblVal))
                    {
                        // A saved height below MinHeight is ignored, and the height from XAML
                        // stays in place.
                        if (zDblVal >= MinHeight)
                        {
                            Height = zDblVal;
                        }
                    }

                    // WinTop
                    zDblVal = 0;

                    if (Double.TryParse(zRegKey.GetValue("WinTop") == null ? null : Convert.ToString(zRegKey.GetValue("WinTop")), out zDblVal))
                    {
                        Top = zDblVal;
                    }

                    // WinWidth
                    zDblVal = 0;

                    if (Double.TryParse(zRegKey.GetValue("WinWidth") == null ? null : Convert.ToString(zRegKey.GetValue("WinWidth")), out zDblVal))
                    {
                        Width = zDblVal;
                    }

                    // Fits the restored bounds onto the available screens, in case the saved
                    // position is off screen.
                    WPFScreen.FitOntoScreen(this);

                    // ##### WinState
                    if (Convert.ToInt32(zRegKey.GetValue("WinStateNum", Convert.ToInt32(WindowState.Normal))) == Convert.ToInt32(WindowState.Maximized))
                    {
                        WindowState = WindowState.Maximized;
                    }

                    zDblVal = 0;

                    double.TryParse(zRegKey.GetValue("TreeWidth") == null ? null : Convert.ToString(zRegKey.GetValue("TreeWidth")), out zDblVal);

                    // The tree column width is kept strictly between 20 and 800. For example, 300
                    // is used as it is, while 900 or 15 falls back to 280.
                    if (zDblVal > 20 && zDblVal < 800)
                    {
                        this.MFTMainControl.gridBody.ColumnDefinitions[0].Width = new GridLength(zDblVal);
                    }
                    else
                    {
                        this.MFTMainControl.gridBody.ColumnDefinitions[0].Width = new GridLength(280);
                    }
                }
                else
                {
                    // First-run defaults: a 1000 by 700 window at (100,100), with a 280-pixel tree
                    // column.
                    Left = 100;
                    Height = 700;
                    Top = 100;
                    Width = 1000;

                    this.MFTMainControl.gridBody.ColumnDefinitions[0].Width = new GridLength(280);
                }
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                if (zRegKey != null)
                {
                    zRegKey.Close();
                    zRegKey = null;
                }

                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } // RegistryValuesGet()


        /// <summary>
        /// Saves the window bounds, window state and tree column width under the per-user product
        /// key, creating the key if it is missing.
        /// </summary>
        void RegistryValuesSet()
        {
            RegistryKey zRegKey = null;
            int zEnterExitDepth = 0;

            try
            {

                zEnterExitDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RegistryValuesSet",
                    SPIBase.EnterExitTraceLevels.CalledProcedures);

                // Open Registry Key
                zRegKey = Registry.CurrentUser.OpenSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\MFTDesktop", true);

                //
                // check if key exists
                //
                if (zRegKey == null)
                {
                    zRegKey = Registry.CurrentUser.CreateSubKey(SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\MFTDesktop");

                    if (zRegKey == null)
                    {
                        SPIBaseSource.cSPI.SPI_ErrAttach(1010,
                                                         "Unable to open registry key: " + SPIBaseSource.cSPI.ProductRegBaseKeyWithVer + @"\MFTDesktop");
                        SPIBaseSource.cSPI.SPI_ErrRaise();
                    }
                }

                //
                // set window size and position unless we're Maximized
                //

                if (WindowState == WindowState.Normal)
                {
                    // Convert.ToInt32 rounds to the nearest integer, with ties going to even:
                    // 1000.5 is stored as 1000 and 1001.5 as 1002.
                    zRegKey.SetValue("WinLeft", Convert.ToInt32(Left));
                    zRegKey.SetValue("WinHeight", Convert.ToInt32(Height));
                    zRegKey.SetValue("WinTop", Convert.ToInt32(Top));
                    zRegKey.SetValue("WinWidth", Convert.ToInt32(Width));
                }


                // The window state is always written; RegistryValuesGet reacts only to the
                // Maximized value.
                zRegKey.SetValue("WinStateNum", Convert.ToInt32(WindowState));
                // The tree column width is stored as an integer, which RegistryValuesGet reads
                // back into the 20 to 800 range check.
                zRegKey.SetValue("TreeWidth", Convert.ToInt32(this.MFTMainControl.gridBody.ColumnDefinitions[0].Width.Value));
            }
            catch (Exception mzException)
            {
                Globals.g_WPFThemes.DebugNotify(mzException, this);
            }
            finally
            {
                if (zRegKey != null)
                {
                    zRegKey.Close();
                    zRegKey = null;
                }

                SPIBaseSource.cSPI.SPIExit(zEnterExitDepth);
            }
        } // RegistryValuesSet()

        private void NewServerFolder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled according to the CanCreateComputerFolder permission property.
            e.CanExecute = this.CanCreateComputerFolder;
        } // NewServerFolder_CanExecute()
    }
} // MFTDesktop
