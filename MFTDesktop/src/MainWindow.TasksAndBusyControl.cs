/*
 * Sends schedule-start, file-rescan and state-rescan commands for the node selected in the desktop
 * tree, and manages the window's busy overlay and license gating. Command handlers call
 * StartSchedule, ScanRoots or QueueStateScan. Each of these reads
 * Globals.g_MFTDesktopRoots.SelectedTreeItem, builds a CommandRequest, awaits
 * Globals.HubComService.StatusSendCommandAsync, and then checks Command.ExData to choose between a
 * failure alert and a success alert. BusyTaskMessage, BusyProgressMessage, DesktopBusyStart and
 * DesktopBusyEnd move their control updates onto the dispatcher thread when called from elsewhere.
 * CheckIfLicensed uses m_DisplayLicenseErrors so that the check and its alerts run once, unless
 * that flag is set again.
 */
using System;
using static SPIBaseSource;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Telerik.Windows.Controls.Navigation;
using Telerik.Windows.Controls;
using System.Data;
using System.Data.Entity;
using System.Threading;

using MFTDbHubLib;
using LandaRia;
using JalmeDor;
using WelreRix;
using SPIWPFLib;
using MFTLicenseLib;
using static LandaRia.SPIBase;
using System.Threading.Tasks;
using System.Diagnostics.Eventing.Reader;

namespace MFTDesktop
{
    /// <summary>
    /// Main Window of Application
    /// </summary>
    public partial class MainWindow : Telerik.Windows.Controls.RadRibbonWindow, INotifyPropertyChanged
    {
        #region Tasks

