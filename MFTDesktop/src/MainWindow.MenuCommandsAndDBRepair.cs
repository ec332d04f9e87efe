/*
 * Menu-command handlers for the main ribbon window, plus a one-off database repair pass. Each
 * CanExecute predicate reads permissions, tree-selection state or window properties. Each Executed
 * handler brackets its work with SPIEnter/SPIExit tracing and sends exceptions to DebugNotify or
 * an alert. Handlers that create triggers, trigger events, actions or endpoint groups first
 * connect to the Hub status service and stop when it is unavailable; they then build a model
 * object from the selected tree node and run its wizard. MainWindow_Activated starts DBRepair on a
 * background task when Globals.g_RunDBRepair is set; DBRepair clears that flag, removes duplicate
 * FileStates rows in batches and reports progress through BusyProgressMessage.
 */
using Microsoft.Win32;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using MFTConnectorLib;
using JalmeDor;
using MFTCommonLib;
using MFTLicenseLib;
using MFTDbHubLib;
using WelreRix;
using SPIBase = LandaRia.SPIBase;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using MFTEnums = SPIStdEnumLib.MFTEnums;

using SPIFileIOShared = JalmeDor;

namespace MFTDesktop
{
    /// <summary>
    /// MainWindow.xaml contains all the code to display a Telerik RadRibbonWindow object with a RadRibbonView. For additional help see: http://www.telerik.com/help/wpf/ribbon-getting-started.html.
    /// </summary>
    public partial class MainWindow : Telerik.Windows.Controls.RadRibbonWindow, System.ComponentModel.INotifyPropertyChanged
    {
        #region *** Menu Command Predicates ***

        /// <summary>
        /// Enables the Options command only when the current user's effective rights on the Options
        /// root node include Update; the rights value is cached in
        /// LaunchOptions_CanExecute_Permissions.
        /// </summary>
        private void LaunchOptions_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Starts disabled so both early exits below leave the command unavailable.
            e.CanExecute = false;
            // Without the security object or the user's group list there is nothing to evaluate
            // rights against.
            if (Globals.g_ObjSecurity == null || string.IsNullOrEmpty(Globals.CurUserSecurityGroups))
                return;

            // The rights query runs only while the cached value is 0, so a result of no rights at
            // all is queried again on every CanExecute pass instead of being kept.
            if (LaunchOptions_CanExecute_Permissions == 0)
            {
                LaunchOptions_CanExecute_Permissions = Globals.g_ObjSecurity.EffectiveRights(
                    Guid.Empty,
                    Guid.Empty,
                    MFTEnums.DesktopRootNodeTypes.Options,
                    0,
                    Guid.Empty,
                    Guid.Empty,
                    Globals.CurUserSecurityGroups);
            }

            // Only the Update bit matters here; for example, rights holding Execute but not Update
            // leave the command disabled.
            e.CanExecute = ((LaunchOptions_CanExecute_Permissions & SPIEnums.PermissionGrantedFlags.Update) != 0);
        }

        #endregion

        #region Click Event Handlers

        /// <summary>
        /// Launchs the options dialog.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void LaunchOptions_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // RoutineIdx stays 0 if SPIEnter throws, and the finally block still passes that value
            // to SPIExit.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);

                // The dialog is modal and owned by this window, so the handler blocks until the
                // options window closes.
                OptionsWindow af = new OptionsWindow();
                af.Owner = this;
                af.ShowDialog();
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

        #endregion

        #region Click Event Handlers

        /// <summary>
        /// The command parameter picks which window property answers the query: exactly "enable"
        /// reads CanEnableJobOrGroup, while any other value, including a null parameter, reads
        /// CanDisableJobOrGroup.
        /// </summary>
        private void EnableDisableRuleSet_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Convert.ToString turns a non-string parameter into text before the comparison; a
            // null parameter is kept as null.
            string Param = e.Parameter == null ? null : Convert.ToString(e.Parameter);
            if (Param == "enable")
                e.CanExecute = CanEnableJobOrGroup;
            else
                e.CanExecute = CanDisableJobOrGroup;

