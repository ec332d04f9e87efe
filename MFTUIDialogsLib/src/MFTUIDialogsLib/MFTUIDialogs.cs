/*
 * Shows modal WPF dialogs that enable or disable a root path, a rule set or a server, and turns
 * the user's choice into an MFTHubRequest.RequestTypes value for the caller. The constructor must
 * run first. It stores the host's SPIBase in the shared SPIBaseSource.cSPI and the theme in the
 * static g_WPFThemes, and both this class and the dialog windows read them. Each Display method
 * traces entry and exit through cSPI, sets the window's state fields and blocks on ShowDialog. It
 * then returns the response the window recorded when a button was clicked. An exception is shown
 * through the theme's DebugNotify and becomes RequestTypes.None, the same value a cancelled dialog
 * gives.
 */
using System;
using System.Linq;

using JalmeDor;
using LandaRia;
using SPIStdEnumLib;
using SPIWPFLib;

namespace MFTUIDialogsLib
{
    /// <summary>
    /// Class <c>MFTUIDialogs</c> 
    ///     Constructor: <c>MFTUIDialogs</c>
    ///   DLL with reusable dialog logic used for forms that will be reused in
    ///   different programs.  Separating this dialog from the source code in the app
    ///   guarantees version consistency across applications with identical dialog logic.
    /// </summary>
    public class MFTUIDialogs
    {
        //<@SST><@114><Note>Program name is stored in readable source code</Note></@SST><@114>
        private string ModuleName = "MFTUIDialogs";


        //<@SST><@114><Note>Global use of theme, defined within MFTUIDialogs class</Note></@SST><@114>
        internal static WPFTheme g_WPFThemes;

        //<@SST><@114>
        //<@Parm Name="clsSPI">SPIBase singleton obtained from the host program, is saved in local SPIBaseSource.</@Parm>
        //<@Parm Name="cWPFThemes">WPFTheme object obtained from the host program, is saved in local g_WPFThemes.</@Parm>
        //</@SST><@114>
        public MFTUIDialogs(SPIBase clsSPI, WPFTheme cWPFThemes)
        {
            // The cSPI setter keeps the first non-null instance, so a different SPIBase passed
            // later is logged and ignored, and every MFTUIDialogs shares the first host's
            // instance.
            SPIBaseSource.cSPI = clsSPI;
            // This field is static, so the theme from the most recently constructed instance is
            // the one every dialog window uses.
            g_WPFThemes = cWPFThemes;
        }

        public MFTHubRequest.RequestTypes DisplayRootPathEnableDisableDialog(bool IsEnabled, bool ActionsAreBlocked,
            System.Windows.Window ParentWindow)
        {
            // Starts at 0 so the finally block can still call SPIExit if SPIEnter throws;
            // otherwise the depth SPIEnter returns pairs the exit with its entry.
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayRootPathEnableDisableDialog", SPIBase.EnterExitTraceLevels.Calldown);

                var mb = new RootPathEnableDisableWindow();
                // Owning the dialog keeps it tied to the parent window, and the icon is copied
                // only when a parent exists.
                mb.Owner = ParentWindow;
                if (ParentWindow != null)
                {
                    mb.Icon = ParentWindow.Icon;
                }

                // These must be set before ShowDialog, because the window reads them in its Loaded
                // handler to choose which buttons to show.
                mb.IsEnabledState = IsEnabled;
                mb.ActionsAreBlocked = ActionsAreBlocked;

                mb.ShowDialog();

                // DialogResponse starts as None, so closing through Cancel or the title bar
                // returns None.
                return mb.DialogResponse;
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, ParentWindow);
                return MFTHubRequest.RequestTypes.None;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

