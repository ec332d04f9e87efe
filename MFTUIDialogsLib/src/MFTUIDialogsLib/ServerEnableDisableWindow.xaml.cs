/*
 * Lets the user pick an enable, disable or block-actions request for the server and stores it in
 * Response before closing. The caller sets IsEnabledState and ActionsAreBlocked before the window
 * loads. Win_Loaded reads them once to theme the window and rearrange the buttons. Each button
 * handler then writes one MFTHubRequest request type and calls Close, while Cancel and the title
 * bar close without touching Response. Unlike the rule-set window, it sets no DataContext and
 * changes button properties directly.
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
    /// MFT Enable/Disable Server window:  Used for changing the Enable status of this MFT Server.
    /// </summary>
    /// <remarks>
    /// <para>Provide:</para>
    /// <para> Enable</para>
    /// <para> Disable</para>
    /// <para> Disable Actions</para>
    /// <para> Cancel</para>
    /// </remarks>
    internal partial class ServerEnableDisableWindow : Window
    {
        /// <summary>
        /// Prefix for trace names, joined with each handler's own method name from reflection.
        /// </summary>
        private const string ModuleName = "ServerEnableDisableWindow";

        internal JalmeDor.MFTHubRequest.RequestTypes Response;

        /// <summary>
        /// Read only in Win_Loaded, so changing them after the window has loaded has no effect on
        /// the buttons.
        /// </summary>
        internal bool IsEnabledState;
        internal bool ActionsAreBlocked;

        private bool EventsSubscribed = false;          // Events subscribed?

        private void btnDisable_Click(object eventSender, EventArgs eventArgs)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Set before Close so the value is already in place when Closing runs. If the
                // window is disabled, Closing cancels and the window stays open with Response
                // already set.
                Response = JalmeDor.MFTHubRequest.RequestTypes.DisableServer;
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

                // Only a disabled window refuses to close; otherwise every Close call and the
                // title bar close it.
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

                // There are three cases. Enabled with actions allowed keeps the button layout from
                // XAML. Enabled with actions blocked adds Enable and hides the block-actions
                // button. Disabled hides Disable and shows Enable.
                if (IsEnabledState)
                {
                    if (ActionsAreBlocked)
                    {
                        btnEnable.Visibility = Visibility.Visible; // Allow user to just enable the server
                        // With Enable offered, the Enter key no longer triggers Disable.
                        btnDisable.IsDefault = false;
                        btnDisableActions.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    btnDisable.Visibility = Visibility.Collapsed;
                    btnEnable.Visibility = Visibility.Visible;
                    // The relabelled button still runs btnDisableActions_Click, so choosing it
                    // sends DisableServerActions for a server that is currently disabled.
                    btnDisableActions.Content = @"Enable, but block actions";

                }

                return;
            }
            catch (Exception ex)
            {
                // Load failures are reported here and swallowed. The finally block still calls
                // SPIExit, including after the early return.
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
            // Closes without setting Response, so the caller keeps whatever value it already held,
            // the enum default for a new window.
            Close();
        }

        private void btnDisableActions_Click(object sender, RoutedEventArgs e)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // The same request type is sent whether the button reads as a block-actions choice
                // or, for a disabled server, as enabling with actions blocked.
                Response = MFTHubRequest.RequestTypes.DisableServerActions;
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
        private void btnEnable_Click(object sender, RoutedEventArgs e)
        {
            int hTrace = 0;

            try
            {
                hTrace = cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                Response = MFTHubRequest.RequestTypes.EnableServer;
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
        public ServerEnableDisableWindow()
        {
            // InitializeComponent must run first, because it creates the buttons that
            // SubscribeToEvents attaches handlers to.
            InitializeComponent();

            SubscribeToEvents();

        }

        private void SubscribeToEvents()
        {
            // Repeated calls return here, so no click handler is attached twice and no Close runs
            // twice per click.
            if (EventsSubscribed == true)
                return;
            EventsSubscribed = true;

            btnDisable.Click += new RoutedEventHandler(this.btnDisable_Click);
            this.Closing += new CancelEventHandler(this.SPICancelJob_Closing);
            this.Loaded += new RoutedEventHandler(this.Win_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(this.SPICancelJob_SizeChanged);
            btnCancel.Click += new RoutedEventHandler(this.btnCancel_Click);
            btnDisableActions.Click += new RoutedEventHandler(this.btnDisableActions_Click);
            btnEnable.Click += new RoutedEventHandler(this.btnEnable_Click);
        }
    }
}
