/*
 * Three WPF user controls follow one pattern: the constructor loads the XAML and wires handlers
 * once, and the first Loaded event applies the application theme to the control and its named
 * panels. PropertySheetControl treats its DataContext as an MFTObject. Its buttons show that
 * object's errors, cancel its edits or apply them, and each tab selection sets the global help
 * topic from the tab's type. RootPathControl treats its DataContext as a RootPathObject, forwards
 * button clicks to it, runs the root test on a background task, and turns choosing the first agent
 * entry into adding a new computer. Most handlers catch failures and pass them to DebugNotify
 * instead of letting them propagate.
 */
using LandaRia;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

#pragma warning disable CS4014  

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for PropertySheetControl.xaml
    /// </summary> 
    public partial class PropertySheetControl : System.Windows.Controls.UserControl
    {
        #region "Private Members"

        /// <summary>
        /// Prefix for the trace name given to SPIEnter, joined to the method name with a dot.
        /// </summary>
        private String ModuleName = "PropertySheetControl";
        /// <summary>
        /// Set by the first Loaded event so later Loaded events do not theme the control again.
        /// </summary>
        private bool                     m_ControlLoaded = false;
        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached only once.
        /// </summary>
        private bool                     EventsSubscribed = false;

        #endregion
        //-----------------------------------------------------------------------------------------------
        #region "Public Methods"

        public PropertySheetControl()
        {
            // InitializeComponent must run first, because it creates TabControl and the other
            // named elements that the next two steps use.
            this.InitializeComponent();

            // The tab control is themed here in the constructor, apart from the rest of the
            // control, which is themed on the first Loaded event.
            Globals.g_WPFThemes.SetRadTabTheme(this.TabControl);

            // Called once here, but the guard inside keeps a second call from attaching the
            // handlers twice, which would run every handler twice per event.
            SubscribeToEvents();

        }

        #endregion
        //-----------------------------------------------------------------------------------------------
        #region "Event Handlers"

        //-----------------------------------------------------------------------------------------
        private void ViewErrors_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext != null)
                {
                    // A direct cast, so a DataContext that is not an MFTObject throws
                    // InvalidCastException, which the catch below reports.
                    MFTObject objectBase = (MFTObject)this.DataContext;

                    // The object's Error text is the format argument for {0}, so braces inside it
                    // are printed as they are. For example, Error "Path missing" shows "Following
                    // errors exist:", a line break, and then "Path missing".
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors exist: " + Environment.NewLine + "{0}", objectBase.Error), null, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                };
            }
            catch (Exception ex)
            {
                // Exceptions are reported with this control as the source and are not rethrown, so
                // a failure does not escape the click handler.
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void Cancel_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext != null)
                {
                    MFTObject objectBase = (MFTObject)this.DataContext;
                    // Cancelling is left entirely to the bound object. The handler does nothing
                    // when there is no DataContext.
                    objectBase.CancelUpdates();
                };
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private async void Apply_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Starts at 0 so the finally block has a value to pass to SPIExit even if SPIEnter
            // itself throws.
            int RoutineIdx = 0;
            try
            {
                // Opens a trace scope, which the finally block closes with the same index on every
                // path.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.ziFrameworkTrace);
                // Moving focus to the Apply button lets an editor that updates its binding on lost
                // focus push its value before the object is saved.
                this.btnApply.Focus();

                if (this.DataContext != null)
                {
                    // The busy indicator is shown only when there is an object to save. The
                    // finally block ends it on every path.
                    Globals.g_MainWindow.DesktopBusyStart("Saving Changes...");
                    await Task.Delay(0);
                    MFTObject objectBase = (MFTObject) this.DataContext;
                    // ApplyUpdates runs on the UI thread. Any exception it throws goes to
                    // DebugNotify, and the finally block still ends the busy state.
                    objectBase.ApplyUpdates(null);
                };
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                // Runs on every path, including when DataContext is null and DesktopBusyStart was
                // not called.
                Globals.g_MainWindow.DesktopBusyEnd("");

                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        //-----------------------------------------------------------------------------------------
        private void PropertySheetControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // WPF can raise Loaded again each time the control re-enters the visual tree, so the
            // flag limits theming to the first time.
            if (!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded  = true;
            }
        }

        //-----------------------------------------------------------------------------------------
        private void TabControl_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            try
            {
                // AddedItems is empty when a tab is only deselected. The current help topic then
                // stays as it is.
                if (e.AddedItems.Count == 0)
                {
                    return;
                }

                // Only PropTabItem tabs carry a TabType. Any other item leaves the help topic
                // unchanged.
                if (!(e.AddedItems[0] is PropTabItem))
                {
                    return;
                }

                PropTabItem TabItem = (PropTabItem) e.AddedItems[0];
                // Maps the selected tab's type to a help topic ID string in the shared
                // Globals.g_HelpTopicId. Some tab types keep the previous value, and any type not
                // named in a case falls to the default.
                switch (TabItem.TabType)
                {
                    case PropTabItem.UIPropertyTabs.ConnectionServers:
                        Globals.g_HelpTopicId = "1063";
                        break;
                    case PropTabItem.UIPropertyTabs.ConnectionThrottling:
                        Globals.g_HelpTopicId = "1064";
                        break;
                    case PropTabItem.UIPropertyTabs.IntervalFileSizeFilter:
                        Globals.g_HelpTopicId = "1025";
                        break;
                    case PropTabItem.UIPropertyTabs.IntervalThrottle:
                        Globals.g_HelpTopicId = "1080";
                        break;
                    case PropTabItem.UIPropertyTabs.IntervalGeneral:
                        Globals.g_HelpTopicId = "1024";
                        break;
                    case PropTabItem.UIPropertyTabs.IntervalSet:
                        Globals.g_HelpTopicId = "1073";
                        break;
                    case PropTabItem.UIPropertyTabs.ListenGeneral:
                        Globals.g_HelpTopicId = "1061";
                        break;
                    case PropTabItem.UIPropertyTabs.ListenOptions:
                        Globals.g_HelpTopicId = "1062";
                        break;
                    case PropTabItem.UIPropertyTabs.RootPath:
                        Globals.g_HelpTopicId = "1004";
                        break;
                    case PropTabItem.UIPropertyTabs.RootPathOptions:
                        Globals.g_HelpTopicId = "1005";
                        break;
                    case PropTabItem.UIPropertyTabs.RootPathPriority:
                        Globals.g_HelpTopicId = "1065";
                        break;
                    case PropTabItem.UIPropertyTabs.RootPathScheduling:
                        Globals.g_HelpTopicId = "1072";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleGeneral:
                        Globals.g_HelpTopicId = "1013";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleArchiveRule:
                        Globals.g_HelpTopicId = "1007";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleCopySecurity:
                        Globals.g_HelpTopicId = "1008";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleDates:
                        Globals.g_HelpTopicId = "1023";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleOverrides:
                        Globals.g_HelpTopicId = "1009";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleFileAttributes:
                        Globals.g_HelpTopicId = "1010";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleFileMask:
                        Globals.g_HelpTopicId = "1011";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleFolderAttributes:
                        Globals.g_HelpTopicId = "1012";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleMultiWayOptions:
                        Globals.g_HelpTopicId = "1014";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleOneWayOptions:
                        Globals.g_HelpTopicId = "1015";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleOpenFiles:
                        Globals.g_HelpTopicId = "1016";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleOptions:
                        Globals.g_HelpTopicId = "1017";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetDefAlertFilters:
                        Globals.g_HelpTopicId = "1070";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetGeneral:
                        Globals.g_HelpTopicId = "1000";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetLogging:
                        Globals.g_HelpTopicId = "1001";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetOptions:
                        Globals.g_HelpTopicId = "1002";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetRules:
                        Globals.g_HelpTopicId = "1071";
                        break;
                    case PropTabItem.UIPropertyTabs.RuleSetScheduling:
                        Globals.g_HelpTopicId = "1069";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleGeneral:
                        Globals.g_HelpTopicId = "1018";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleLocalScripts:
                        Globals.g_HelpTopicId = "1019";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleOptions:
                        Globals.g_HelpTopicId = "1020";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleThrottle:
                        Globals.g_HelpTopicId = "1079";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleRemoteScipts:
                        Globals.g_HelpTopicId = "1021";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleScheduling:
                        Globals.g_HelpTopicId = "1022";
                        break;
                    case PropTabItem.UIPropertyTabs.ScheduleUsage:
                        // The same Usage tab type maps to different topics by the type of object
                        // behind the tab: an IntervalSetObject gives "1074", and any other object
                        // gives "1039".
                        if (TabItem.MFTObject is IntervalSetObject)
                        {
                            Globals.g_HelpTopicId = "1074";
                        }
                        else
                        {
                            Globals.g_HelpTopicId = "1039";
                        }
                        break;
                    case PropTabItem.UIPropertyTabs.Security:
                        // The object type is tested in order, and the first match wins. If the
                        // object is none of these four types, no branch runs and the previous help
                        // topic ID stays in place.
                        if (TabItem.MFTObject is RuleSetObject)
                        {
                            Globals.g_HelpTopicId = "1003";
                        }
                        else if (TabItem.MFTObject is RootPathObject)
                        {
                            Globals.g_HelpTopicId = "1006";
                        }
                        else if (TabItem.MFTObject is ScheduleObject)
                        {
                            Globals.g_HelpTopicId = "1023";
                        }
                        else if (TabItem.MFTObject is ServerObject)
                        {
                            Globals.g_HelpTopicId = "1060";
                        }
                        break;
                    case PropTabItem.UIPropertyTabs.ServerGeneral:
                        Globals.g_HelpTopicId = "1055";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerLogging:
                        Globals.g_HelpTopicId = "1059";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerOptions:
                        Globals.g_HelpTopicId = "1056";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerThrottling:
                        Globals.g_HelpTopicId = "1058";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerUsage:
                        Globals.g_HelpTopicId = "1057";
                        break;
                    case PropTabItem.UIPropertyTabs.ServerFolderGeneral:
                    // These tab types fall through to one break and leave g_HelpTopicId unchanged.
                    // Selecting one keeps whatever topic the last mapped tab set, while a type
                    // missing from every case gets "1" from the default.
                    case PropTabItem.UIPropertyTabs.RootNodeGeneral:
                    case PropTabItem.UIPropertyTabs.DesktopFolderGeneral:
                    case PropTabItem.UIPropertyTabs.ServerCredentials:
                    case PropTabItem.UIPropertyTabs.ConnectionOptions:
                    case PropTabItem.UIPropertyTabs.VolumeGeneral:
                    case PropTabItem.UIPropertyTabs.ServerFolderMachines:
                    case PropTabItem.UIPropertyTabs.AlertFilter:
                    case PropTabItem.UIPropertyTabs.AzureStorage:
                    case PropTabItem.UIPropertyTabs.AmazonStorage:
                    case PropTabItem.UIPropertyTabs.GoogleStorage:
                    case PropTabItem.UIPropertyTabs.AlertFilterSelectDef:
                    case PropTabItem.UIPropertyTabs.RuleSetDefineRule:
                    case PropTabItem.UIPropertyTabs.RuleSetWizardComplete:
                    case PropTabItem.UIPropertyTabs.RuleSetDefRootPaths:
                    case PropTabItem.UIPropertyTabs.ServerDefineListener:
                    case PropTabItem.UIPropertyTabs.ServerWizardComplete:
                    case PropTabItem.UIPropertyTabs.FtpServerAccount:
                    case PropTabItem.UIPropertyTabs.FileCatalystServer:
                    case PropTabItem.UIPropertyTabs.ServerNewServer:
                    case PropTabItem.UIPropertyTabs.SmtpProfile:
                    case PropTabItem.UIPropertyTabs.TriggerGeneral:
                    case PropTabItem.UIPropertyTabs.TriggerActionGeneral:
                    case PropTabItem.UIPropertyTabs.TriggerEventGroupGeneral:
                    case PropTabItem.UIPropertyTabs.TriggerEventGeneral:
                    case PropTabItem.UIPropertyTabs.TriggerActions:
                    case PropTabItem.UIPropertyTabs.TriggerActionOptions:
                    case PropTabItem.UIPropertyTabs.RuleRestoreOptions:
                    case PropTabItem.UIPropertyTabs.VolumeThrottling:
                    case PropTabItem.UIPropertyTabs.EndpointServerPath:
                    case PropTabItem.UIPropertyTabs.DesktopFolderScheduling:
                    case PropTabItem.UIPropertyTabs.GlobalFtpOptions:
                    case PropTabItem.UIPropertyTabs.GlobalAlertOptions:
                    case PropTabItem.UIPropertyTabs.GlobalGeneralOptions:
                    case PropTabItem.UIPropertyTabs.GlobalArchiveRules:
                    case PropTabItem.UIPropertyTabs.GlobalStateChecker:
                        break;
                    default:
                        // Any UIPropertyTabs value not named above, including values added later,
                        // lands here.
                        Globals.g_HelpTopicId = "1";
                        break;
                }
            }
            catch(Exception ex)
            {
                // Errors while mapping are reported and swallowed, so a tab switch never throws
                // out of the handler.
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void SubscribeToEvents()
        {
            // Makes repeated calls harmless. Without it each call would add another copy of the
            // Loaded and SelectionChanged handlers.
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(PropertySheetControl_Loaded);
            // TabControl exists only after InitializeComponent, so this subscription depends on
            // the constructor's order.
            this.TabControl.SelectionChanged += new Telerik.Windows.Controls.RadSelectionChangedEventHandler(TabControl_SelectionChanged);
        }

        #endregion
    }




    /////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Interaction logic for RootNodeGeneralControl.xaml
    /// </summary>
    public partial class RootNodeGeneralControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set after the first Loaded event so theming runs only once.
        /// </summary>
        private bool                    m_ControlLoaded = false;
        /// <summary>
        /// Guards SubscribeToEvents so the Loaded handler is attached only once.
        /// </summary>
        private bool                    EventsSubscribed = false;

        public RootNodeGeneralControl()
        {
            this.InitializeComponent();

            SubscribeToEvents();

        }
        //-----------------------------------------------------------------------------------------
        private void RootNodeGeneralControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same one-time theming as PropertySheetControl, with no try/catch, so a theming
            // exception propagates from this handler.
            if (!m_ControlLoaded)
            {
                Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded = true;
            }
        }

        //-----------------------------------------------------------------------------------------
        private void SubscribeToEvents()
        {
            // Returns early on a repeat call so the Loaded handler is not attached a second time.
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(RootNodeGeneralControl_Loaded);
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Interaction logic for RootPathControl.xaml
    /// </summary> 
    public partial class RootPathControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Prefix for trace names, so comboAgents_SelectionChanged is traced as
        /// "RootPathControl.comboAgents_SelectionChanged".
        /// </summary>
        private String ModuleName = "RootPathControl";
        private bool                    m_ControlLoaded     = false;

        /// <summary>
        /// Guards SubscribeToEvents so the five handlers are attached only once.
        /// </summary>
        private bool                        EventsSubscribed = false;

        public RootPathControl()
        {
            this.InitializeComponent();

            SubscribeToEvents();
        }

        //-----------------------------------------------------------------------------------------
        private void RootPathControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null, null, true);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    // This control has a second panel, panelOptions, which is themed along with
                    // panelPage.
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void cmdCredentials_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The DataContext is cast to RootPathObject. Another type throws
                // InvalidCastException, which is reported below.
                if (DataContext != null)
                {
                    ((RootPathObject) DataContext).SetPathCredentials();
                };
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void cmdBrowse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Without a bound object there is nothing to browse for, so the click is ignored.
                if (DataContext == null)
                    return;

                ((RootPathObject)DataContext).BrowseForRoot(false);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void cmdBrowseBackup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Differs from cmdBrowse_Click only in passing true to BrowseForRoot.
                if (DataContext == null)
                    return;

                ((RootPathObject)DataContext).BrowseForRoot(true);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
        }

        //-----------------------------------------------------------------------------------------
        private void TestRoot_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Captured on the UI thread, because the lambda below runs on another thread and reads
            // this local instead of DataContext.
            RootPathObject  RootPath = (RootPathObject) this.DataContext;

            // StartNew queues TestRootPath on a thread-pool thread and the handler returns at
            // once. The task is not awaited or stored, and this handler has no try/catch.
            System.Threading.Tasks.Task.Factory.StartNew(
                () =>
                {
                    RootPath.TestRootPath();
                }
                );
        }
        //--------------------------------------------------------------------------------------------------
        private void comboAgents_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int NewIndex;
            int RoutineIdx  = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.ziFrameworkTrace);
                // Only index 0 goes on to add a computer. -1 (no selection) and any real agent at
                // index 1 or above return at once, and the finally block still closes the trace.
                if (comboAgents.SelectedIndex == -1 || comboAgents.SelectedIndex > 0)
                    return;

                RootPathObject          RootPath        = (RootPathObject)this.DataContext;
                // AddNewComputer receives the agent list and the owning window and returns the
                // index to select, which is assigned to comboAgents further down.
                NewIndex = AgentSelectionItem.AddNewComputer(MFTObject.WizardOptionFlags.DoNotSelectNode, RootPath.AgentList, System.Windows.Window.GetWindow(this));

                // BeginInvoke defers the assignment until this SelectionChanged handler has
                // finished. The assignment raises SelectionChanged again, but for example an index
                // of 3, or -1, hits the early return above.
                this.Dispatcher.BeginInvoke(new Action(() => comboAgents.SelectedIndex = NewIndex));
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this, "", "");
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        //-----------------------------------------------------------------------------------------
        private void SubscribeToEvents()
        {
            // Returns early on a repeat call, which would otherwise attach each of the five
            // handlers a second time.
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;
            this.Loaded += new System.Windows.RoutedEventHandler(RootPathControl_Loaded);
            cmdCredentials.Click += new System.Windows.RoutedEventHandler(cmdCredentials_Click);
            cmdBrowse.Click += new System.Windows.RoutedEventHandler(cmdBrowse_Click);
            cmdBrowseBackup.Click += new System.Windows.RoutedEventHandler(cmdBrowseBackup_Click);
            // TestRoot_Click is not subscribed here.
            comboAgents.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(comboAgents_SelectionChanged);
        }

    }
}
