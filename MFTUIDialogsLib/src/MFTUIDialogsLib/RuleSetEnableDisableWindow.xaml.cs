/*
 * Lets the user pick one request for a job, such as enable, disable, disable actions, or a
 * schedule hold, start or skip step, and stores the chosen MFTHubRequest request type in Response
 * before closing. The caller sets the status text, icon name and visibility properties first.
 * Win_Loaded then themes the window and makes the window its own DataContext. Each button handler
 * writes one request type and calls Close, while Cancel closes without writing it. Every traced
 * handler calls SPIEnter in its try block and SPIExit in finally, so each entry is matched by an
 * exit even when the body throws.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

using static MFTUIDialogsLib.MFTUIDialogs;
using LandaRia;
using SPIWPFLib;
using static SPIBaseSource;
using JalmeDor;

namespace MFTUIDialogsLib
{
    /// <summary>
    /// MFT Enable/Disable window:  Used for changing the Enable status of Actions, Sequences, and Groups. 
    /// </summary>
    /// <remarks>
    /// <para>Provide:</para>
    /// <para> Enable</para>
    /// <para> Disable</para>
    /// <para> Disable Actions</para>
    /// <para> Cancel</para>
    /// </remarks>
    public partial class RuleSetEnableDisableWindow : Window
    {
        /// <summary>
        /// Prefix for trace names: each handler appends its own method name taken by reflection,
        /// giving for example RuleSetEnableDisableWindow.btnEnable_Click.
        /// </summary>
        private const string ModuleName = "RuleSetEnableDisableWindow";

        internal string StatusIconName { get; set; }
        public string StatusDescription { get; set; }
        /// <summary>
        /// Returns null when StatusIconName is null or empty, otherwise the application-level
        /// resource under that key. A resource of another type makes the cast throw
        /// InvalidCastException. The value is looked up again on every read and raises no change
        /// notification.
        /// </summary>
        public Viewbox StatusImage
        {
            get
            {
                if ((StatusIconName ?? string.Empty).Length == 0)   // icon name specified?
                    return null;
                return (Viewbox)Application.Current.Resources[StatusIconName]; // yes:  Find the icon
            }
        }

        /// <summary>
        /// These flags are plain auto-properties with no change notification, so they must be set
        /// before the window loads and binds to itself; later changes do not reach the view.
        /// Disable and DisableActions have no initializer and so start as Visible, the enum's zero
        /// value, while the others start Collapsed.
        /// </summary>
        public Visibility EnableVisibility { get; set; } = Visibility.Collapsed;
        public Visibility DisableVisibility { get; set; }
        public Visibility DisableActionsVisibility { get; set; }
        public Visibility ScheduleStartVisibility { get; set; } = Visibility.Collapsed;
        public Visibility ScheduleSkipStepVisibility { get; set; } = Visibility.Collapsed;
        public Visibility ScheduleHoldVisibility { get; set; } = Visibility.Collapsed;
        public Visibility PreserveLocksVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Cancel and the title bar close box leave this untouched, so a caller sees the enum's
        /// default value unless a button set it.
        /// </summary>
        internal JalmeDor.MFTHubRequest.RequestTypes Response;

        /// <summary>
        /// Guards SubscribeToEvents so a second call cannot attach each handler twice, which would
        /// run every click handler, and its Close, twice.
        /// </summary>
        private bool EventsSubscribed = false;          // Events subscribed?

        private void btnDisable_Click(object eventSender, EventArgs eventArgs)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Response is written before Close so it is already set when the Closing handler
                // runs. If Closing cancels because the window is disabled, the value stays set
                // while the window stays open.
                Response = JalmeDor.MFTHubRequest.RequestTypes.DisableRuleSet;
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }

        private void SPICancelJob_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prevent from being closed when disabled -- otherwise, it can get in a situation where it is
            // locked up because it is disabled, and the the app needs to be restarted to enable it again.
            int hTrace = 0;
            try
            {
                hTrace = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // This only cancels: an enabled window closes normally from any button, Cancel or
                // the title bar.
                if (this.IsEnabled == false)
                    e.Cancel = true;
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }

        }

        private void Win_Loaded(object sender, RoutedEventArgs e)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                g_WPFThemes.SetWindowToTheme(this);
                g_WPFThemes.SetPanelToTheme(panelPage);

                // Binding the window to itself lets the view read StatusDescription, StatusImage
                // and the visibility properties. Because this happens at load, the caller's values
                // must already be in place.
                this.DataContext = this;

                // The return inside try still runs the finally block, so SPIExit is called.
                return;
            }
            catch (Exception ex)
            {
                // Load failures go to SPI_AssertErrAttach, not DebugNotify as in the click
                // handlers. The exception is swallowed and the window stays open.
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }

        private void SPICancelJob_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WPFScreen.FitOntoScreen(this, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without tracing or setting Response, so the caller sees whatever value
            // Response already had.
            Close();
        }

        private void btnDisableActions_Click(object sender, RoutedEventArgs e)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                Response = JalmeDor.MFTHubRequest.RequestTypes.DisableActions;
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }
        private void btnEnable_Click(object sender, RoutedEventArgs e)          // Enable
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                Response = MFTHubRequest.RequestTypes.EnableRuleSet;
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }
        private void btnScheduleHold_Click(object sender, RoutedEventArgs e)    // Hold
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Each schedule button follows the same pattern: set one request type, then Close.
                Response = MFTHubRequest.RequestTypes.ScheduleHold;       // Hold a schedule
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }

        private void btnScheduleStart_Click(object sender, RoutedEventArgs e)  // Start
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                Response = MFTHubRequest.RequestTypes.ScheduleStart;       // Unhalt a schedule
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }

        private void btnScheduleSkipStep_Click(object sender, RoutedEventArgs e)   // Skip step
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                Response = MFTHubRequest.RequestTypes.ScheduleSkipStep;      // Skip a schedule step
                Close();
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(hTrace);
            }
        }
        /// <summary>
        /// Shows the enable/disable choices for a job in ObjectStatus over this window's Owner and
        /// returns the request chosen (None when cancelled); PreserveLocks returns the locks choice.
        /// The dialog logic is MFTUIDialogs.DisplayRuleSetEnableDisableDialog's. This window, never
        /// shown, is closed on return, so it does not keep the program running.
        /// </summary>
        public MFTHubRequest.RequestTypes DisplayEnableDisableDialog(bool UsesLocking, SPIStdEnumLib.SPIEnums.SyncObjectTypes ObjectType,
            SPIStdEnumLib.SPIEnums.JobObjectStatus ObjectStatus, ref bool PreserveLocks, string JobName, int NumSteps, int CurStep,
            System.Windows.Media.ImageSource WindowIcon)
        {
            try
            {
                // A new MFTUIDialogs built from the shared cSPI and g_WPFThemes does the work,
                // parented to this window's Owner. PreserveLocks is passed by ref so the dialog's
                // choice flows back to this method's caller.
                return new MFTUIDialogs(cSPI, g_WPFThemes).DisplayRuleSetEnableDisableDialog(UsesLocking, ObjectType, ObjectStatus,
                    ref PreserveLocks, JobName, NumSteps, CurStep, Owner);
            }
            finally
            {
                // Because Close is in finally, this window is closed even when the dialog throws.
                // The Closing handler still cancels the close if IsEnabled is false.
                Close();
            }
        }

        public RuleSetEnableDisableWindow()
        {
            // InitializeComponent must run first: it creates the named buttons that
            // SubscribeToEvents attaches handlers to, and a button field would be null before it.
            InitializeComponent();

            SubscribeToEvents();

        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed == true)
                return;
            EventsSubscribed = true;

            // Each button's Click sets one request type. The window-level Closing, Loaded and
            // SizeChanged events carry the lock-out guard, theming and screen fitting.
            btnDisable.Click += new RoutedEventHandler(this.btnDisable_Click);
            this.Closing += new CancelEventHandler(this.SPICancelJob_Closing);
            this.Loaded += new RoutedEventHandler(this.Win_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(this.SPICancelJob_SizeChanged);
            btnCancel.Click += new RoutedEventHandler(this.btnCancel_Click);
            btnDisableActions.Click += new RoutedEventHandler(this.btnDisableActions_Click);
            btnEnable.Click += new RoutedEventHandler(this.btnEnable_Click);
            btnScheduleHold.Click += new RoutedEventHandler(this.btnScheduleHold_Click);
            btnScheduleStart.Click += new RoutedEventHandler(this.btnScheduleStart_Click);
            btnScheduleSkipStep.Click += new RoutedEventHandler(this.btnScheduleSkipStep_Click);
        }
    }
}