        public MFTHubRequest.RequestTypes DisplayRuleSetEnableDisableDialog(bool UsesLocking, SPIEnums.SyncObjectTypes ObjectType, 
            SPIEnums.JobObjectStatus ObjectStatus, ref bool PreserveLocks, string JobName,
            int NumSteps, int CurStep, System.Windows.Window ParentWindow)
        {
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayRuleSetEnableDisableDialog", SPIBase.EnterExitTraceLevels.Calldown);

                var mb = new RuleSetEnableDisableWindow();
                mb.Owner = ParentWindow;
                if (ParentWindow != null)
                {
                    mb.Icon = ParentWindow.Icon;
                }

                string Disp = "";
                // StatusIconInfo returns the icon name and fills Disp through the ref argument
                // with the status text, which becomes the first line of the description above the
                // job name.
                mb.StatusIconName = SPIEnums.StatusIconInfo(ObjectType, ObjectStatus, true, false, false, ref Disp);
                mb.StatusDescription = Disp + Environment.NewLine + JobName;

                // The step counter appears only for multi-step jobs: NumSteps 3 and CurStep 2 add
                // " (2 of 3)", and the n0 format adds group separators, as in 1,200.
                if (NumSteps > 1)
                {
                    mb.StatusDescription += $" ({CurStep:n0} of {NumSteps:n0})";
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"ObjectType={ObjectType}, ObjectStatus={ObjectStatus}, UsesLocking={UsesLocking}, StatusIconName={mb.StatusIconName}" + Environment.NewLine + mb.StatusDescription, true, true);
                }

                // Each status changes which buttons the window shows, and statuses not listed keep
                // the window's default layout. UsesLocking only matters for Enabled, Waiting and
                // Ready, where it reveals the Preserve Locks option.
                switch (ObjectStatus)
                {
                    case SPIEnums.JobObjectStatus.Enabled:
                    case SPIEnums.JobObjectStatus.Waiting:
                    case SPIEnums.JobObjectStatus.Ready:
                        if (UsesLocking)
                        {
                            mb.PreserveLocksVisibility = System.Windows.Visibility.Visible;
                        }
                        break;

                    // With actions blocked, Enable is offered, Disable stops being the default
                    // button and the block-actions choice is hidden.
                    case SPIEnums.JobObjectStatus.ActionsAreBlocked:
                        mb.EnableVisibility = System.Windows.Visibility.Visible;
                        mb.btnDisable.IsDefault = false;
                        mb.DisableActionsVisibility = System.Windows.Visibility.Collapsed;
                        break;

                    case SPIEnums.JobObjectStatus.Disabled:
                        mb.DisableVisibility = System.Windows.Visibility.Collapsed;
                        mb.EnableVisibility = System.Windows.Visibility.Visible;
                        mb.btnDisableActions.Content = "Enable, but block actions";
                        break;

                    case SPIEnums.JobObjectStatus.Holding:
                        mb.ScheduleStartVisibility = System.Windows.Visibility.Visible;
                        mb.ScheduleHoldVisibility = System.Windows.Visibility.Visible;
                        mb.btnScheduleHold.Content = "Hold the Schedule";
                        break;

                    case SPIEnums.JobObjectStatus.Held:
                        mb.ScheduleStartVisibility = System.Windows.Visibility.Visible;
                        break;

                    case SPIEnums.JobObjectStatus.Starting:
                        mb.ScheduleHoldVisibility = System.Windows.Visibility.Visible;
                        mb.ScheduleSkipStepVisibility = System.Windows.Visibility.Visible;
                        break;

                    case SPIEnums.JobObjectStatus.Waitwarning:
                        mb.ScheduleHoldVisibility = System.Windows.Visibility.Visible;
                        break;
                }

                mb.ShowDialog();

                // Read after the dialog closes, whichever button was pressed; a null checkbox
                // state converts to false.
                PreserveLocks = System.Convert.ToBoolean(mb.chkPreserveLocks.IsChecked);

                return mb.Response;
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, ParentWindow);
                return MFTHubRequest.RequestTypes.None;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

        public MFTHubRequest.RequestTypes DisplayServerEnableDisableDialog(bool IsEnabled, bool ActionsAreBlocked,
            System.Windows.Window ParentWindow)
        {
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayServerEnableDisableDialog", SPIBase.EnterExitTraceLevels.Calldown);

                // This window is given no owner or icon, so ParentWindow is used only when
                // reporting an exception.
                var mb = new ServerEnableDisableWindow();

                mb.IsEnabledState = IsEnabled;
                mb.ActionsAreBlocked = ActionsAreBlocked;

                mb.ShowDialog();

                return mb.Response;
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, ParentWindow);
                return MFTHubRequest.RequestTypes.None;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }
    }
}
