/*
 * A modal window that offers to disable a root path, disable it but block its actions, or enable
 * it, and records the choice in DialogResponse for MFTUIDialogs.DisplayRootPathEnableDisableDialog
 * to return. The caller sets IsEnabledState and ActionsAreBlocked before showing it, and the
 * Loaded handler reads them to pick the visible buttons and applies the shared theme. Each action
 * button sets DialogResponse and then closes the window, which ends ShowDialog. Cancel closes
 * without setting it, so the response stays None.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using JalmeDor;
using SPIWPFLib;
using LandaRia;

namespace MFTUIDialogsLib
{
	/// <summary>
	/// Interaction logic for RootPathEnableDisableWindow.xaml
	/// </summary>
	internal partial class RootPathEnableDisableWindow : Window
    {
        private const string ModuleName = "RootPathEnableDisableWindow";
        /// <summary>
        /// Stays None unless an action button is clicked, so Cancel or closing the window reports
        /// no request.
        /// </summary>
        internal MFTHubRequest.RequestTypes DialogResponse = MFTHubRequest.RequestTypes.None;
        /// <summary>
        /// Both flags are read only once, in Win_Loaded, so changing them after the window has
        /// loaded does not update the buttons.
        /// </summary>
        internal bool IsEnabledState;
        internal bool ActionsAreBlocked;
        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached only once; a second attach would
        /// make every click run its handler twice.
        /// </summary>
        private bool EventsSubscribed = false;


		private void btnDisable_Click(object eventSender, System.EventArgs eventArgs)
		{
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Calldown);

				// The response is set before Close because the caller reads it as soon as
				// ShowDialog returns.
				DialogResponse = MFTHubRequest.RequestTypes.DisableRootPath;
                Close();
            }
            catch (Exception ex)
            {
                MFTUIDialogs.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

		private void SPICancelJob_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SPICancelJob_Closing", SPIBase.EnterExitTraceLevels.Calldown);

                // Refuses to close while the window itself is disabled; this checks the WPF
                // IsEnabled property, not IsEnabledState.
                if (this.IsEnabled == false)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                MFTUIDialogs.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

		private void Win_Loaded(object sender, RoutedEventArgs e)
        {
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Win_Loaded", SPIBase.EnterExitTraceLevels.Calldown);

                MFTUIDialogs.g_WPFThemes.SetWindowToTheme(this);
                MFTUIDialogs.g_WPFThemes.SetPanelToTheme(this.panelPage);

                // There are three layouts. A disabled path shows Enable instead of Disable and
                // relabels the block button as an enable-but-block choice. An enabled path with
                // blocked actions adds Enable and hides block actions, and an enabled, unblocked
                // path keeps the layout as loaded.
                if (this.IsEnabledState == false)
                {
                    this.btnDisable.Visibility = Visibility.Collapsed;

                    this.btnEnable.Visibility = Visibility.Visible;

                    this.btnDisableActions.Content = "Enable, but block actions";
                }
                else if (this.ActionsAreBlocked == true)
                {
                    // THE ROOT PATH IS ENABLED, BUT ALL JOBS ARE BLOCKED
                    // WE DON'T ALLOW DISABLE, BUT WE DO ALLOW ENABLE TO ENABLE ALL OF THEM
                    this.btnEnable.Visibility = Visibility.Visible;

                    // Clearing IsDefault stops the Enter key from choosing Disable in this state.
                    this.btnDisable.IsDefault = false;
                    this.btnDisableActions.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Errors while loading are recorded through SPI_AssertErrAttach instead of being
                // shown with DebugNotify.
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

		private void SPICancelJob_SizeChanged(object sender, SizeChangedEventArgs e)
		{
            WPFScreen.FitOntoScreen(this, e);
        }

		private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

		private void btnDisableActions_Click(object sender, RoutedEventArgs e)
		{
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Calldown);

                // Closing right after recording the choice ends the modal dialog with
                // DisableRootPathBlockActions as its result.
                DialogResponse = MFTHubRequest.RequestTypes.DisableRootPathBlockActions;

                this.Close();
            }
            catch (Exception ex)
            {
                MFTUIDialogs.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

		private void btnEnable_Click(object sender, RoutedEventArgs e)
        {
            int FCallDepth = 0;
            try
            {
                FCallDepth = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, SPIBase.EnterExitTraceLevels.Calldown);

                this.DialogResponse = MFTHubRequest.RequestTypes.EnableRootPath;

                this.Close();
            }
            catch (Exception ex)
            {
                MFTUIDialogs.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(FCallDepth);
            }
        }

        public RootPathEnableDisableWindow()
        {
            // InitializeComponent must run first so the named buttons exist before their Click
            // handlers are attached.
            InitializeComponent();
	    	SubscribeToEvents();
		}

		private void SubscribeToEvents()
		{
			if (EventsSubscribed == true)
			{
				return;
			}
			EventsSubscribed = true;
			this.btnDisable.Click += new System.Windows.RoutedEventHandler(this.btnDisable_Click);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SPICancelJob_Closing);
			this.Loaded += new System.Windows.RoutedEventHandler(this.Win_Loaded);
			this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.SPICancelJob_SizeChanged);
			this.btnCancel.Click += new System.Windows.RoutedEventHandler(this.btnCancel_Click);
			this.btnDisableActions.Click += new System.Windows.RoutedEventHandler(this.btnDisableActions_Click);
			this.btnEnable.Click += new System.Windows.RoutedEventHandler(this.btnEnable_Click);
		}
    }
}