        /// <summary>
        /// Starts schedules for the selected tree node and shows a single alert: either the first
        /// error found or a success notice. It returns with no alert when nothing is selected, when
        /// the node type is not one of the four handled, when a schedule node has no jobs on this
        /// machine, when a root has no schedule, or when the user declines the confirmation.
        /// </summary>
        private async Task StartSchedule()
        {
            // Set before the try so that SPIExit in the finally block always has a value, even if
            // SPIEnter throws.
            int                 RoutineIdx     = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.StartSchedule", EnterExitTraceLevels.All);

                // Stays empty when every request succeeds. Any non-empty value selects the failure
                // alert at the end of the method.
                string  ErrorMessage = "";

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem == null)
                    return;

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.Schedule)
                {
                    // For a schedule node, the jobs come from ComputerJobAssociations filtered to
                    // this machine's name. ScheduleItem supplies only the id and the display name.
                    ScheduleObject           ScheduleItem = (ScheduleObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    List<RuleSet>            RuleSets     = null;

                    using (MFTEntitiesWrapper MFTEWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                    {
                        MftEntities EntitiesContext = MFTEWrapper.MFTEntities;

                        // ToList runs the query inside the using block. The context is disposed
                        // when the block ends, so the results must be materialised before then.
                        // AsNoTracking loads read-only copies.
                        RuleSets = EntityHelper.ExecuteLinqQuery(() => (from RuleSet in EntitiesContext.RuleSets
                                                                        join CW in EntitiesContext.ComputerJobAssociations on RuleSet.RuleSetId equals CW.RuleSetId
                                                                        where CW.ComputerName == Globals.CurMachineName
                                                                        select RuleSet).AsNoTracking().ToList(), "RuleSets");
                    }

                    if (RuleSets.Count == 0)
                        return;

                    // The user is asked only when more than one job qualifies. With exactly one
                    // job, the request is sent without confirmation.
                    if (RuleSets.Count > 1)
                    {
                        bool    CancelRequest = false;
                        // The confirm dialog runs on the dispatcher, and the operation is awaited.
                        // This guarantees CancelRequest has been set before the check below reads
                        // it.
                        await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() => { CancelRequest = !Globals.g_WPFThemes.DisplayConfirm("The schedule '" + ScheduleItem.ObjectName + "' has more than one job assigned.\r\nDo you need to start the schedule on each job? ", this); }));
                        if (CancelRequest)
                            return;
                    }

                    // Jobs are handled in query order. The loop stops at the first failing job, so
                    // later jobs get no request, while earlier jobs may already have been started.
                    foreach (RuleSet RuleSet in RuleSets)
                    {
                        // Each job is started root by root through StartSchedulesForRuleSets. A
                        // null result means every root was sent without error.
                        MELRADEXExceptionData    MessageEx = await StartSchedulesForRuleSets(RuleSet, ScheduleItem.ScheduleId);
                        if (MessageEx != null)
                        {
                            ErrorMessage = string.Format("Error starting Schedule {0} on Job {1}: \r\n{2}", ScheduleItem.ObjectName, RuleSet.RuleSetName, MessageEx.Message);
                            break;
                        }
                    }
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RootPath)
                {
                    RootPathObject RootPath = (RootPathObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // A root whose ScheduleId is Guid.Empty sends nothing and shows no alert.
                    if (RootPath.ScheduleId == Guid.Empty)
                        return;

                    // For a root node, only the root id is non-empty in the request. The group and
                    // job ids are passed as Guid.Empty.
                    MELRADEXExceptionData    MessageEx = await SendStartSchedule(Guid.Empty, Guid.Empty, RootPath.RootPathId);
                    if (MessageEx != null)
                        ErrorMessage = string.Format("Error starting Schedule for root: \r\n{0}", MessageEx.Message);
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.RuleSet)
                {
                    RuleSetObject RuleSetItem = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // For a job node, only the job id is filled in. The group and root ids stay
                    // Guid.Empty.
                    MELRADEXExceptionData MessageEx = await SendStartSchedule(Guid.Empty, RuleSetItem.RuleSetId, Guid.Empty);
                    if (MessageEx != null)
                        ErrorMessage = string.Format("Error starting Schedule(s) for Job {0}: \r\n{1}", RuleSetItem.ObjectName, MessageEx.Message);
                }
                else if (Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType == MFTTreeNode.MFTNodeType.JobGroup)
                {
                    DesktopFolderObject GroupItem = (DesktopFolderObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;
                    // For a group node, only DesktopFolderId is filled in. The job and root ids
                    // stay Guid.Empty.
                    MELRADEXExceptionData MessageEx = await SendStartSchedule(GroupItem.DesktopFolderId, Guid.Empty, Guid.Empty);
                    if (MessageEx != null)
                        ErrorMessage = string.Format("Error starting Schedule(s) for Group {0}: \r\n{1}", GroupItem.ObjectName, MessageEx.Message);
                }
                else
                    return;

                //
                //  If the error message was not blank or failure then display alert.
                //
                if (!string.IsNullOrEmpty(ErrorMessage))
                    Globals.g_WPFThemes.DisplayAlert(ErrorMessage.ToString(), this);
                else
                    Globals.g_WPFThemes.DisplayAlert("A start schedule request has been sent. ", this);
            }
            catch (SPIException e)
            {
                // SPIException messages are shown to the user. Any other exception goes to
                // SPI_AssertErrAttach below with the same message prefix.
                Globals.g_WPFThemes.DisplayAlert("Unable to send start schedule request. " + SPIException.SPI_ExceptionMessage(e), this);
            }
            catch (Exception ex) 
            { 
	            SPI_AssertErrAttach(ex, "Unable to send start schedule request. ", ""); 
            }
            finally
            {
                // Runs on every path, including the early returns inside the try block.
                cSPI.SPIExit(RoutineIdx);
            }
        }


