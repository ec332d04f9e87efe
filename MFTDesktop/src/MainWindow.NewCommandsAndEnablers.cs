/*
 * Ribbon command handlers and enablers for the main window. The `_Executed` handlers create new
 * objects through their wizards or, for Interval, through the selected Interval Set. Three of them
 * (Interval Set, Interval, Schedule) first try to reach the Hub and stop with an alert if it is
 * not connected. `SwitchDatabaseCommand_Executed` releases the Hub subscription, validates another
 * database, and rebuilds the shared caches and the tree before reconnecting. The enabler
 * properties are all computed on each read from `Globals.g_MFTDesktopRoots.SelectedTreeItem`,
 * usually its permission bits plus the node's own capability flag, so their answers follow the
 * current tree selection. The alert count setter keeps a highlight brush and the status button
 * tooltip in step with the count.
 */
using Microsoft.Win32;
using MFTCommonLib;
using MFTDbHubLib;
using MFTLicenseLib;
using MFTObjSecurityLib;
using MFTConnectorLib;
using SPICryptoLib;
using SPIEMailLib;
using SPIEnums = SPIStdEnumLib;
using MFTEnums = SPIStdEnumLib;
using SPIStdEnumLib;
using LandaRia;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using MFTDesktop;
using System.Runtime.CompilerServices;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace MFTDesktop
{
    public partial class MainWindow : RadRibbonWindow, INotifyPropertyChanged
    {

        /// <summary>
        /// Starts the server folder wizard. Unlike the Interval Set, Interval and Schedule
        /// handlers, it makes no Hub connection attempt first and passes no parent taken from the
        /// selection.
        /// </summary>
        private void NewServerFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                // `RoutineIdx` starts at 0, so if `SPIEnter` itself throws, the finally block
                // still runs and passes 0 to `SPIExit`. The same enter/try/catch/finally shape is
                // used by every `_Executed` handler here.
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Concat("MainWindow.", MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);

                ServerFolderObject cNewObject = new ServerFolderObject();
                // Whatever the wizard does happens inside the try, so an exception from it is
                // routed to `DebugNotify` rather than escaping the command handler.
                cNewObject.CreateWithWizard(MFTObject.WizardOptionFlags.None);
            }
            catch (Exception ex)
            {
                // Failures are reported against this window instead of propagating to the routed
                // command system.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// The Desktop Folder command is enabled by the rule set folder enabler,
        /// `CanCreateRuleSetFolder`, not by a property of its own name.
        /// </summary>
        private void NewDesktopFolder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateRuleSetFolder;
        }

        /// <summary>
        /// Enabled by `CanCreateEndpointGroup`, which requires write permission on the selected
        /// node and that node's own `CanCreateEndpointGroup` flag.
        /// </summary>
        private void NewEndpointGroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateEndpointGroup;
        }
        /// <summary>
        /// Creates a Desktop Folder, nested under the selected folder when one is selected.
        /// </summary>
        private void NewDesktopFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Concat("MainWindow.", MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);

                // `Guid.Empty` is what the constructor receives whenever the selection is null or
                // is not a JobGroup node.
                Guid gParentDesktopFolderID = Guid.Empty;
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null && Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    //Create a child group
                    gParentDesktopFolderID = ((DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).DesktopFolderId;
                }
                // When a JobGroup is selected, its node object is cast to `DesktopFolderObject`.
                // That cast holds only while JobGroup nodes carry that type, which
                // `CanEnableJobOrGroup` below also relies on.
                DesktopFolderObject cNewObject = new DesktopFolderObject(gParentDesktopFolderID);
                cNewObject.CreateWithWizard(MFTObject.WizardOptionFlags.None);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Enabled by `CanCreateIntervalSet`, which requires write permission plus the selected
        /// node's own flag.
        /// </summary>
        private void NewIntervalSet_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateIntervalSet;
        }
        /// <summary>
        /// Creates an Interval Set through its wizard, but only once the Hub is reachable.
        /// </summary>
        private void NewIntervalSet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Concat("MainWindow.", MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);

                // A connection attempt is made just before `HubConnected` is read, so the check
                // reflects this attempt and not only an earlier one.
                MFTMainControl.ConnectToHubStatusService();

                // When the Hub is not connected, the user sees an alert and the handler returns
                // early. The finally block still calls `SPIExit`.
                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a new Interval Set. ");
                    return;
                }

                IntervalSetObject cNewObject = new IntervalSetObject();
                cNewObject.CreateWithWizard(MFTObject.WizardOptionFlags.None);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void NewInterval_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateInterval;
        }
        /// <summary>
        /// Adds an Interval to an Interval Set. It does not run a wizard of its own; the parent
        /// set's `AddNewInterval` is called instead.
        /// </summary>
        private void NewInterval_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Concat("MainWindow.", MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);

                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a new Interval. ");
                    return;
                }

                // The parent set stays null unless the selection is an Interval Set or an
                // Interval. With any other selection, or none, the handler finishes without doing
                // anything or showing a message.
                IntervalSetObject cParentSet = null;

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null && Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.IntervalSet)
                {
                    cParentSet = ((IntervalSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject);
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null && Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Interval)
                {
                    // For a selected Interval, its parent tree node is taken as the set. A parent
                    // whose node object is not an `IntervalSetObject` fails this cast and lands in
                    // the catch below.
                    cParentSet = ((IntervalSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.NodeObject);
                }

                // Only a resolved parent set gets a new interval, so a null here is a silent no-op
                // rather than an error.
                if(cParentSet != null)
                {
                    cParentSet.AddNewInterval();
                }

            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Enabled by `CanCreateSchedule`, which requires write permission plus the selected node's
        /// own flag.
        /// </summary>
        private void NewSchedule_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateSchedule;
        }
        /// <summary>
        /// Creates a Schedule through its wizard, with the same Hub connection check and early
        /// return as the Interval Set handler.
        /// </summary>
        private void NewSchedule_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(string.Concat("MainWindow.", MethodBase.GetCurrentMethod().Name), SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);

                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can create a Schedule. ");
                    return;
                }

                ScheduleObject cNewObject = new ScheduleObject();
                cNewObject.CreateWithWizard(MFTObject.WizardOptionFlags.None);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Switches to another database, either picked from the MRU list ("mrulist") or opened
        /// through the database dialog ("existing"). Because the handler is async void, this
        /// try/catch is the only thing that sees failures from the awaited calls.
        /// </summary>
        private async void SwitchDatabaseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("MainWindow.SwitchDatabaseCommand_Executed", SPIBase.EnterExitTraceLevels.ENTEREXIT_TRACE);
                // Set before any validation runs in this handler; the flag is not read anywhere
                // here.
                m_DisplayLicenseErrors = true;

                // The tree selection is cleared before the switch, so no node from the current
                // database stays selected while it is replaced.
                if (Globals.g_MFTDesktopRoots != null)
                {
                    Globals.g_MFTDesktopRoots.SelectedTreeItem = null;
                }
                // The Hub subscription is dropped here and re-established after the switch block,
                // so the window is never subscribed while the database changes underneath it.
                MFTMainControl.UnsubscribeFromHub();

                // A null command parameter leaves `strMode` null; neither case matches, so the
                // switch does nothing, but the reconnect and the finally block still run.
                string strMode = e.Parameter == null ? null : Convert.ToString(e.Parameter);
                string gDbConfigId = "";
                // MRU parameters arrive as "mrulist|<config id>". For example, "mrulist|<guid>"
                // splits into `strMode` "mrulist" and `gDbConfigId` "<guid>". A parameter of just
                // "mrulist", with no '|', throws at `strParams[1]` and ends in the catch.
                if (strMode != null && strMode.StartsWith("mrulist"))
                {
                    string[] strParams = strMode.Split(new char[] { '|' });
                    strMode = strParams[0];
                    gDbConfigId = strParams[1];
                }
                // Any mode other than "mrulist" or "existing" falls through, and only the
                // reconnect and the finally block take effect.
                switch (strMode)
                {
                    case "mrulist":
                        DbMRUItem SelectedItem = null;
                        // A ribbon MRU button carries its DbMRUItem as DataContext, so the id
                        // string is ignored in that case and only used for other sources such as
                        // keyboard or code. The button takes the click from its list entry, so the
                        // entry is selected here too, for Remove From List.
                        if (e.OriginalSource is RadRibbonButton)
                        {
                            var ctl = (RadRibbonButton)e.OriginalSource;
                            if (ctl.DataContext != null && ctl.DataContext is DbMRUItem)
                            {
                                SelectedItem = (DbMRUItem)ctl.DataContext;
                                lbMRUList.SelectedItem = SelectedItem;
                            }
                        }
                        else
                        {
                            // Reached when the command did not come from a ribbon button. An empty
                            // or malformed id makes the `Guid` constructor throw, ending in the
                            // catch, and an id matching no `DbMRUItem` leaves `SelectedItem` null.
                            Guid gConfigId = new Guid(gDbConfigId);
                            foreach (DbMRUItem cDbMRUItem in DbMRUList)
                            {
                                if (cDbMRUItem.DBConfigId == gConfigId)
                                {
                                    SelectedItem = cDbMRUItem;
                                    break;
                                }
                            }
                        }
                        // The chosen MRU entry is validated as a specific database; the resulting
                        // status object decides whether the caches are reloaded.
                        MFTDbHub.MftDbClientStatus MftStatus = await Globals.g_cMFTDb.ValidateDBAsync(MFTDbHub.ValidateDB_Options.UseSpecificDb, SelectedItem, this);
                        // Only a null status leads to the reload below. A non-null status leaves
                        // the caches and the tree as they are, but the Hub reconnect still
                        // happens.
                        if (MftStatus == null)
                        {
                            Globals.g_DBHubId = Globals.g_cMFTDb.HubId;
                            // The previous database's entries are emptied first, so nothing loaded
                            // from it survives into the rebuild that follows.
                            Globals.g_RootPathDictionary.Clear();
                            Globals.g_RuleDictionary.Clear();
                            Globals.g_RuleSetDictionary.Clear();
                            Globals.g_RuleSetGroupDictionary.Clear();
                            Globals.g_ServerDictionary.Clear();
                            Globals.g_SecurityTable.Clear();
                            // The security table is cleared and then refilled before the tree is
                            // built, so the rebuild happens against the newly loaded table rather
                            // than an empty or stale one.
                            Globals.RefreshSecurityTable();
                            // The root collection is rebuilt first, then the saved node is
                            // selected; selection depends on the rebuilt tree, so this order
                            // matters.
                            Globals.g_MFTDesktopRoots.BuildRootCollection();
                            // The selection cleared at the start of the handler is restored here,
                            // but only on this success path.
                            Globals.g_MFTDesktopRoots.SelectSavedTreeNode();
                        }
                        break;
                    case "existing":
                        // The user opens or creates a database in the open-database dialog; the one
                        // now most recently used is validated. A canceled dialog keeps the open one.
                        if ((await new MFTDbUILib.MFTDbUI(SPIBaseSource.cSPI, Globals.g_WPFThemes, Globals.g_cMFTDb).DisplayOpenDatabaseDialogAsync(
                            MFTDbUILib.MFTDbUI.OpenDatabaseOptions.UpdateMRUList, this)).MELRADEXEx != null)
                            break;
                        // Validates with the stored configuration (`UseExistingDBConfig`) and no
                        // MRU item, then applies the same reload sequence as the MRU case when the
                        // status is null.
                        MftStatus = await Globals.g_cMFTDb.ValidateDBAsync(MFTDbHub.ValidateDB_Options.UseExistingDBConfig, null, this);
                        if (MftStatus == null)
                        {
                            Globals.g_DBHubId = Globals.g_cMFTDb.HubId;
                            Globals.g_RootPathDictionary.Clear();
                            Globals.g_RuleDictionary.Clear();
                            Globals.g_RuleSetDictionary.Clear();
                            Globals.g_RuleSetGroupDictionary.Clear();
                            Globals.g_ServerDictionary.Clear();
                            Globals.g_SecurityTable.Clear();
                            Globals.RefreshSecurityTable();
                            Globals.g_MFTDesktopRoots.BuildRootCollection();
                            Globals.g_MFTDesktopRoots.SelectSavedTreeNode();
                        }
                        break;

                }

                // Reached after either case, or after a canceled dialog, so the Hub subscription
                // dropped earlier is re-established even when no switch happened. An exception
                // before this point skips it.
                MFTMainControl.ConnectToHubStatusService();

            }
            catch (Exception ex)
            {
                // Errors from parsing, validation or the rebuild are reported here. The finally
                // block still closes the backstage and refreshes the status bar.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Closing the backstage and rebuilding the status bar run on every path, including
                // early breaks and exceptions.
                ribbonBar.IsBackstageOpen = false;
                BuildStatusBar();
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// The Server command is enabled by `CanCreateComputerFolder`.
        /// </summary>
        private void NewServer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateComputerFolder;
        }

        #region Status bar

        /// <summary>
        /// Most enablers share one pattern: a root collection exists, an item is selected, every
        /// bit of `TREEPERMISSION_ALLOW_WRITE` is set in its `Permissions`, and the node's matching
        /// `Can...` flag is true. Any null short-circuits the check to false.
        /// </summary>
        public bool CanCreateComputerFolder
        {
            get
            {
                // The mask comparison requires all bits of the write flag; it is false when they
                // are absent, even if other permission bits are set.
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateComputerFolder);
            }
        }

        /// <summary>
        /// Alert count shown on the status button. The setter ignores assignments equal to the
        /// current value, so a repeated count raises no notifications.
        /// </summary>
        public int NumSystemAlerts
        {
            get {
                return _NumSystemAlerts;
            }
            set {
                // For example, going from 0 to 3 raises `NumSystemAlertsBackground`,
                // `NumSystemAlerts` and `FileStatusButtonTooltip`. Going from 3 to 5 raises only
                // the last two, because the brush is already set.
                if (value != _NumSystemAlerts)
                {
                    // The brush is fetched from application resources only when it is null, so it
                    // is looked up once per change from no alerts to some alerts.
                    if (value > 0)
                    {
                        if (_NumSystemAlertsBackground == null)
                        {
                            _NumSystemAlertsBackground = (Brush)Application.Current.Resources["SPIExceptionBrush"];
                            WindowPropertyChanged("NumSystemAlertsBackground");
                        }
                    }
                    else
                    {
                        // A count of zero or below clears the brush, so the binding falls back to
                        // no background.
                        if (_NumSystemAlertsBackground != null)
                        {
                            _NumSystemAlertsBackground = null;
                            WindowPropertyChanged("NumSystemAlertsBackground");
                        }
                    }

                    // The tooltip notification follows the count, because
                    // `FileStatusButtonTooltip` is computed from `NumSystemAlerts` on each read.
                    _NumSystemAlerts = value;
                    WindowPropertyChanged("NumSystemAlerts");
                    WindowPropertyChanged("FileStatusButtonTooltip");
                }
            }
        }

        /// <summary>
        /// Read-only; it only changes through the `NumSystemAlerts` setter, which raises its change
        /// notification.
        /// </summary>
        public Brush NumSystemAlertsBackground
        {
            get
            {
                return _NumSystemAlertsBackground;
            }
        }

        /// <summary>
        /// The base sentence is always present; a second line is appended only when the alert count
        /// is positive.
        /// </summary>
        public string FileStatusButtonTooltip
        {
            get
            {
                string strTooltip = null;

                strTooltip = "Status for all Jobs, Root Paths, machines, files, alerts, and logs. ";

                if (NumSystemAlerts > 0)
                {
                    // "n0" formats the count with group separators and no decimals, so 1234 reads
                    // as "1,234" under a culture that uses commas.
                    strTooltip = $"{strTooltip}{Environment.NewLine}{string.Format("{0:n0} system-wide unresolved alerts present. ", NumSystemAlerts)}";
                }

                return strTooltip;
            }
        }
        #endregion
        #region object = "Ribbon Command Enablers"

        /// <summary>
        /// Same write check as the other creation enablers, gated by the node's `CanCreateComputer`
        /// flag.
        /// </summary>
        public bool CanCreateComputer
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateComputer);
            }
        }

        /// <summary>
        /// Uses the node's `CanCreateRuleSet` flag but excludes nodes whose root type is Restores.
        /// </summary>
        public bool CanCreateRuleSet
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateRuleSet && Globals.g_MFTDesktopRoots.SelectedTreeItem.RootNodeType != RootNode.RootNodeTypes.Restores);
            }
        }

        /// <summary>
        /// Shares `CanCreateRuleSet` with the enabler above but requires a Root node of the
        /// Restores type. For any one node, the two properties are never both true.
        /// </summary>
        public bool CanCreateRestore
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateRuleSet && Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root && Globals.g_MFTDesktopRoots.SelectedTreeItem.RootNodeType == RootNode.RootNodeTypes.Restores);
            }
        }

        /// <summary>
        /// True when the selected Job (RuleSet) or Job Group can be enabled. Any other node type, a
        /// missing selection or missing write permission gives false.
        /// </summary>
        public bool CanEnableJobOrGroup
        {
            get
            {
                bool bRetVal = false;

                bRetVal = false;

                // The early return covers every case without a selection or write permission,
                // before any node object is cast.
                if (Globals.g_MFTDesktopRoots == null || Globals.g_MFTDesktopRoots.SelectedTreeItem == null
                    || (Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) != SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                {
                    return bRetVal;
                }

                // JobGroup nodes are cast to `DesktopFolderObject`, and RuleSet nodes below to
                // `RuleSetObject`.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    var cDesktopFolderObject = (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // A group with unknown status stays false. There is no fallback to its flags,
                    // unlike the RuleSet branch.
                    if (cDesktopFolderObject.ObjectStatus != SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_UNKNOWN)
                    {
                        bRetVal = SPIEnums.SPIEnums.JobObjectCanStart(cDesktopFolderObject.ObjectStatus);
                    }

                    // The outcome is logged only while the log is active, so tracing costs nothing
                    // otherwise.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"CanEnableJobOrGroup={bRetVal} for Group={cDesktopFolderObject.ObjectName}");
                    }
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    var cRuleSetObject = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // A known status decides through `JobObjectCanStart`; only an unknown status
                    // falls back to the object's flags.
                    if(cRuleSetObject.ObjectStatus !=  SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_UNKNOWN)
                    {
                        bRetVal = SPIEnums.SPIEnums.JobObjectCanStart(cRuleSetObject.ObjectStatus);
                    }
                    else
                    {
                        // With an unknown status, a job that is disabled or partly disabled can be
                        // enabled. A partly disabled job with `IsEnabled` true makes both this
                        // property and `CanDisableJobOrGroup` true.
                        bRetVal = (cRuleSetObject.IsEnabled == false || cRuleSetObject.IsPartiallyDisabled == true);
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"CanEnableJobOrGroup={bRetVal} for Job={cRuleSetObject.ObjectName}");
                    }

                }
                return bRetVal;
            }
        }

        /// <summary>
        /// True when the selected Job or Job Group can be disabled. It uses the same guards and
        /// casts as `CanEnableJobOrGroup`, with opposite-facing tests.
        /// </summary>
        public bool CanDisableJobOrGroup
        {
            get
            {
                bool bRetVal = false;

                bRetVal = false;

                if (Globals.g_MFTDesktopRoots == null || Globals.g_MFTDesktopRoots.SelectedTreeItem == null
                    || (Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) != SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                {
                    return bRetVal;
                }

                // Any node type other than JobGroup or RuleSet leaves the result false.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    var cDesktopFolderObject = (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    if (cDesktopFolderObject.ObjectStatus != SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_UNKNOWN)
                    {
                        // A group with a known status can be disabled while it is busy or enabled;
                        // any other known status gives false.
                        bRetVal = SPIEnums.SPIEnums.JobObjectStatusIsBusy(cDesktopFolderObject.ObjectStatus) || cDesktopFolderObject.ObjectStatus == SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_ENABLED;
                    }
                    else
                    {
                        // With an unknown status, a group can be disabled whenever it is not
                        // already flagged disabled.
                        bRetVal = (cDesktopFolderObject.IsDisabled == false );
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"CanDisableJobOrGroup={bRetVal} for Group={cDesktopFolderObject.ObjectName}");
                    }
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    var cRuleSetObject = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    if (cRuleSetObject.ObjectStatus != SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_UNKNOWN)
                    {
                        // For a job with a known status, every status except `JOBSTATUS_DISABLED`
                        // allows disabling, including busy ones.
                        bRetVal = !(cRuleSetObject.ObjectStatus == SPIEnums.SPIEnums.JobObjectStatus.JOBSTATUS_DISABLED);
                    }
                    else
                    {
                        // With an unknown status, only the job's `IsEnabled` flag decides.
                        bRetVal = (cRuleSetObject.IsEnabled == true );
                    }

                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg($"CanDisableJobOrGroup={bRetVal} for Job={cRuleSetObject.ObjectName}");
                    }
                }
                return bRetVal;
            }
        }

        public bool CanCreateListen
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateListen);
            }
        }

        public bool CanCreateConnection
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateConnection);
            }
        }

        public bool CanCreateRuleSetFolder
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateRuleSetFolder);
            }
        }

        public bool CanCreateEndpointGroup
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateEndpointGroup);
            }
        }

        public bool CanCreateRootPath
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateRootPath);
            }
        }

        /// <summary>
        /// Rescanning needs only the read bits, not the write bits that the creation enablers
        /// require.
        /// </summary>
        public bool CanRescanRootPaths
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_READ) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_READ) && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanRescanRootPath);
            }
        }

        public bool CanCreateRule
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateRule);
            }
        }

        /// <summary>
        /// Controls visibility, not enabling, so it checks no permissions. It is true on RuleSet
        /// and Rule nodes, and on Root nodes whose `RootNode` is of the Rules type.
        /// </summary>
        public bool CanShowCreateRule
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet
                    || Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Rule
                    || (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root
                    && ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.Rules)));
            }
        }

        /// <summary>
        /// Visibility of the storage account command, without any permission check. It is true for
        /// Root nodes of the Amazon, Azure, Google or FTP type, or for a ServerFolder whose
        /// `FolderType` is `SECURESTORAGENODE`. The FTP test reads `RootNodeType` from the node
        /// object, while the others read `RootNode.NodeType`.
        /// </summary>
        public bool CanShowStorageAccount
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root
                    && (((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage
                    || ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AzureStorage
                    || ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage
                    || ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNodeType == RootNode.RootNodeTypes.FTP))
                    || (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null && Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.ServerFolder
                    && ((ServerFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).FolderType == MFTEnums.MFTEnums.ServerFolder_Types.SECURESTORAGENODE)));
            }
        }

        /// <summary>
        /// The `CanShow...` properties are computed on each read, so bindings only re-read them
        /// when change notifications like this one are raised. Code that changes the selection
        /// calls these methods.
        /// </summary>
        public void RaisePropChangeOnCanShowStorageAccount()
        {
            WindowPropertyChanged("CanShowStorageAccount");
        }

        /// <summary>
        /// Raises the change notification for `CanShowCreateRule`, which bindings would otherwise
        /// never re-read.
        /// </summary>
        public void RaisePropChangeOnCanShowCreateRule()
        {
            WindowPropertyChanged("CanShowCreateRule");
        }

        /// <summary>
        /// Visible when a Trigger or one of its Trigger Actions is selected; no permissions are
        /// checked.
        /// </summary>
        public bool CanShowCreateTriggerAction
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Trigger || Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.TriggerAction));
            }
        }

        /// <summary>
        /// Raises the change notification for `CanShowCreateTriggerAction`.
        /// </summary>
        public void RaisePropChangeOnCanShowCreateTriggerAction()
        {
            WindowPropertyChanged("CanShowCreateTriggerAction");
        }

        /// <summary>
        /// Enables the command that `CanShowStorageAccount` shows, but adds the write check. Its
        /// Root test reads `RootNode.NodeType` for all four types, FTP included.
        /// </summary>
        public bool CanCreateStorageAccount
        {
            get
            {
                bool bRetVal = false;
                if (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null)
                {
                    // Missing write permission returns false at once, before the node type is
                    // examined.
                    if ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) != SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    {
                        return false;
                    }
                    // A ServerFolder qualifies only when its `FolderType` is `SECURESTORAGENODE`.
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.ServerFolder)
                    {
                        bRetVal = ((ServerFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).FolderType == MFTEnums.MFTEnums.ServerFolder_Types.SECURESTORAGENODE;
                    }
                    else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root)
                    {
                        // Root nodes qualify for the Amazon, Azure, FTP and Google types. Every
                        // other node type keeps the initial false.
                        RootNode cRootNode = ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode;
                        bRetVal = (cRootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage
                            || cRootNode.NodeType == RootNode.RootNodeTypes.AzureStorage
                            || cRootNode.NodeType == RootNode.RootNodeTypes.FTP
                            || cRootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage);
                    }
                }
                return bRetVal;
            }
        }

        public bool CanCreateAzureStoreageAccount
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateAzureStorageAccount);
            }
        }

        public bool CanCreateAmazonStoreageAccount
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateAmazonStorageAccount);
            }
        }

        /// <summary>
        /// Google accounts additionally require `Globals.g_DisplayAlphaFeatures`. It is tested
        /// first, so with it off the selection is never examined.
        /// </summary>
        public bool CanCreateGoogleStoreageAccount
        {
            get
            {
                return ( Globals.g_DisplayAlphaFeatures && Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateGoogleStorageAccount);
            }
        }

        public bool CanCreateFtpStorageAccount
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateFtpStorageAccount);
            }
        }

        public bool CanCreateFileCatalystStorageAccount
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateFileCatalystStorageAccount);
            }
        }

        public bool CanCreateIntervalSet
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateIntervalSet);
            }
        }

        public bool CanCreateInterval
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateInterval);
            }
        }

        public bool CanCreateSchedule
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateSchedule);
            }
        }

        public bool CanDeleteObject
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanDeleteObject);
            }
        }

        public bool CanCreateAlertFilter
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateAlertFilter);
            }
        }

        public bool CanCreateTrigger
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateTrigger);
            }
        }

        public bool CanCreateTriggerAction
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateTriggerAction);
            }
        }

        public bool CanCreateTriggerEventGroup
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateTriggerEventGroups);
            }
        }

        public bool CanCreateTriggerEvent
        {
            get
            {
                return (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_WRITE)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanCreateTriggerEvent);
            }
        }

        /// <summary>
        /// Status display needs the status permission bits, the node's `CanDisplayStatus` flag, and
        /// then a node-type filter applied afterwards.
        /// </summary>
        public bool CanDisplayStatus
        {
            get
            {
                bool bRetVal = false;
                // The status bits are checked here, not the write bits the creation enablers use.
                bRetVal = (Globals.g_MFTDesktopRoots != null && Globals.g_MFTDesktopRoots.SelectedTreeItem != null
                    && ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_STATUS) == SPIEnums.MFTTreeNode.MFTNodePermissions.TREEPERMISSION_ALLOW_STATUS)
                    && Globals.g_MFTDesktopRoots.SelectedTreeItem.CanDisplayStatus);
                // The type filter only narrows a true result; it never turns false into true.
                if (bRetVal == true)
                {
                    // A Job Group shows status only when it uses a schedule. For example, a group
                    // with `UsesSchedule` false returns false even when its permissions and flag
                    // allow status display.
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                    {
                        if (((DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).UsesSchedule == false)
                        {
                            bRetVal = false;
                        }
                    }
                    else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                    {
                        // Every node type other than JobGroup and RuleSet is refused here,
                        // whatever its `CanDisplayStatus` flag says.
                        bRetVal = false;
                    }
                }
                return bRetVal;
            }
        }


        #endregion
    }
}
