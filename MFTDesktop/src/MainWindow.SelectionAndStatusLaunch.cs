/*
 * Decides which ribbon commands are available for the current desktop tree selection, and runs
 * those commands by starting creation wizards or external status programs. When the tree selection
 * changes, PropertyChanged is raised for a fixed list of selection-dependent property names, so
 * bindings re-read getters that check the selected node's type, its NodeObject and its permission
 * flags. Each Executed handler follows the same pattern: open a trace scope with SPIEnter, find
 * the target from the selected node or its parent, run a wizard or start a process, send any
 * exception to DebugNotify, and call SPIExit in finally. The three status launchers build a
 * command-line string from the logging state and the hub connector settings, then start an
 * executable located under SPIBaseSource.AppPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using SPIStdEnumLib;
using static SPIStdEnumLib.MFTEnums;
using static SPIStdEnumLib.SPIEnums;
using WelreRix;
using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using LandaRia;
using SPIComServiceSetLib;
using SPIComConfigLib;
using System.Reflection;
using System.Windows.Input;
using SPIStdBaseWLib;
using SPIWPFLib;
using SPIEMailLib;
using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow : RadRibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// True only for a selected node that matches one of four cases: a Schedule node; an
        /// enabled RootPath with a non-empty ScheduleId; an enabled RuleSet that either has a root
        /// with a schedule or uses a schedule itself; or a JobGroup that uses a schedule and is not
        /// disabled. Even then, the node's Permissions must contain the CanStartSchedule flag. For
        /// example, an enabled RootPath with a ScheduleId but without that flag returns false.
        /// </summary>
        public bool CanStartSchedule
        {
            get
            {
                if ((Globals.g_MFTDesktopRoots != null) &&
                    (Globals.g_MFTDesktopRoots.SelectedTreeItem != null))
                {
                    MFTTreeNode n = Globals.g_MFTDesktopRoots.SelectedTreeItem as MFTTreeNode;

                    // Each NodeObject cast appears only after the NodeType test in the same &&
                    // chain. Short-circuiting therefore only casts objects whose type has already
                    // been matched.
                    if ((n.NodeType == MFTTreeNode.MFTNodeType.Schedule) ||
                       ((n.NodeType == MFTTreeNode.MFTNodeType.RootPath) &&
                        (((RootPathObject)n.NodeObject).ScheduleId != Guid.Empty) &&
                        (((RootPathObject)n.NodeObject).IsEnabled)) ||
                       ((n.NodeType == MFTTreeNode.MFTNodeType.RuleSet) &&
                        ((n.HasRootWithSchedule || ((RuleSetObject)n.NodeObject).UsesSchedule) &&
                         (((RuleSetObject)n.NodeObject).IsEnabled))) ||
                       ((n.NodeType == MFTTreeNode.MFTNodeType.JobGroup) &&
                        ((DesktopFolderObject)n.NodeObject).UsesSchedule &&
                        !((DesktopFolderObject)n.NodeObject).IsDisabled))
                    {
                        // Either a schedule or the rootpath uses a schedule. Make sure we have permission and return a response.
                        return ((n.Permissions & PermissionGrantedFlags.CanStartSchedule) == PermissionGrantedFlags.CanStartSchedule);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Requires a selected RuleSet node whose RuleSetObject has a non-empty DesktopFolderId and
        /// whose Permissions include CanChange. Any missing link, from the roots down to the
        /// selected item, gives false.
        /// </summary>
        public bool CanMoveRuleSet
        {
            get
            {
                // The order of these && terms is what makes the chain work: the null checks guard
                // the member access, and the NodeType check guards the RuleSetObject cast.
                return ((Globals.g_MFTDesktopRoots != null) &&
                        (Globals.g_MFTDesktopRoots.SelectedTreeItem != null) &&
                         (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet) &&
                         (((RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).DesktopFolderId != Guid.Empty) &&
                         ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & PermissionGrantedFlags.CanChange) == PermissionGrantedFlags.CanChange));
            }
        }
        /// <summary>
        /// Depends on two things: the node's CanReadJobStatus permission bit and the node's own
        /// ShowLaunchStatus flag. Both must be set.
        /// </summary>
        public bool ShowLaunchStatusD
        {
            get
            {
                return ((Globals.g_MFTDesktopRoots != null) &&
                        (Globals.g_MFTDesktopRoots.SelectedTreeItem != null) &&
                        ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & PermissionGrantedFlags.CanReadJobStatus) == PermissionGrantedFlags.CanReadJobStatus) &&
                        ((Globals.g_MFTDesktopRoots.SelectedTreeItem.ShowLaunchStatus)));
            }
        }

        /// <summary>
        /// Called after the tree selection moves. Each name is raised exactly as written, and a
        /// binding refreshes only when its property path matches the string character for
        /// character. Any new property that depends on the selection needs its own line here, or
        /// its bound control keeps the state from the old selection.
        /// </summary>
        public void TreeSelectionChanged()
        // A tree item has been selected
		{
            WindowPropertyChanged("DesktopRoots");
            WindowPropertyChanged("CanCreateComputer");
            WindowPropertyChanged("CanCreateComputerFolder");
            WindowPropertyChanged("CanCreateRuleSet");
            WindowPropertyChanged("CanCreateRestore");
            WindowPropertyChanged("CanCreateListen");
            WindowPropertyChanged("CanCreateConnection");
            WindowPropertyChanged("CanCreateRuleSetFolder");
            WindowPropertyChanged("CanCreateEndpointGroup");
            WindowPropertyChanged("CanCreateRootPath");
            WindowPropertyChanged("CanCreateRule");
            WindowPropertyChanged("CanCreateIntervalSet");
            WindowPropertyChanged("CanCreateInterval");
            WindowPropertyChanged("CanCreateSchedule");
            WindowPropertyChanged("CanDeleteObject");
            WindowPropertyChanged("CanCreateAlertFilter");
            WindowPropertyChanged("CanDisplayStatus");
            WindowPropertyChanged("ShowLaunchStatusD");

            WindowPropertyChanged("CanCreateStorageAccount");
            WindowPropertyChanged("CanCreateAzureStoreageAccount"); 
            WindowPropertyChanged("CanCreateAmazonStoreageAccount");
            WindowPropertyChanged("CanCreateGoogleStoreageAccount");
            WindowPropertyChanged("CanCreateFileCatalystStorageAccount");
            WindowPropertyChanged("CanCreateFtpStorageAccount");

            WindowPropertyChanged("CanStartSchedule");
            WindowPropertyChanged("CanEnableJobOrGroup");
            WindowPropertyChanged("CanDisableJobOrGroup");

            WindowPropertyChanged("CanCreateTrigger");
            WindowPropertyChanged("CanCreateTriggerAction");
            WindowPropertyChanged("CanCreateTriggerEventGroup");
            WindowPropertyChanged("CanCreateTriggerEvent");
        }
		
        /// <summary>
        /// Raises PropertyChanged with this window as the sender. When nothing has subscribed, the
        /// null check makes the call do nothing.
        /// </summary>
        private void WindowPropertyChanged(String PropertyName)
		{
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
       }

        /// <summary>
        /// Raised by WindowPropertyChanged; TreeSelectionChanged raises it once for each
        /// selection-dependent property it lists.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Opens the server creation wizard. It runs only when the selection is a ServerFolder, or
        /// a Computer whose parent is used as the folder; any other node type leaves n null and
        /// nothing happens.
        /// </summary>
        private void NewServer_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // perf holds the token returned by SPIEnter and is passed to SPIExit in finally. It
            // starts at 0, so SPIExit still receives a defined value if SPIEnter throws.
            int perf = 0;
            try
            {
                // The trace scope name is built at run time from the executing method's name,
                // prefixed with "MainWindow.".
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Ok, lets figure out what needs to be passed to the object.
                // First, we need to figure out where to put it

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null)
                {
                    MFTTreeNode n = null;
                    // The storage type is fixed to FileSystem in this handler.
                    // NewStorageAccount_Executed is the handler that picks cloud and FTP types.
                    MFTEnums.StorageTypes et = MFTEnums.StorageTypes.FileSystem;

                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.ServerFolder)
                    {
                        n = Globals.g_MFTDesktopRoots.SelectedTreeItem;
                    }
                    else
                    {
                        // Maybe it's a child of a server folder thats selected.
                        if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Computer)
                        {
                            // A selected Computer stands in for its parent folder. This lets the
                            // command work whether the folder or one of its computers is selected.
                            n = Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode;
                        }
                    }
                    if (n != null)
                    {
                        ServerFolderObject csf = (ServerFolderObject)n.NodeObject;
                        ServerObject cso = new ServerObject(et);

                        cso.CreateWithWizard();
                    }
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }

        /// <summary>
        /// Command availability mirrors CanCreateListen, so the button state follows the value
        /// refreshed by TreeSelectionChanged.
        /// </summary>
        private void ListenConfig_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateListen;
        }

        /// <summary>
        /// Starts the wizard for a new ListenObject on a server. The server is either the selected
        /// Computer itself, or the parent of a selected InboundConnections root. In both cases the
        /// permissions come from that same server node.
        /// </summary>
        private void ListenConfig_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Ok, lets figure out what needs to be passed to the object.
                // First, we need to figure out who the selected computer is.
                ServerObject so = null;
                PermissionGrantedFlags pf = 0;

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null)
                {
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Computer)
                    {
                        so = (ServerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                        pf = Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions;
                    }
                    else
                    {
                        if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root)
                        {
                            // Root nodes carry a RootNodeObject. Only the InboundConnections root
                            // type is accepted here; other root types leave so null and the
                            // handler does nothing.
                            if (((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.InboundConnections)
                            {
                                MFTTreeNode n = Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode;

                                so = (ServerObject)n.NodeObject;
                                pf = n.Permissions;
                            }
                        }
                    }
                }
                if (so != null)
                {
                    // The ListenObject gets null as its first argument, along with the server's
                    // ServerId and the permissions taken from the server node.
                    ListenObject lo = new ListenObject(null, so.ServerId, pf);
                    
                    lo.CreateWithWizard();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }
        private void NewConnection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateConnection;
        }
        /// <summary>
        /// Same resolution as ListenConfig_Executed, but it accepts the OutboundConnections root.
        /// The permissions passed to ConnectionObject are read from the selected node itself; when
        /// a root is selected, that is the root node, not its parent server.
        /// </summary>
        private void NewConnection_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Ok, lets figure out what needs to be passed to the object.
                // First, we need to figure out who the selected computer is.
                ServerObject so = null;

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null)
                {
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Computer)
                    {
                        so = (ServerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    }
                    else
                    {
                        if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root)
                        {
                            if (((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.OutboundConnections)
                            {
                                so = (ServerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.NodeObject;
                            }
                        }
                    }
                }
                if (so != null)
                {
                    ConnectionObject lo = new ConnectionObject(null, so.ServerId, Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions);

                    lo.CreateWithWizard();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }
        /// <summary>
        /// Handles a change of ribbon tab. It returns early until MFTMainControl has loaded and
        /// when the license check fails. Otherwise it settles any unsaved property-sheet edits,
        /// then shows or hides the main control.
        /// </summary>
        private void ribbonBar_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            int perf = 0;
            
            RadRibbonTab selected = null;
            
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Returning from inside try still runs finally, so the trace scope opened by
                // SPIEnter is always closed.
                if (MFTMainControl.IsLoaded == false)
                    return;

                selected = ((RadRibbonView)e.Source).SelectedTab;

                // The license check runs before the unsaved-changes prompt. When it fails, the
                // visibility and tab state stay as they were.
                if (!CheckIfLicensed())
                {
                    return;
                }

                // This test reads g_SelectedRibbonTab before it is updated further down. It
                // therefore reflects the tab the user is leaving, which is why the prompt comes
                // before the update.
                if (Globals.g_SelectedRibbonTab == SelectedTabType.Desktop)
                {
                    if ((Globals.g_MFTDesktopRoots.SelectedTreeItem != null) &&
                        (Globals.g_MFTDesktopRoots.PropertySheetsItem != null) &&
                        (Globals.g_MFTDesktopRoots.PropertySheetsItem.HasChanges))
                    {
                        // Every pending edit is settled before the switch: choosing yes calls
                        // ApplyUpdates, and any other answer calls CancelUpdates.
                        if (Globals.g_WPFThemes.DisplayConfirm("You have unsaved changes. Do you wish to save your changes?", null))
                        {
                            Globals.g_MFTDesktopRoots.PropertySheetsItem.ApplyUpdates();
                        }
                        else
                        {
                            Globals.g_MFTDesktopRoots.PropertySheetsItem.CancelUpdates();
                        }
                    }
                }

                // A null SelectedTab hides the main control rather than leaving it showing stale
                // content.
                if (selected == null)
                {
                    MFTMainControl.Visibility = Visibility.Hidden;
                }
                else
                {
                    MFTMainControl.Visibility = Visibility.Visible;
                    // Only the tab named "desktop" updates g_SelectedRibbonTab and clears the help
                    // topic. Any other tab name leaves both unchanged.
                    if (selected.Name == "desktop")
                    {
                        Globals.g_SelectedRibbonTab = SelectedTabType.Desktop;
                        Globals.g_HelpTopicId = "";
                    }
                }

            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }
        private void NewAlertFilter_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateAlertFilter;
        }
        /// <summary>
        /// Opens the alert filter wizard for a rule set. The rule set is the selected RuleSet node,
        /// or the parent of a selected AlertFilters root; every other selection returns without
        /// action.
        /// </summary>
        private void NewAlertFilter_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);
                RuleSetObject rso = null;
                MFTTreeNode n;

                n = Globals.g_MFTDesktopRoots.SelectedTreeItem;
                if (n == null)
                    return;

                if (n.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    rso = (RuleSetObject)n.NodeObject;
                }
                else
                {
                    if ((n.NodeType == MFTTreeNode.MFTNodeType.Root) &&
                        (((RootNodeObject)n.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AlertFilters))
                    {
                        rso = (RuleSetObject)n.ParentNode.NodeObject;
                    }
                    else
                        return;
                }
                // The RuleSetObject's own Permissions are passed here, not the tree node's
                // Permissions, along with its RuleSetId and the object itself.
                AlertDefnObj ado = new AlertDefnObj(null, rso.RuleSetId, rso.Permissions, rso);

                ado.CreateWithWizard();
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }

		/// <summary>
		/// Reloads the licenses, shows any message that comes back, asks the hub connector to
		/// synchronize at once, and then re-runs the license check with m_DisplayLicenseErrors set.
		/// </summary>
		private void Licenses_Click(object sender, RoutedEventArgs e)
		{
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow.Licenses_Click", SPIBase.EnterExitTraceLevels.Application);
               
                String Message = "";
                // Message is filled by reference, and a non-empty result is shown to the user as
                // an alert.
                Globals.g_cSyncLicense.GetLicenses(ref Message, false, true, null, this);
                // The null-coalesce treats a null message the same as an empty one, so no alert is
                // shown.
                if ((Message??"").Length > 0)
                {
                    Globals.g_WPFThemes.DisplayAlert(Message, null);
                }
                // ok, send updates down to our connector.

                MFTDBUpdates Msg = new MFTDBUpdates();
                Msg.Flags = MFTDBUpdates.MFTDBUpdates_Flags.SyncronizeNow;
                // Each request gets a new Guid as its RequestId, so repeated clicks send requests
                // with distinct ids.
                Msg.RequestId = System.Guid.NewGuid();
                // A non-null result from HubUIUpdates means the send failed. The failure is only
                // logged when logging is active, and the license check below still runs.
                SPIFileIOShared.MELRADEXExceptionData s1 = Globals.HubConnector.HubUIUpdates(Msg);
                if (s1 != null)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Error sending database updates - {0}", s1));
                    }
                }

                // The flag is set before CheckIfLicensed is called, so that call runs with it
                // already true.
                m_DisplayLicenseErrors = true;
                CheckIfLicensed();
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
                // Unlike the other handlers, a failure here closes the main window after the
                // exception has been reported.
                this.Close();
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
		}
    
        private void DeleteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanDeleteObject;
        }
        /// <summary>
        /// Passes the selected node to DeleteEntity. Whether the command is available is controlled
        /// separately, by CanDeleteObject in DeleteCommand_CanExecute.
        /// </summary>
        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);
                Globals.g_MFTDesktopRoots.DeleteEntity(Globals.g_MFTDesktopRoots.SelectedTreeItem);
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }

        }
        /// <summary>
        /// Storage account creation is gated by CanCreateComputer, not by a storage-specific
        /// property.
        /// </summary>
        private void NewStorageAccount_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateComputer;
        }

        /// <summary>
        /// Opens a storage account wizard. It requires a selected ServerFolder, or a Root whose
        /// type is Amazon, Azure, Google or FTP storage. The account type comes from the command
        /// parameter, not from the selected root: passing "ftp" while an Azure root is selected
        /// still creates an FTP account.
        /// </summary>
        private void NewStorageAccount_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Ok, lets figure out what needs to be passed to the object.
                // First, we need to figure out where to put it

                if ((Globals.g_MFTDesktopRoots != null) &&
                    (Globals.g_MFTDesktopRoots.SelectedTreeItem != null) &&
                    ((Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.ServerFolder) ||
                     ((Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Root) &&
                      (((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AmazonStorage ||
                       ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.AzureStorage ||
                       ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.GoogleStorage ||
                       ((RootNodeObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).RootNode.NodeType == RootNode.RootNodeTypes.FTP ))))
                {
                    MFTEnums.StorageTypes et = MFTEnums.StorageTypes.UnknownStorageType;
                    // A null parameter switches on null and falls to default. The case labels are
                    // matched case-sensitively, so "FTP" also ends up in default.
                    switch (e.Parameter == null ? null : Convert.ToString(e.Parameter))
                    {
                        case "azurestorage":
                            et = MFTEnums.StorageTypes.Azure;
                            break;
                        case "amazonstorage":
                            et = MFTEnums.StorageTypes.S3;
                            break;
                        case "googlestorage":
                            et = MFTEnums.StorageTypes.Google;
                            break;
                        case "ftp":
                            et = MFTEnums.StorageTypes.FTP;
                            break;
                        case "filecatalyst":
                            et = MFTEnums.StorageTypes.FileCatalyst;
                            break;
                        // For an unknown parameter the value is logged when logging is active, and
                        // the handler returns without opening a wizard.
                        default:
                            if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                            {
                                SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Unsupported storage account {0} passed.", e.Parameter == null ? null : Convert.ToString(e.Parameter)));
                            }
                            return;
                    }
                    ServerObject cso = new ServerObject(et);
                    cso.CreateWithWizard();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
        }

        /// <summary>
        /// Starts the enterprise status program with the log folder and logging options. Unlike the
        /// file and detail launchers, it does not check HubConnected after
        /// ConnectToHubStatusService, and it passes no selection or hub arguments.
        /// </summary>
        private void LaunchEnterpriseStatusCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);

                // Ok, figure out the base parts of the message.
               

                MFTMainControl.ConnectToHubStatusService();

                // Now, launch the status

                String FileName = null;
                String Arguments = "";
                

                // AppPath is joined to the executable name with no separator, so the path is only
                // right when AppPath already ends with one.
                FileName = SPIBaseSource.AppPath + "MFTEntStatus.exe";

                // The log folder is wrapped in quotes, so a path containing spaces stays one
                // argument. An empty folder adds nothing.
                if (SPIBaseSource.cSPI.cSPILog.LogFolder.Length > 0)
                    Arguments += " /P\"" + SPIBaseSource.cSPI.cSPILog.LogFolder + "\""; 

                // When logging is active, the switch is /T or /TW depending on whether the log is
                // open. At most one of /TTB and /TTH follows, and bit 256 is tested first. For
                // example, a DetailLevel of 1280 (256 + 1024) adds only /TTB.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                    {
                        // If open, always append
                        Arguments += " /T";
                    }
                    else
                    {
                        // If we're closed, then create a new log if its detail problems or higher.
                        Arguments += " /TW";
                    }
                    if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 256) != 0)
                    {
                        Arguments += " /TTB";
                    }
                    else
                    {
                        if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 1024) != 0)
                        {
                            Arguments += " /TTH";
                        }
                    }
                }

                // Start does not wait for the child process to finish. The using block disposes
                // only this Process object after launch, and the started program keeps running.
                using (Process proc = new Process())
                {

                    proc.StartInfo.FileName = FileName;
                    proc.StartInfo.Arguments = Arguments;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Starting Process: {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments));
                    }

                    proc.Start();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
		}

        /// <summary>
        /// Starts the file status program once the hub is connected; otherwise it shows an alert
        /// and returns. A selected JobGroup supplies ExecId and DesktopFolderId, while a RuleSet
        /// supplies only ExecId. The hub arguments are added only when a node is selected.
        /// </summary>
        private void LaunchMFTFileStatusCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow.LaunchMFTFileStatusCommand_Executed", SPIBase.EnterExitTraceLevels.Application);

                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can launch File Status and Logs. ", null);
                    return;
                }
                // Ok, figure out the base parts of the message.
                String FileName = null;
                String Arguments = "";

                FileName = SPIBaseSource.AppPath + "MFTFileStatus.exe";

                MFTTreeNode m = Globals.g_MFTDesktopRoots.SelectedTreeItem;
                if (m != null)
                {
                    Int64 execId = 0;
                    Guid groupId = Guid.Empty;
                    
                    if (m.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                    {
                        execId = ((DesktopFolderObject)m.NodeObject).ExecId;
                        groupId = ((DesktopFolderObject)m.NodeObject).DesktopFolderId;
                    }
                    else
                    {
                        if (m.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                        {
                            execId = ((RuleSetObject)m.NodeObject).ExecId;
                        }
                    }

                    // /E takes priority over /G. The group id is used only when execId is 0. For
                    // example, a JobGroup with ExecId 0 and a non-empty folder id produces "
                    // /G<guid> ".
                    if (execId != 0)
                    {
                        Arguments += String.Format(" /E{0} ", execId);
                    }
                    else
                    {
                        if (groupId != Guid.Empty)
                        {
                            Arguments += String.Format(" /G{0} ", groupId);
                        }
                    }
                    // These hub values are not quoted, unlike in the detail status launcher, and
                    // each token carries trailing spaces.
                    Arguments += String.Format(" /8{0} ", Globals.HubConnector.ComputerName);
                    Arguments += String.Format(" /9{0} ", Globals.HubConnector .AccessName);
                    // The enums are written as integers and joined with '!'. For example, binding
                    // 1, encryption 2 and port 4500 give " /51!2!4500!ignored ".
                    Arguments += String.Format(" /5{0}!{1}!{2}!{3} ", Convert.ToInt32(Globals.HubConnector.BindingType),
                                              Convert.ToInt32(Globals.HubConnector.EncryptionType), Globals.HubConnector.PortNumber, "ignored");
                }

                if (SPIBaseSource.cSPI.cSPILog.LogFolder.Length > 0)
                    Arguments += " /P\"" + SPIBaseSource.cSPI.cSPILog.LogFolder + "\" "; 

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                    {
                        // If open, always append
                        Arguments += " /T ";
                    }
                    else
                    {
                        // If we're closed, then create a new log if its detail problems or higher.
                        Arguments += " /TW ";
                    }
                    if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 256) != 0)
                    {
                        Arguments += " /TTB ";
                    }
                    else
                    {
                        if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 1024) != 0)
                        {
                            Arguments += " /TTH ";
                        }
                    }
                }

                using (Process proc = new Process())
                {

                    proc.StartInfo.FileName = FileName;
                    proc.StartInfo.Arguments = Arguments;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Starting Process: {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments));
                    }

                    proc.Start();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
		}

        /// <summary>
        /// Starts the detail status program for a selected JobGroup that uses a schedule, or for a
        /// selected RuleSet; every other case returns. The selection is read from
        /// treeObjects.SelectedItem rather than from g_MFTDesktopRoots.
        /// </summary>
        private void LaunchDetailStatusCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int perf = 0;
            try
            {
                perf = SPIBaseSource.cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Application);


                MFTMainControl.ConnectToHubStatusService();

                if (!Globals.HubConnector.HubConnected)
                {
                    Globals.g_WPFThemes.DisplayAlert("The Hub service must be started before you can launch Detailed Status. ", null);
                    return;
                }

                // Ok, first thing we need to figure out is whether the guid is for a Group or for a RuleSet.

                MFTTreeNode nd = null;

                if (MFTMainControl.treeObjects.SelectedItem == null)
                    return;

                // A direct cast is used, so a selected item that is not an MFTTreeNode throws and
                // ends in the catch block.
                nd = (MFTTreeNode) MFTMainControl.treeObjects.SelectedItem;

                if (nd.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    if (!((DesktopFolderObject)nd.NodeObject).UsesSchedule)
                        return;
                }
                else if (nd.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                {
                    return;
                }
                // Ok, figure out the base parts of the message.
                String FileName = null;
                String Arguments = "";
               
                FileName = SPIBaseSource.AppPath + "MFTStatusD.exe";

                // Embedded double quotes are doubled inside the quoted value. For example, a name
                // like a"b is written as /C"a""b".
                Arguments += " /C\"" + MachineName.LocalMachine.ComputerName.Replace("\"" ,"\"\"")  + "\"";
                Arguments += " /U\"" + (Environment.UserDomainName + "\\" + Environment.UserName).Replace("\"", "\"\"") + "\"";

                if (SPIBaseSource.cSPI.cSPILog.LogFolder.Length > 0)
                    Arguments += " /P\"" + SPIBaseSource.cSPI.cSPILog.LogFolder + "\"";

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    if (SPIBaseSource.cSPI.cSPILog.LogIsOpen())
                    {
                        // If open, always append
                        Arguments += " /T";
                    }
                    else
                    {
                        // If we're closed, then create a new log if its detail problems or higher.
                        Arguments += " /TW";
                    }
                    if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 256) != 0)
                    {
                        Arguments += " /TTB";
                    }
                    else
                    {
                        if ((SPIBaseSource.cSPI.cSPILog.DetailLevel & 1024) != 0)
                        {
                            Arguments += " /TTH";
                        }
                    }
                }
                // /6 carries the JobKeyForStatus of whichever object the type check above allowed:
                // the folder for a JobGroup, the rule set otherwise.
                if (nd.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    DesktopFolderObject dfo = (DesktopFolderObject)nd.NodeObject;

                    Arguments += " /6" + dfo.JobKeyForStatus.ToString();
                }
                else
                {
                    RuleSetObject rso = (RuleSetObject)nd.NodeObject;

                    Arguments += " /6" + rso.JobKeyForStatus.ToString();
                }

                // /7 passes the database's DBGuid in Guid.ToString form.
                Arguments += " /7" + Globals.g_cMFTDb.DBGuid.ToString();
                // When there is no hub connector, an alert is shown and no process is started.
                if (Globals.HubConnector == null)
                {
                    Globals.g_WPFThemes.DisplayAlert("Failed to find Hub Server in the database. ", null);
                    return;
                }
                // Here /5 is quoted with an empty fourth field, and the hub computer and access
                // names are quoted with their quotes doubled. For example, binding 1, encryption 0
                // and port 4500 give /5"1!0!4500!".
                Arguments += String.Format(" /5\"{0}!{1}!{2}!{3}\" /8\"{4}\" /9\"{5}\" ",
                                          Convert.ToInt32(Globals.HubConnector.BindingType),
                                          Convert.ToInt32(Globals.HubConnector.EncryptionType), Globals.HubConnector.PortNumber,
                                          "", // Not Used.
                                          Globals.HubConnector.ComputerName.Replace("\"", "\"\""),
                                          Globals.HubConnector.AccessName.Replace("\"", "\"\""));


                using (Process proc = new Process())
                {

                    proc.StartInfo.FileName = FileName;
                    proc.StartInfo.Arguments = Arguments;
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    {
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(String.Format("Starting Process: {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments));
                    }

                    proc.Start();
                }
            }
            catch (Exception ce)
            {
                Globals.g_WPFThemes.DebugNotify(ce, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(perf);
            }
		}

        /// <summary>
        /// Availability follows CanDisplayStatus. The Executed handler still re-checks the node
        /// type and whether a schedule is used before launching.
        /// </summary>
        private void LaunchDetailStatusCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanDisplayStatus;
        }

    }
}