        /// <summary>
        /// Loads the roots of one job that have a schedule and are not flagged Disabled, then sends
        /// a start request for each root in turn. It returns the first ExData the hub reports, or
        /// null when all sends succeed or the job has no such roots. Exceptions are rethrown, so
        /// StartSchedule's catch handles them.
        /// </summary>
        private async Task<MELRADEXExceptionData> StartSchedulesForRuleSets(RuleSet RuleSetEntity, Guid ScheduleId)
        {
            MELRADEXExceptionData    MessageEx = null;
            int                 RoutineIdx = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                List<RootPath>      RootsWithSchedule = null;

                using (MFTEntitiesWrapper MFTEWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
                {
                    MftEntities EntitiesContext = MFTEWrapper.MFTEntities;

                    // A root qualifies when its job id matches, its ScheduleId is not Guid.Empty,
                    // and Flags AND the Disabled bit equals zero. A root with other flag bits set
                    // still qualifies.
                    RootsWithSchedule = EntityHelper.ExecuteLinqQuery<List<RootPath>>(() => EntitiesContext.RootPaths.AsNoTracking()
                                                        .Where(rp => rp.RuleSetId == RuleSetEntity.RuleSetId && rp.ScheduleId != Guid.Empty && (rp.Flags & (int)SPIStdEnumLib.MFTEnums.RootPath_Flags.Disabled) == 0)
                                                        .ToList(), "RootsWithSchedule");
                }

                //
                //  Now send start for each Root that has a schedule for this job.
                //
                foreach (RootPath RP in RootsWithSchedule)
                {
                    // The loop stops at the first root whose reply carries ExData, so the
                    // remaining roots of this job are not sent.
                    MessageEx = await SendStartSchedule(Guid.Empty, Guid.Empty, RP.RootPathId);
                    if (MessageEx != null)
                        break;
                }
            }
            catch (Exception ex)
            { 
	            // Errors here are shown as debug notices and then passed on, so StartSchedule
	            // reports the request as failed.
	            Globals.g_WPFThemes.DebugNotify(ex, this); 
	            throw;
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

            // Null means no root reported an error.
            return MessageEx;
        }


        /// <summary>
        /// Builds one ScheduleStart CommandRequest from the three ids, where Guid.Empty leaves that
        /// target unset. It awaits the hub send and returns Command.ExData. Callers treat a
        /// non-null result as failure and use its Message in their alert.
        /// </summary>
        private async Task<MELRADEXExceptionData> SendStartSchedule(Guid GroupId, Guid RuleSetId, Guid RootPathId)
        {
            int                 RoutineIdx = 0;
            MELRADEXExceptionData    MessageEx = null;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                //
                //  Send the request to the hub to start
                //  the schedule.
                //
                CommandRequest Command = new CommandRequest();
                // A new RequestId is created per call, so each root sent from a loop gets its own
                // id.
                Command.RequestId = Guid.NewGuid();
                Command.CommandText = "";
                Command.CommandType = CommandRequest.CommandTypes.ScheduleStart;
                Command.DBGuid = Globals.g_cMFTDb.DBGuid;
                Command.DesktopFolderId = GroupId;
                Command.JobId = RuleSetId;
                Command.RootPathId = RootPathId;
                // PermissionsGranted is None here. ScanRoots and QueueStateScan pass the node's
                // permissions instead.
                Command.PermissionsGranted = SPIStdEnumLib.SPIEnums.PermissionGrantedFlags.None;
                // The requester's security groups are sent in the encrypted form held in Globals.
                Command.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;

                await Globals.HubComService.StatusSendCommandAsync(Command);

                // ExData is read from the same Command instance after the await, so the result
                // depends on the send updating the object that was passed in.
                MessageEx = Command.ExData;
            }
            catch (Exception ex) 
            { 
	            // Transport exceptions are noted here and passed on, so the caller reports
	            // failure.
	            Globals.g_WPFThemes.DebugNotify(ex, this); 
	            throw;
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }

            return MessageEx;
        }


        /// <summary>
        /// Sends a RescanFiles request for the selected job node and does nothing for any other
        /// node type. The command is built first, then two confirmations follow. Declining the
        /// first cancels everything. Declining the second only leaves out the DoStateCompare flag.
        /// </summary>
        private async Task ScanRoots()
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.ScanRoots", EnterExitTraceLevels.All);

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem == null || Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                    return;

                RuleSetObject RuleSetItem = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;