            // Each evaluation is written to the log when logging is active, together with the
            // result and the parameter.
            if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                SPIBaseSource.cSPI.cSPILog.InsertMsg(
                    string.Format("EnableDisableRuleSet_CanExecute e.CanExecute={0} for {1}", e.CanExecute, Param),
                    true, true);
        }

        /// <summary>
        /// Asks the user whether to enable or disable the selected job or job group, then sends the
        /// matching command to the Hub and reports any exception data the Hub returns. Because the
        /// method is async void, the finally block runs after the awaited send completes or fails,
        /// or after an early return.
        /// </summary>
        private async void EnableDisableRuleSet_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow.EnableDisableRuleSet_Executed",
                    SPIBase.EnterExitTraceLevels.Detailed);

                // Marking the event handled stops the routed command from reaching other handlers.
                e.Handled = true;

                MFTUIDialogsLib.RuleSetEnableDisableWindow af = new MFTUIDialogsLib.RuleSetEnableDisableWindow();
                af.Owner = this;
                bool DisableAll = false;
                bool FileLocking = false;
                SPIEnums.JobObjectStatus ObjectStatus = SPIEnums.JobObjectStatus.Enabled;
                SPIEnums.SyncObjectTypes ObjectType = SPIEnums.SyncObjectTypes.Job;
                string ObjectName = null;
                Guid RuleSetId = Guid.Empty;
                Guid DesktopFolderId = Guid.Empty;

                // A JobGroup node supplies DesktopFolderId and leaves RuleSetId empty; every other
                // node type is read as a job, which supplies RuleSetId and leaves DesktopFolderId
                // empty. The remap and Command below rely on exactly one of the two being set.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    //Operate on entire Group
                    DesktopFolderObject SelectedFolder =
                        (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // Either object kind that uses a schedule switches ObjectType to Schedule,
                    // which later turns the request into a trigger enable or disable.
                    if (SelectedFolder.UsesSchedule)
                        ObjectType = SPIEnums.SyncObjectTypes.Schedule;
                    ObjectStatus = SelectedFolder.ObjectStatus;
                    ObjectName = SelectedFolder.ObjectName;
                    DesktopFolderId = SelectedFolder.DesktopFolderId;
                }
                else //Operate on selected Job
                {
                    RuleSetObject SelectedJob =
                        (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    if (SelectedJob.UsesSchedule)
                        ObjectType = SPIEnums.SyncObjectTypes.Schedule;
                    // File locking is read only for a single job; for a group the dialog receives
                    // false.
                    FileLocking = SelectedJob.UseFileLocking;
                    ObjectStatus = SelectedJob.ObjectStatus;
                    ObjectName = SelectedJob.ObjectName;
                    RuleSetId = SelectedJob.RuleSetId;
                }
                // The dialog returns the chosen request type, and DisableAll is passed by
                // reference for the dialog to set.
                MFTHubRequest.RequestTypes RequestType =
                    af.DisplayEnableDisableDialog(
                        FileLocking,
                        ObjectType,
                        ObjectStatus,
                        ref DisableAll,
                        ObjectName,
                        0, 0, Globals.g_MainWindow.Icon);

                // None means no action was chosen, so nothing is sent.
                if (RequestType == MFTHubRequest.RequestTypes.None)
                    return;

                // The dialog answers Enable/DisableRuleSet: a scheduled job or group is enabled or
                // disabled through its trigger, otherwise the group or the job itself is.
                if (RequestType == MFTHubRequest.RequestTypes.EnableRuleSet || RequestType == MFTHubRequest.RequestTypes.DisableRuleSet)
                {
                    bool Enable = RequestType == MFTHubRequest.RequestTypes.EnableRuleSet;
                    if (ObjectType == SPIEnums.SyncObjectTypes.Schedule)
                        RequestType = Enable ? MFTHubRequest.RequestTypes.SetTriggerEnable : MFTHubRequest.RequestTypes.SetTriggerDisable;
                    else if (DesktopFolderId != Guid.Empty)
                        RequestType = Enable ? MFTHubRequest.RequestTypes.SetJobGroupEnable : MFTHubRequest.RequestTypes.SetJobGroupDisable;
                    else
                        RequestType = Enable ? MFTHubRequest.RequestTypes.SetJobEnable : MFTHubRequest.RequestTypes.SetJobDisable;
                }

                // A fresh RequestId is created for each send. The job and group ids copied here
                // follow the selection made above.
                SPIFileIOShared.CommandRequest Command = new SPIFileIOShared.CommandRequest();
                Command.RequestId = Guid.NewGuid();
                Command.CommandText = "";
                // This initial command type is always replaced by the switch below, or the switch
                // throws.
                Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetJobEnable;
                Command.DBGuid = Globals.g_cMFTDb.DBGuid;
                Command.DesktopFolderId = DesktopFolderId;
                Command.FolderId = 0;
                Command.JobId = RuleSetId;
                Command.PermissionsGranted = SPIEnums.PermissionGrantedFlags.None;
                Command.RelationId = 0;
                // The requester's security groups travel in their encrypted form with the command.
                Command.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;

                // Translates the remapped Hub request type into the matching CommandRequest type,
                // one to one.
                switch (RequestType)
                {
                    case MFTHubRequest.RequestTypes.SetJobEnable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetJobEnable;
                        break;
                    case MFTHubRequest.RequestTypes.SetJobDisable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetJobDisable;
                        break;
                    case MFTHubRequest.RequestTypes.SetTriggerEnable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetTriggerEnable;
                        break;
                    case MFTHubRequest.RequestTypes.SetTriggerDisable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetTriggerDisable;
                        break;
                    case MFTHubRequest.RequestTypes.SetJobGroupEnable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetJobGroupEnable;
                        break;
                    case MFTHubRequest.RequestTypes.SetJobGroupDisable:
                        Command.CommandType = SPIFileIOShared.CommandRequest.CommandTypes.SetJobGroupDisable;
                        break;
                    // Any request type left unmapped lands here; the ApplicationException is
                    // caught by the generic handler and shown through DebugNotify.
                    default:
                        throw new ApplicationException("Invalid action requested");
                }
                // When the Hub still is not connected after this attempt, the handler returns
                // without an alert, unlike the create handlers further down.
                this.MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                    return;
                // Exception data from the Hub, if any, is read from Command.ExData after this
                // await.
                await Globals.HubComService.StatusSendCommandAsync(Command);
                //Display exception data if any
                if (Command.ExData != null)
                {
                    // Error severity is shown with a "Command failed." prefix; every other
                    // severity shows the Hub's message as it is.
                    SPIFileIOShared.MELRADEXExceptionData Data = Command.ExData;

                    // Both alerts are centred on this window and use a width of 400.
                    if (Data.EventSeverity == SPIBase.EventSeverity.Error)
                        Globals.g_WPFThemes.DisplayAlert(
                            "Command failed. \r\n" + Data.Message,
                            this,
                            null,
                            System.Windows.WindowStartupLocation.CenterOwner,
                            null, 400);
                    else
                        Globals.g_WPFThemes.DisplayAlert(Data.Message, this, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }
            }
            catch (LandaRia.SPIException ex)
            {
                // Library exceptions are shown as a plain alert with their formatted message; all
                // other exceptions go to DebugNotify.
                Globals.g_WPFThemes.DisplayAlert(
                    LandaRia.SPIException.SPI_ExceptionMessage(ex),
                    this, null, System.Windows.WindowStartupLocation.CenterOwner, null, 400);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                // Raising change notice for both properties makes the command predicates read the
                // job state again after any outcome, including cancel and failure.
                WindowPropertyChanged("CanEnableJobOrGroup");
                WindowPropertyChanged("CanDisableJobOrGroup");
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        #endregion
        #region Trigger/Action Insert/Menu Event Handlers
        /// <summary>
        /// Availability comes from the CanCreateTriggerEventGroup window property.
        /// </summary>
        private void NewTriggerEventGroup_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateTriggerEventGroup;
        }
        /// <summary>
        /// A new trigger event group is created through its wizard, but only once a Hub connection
        /// is available.
        /// </summary>
        private void NewTriggerEventGroup_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);
                // Tries to connect before testing HubConnected, so a Hub that can be reached now
                // is accepted.
                MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "The Hub service must be started before you can create a new Trigger Event Group. ",
                        null, null,
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }
                // The group is constructed with a null argument and then filled in by the wizard.
                TriggerEventGroupObject NewTriggerEventGroup = new TriggerEventGroupObject(null);
                NewTriggerEventGroup.CreateWithWizard(MFTObject.WizardOptionFlags.None);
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



        #region Dynamic Menu Item Handlers
        /// <summary>
        /// Availability comes from the CanCreateTriggerEvent window property.
        /// </summary>
        private void NewTriggerEvent_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateTriggerEvent;
        }
        private void NewTriggerEvent_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);
                MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "The Hub service must be started before you can create a new Trigger Event. ",
                        null, null, 
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }
                // Returns silently unless a trigger event group is selected, because the new event
                // needs that group's id.
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != //trigger event group ONLY
                    MFTTreeNode.MFTNodeType.TriggerEventGroup)
                    return;

                TriggerEventGroupObject Container = 
                    (TriggerEventGroupObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                // The new event is bound to the selected group through TriggerEventGroupId before
                // the wizard runs.
                TriggerEventObject NewTriggerEvent = new TriggerEventObject(null, Container.TriggerEventGroupId);
                NewTriggerEvent.CreateWithWizard(MFTObject.WizardOptionFlags.None);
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
        /// Availability comes from the CanCreateTrigger window property.
        /// </summary>
        private void NewTrigger_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateTrigger;
        }

        /// <summary>
        /// Same connect-then-wizard sequence as the other create handlers; the new trigger is
        /// created with no parent reference.
        /// </summary>
        private void NewTrigger_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);
                MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "The Hub service must be started before you can create a new Trigger. ", 
                        null, null, 
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }
                // The trigger is constructed with a null argument, and the wizard supplies its
                // details.
                TriggerObject NewTrigger = new TriggerObject(null);
                NewTrigger.CreateWithWizard(MFTObject.WizardOptionFlags.None);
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

        #endregion



        #region TriggerAction edit menu items
        /// <summary>
        /// Availability comes from the CanCreateTriggerAction window property.
        /// </summary>
        private void NewTriggerAction_CanExecute(Object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanCreateTriggerAction;
        }

        /// <summary>
        /// Creates a trigger action under a trigger. The command parameter decides where the action
        /// goes relative to the selected action.
        /// </summary>
        private void NewTriggerAction_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);
                MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "The Hub service must be started before you can create a new Trigger Action. ",
                        null, null, 
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }
                //Supported only when Trigger or TriggerAction is selected in Tree
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.TriggerAction &&
                    Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.Trigger)
                    return;

                // The parameter is also passed on unchanged to CreateNewAction, so the trigger
                // receives the same mode string.
                string Param = e.Parameter == null ? null : Convert.ToString(e.Parameter);

                TriggerObject ParentTrigger = null;
                // InsertAfterSeq stays 0 for the plain add case, where no selected action gives a
                // position.
                short InsertAfterSeq = 0;

                //insertafter, insertbefore or add new action
                //insert after appends after selected action, 
                //insertbefore inserts before selected action
                if (Param == "insertafter")
                { //we must have a Trigger Action selected
                    // Insert modes need an existing action to position against; a selected Trigger
                    // node is turned away with an alert.
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.TriggerAction)
                    {
                        Globals.g_WPFThemes.DisplayAlert(
                            "You must select a Trigger Action to insert the new action.",
                            null, null, 
                            System.Windows.WindowStartupLocation.CenterOwner,
                            null, 400);
                        return;
                    }
                    else //Trigger Action
                    {
                        TriggerActionObject Action =
                            (TriggerActionObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                        // The position is one past the selected action; for example, ActionSeq 3
                        // gives 4. The checked cast throws OverflowException when ActionSeq is
                        // 32767, and DebugNotify reports it.
                        InsertAfterSeq = checked((Int16)(Action.ActionSeq + 1));
                        ParentTrigger =
                            (TriggerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.NodeObject;
                    }
                }
                else if (Param == "insertbefore")
                {
                    //we must have a TriggerAction selected
                    if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.TriggerAction)
                    {
                        Globals.g_WPFThemes.DisplayAlert("You must select the Rule node to insert the new Rule.",
                            null, null, 
                            System.Windows.WindowStartupLocation.CenterOwner,
                            null, 400);
                        return;
                    }
                    else //Trigger Action
                    {
                        TriggerActionObject Action =
                            (TriggerActionObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                        // Insert-before passes the selected action's own sequence; for example,
                        // ActionSeq 3 gives 3, the slot the selected action holds now.
                        InsertAfterSeq = Action.ActionSeq;
                        ParentTrigger =
                            (TriggerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.ParentNode.NodeObject;
                    }
                }
                else //add new trigger action
                {
                    // For any other parameter value the selected node itself is cast to the parent
                    // trigger.
                    ParentTrigger =
                        (TriggerObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                }
                // The parent trigger performs the insertion, using both the mode string and the
                // computed sequence.
                ParentTrigger.CreateNewAction(Param, InsertAfterSeq);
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
        #endregion

        #endregion
        #region *** Agent Import/Export Window Open ***
        /// <summary>
        /// Handles the CanExecute event of the ImportAgents control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs" /> instance containing the event data.</param>
        private void ImportAgentsCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Import is always available, whatever the selection or permissions.
            e.CanExecute = true;
        }

        /// <summary>
        /// Handles the CanExecute event of the ExportAgents control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.CanExecuteRoutedEventArgs" /> instance containing the event data.</param>
        private void ExportAgentsCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Export is always available, whatever the selection or permissions.
            e.CanExecute = true;
        }

        /// <summary>
        /// Handles the Executed event of the ReplaceMachineReferences control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        private void ReplaceMachineReferences_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Opens the replace-server dialog modally and then rebuilds the tree whatever the
            // dialog result, so the tree reflects any references that were replaced.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow.ReplaceMachineReferences_Executed",
                    SPIBase.EnterExitTraceLevels.Detailed);

                ReplaceServerWindow af = new ReplaceServerWindow();
                af.Owner = this;
                af.ShowDialog();
                // BuildRootCollection reloads the desktop tree roots after the dialog has closed.
                Globals.g_MFTDesktopRoots.BuildRootCollection();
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
        /// Handles the Executed event of the ExportAgents control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        private void ExportAgentsCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow.ExportAgentsCommand_Executed",
                    SPIBase.EnterExitTraceLevels.Detailed);

                // The export dialog is modal; the Desktop tab is selected after it closes.
                ExportAgentsWindow af = new ExportAgentsWindow();
                af.Owner = this;
                af.ShowDialog();
                //After some actions, we need to jump back to Desktop tab
                //Bug fix: Focus must be set before changing the Active Tab or
                //Tinger Events will not display properly in the Properties Windows
                //After an export.
                ribbonBar.SelectedItem = desktop;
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
        /// Handles the Executed event of the ImportAgents control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.ExecutedRoutedEventArgs" /> instance containing the event data.</param>
        private void ImportAgentsCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // RoutineIdx stays 0 if SPIEnter throws, and the finally block still passes it to
            // SPIExit.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow.ImportAgentsCommand_Executed",
                    SPIBase.EnterExitTraceLevels.Detailed);

                ImportAgentsWindow af = new ImportAgentsWindow();
                af.Owner = this;
                af.ShowDialog();

                // Both branches do the same work: rebuild the tree, then select the Desktop tab.
                // Off the UI thread the work is marshalled with a synchronous Dispatcher.Invoke,
                // so it finishes before this handler moves on.
                if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
                {
                    //Now rebuild the Tree
                    Globals.g_MFTDesktopRoots.BuildRootCollection();

                    //After some actions, we need to jump back to Desktop tab
                    //Bug fix: Focus must be set before changing the Active Tab or
                    //Tinger Events will not display properly in the Properties Windows
                    //After an import.
                    ribbonBar.SelectedItem = desktop;
                }
                else
                {
                    // Invoke blocks this thread until the dispatcher has run the delegate at
                    // Normal priority.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {   //Now rebuild the Tree
                        Globals.g_MFTDesktopRoots.BuildRootCollection();

                        //After some actions, we need to jump back to Desktop tab
                        //Bug fix: Focus must be set before changing the Active Tab or
                        //Tinger Events will not display properly in the Properties Windows
                        //After an import.
                        ribbonBar.SelectedItem = desktop;
                    }));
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
        #endregion

        #region History
        #region Click Event Handlers

        private void LaunchJobLog_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The && chain short-circuits, so the selected item is read only when the roots and a
            // selection exist. Viewing the job log needs the Execute right and a node that reports
            // CanDisplayJobLog.
            e.CanExecute = (
                Globals.g_MFTDesktopRoots != null &&
                Globals.g_MFTDesktopRoots.SelectedTreeItem != null &&
                ((Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions & SPIEnums.PermissionGrantedFlags.Execute) != 0) &&
                Globals.g_MFTDesktopRoots.SelectedTreeItem.CanDisplayJobLog);
        }
        #endregion
        #endregion

        #region *** Repair database logic ***

        /// <summary>
        /// Runs on a background task started by MainWindow_Activated. It collects the FileIds in a
        /// fixed id range and volume, newest id first. For each file it pages through its
        /// FileStates rows and keeps the first row of each distinct (EventDate, ArchiveNumber)
        /// pair. The other rows are deleted in batches of up to 100 FileInstanceIds.
        /// </summary>
        void DBRepair()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);
                // Clearing the flag once the task runs stops later window activations from
                // starting another repair.
                Globals.g_RunDBRepair = false;
                string Msg = "Locating files to update...";
                BusyProgressMessage = Msg;
                List<Int64> ListOfIDs = null;
                // The first wrapper is used only to read the id list and is disposed before any
                // deletes start.
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // The range runs from this fixed start up to Int32.MaxValue inclusive, limited
                    // to one fixed VolumeId.
                    Int64 StartNum = 6554673;
                    Int64 EndNum = Int32.MaxValue;
                    ListOfIDs = EntityHelper.ExecuteLinqQuery(
                        () =>
                        {
                            var query =
                                from fs in EntitiesContext.FileStates
                                where
                                fs.FileId >= StartNum &&
                                fs.FileId <= EndNum &&
                                fs.VolumeId == 23
                                select fs.FileId;
                            return query.Distinct().ToList();
                        }, "FileIds");

                    // The distinct ids are sorted descending in memory, so files are processed
                    // from the highest FileId down.
                    var sorted = from id in ListOfIDs
                                 orderby id descending
                                 select id;
                    ListOfIDs = sorted.ToList();
                }

                // TotalDeleted counts rows across all files and appears in the progress text and
                // the final log entry.
                Int64 TotalDeleted = 0;
                int InnerLoopCount = 0;
                string Msg1;
                // LogTimer starts at the database zero date, so the first file always updates the
                // progress text; after that, updates happen at most once per second.
                DateTime LogTimer = SPIBase.DBDateZero;
                foreach (Int64 FileID in ListOfIDs)
                {
                    InnerLoopCount++;
                    Msg1 = string.Format(
                        "Processing file {0:n0} of {1:n0}, FileId={2:n0}",
                        InnerLoopCount, ListOfIDs.Count, FileID);
                    // The progress message is refreshed at most once a second; for example, files
                    // handled within the same second leave the earlier text in place.
                    if (DateTime.UtcNow > LogTimer)
                    {
                        LogTimer = DateTime.UtcNow.AddSeconds(1);
                        BusyProgressMessage = Msg1 + string.Format(", TotalDeleted={0:n0}", TotalDeleted);
                    }
                    // The message logged here is the current BusyProgressMessage, which can still
                    // hold an earlier file's text when the one-second gate skipped the update.
                    if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                        SPIBaseSource.cSPI.cSPILog.InsertMsg(BusyProgressMessage, true, true);
                    Int32 TotalDeletedForThisFile = 0;
                    int SkipCount = 0;
                    // Each pass reads up to 1000 rows of one file, deletes the duplicates among
                    // them and repeats until a pass returns fewer than 1000 rows.
                    while (true)
                    {
                        //up to 1000 records at a time per file, code will to run while images exist
                        DateTime LastEventDate = SPIBase.DBDateMax;
                        // Deletes are collected here and flushed whenever 100 ids accumulate, plus
                        // once more at the end of the pass.
                        List<Int64> ListOfDeletes = new List<Int64>(100);
                        using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                        {
                            MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                            // The last-seen date and archive number start at the maximum values on
                            // every pass, so the first row of each page is always kept and becomes
                            // the baseline for comparing.
                            int LastArchiveNumber = int.MaxValue;
                            int KeptCount = 0;
                            var LatestStates = EntityHelper.ExecuteLinqQuery(
                                () =>
                                {
                                    // Ordering by EventDate, then ArchiveNumber, then
                                    // FileInstanceId, all descending, puts rows with the same date
                                    // and archive number next to each other, with the highest
                                    // FileInstanceId first. That first row is the one kept.
                                    var query = from fs in EntitiesContext.FileStates
                                                where
                                                fs.FileId == FileID
                                                orderby fs.EventDate descending, fs.ArchiveNumber descending, fs.FileInstanceId descending
                                                select new QueryFileState()
                                                {
                                                    FileId = fs.FileId,
                                                    FileInstanceId = fs.FileInstanceId,
                                                    EventDate = fs.EventDate,
                                                    ArchiveNumber = fs.ArchiveNumber
                                                };
                                    // SkipCount moves past the kept rows of earlier passes. Rows
                                    // deleted on those passes no longer exist, so they do not need
                                    // to be skipped.
                                    return query.Skip(SkipCount).Take(1000).ToList();
                                }, "States");

                            // The page is fully materialised by ToList, so deleting rows inside
                            // this loop does not affect the list being iterated.
                            foreach (var states in LatestStates)
                            {
                                DateTime Date = states.EventDate;
                                int ArchiveNum = states.ArchiveNumber;

                                // A row is kept when its date or archive number differs from the
                                // previous row. A row matching both is a duplicate and is queued
                                // for deletion.
                                if (Date != LastEventDate ||
                                    ArchiveNum != LastArchiveNumber)
                                {
                                    LastEventDate = Date;
                                    LastArchiveNumber = ArchiveNum;
                                    KeptCount++;
                                    continue;
                                }
                                // FileInstanceId identifies the single row to remove; the delete
                                // statement is also limited to the current FileId.
                                ListOfDeletes.Add(states.FileInstanceId);
                                TotalDeleted++;
                                TotalDeletedForThisFile++;
                                // Deletes go in batches of 100. After each batch the thread sleeps
                                // 500 ms; for example, 950 duplicates on one page give 9 full
                                // batches, about 4.5 seconds of sleep, plus a final batch of 50.
                                if (ListOfDeletes.Count >= 100)
                                {
                                    // The ids are joined into the IN list as text, and FileId is
                                    // passed as parameter @P0.
                                    Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext,
                                        string.Format("Delete FileStates where FileId=@P0 and FileInstanceId in ({0}) ", string.Join(",", ListOfDeletes.ToArray())),
                                            FileID);
                                    ListOfDeletes.Clear();
                                    if (DateTime.UtcNow > LogTimer)
                                    {
                                        LogTimer = DateTime.UtcNow.AddSeconds(1);
                                        BusyProgressMessage = Msg1 + string.Format(", TotalDeleted={0:n0}, DeletedForThisFile={1:n0}", TotalDeleted, TotalDeletedForThisFile);
                                        if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                                            SPIBaseSource.cSPI.cSPILog.InsertMsg(BusyProgressMessage, true, true);
                                    }
                                    // This pause runs after every full batch and lengthens the
                                    // repair by half a second for every 100 rows deleted.
                                    System.Threading.Thread.Sleep(500);
                                }
                            }
                            // Flushes the remainder below 100 before the next page is read, so the
                            // next query does not see those rows.
                            if (ListOfDeletes.Count > 0)
                            {
                                Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext,
                                    string.Format("Delete FileStates where FileId=@P0 and FileInstanceId in ({0}) ", string.Join(",", ListOfDeletes.ToArray())),
                                    FileID);
                                ListOfDeletes.Clear();
                            }
                            // Skipping one less than the number kept makes the last kept row the
                            // first row of the next page. That row then becomes the baseline for
                            // the next comparison. For example, a full page with 5 kept rows adds
                            // 4 to SkipCount.
                            SkipCount += KeptCount - 1;
                            // A short page means the end of this file's rows was reached; a full
                            // page of 1000 always triggers another pass.
                            if (LatestStates.Count < 1000)
                                break;
                        }
                    }
                }
                // The grand total is written once after every file has been processed, when
                // logging is active.
                if (SPIBaseSource.cSPI.cSPILog.LogIsActive == true)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg(string.Format("TotalDeleted={0:n0}", TotalDeleted), true, true);
            }
            catch (Exception ex)
            {
                // Errors are recorded with SPI_AssertErrAttach rather than shown with this window
                // as owner, since this method runs on a background task.
                SPIBaseSource.SPI_AssertErrAttach(ex, "");
            }
            finally
            {
                // Resets BusyTaskMessage, which MainWindow_Activated set before the task started,
                // whether the repair finished or failed.
                BusyTaskMessage = "";
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Handles the Activated event of the MainWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // The repair starts only while Globals.g_RunDBRepair is true. DBRepair clears the flag
            // once it runs, so later activations do nothing.
            if (Globals.g_RunDBRepair == true)
            {
                BusyTaskMessage = "Performing database repair...";
                // StartNew runs DBRepair on a thread-pool task; the task is not awaited, so
                // activation returns straight away.
                Task.Factory.StartNew(() => DBRepair());
            }
        }



        #endregion
        #region --- Ribbon Help: key F1 
        /// <summary>
        /// F1 on the ribbon always opens the same fixed help topic, whichever tab or control has
        /// focus.
        /// </summary>
        private void ribbonBar_HelpRequested(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // displays the standard Help:
            Globals.DisplayHelpTopic("1");
        }
        #endregion
        #region Click Event Handlers

        /// <summary>
        /// Creates an endpoint group through the folder wizard once a Hub connection is available.
        /// A selected JobGroup becomes the parent; otherwise the parent id is Guid.Empty.
        /// </summary>
        private void NewEndpointGroup_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow." + System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    SPIBase.EnterExitTraceLevels.Detailed);

                MFTMainControl.ConnectToHubStatusService();
                if (Globals.HubConnector.HubConnected == false)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "The Hub service must be started before you can create an Endpoint Group. ",
                        null, null, 
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }

                // Unlike the enable/disable handler, this one checks SelectedTreeItem for null, so
                // a missing selection simply falls back to Guid.Empty.
                Guid DesktopFolderId = Guid.Empty;
                if (Globals.g_MFTDesktopRoots.SelectedTreeItem != null &&
                    Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    DesktopFolderObject SelectedFolder =
                        (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    DesktopFolderId = SelectedFolder.DesktopFolderId;
                }

                // The selected folder id, or Guid.Empty, is passed to the constructor, and the
                // endpoint flag is set before the wizard runs.
                DesktopFolderObject NewEndpointGroup = new DesktopFolderObject(DesktopFolderId);
                NewEndpointGroup.IsEndpointGroup = true;
                NewEndpointGroup.CreateWithWizard(MFTObject.WizardOptionFlags.None);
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
        /// Lets the user move the Hub to another machine, but only after confirming that no Hub
        /// service is running. On success the desktop restarts so that it reads the new Hub
        /// location.
        /// </summary>
        private void ChangeHub_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(
                    "MainWindow.ChangeHub_Executed",
                    SPIBase.EnterExitTraceLevels.Detailed);

                // HubConnected stays false when the status request throws, so a failed probe is
                // treated as no running Hub.
                bool HubConnected = false;
                try
                {
                    // A DetailedStatus request is sent only to test whether the Hub answers; its
                    // contents are not read here.
                    MFTHubRequest Request = new MFTHubRequest();
                    Request.RequestType = MFTHubRequest.RequestTypes.DetailedStatus;
                    Globals.HubConnector.HubRequest(Request);
                    HubConnected = Globals.HubConnector.HubConnected;
                }
                catch (Exception ex)
                {
                    // The probe's exception is recorded and not shown to the user, and the method
                    // continues to the database check.
                    SPIBaseSource.cSPI.SPI_ErrAttach(0, "", false, -1, false,
                        default(SPIBase.EventSeverity), default(SPIBase.EventCategory), ex, "");
                }
                // A Hub that answered must be stopped first, and the alert names the machine it
                // runs on.
                if (HubConnected == true)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        string.Format("Your must stop the Hub service on '{0}' before you can change the location of the Hub. ",
                            Globals.HubConnector.ComputerName), null, null, System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    return;
                }
                //If connected to a database, we need to confirm that no hub is running
                //Start by looking for any existing hubs
                using (MFTEntitiesWrapper EntitiesWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper(System.Data.IsolationLevel.ReadCommitted, 0, false))
                {
                    // A Hub that does not answer may still be marked active in HubControls, so
                    // those rows are checked next.
                    MftEntities EntitiesContext = EntitiesWrapper.MFTEntities;
                    // Collects the server names of HubControls rows where both IsActive and IsHub
                    // are set.
                    var BusyHubs = EntityHelper.ExecuteLinqQuery(
                        () =>
                        {
                            var query =
                                from h in EntitiesContext.HubControls
                                where
                                h.IsActive == true &&
                                h.IsHub == true
                                select h.ServerName;
                            return query.ToList();
                        }, "BusyHubs");
                    // The listed names are joined with commas for the confirmation prompt;
                    // answering no leaves the database unchanged and stops the change.
                    if (BusyHubs.Count > 0)
                    {
                        string MachineNames = string.Join(", ", BusyHubs);
                        if (Globals.g_WPFThemes.DisplayConfirm(
                                string.Format("A MFT Hub service appears to be running on {0}. ", MachineNames) + Environment.NewLine + 
                                "Is the MFT Hub service stopped on the listed machines? ",
                                null, null, System.Windows.WindowStartupLocation.CenterOwner,
                                null, 400) == false)
                            return;

                        // After confirmation every hub row is marked inactive, not only the rows
                        // that were listed.
                        Globals.g_cMFTDb.ExecuteSqlCommand(EntitiesContext,
                            "Update HubControls Set IsActive=0 Where IsHub=1 ");
                    }
                }

                string ThisName = Globals.HubConnector.ComputerNameUpper;
                // The ChangeHubWindow dialog is modal; only a true result leads to a restart,
                // while false or null leave the desktop running unchanged.
                ChangeHubWindow af = new ChangeHubWindow();
                af.Owner = this;
                bool? RetVal = af.ShowDialog();
                if (RetVal == true)
                {
                    Globals.g_WPFThemes.DisplayAlert(
                        "Restarting the desktop to reference the new Hub location. ",
                        null, null, 
                        System.Windows.WindowStartupLocation.CenterOwner,
                        null, 400);
                    // Restart launches a new instance, and Shutdown then closes this WPF
                    // application so that only the new instance remains.
                    System.Windows.Forms.Application.Restart();
                    System.Windows.Application.Current.Shutdown();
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
        #endregion
    }
}