                CommandRequest Command = new CommandRequest();
                Command.RequestId = Guid.NewGuid();
                Command.CommandText = "";
                Command.CommandType = CommandRequest.CommandTypes.RescanFiles;
                Command.DBGuid = Globals.g_cMFTDb.DBGuid;
                Command.FolderId = 0;
                Command.JobId = RuleSetItem.RuleSetId;
                // Unlike SendStartSchedule, this command carries the selected node's own
                // permissions.
                Command.PermissionsGranted = Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions;
                Command.RelationId = 0;
                Command.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;

                // Declining here returns without sending anything, and the prepared command is
                // discarded.
                if (!Globals.g_WPFThemes.DisplayConfirm("Do you want to force a scan of each root path for this job? This may be very time consuming. ", this))
                    return;

                // A no on this second question still sends the file scan, just without the
                // state-compare flag.
                if (Globals.g_WPFThemes.DisplayConfirm("Do you want to also perform a State Scan to compare files? ", this))
                    Command.Flags |= CommandRequest.CommandFlags.DoStateCompare;

                await Globals.HubComService.StatusSendCommandAsync(Command);

                // A non-null ExData after the send means the hub reported an error. Its message is
                // appended to the failure alert.
                if (Command.ExData != null)
                    Globals.g_WPFThemes.DisplayAlert("Your attempt to send a scan request failed. \r\n" + Command.ExData.Message, this);
                else
                    Globals.g_WPFThemes.DisplayAlert("A folder scan request has been sent to the job. ", this);
            }
            catch (SPIException e)
            {
                Globals.g_WPFThemes.DisplayAlert("Unable to send scan request. " + SPIException.SPI_ExceptionMessage(e), this);
            }
            catch (Exception ex) 
            { 
	            SPI_AssertErrAttach(ex, "Unable to send scan request. ", ""); 
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }


        /// <summary>
        /// Sends a RescanStates request for the selected job node after a single confirmation. It
        /// has the same shape as ScanRoots but sets no flags. Declining the confirmation sends
        /// nothing and shows no alert.
        /// </summary>
        private async Task QueueStateScan()
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.QueueStateScan", EnterExitTraceLevels.All);

                if (Globals.g_MFTDesktopRoots.SelectedTreeItem == null || Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                    return;

                RuleSetObject RuleSetItem = (RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject;

                CommandRequest Command = new CommandRequest();
                Command.RequestId = Guid.NewGuid();
                Command.CommandText = "";
                Command.CommandType = CommandRequest.CommandTypes.RescanStates;
                Command.DBGuid = Globals.g_cMFTDb.DBGuid;
                Command.FolderId = 0;
                Command.JobId = RuleSetItem.RuleSetId;
                Command.PermissionsGranted = Globals.g_MFTDesktopRoots.SelectedTreeItem.Permissions;
                Command.RelationId = 0;
                Command.RequesterGroups = Globals.CurUserSecurityGroupsEncrypted;

                // Both the send and the resulting alert are inside this branch, so a declined
                // confirm ends the method silently.
                if (Globals.g_WPFThemes.DisplayConfirm("Do you want to force a state scan of this Job? This may be very time consuming. ", this))
                {
                    await Globals.HubComService.StatusSendCommandAsync(Command);
                    if (Command.ExData != null)
                        Globals.g_WPFThemes.DisplayAlert("Your attempt to send a State Scan request failed. \r\n" + Command.ExData.Message, this);
                    else
                        Globals.g_WPFThemes.DisplayAlert("A state scan request has been sent to the job. ", this);
                }
            }
            catch (SPIException e)
            {
                // Uses the same alert text as ScanRoots for transport-level SPIException failures.
                Globals.g_WPFThemes.DisplayAlert("Unable to send scan request. " + SPIException.SPI_ExceptionMessage(e), this);
            }
            catch (Exception ex) 
            { 
	            SPI_AssertErrAttach(ex, "Unable to send scan request. ", ""); 
            }
            finally
            {
                cSPI.SPIExit(RoutineIdx);
            }
        }


        #endregion


        #region Busy Control

        /// <summary>
        /// Message to be displayed in the busy indicator
        /// </summary>
        public string BusyTaskMessage
        {
            get { return _BusyTaskMessage; }
            // Setting this property drives the whole busy overlay: the indicator, the window's
            // enabled state, the progress text and the label.
            set
            {
                // An equal value does nothing, so setting the same text again does not re-log or
                // pump messages.
                if (value != _BusyTaskMessage)
                {
                    // When called off the UI thread, the set is re-posted to the dispatcher and
                    // the setter runs again there, repeating the comparison against the field as
                    // it stands at that moment.
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke(new Action(() => { BusyTaskMessage = value; }));
                    else
                    {
                        _BusyTaskMessage = value;

                        if (cSPI.cSPILog.LogIsActive)
                            cSPI.cSPILog.InsertMsg("BusyTaskMessage: " + _BusyTaskMessage, true, true);

                        // Any non-empty text turns the indicator on and disables the window; null
                        // counts as empty. For example, "Loading" gives IsBusy true and IsEnabled
                        // false, and "" reverses both.
                        BusyIndicator.IsBusy = (_BusyTaskMessage ?? string.Empty).Length > 0;
                        this.IsEnabled = !BusyIndicator.IsBusy;
                        // Each new task message clears the progress text, so progress from a
                        // previous task does not linger.
                        BusyProgressMessage = "";

                        WindowPropertyChanged("BusyTaskMessage");

                        lblBusyTaskMessage.Text = _BusyTaskMessage;

                        // Both the WinForms and the WPF message pumps run so the indicator
                        // repaints while the UI thread stays busy with the caller's work.
                        System.Windows.Forms.Application.DoEvents();
                        WPFTheme.DoEvents();
                    }
                }
            }
        }


        /// <summary>
        /// Message to just update the busy indicator
        /// </summary>
        public string BusyProgressMessage
        {
            get { return _BusyProgressMessage; }
            // Changes are ignored until IsSPICommonInitialized is true.
            set
            {
                if (_BusyProgressMessage != value && IsSPICommonInitialized)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        // Empty progress texts are stored but not logged.
                        if ((value ?? string.Empty).Length > 0)
                            cSPI.cSPILog.InsertMsg("BusyProgressMessage=" + value, true, true);
                    }

                    // The field is written on whatever thread calls the setter. Only the change
                    // notification and the message pumps are routed through the dispatcher.
                    _BusyProgressMessage = value;

                    if (Dispatcher.CheckAccess())
                    {
                        WindowPropertyChanged("BusyProgressMessage");
                        System.Windows.Forms.Application.DoEvents();
                        WPFTheme.DoEvents();
                    }
                    else
                        Dispatcher.BeginInvoke(new Action(() => {  WindowPropertyChanged("BusyProgressMessage");
                                                        System.Windows.Forms.Application.DoEvents();
                                                        WPFTheme.DoEvents();
                                                        }));
                }
            }
        }


        /// <summary>
        /// Puts the window into busy mode: it re-posts itself when called off the UI thread, sets
        /// BusyTaskMessage (which also disables the window), and shows the wait cursor.
        /// </summary>
        internal void DesktopBusyStart(string Msg)
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(() => { DesktopBusyStart(Msg); }));
            else
            {
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg("DesktopBusyStart: " + Msg, true, true);

                this.BusyTaskMessage = Msg;
                base.Cursor = Cursors.Wait;

                // Only the backstage or the selected tab is turned off, depending on what is open.
                // DesktopBusyEnd turns the backstage, main control and selected tab back on.
                if (ribbonBar.IsBackstageOpen)
                    ribbonBar.Backstage.IsEnabled = false;
                else
                {
                    // When the backstage is closed, the selected tab and the main control are
                    // disabled instead of the backstage.
                    ribbonBar.SelectedTab.IsEnabled = false;
                    MFTMainControl.IsEnabled = false;
                }
            }
        }


        /// <summary>
        /// Leaves busy mode, optionally showing AlertMsg first; null or "" shows no alert. It
        /// re-enables the backstage, the selected tab and the main control whichever of them
        /// DesktopBusyStart disabled, and skips the tab when none is selected.
        /// </summary>
        internal void DesktopBusyEnd(string AlertMsg = "")
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(() => { DesktopBusyEnd(AlertMsg); }));
            else
            {
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg("DesktopBusyEnd: " + AlertMsg, true, true);

                if ((AlertMsg ?? string.Empty).Length > 0)
                    Globals.g_WPFThemes.DisplayAlert(AlertMsg, null);

                // An empty message through the property clears IsBusy and re-enables the window.
                this.BusyTaskMessage = "";
                // A null cursor lets the window fall back to its default cursor.
                base.Cursor = null;
                ribbonBar.Backstage.IsEnabled = true;
                if (ribbonBar.SelectedTab != null)
                    ribbonBar.SelectedTab.IsEnabled = true;
                MFTMainControl.IsEnabled = true;
            }
        }

        #endregion


        /// <summary>
        /// Read fresh on each access from the local date, so the value changes at midnight on New
        /// Year's Eve.
        /// </summary>
        public int CurrentYear
        {
            get { return DateTime.Today.Year; }
        }

        /// <summary>
        /// Opens a web page through Process.Start, which uses the system's default handler.
        /// Failures are only reported through DebugNotify.
        /// </summary>
        private void btnVideoLink_Click(object sender, RoutedEventArgs e)
        {
            int    RoutineIdx=0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                System.Diagnostics.Process.Start("https://support.bravador.com/mft-videos");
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


        #region Command Controls



        /// <summary>
        /// An async void command handler has no caller that awaits it, so exceptions must be caught
        /// here. ScanRoots already catches most of them itself.
        /// </summary>
        private async void RescanRootsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int    RoutineIdx=0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                await ScanRoots();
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
        /// Same pattern as RescanRootsCommand_Executed, here wrapping QueueStateScan.
        /// </summary>
        private async void StateScanRequest_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int    RoutineIdx=0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow.StateScanRequest_Executed", EnterExitTraceLevels.All);

                await QueueStateScan();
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
        /// Enablement follows CanRescanRootPaths as currently evaluated.
        /// </summary>
        private void RescanRootsCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanRescanRootPaths;
        }


        /// <summary>
        /// Checks whether this desktop may run by comparing each configured hub server name against
        /// the active machines in the license summary. It then shows or hides the main control and
        /// the unlicensed panel, and returns the result. It does work only when
        /// m_DisplayLicenseErrors is set, and clears that flag on entry.
        /// </summary>
        internal bool CheckIfLicensed()
        {
            bool    Licensed = false;
            int     RoutineIdx=0;

            Licensed = false;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                // Once the flag has been cleared, later calls log and return false without
                // checking. The deferred task below sets the flag again so a rerun passes this
                // test.
                if (!m_DisplayLicenseErrors)
                {
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg("License already checked.", true, true);

                    return Licensed;
                }

                m_DisplayLicenseErrors = false;

                //
                //  This is a Desktop instance, so we will be running on client machine.
                //
                List<int>    ServerIdsToValidate = null;
                List<string> HubServerNames      = null;

                using (MFTEntitiesWrapper MFTEWrapper = Globals.g_cMFTDb.CreateMftEntitiesWrapper()) 
                {
                    MftEntities EntitiesContext = MFTEWrapper.MFTEntities;

                    // Hub names are uppercased in the query so they compare equal to the
                    // ToUpperInvariant license machine names used below.
                    HubServerNames = EntityHelper.ExecuteLinqQuery<List<string>>(() => (from ms in EntitiesContext.MftMachineSettings
                                                                                        select ms.HubServerName.ToUpper()).ToList(), "HubServerNames");
                    // Only settings whose HubLastIPOrServer is Server contribute server ids for
                    // validation.
                    ServerIdsToValidate = EntityHelper.ExecuteLinqQuery(() => (from ms in EntitiesContext.MftMachineSettings
                                                                               where ms.HubLastIPOrServer == MftMachineSetting.enumHubLastIPOrServer.Server
                                                                               select ms.ServerId).ToList(), "ServerIdsToValidate");
                }

                // UI is suppressed while the tree root does not exist yet and restored straight
                // after. The finally block also resets it in case VerifyLicense throws.
                cSPI.NoUserInterface = Globals.g_MFTDesktopRoots == null;
                Globals.g_cSyncLicense.VerifyLicense(false, ServerIdsToValidate);
                cSPI.NoUserInterface = false;

                LicensedTo = string.Format("Licensed to: {0}", Globals.g_cSyncLicense.LicensedCompany);

                StringBuilder LicenseAlertMsg = new StringBuilder(4096);

                //
                //  If no machines specified for licensing, then that's always licensed,
                //  because the client is running the code.
                //
                if (HubServerNames.Count == 0)
                    Licensed = true;
                else
                {
                    NorriVik.MELRADEXLicense.MELRADEX_LicenseSummary LicenseSummary = Globals.g_cSyncLicense.cSPILicense.LicenseSummary(ProductIds.SureSyncMFT);

                    // Licensed becomes true when any one hub is licensed, while unlicensed hubs
                    // still add alert lines. For example, with hub A licensed and hub B not, the
                    // result is true and the alert names B.
                    foreach (string HubServerName in HubServerNames)
                    {
                        NorriVik.MELRADEXLicense.MELRADEX_ActiveMachine  LicenseMachine = null;
                        if (LicenseSummary.ActiveMachines != null)
                            LicenseMachine = LicenseSummary.ActiveMachines.Values.Where(m => m.ComputerName.ToUpperInvariant() == HubServerName).FirstOrDefault();

                        // The cached summary is tried first. Only a miss triggers
                        // VerifyLicense(true) and a fresh summary, once per hub that misses.
                        if (LicenseMachine == null || !LicenseMachine.IsLicensed)
                        {
                            //
                            //  Re-check license because it may have changed. This will only verify with the license 
                            //  server if the last time was not more than a day or two ago.
                            //
                            cSPI.NoUserInterface = Globals.g_MFTDesktopRoots == null;
                            Globals.g_cSyncLicense.VerifyLicense(true, ServerIdsToValidate);
                            cSPI.NoUserInterface = false;

                            //
                            //  Now Refesh license summary.
                            //
                            LicenseSummary = Globals.g_cSyncLicense.cSPILicense.LicenseSummary(ProductIds.SureSyncMFT);

                            if (LicenseSummary.ActiveMachines != null)
                                LicenseMachine = LicenseSummary.ActiveMachines.Values.Where(m => m.ComputerName.ToUpperInvariant() == HubServerName).FirstOrDefault();


                            if (LicenseMachine == null || !LicenseMachine.IsLicensed)
                            {
                                if (LicenseAlertMsg.Length > 0)
                                    LicenseAlertMsg.Append(Environment.NewLine);

                                LicenseAlertMsg.AppendFormat("Your MFT Hub machine, {0}, does not have a MFT Server License. ", HubServerName);
                            }
                            else
                            {
                                //
                                //  This is a server machine, so only test for near license expiration if this is from the server.
                                //
                                if (LicenseMachine.Expiration != DBDateZero)
                                {
                                    // Warns when expiry is at most 10 days away, which includes
                                    // dates already past since the difference is then negative. An
                                    // expiry 7.5 days out gives 7.5 <= 10 and adds a warning.
                                    // DBDateZero skips this test.
                                    if ((LicenseMachine.Expiration - DateTime.UtcNow).TotalDays <= 10)
                                    {
                                        if (LicenseAlertMsg.Length > 0)
                                            LicenseAlertMsg.Append(Environment.NewLine);
                                            LicenseAlertMsg.AppendFormat("Your server license for your MFT Hub '{0}' will expire on {1:D}. ", HubServerName, LicenseMachine.Expiration);
                                    }
                                }

                                Licensed = true;
                            }
                        }
                        else
                            Licensed = true;
                    }
                }

                // Any collected alert gets a closing instruction line appended before it is shown
                // or deferred.
                if (LicenseAlertMsg.Length > 0)
                {
                    //
                    //  If we need to post and alert, need to allow the Telerik control, etc. to be created
                    //  first, so put in a task to post later.
                    //
                    LicenseAlertMsg.Append(Environment.NewLine);
                    LicenseAlertMsg.Append("You must import a new license file using the icon on the top right of the ribbon bar. ");

                    // When the tree root has not been created yet, the alert is deferred. A
                    // background task polls every second until the root exists, waits two more
                    // seconds, then reruns this method on the dispatcher, which rebuilds and shows
                    // the message. The task is not awaited.
                    if (Globals.g_MFTDesktopRoots == null)
                    {
                        //
                        //  This will get executed after this task finishes so allow to
                        //  show alerts.
                        //
                        Task.Factory.StartNew(() =>
                        {
                            //
                            //  Wait for this to finish creating, if not already.
                            //
                            while (Globals.g_MFTDesktopRoots == null)
                                Thread.Sleep(1000);

                            //
                            //  Someone is deleting the license file, so need a delay here
                            //  for just a few seconds so the display below can find it.
                            //
                            Thread.Sleep(2000);

                            //
                            //  Now display the alert.
                            //
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Resetting the flag is what lets the rerun get past the gate at
                                // the top of the method.
                                m_DisplayLicenseErrors = true;
                                CheckIfLicensed();
                            }));
                        });
                    }
                    else
                        Globals.g_WPFThemes.DisplayAlert(LicenseAlertMsg.ToString(), null);
                }

                //
                //  Now set the Visibility settings based on whether its licensed.
                //
                if (Licensed)
                {
                    //
                    //  Clear the error text
                    //
                    UnlicensedText.Text = "";

                    //
                    //  Display pages.
                    //
                    MFTMainControl.Visibility = Visibility.Visible;
                    // When licensed, the main control is shown and the unlicensed group is
                    // collapsed.
                    grpUnlicensed.Visibility = Visibility.Collapsed;
                }
                else
                {
                    //
                    //  Hide pages.
                    //
                    MFTMainControl.Visibility = Visibility.Collapsed;
                    // When unlicensed, the main control is hidden and the unlicensed group shows
                    // explanatory text.
                    grpUnlicensed.Visibility = Visibility.Visible;
                    UnlicensedText.Text = "You are not licensed to run SureSync MFT. \r\n" +
                                          "Please visit BravaDor.com for more information on this product and to request a trial license. \r\n\r\n" +
                                          "If you have a license file, use the Licenses button to import your license. ";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only reported through DebugNotify. The method then returns
                // whatever Licensed held when the failure happened, with the visibility settings
                // possibly left unchanged.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.NoUserInterface = false;
                cSPI.SPIExit(RoutineIdx);
            }

            return Licensed;
        }


        #endregion
        /// <summary>
        /// Enablement follows CanStartSchedule.
        /// </summary>
        private void StartSchedule_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanStartSchedule;
        }

        /// <summary>
        /// async void wrapper for StartSchedule, which handles most errors itself. Anything that
        /// escapes is caught here because no caller awaits this handler.
        /// </summary>
        private async void StartSchedule_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int    RoutineIdx=0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                await StartSchedule();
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
        /// Enablement follows CanMoveRuleSet.
        /// </summary>
        private void MoveToFolderNode_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanMoveRuleSet;
        }

        /// <summary>
        /// Acts only when a job node is selected and the tree root exists; otherwise it returns
        /// silently. The move itself is done by RuleSetObject.MoveToNewGroupFolder.
        /// </summary>
        private void MoveToFolderNode_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            int    RoutineIdx=0;

            try
            {
                RoutineIdx = cSPI.SPIEnter("MainWindow." + MethodBase.GetCurrentMethod().Name, EnterExitTraceLevels.All);

                if (Globals.g_MFTDesktopRoots == null || Globals.g_MFTDesktopRoots.SelectedTreeItem == null || Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeType != MFTTreeNode.MFTNodeType.RuleSet)
                    return;

                ((RuleSetObject)Globals.g_MFTDesktopRoots.SelectedTreeItem.NodeObject).MoveToNewGroupFolder();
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
    }
}
