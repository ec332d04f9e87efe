/*
 * Hosts a wizard dialog whose pages come from the given object's RunWizard, driven through one
 * shared WizardNavigation. On first load it asks for the initial page. Back, Next, Cancel and
 * closing the window each set NextOperation and call RunWizard again, then use HasNext,
 * HasPrevious and HasErrors to swap the page and set the buttons. Next runs its step on a worker
 * thread and hands the result to SetNewContent on the UI thread. The dialog ends with true after
 * an error-free Finish and with false after a cancel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static SPIBaseSource;
using SPIWPFLib;

namespace MFTDesktop
{
    public partial class WizardWindow : Window
    {
        const string ModuleName = "WizardWindow";

        bool m_ControlLoaded = false;
        /// <summary>
        /// The constructor copies the caller's reference, so the caller sees what RunWizard writes
        /// to this object's properties. If RunWizard replaces the reference through its ref
        /// parameter, only this field changes.
        /// </summary>
        WizardNavigation m_WizNav = null;
        MFTObject m_MFTObject = null;

        /// <summary>
        /// With no OwnedBy, the main window becomes the owner.
        /// </summary>
        public WizardWindow(ref WizardNavigation WizNav, MFTObject MFTObject, Window OwnedBy = null)
        {
            InitializeComponent();

            m_WizNav = WizNav;
            m_MFTObject = MFTObject;
            this.DataContext = m_MFTObject;
            this.Owner = OwnedBy;
            if (OwnedBy == null)
            {
                this.Owner = Globals.g_MainWindow;
            }

            SubscribeToEvents();
        }

        #region "Event Subscriptions"
        bool EventsSubscribed = false;
		
        void SubscribeToEvents()
        {
            // The guard keeps handlers from being attached twice, which would make every click run
            // twice.
            if (EventsSubscribed) return;
            EventsSubscribed = true;

            this.Loaded += WizardWindow_Loaded;
            btnBack.Click += btnBack_Click;
            btnCancel.Click += btnCancel_Click;
            btnNext.Click += btnNext_Click;
            this.SizeChanged += WizardWindow_SizeChanged;
            this.Closing += WizardWindow_Closing;
        }

        private void WizardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)  // Only run once on load
                {
                    //Now that we're loaded apply the theme
                    Globals.g_WPFThemes.SetWindowToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(panelBusy);

                    m_ControlLoaded = true;

                    // This first RunWizard call uses whatever NextOperation the caller left in the
                    // navigation object. The page binds to the object's BindingObject unless the
                    // override below replaces it.
                    PropTabItem ContentTabItem = m_MFTObject.RunWizard(ref m_WizNav);
                    InnerContent.Content = ContentTabItem.TabContent;
                    InnerContent.DataContext = m_MFTObject.BindingObject;

                    // With a next page, Next is enabled and any DataContextOverride becomes the
                    // source for both the page and the busy indicator. Without one, the override
                    // is ignored and the button is relabeled "Finish" plus the object's type name.
                    if (m_WizNav != null)
                    {
                        if (m_WizNav.HasNext)
                        {
                            btnNext.IsEnabled = true;

                            if (m_WizNav.DataContextOverride != null)
                            {
                                InnerContent.DataContext = m_WizNav.DataContextOverride;
                                BusyIndicator.DataContext = m_WizNav.DataContextOverride;
                            }
                        }
                        else
                        { btnNext.Content = "Finish " + m_MFTObject.ObjectTypeName; }
                    }

                    // Asks the main control to connect to the hub status service when a connector
                    // exists but reports no connection; a null connector skips this.
                    if (Globals.HubConnector != null && !Globals.HubConnector.HubConnected)
                    {
                        Globals.g_MainWindow.MFTMainControl.ConnectToHubStatusService();
                    }

                    if (ContentTabItem.InitialFocus != null)
                    { // Attempt to set where keyboad focus shoud initial go
                        this.Dispatcher.BeginInvoke(new Action(() =>
                            {   // Need to run focus in async to let the UI fully load first.
                                Keyboard.Focus(ContentTabItem.InitialFocus);
                            }));
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// The override context's topic takes precedence over the object's, so pages bound to the
        /// override show their own help.
        /// </summary>
        void Help_Click(object sender, ExecutedRoutedEventArgs e)
        {
            int SpiEnter = 0;
            string Topic = "1";
            try
            {
                SpiEnter = cSPI.SPIEnter("WizardWindow.HelpRequested");

                if (m_WizNav.DataContextOverride != null)
                {
                    Topic = m_WizNav.DataContextOverride.WizardHelpTopicId;
                }
                else
                {
                    Topic = m_MFTObject.WizardHelpTopicId;
                }

                Globals.DisplayHelpTopic(Topic);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }
        
        /// <summary>
        /// Mirrors the busy text into the indicator: non-empty text turns it on and empty text
        /// turns it off. The IsBusy checks skip redundant sets, and errors here are swallowed
        /// without notice.
        /// </summary>
        private void BusyMessage_Updated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(tbBusy.Text) && BusyIndicator.IsBusy == false)
                { 
                    BusyIndicator.IsBusy = true;
                }
                else if (string.IsNullOrEmpty(tbBusy.Text) && BusyIndicator.IsBusy == true) 
                {
                    BusyIndicator.IsBusy = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Back runs RunWizard synchronously on the UI thread, unlike Next. The Next label returns
        /// to "Next &gt;" because moving back leaves the final page. Next is then enabled only when
        /// HasNext is true, and Back is disabled once HasPrevious is false.
        /// </summary>
        private void btnBack_Click(object Sender, RoutedEventArgs e)
        {
            int SpiEnter = cSPI.SPIEnter("WizardWindow.btnBack_Click");
            try
            {
                btnNext.Content = "Next >";
                m_WizNav.NextOperation = WizardNavigation.Direction.GoToPrevious;

                PropTabItem PropTab = m_MFTObject.RunWizard(ref m_WizNav);
                InnerContent.Content = PropTab.TabContent;
                if (!m_WizNav.HasPrevious)
                {
                    btnBack.IsEnabled = false;
                }
                else
                {
                    btnBack.IsEnabled = true;
                }

                if (m_WizNav.HasNext)
                { btnNext.IsEnabled = true; }
                else
                { btnNext.IsEnabled = false; }

                if (PropTab.InitialFocus != null)
                { // Attempt to set where keyboad focus should initial go
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {   // Need to run focus in async to let the UI fully load first.
                            Keyboard.Focus(PropTab.InitialFocus);
                        }));
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }

        /// <summary>
        /// Setting DialogResult closes the window, and the Closing handler then sees a non-null
        /// result and skips a second cancel step. With no DataContext, nothing is cancelled and the
        /// window stays open.
        /// </summary>
        private void btnCancel_Click(object Sender, RoutedEventArgs e)
        {
            int SpiEnter = cSPI.SPIEnter("WizardWindow.btnCancel_Click");
            try
            {
                if (this.DataContext == null)
                    return;

                m_WizNav.NextOperation = WizardNavigation.Direction.Cancel;
                PropTabItem PropTab = m_MFTObject.RunWizard(ref m_WizNav);

                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }

        private void btnNext_Click(object Sender, RoutedEventArgs e)
        {
            int SpiEnter = cSPI.SPIEnter("WizardWindow.btnNext_Click");
            try
            {
                // Moving focus onto the button first makes an edited text box lose focus, so
                // bindings that update on lost focus write their values before the step reads
                // them.
                btnNext.Focus();
                // On the last page Next means Finish, which lets SetNewContent close the dialog.
                if (m_WizNav.HasNext)
                { m_WizNav.NextOperation = WizardNavigation.Direction.GoToNext; }
                else
                { m_WizNav.NextOperation = WizardNavigation.Direction.Finish; }

                Action action = () => 
                { 
                    PropTabItem NewContent = null;
                    bool Failed = false;
                    try
                    {
                        NewContent = m_MFTObject.RunWizard(ref m_WizNav); 
                    }
                    catch (Exception ex)
                    {
                        Failed = true;
                        Globals.g_WPFThemes.DebugNotify(ex, this);
                    }
                    finally
                    {
                        // Always returns to the UI thread, even after an exception, so Next is
                        // enabled again; after an exception the current page stays.
                        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { if (Failed) { btnNext.IsEnabled = true; } else { SetNewContent(NewContent); } }));  // Back on the UI thread.
                    }
                } ; 
                // RunWizard runs off the UI thread so the busy indicator can update during long
                // steps; the window stays responsive, and Next is disabled until the step returns.
                btnNext.IsEnabled = false;
                Task.Factory.StartNew(action);
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }

        /// <summary>
        /// Runs on the UI thread after each Next step and re-enables Next first. The page is
        /// swapped only when the step reports no errors, so an invalid page stays on screen, and a
        /// null page clears the content. An error-free Finish closes the dialog with true and
        /// returns before Back is updated. Otherwise a step with no next page relabels Next as
        /// "Finish" plus the object's type name.
        /// </summary>
        private void SetNewContent(PropTabItem NewContent)
        {
            try
            {
                btnNext.IsEnabled = true;
                if (!m_WizNav.HasErrors)
                {
                    if (NewContent == null)
                    {
                        InnerContent.Content = null;
                    }
                    else
                    {
                        InnerContent.Content = NewContent.TabContent;

                        if (NewContent.InitialFocus != null)
                        {   // Attempt to set where keyboad focus should initial go
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {   // Need to run focus in async to let the UI fully load first.
                                Keyboard.Focus(NewContent.InitialFocus);
                            }));
                        }
                    }
                }

                if (m_WizNav.NextOperation == WizardNavigation.Direction.Finish && m_WizNav.HasErrors == false)
                {   // Close the Dialog
                    DialogResult = true;
                    return;
                }else if (!m_WizNav.HasNext)  
                { btnNext.Content = "Finish " + m_MFTObject.ObjectTypeName; }

                // Back follows HasPrevious after every step, so it is disabled on the first page.
                if (m_WizNav.HasPrevious)
                { btnBack.IsEnabled = true; }
                else
                { btnBack.IsEnabled = false; }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        void WizardWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-size the form to fit the current layout
            WPFScreen.FitOntoScreen(this, e);
        }

        /// <summary>
        /// Handles closing by the window's close button: while no result is set, the object gets a
        /// Cancel step before the dialog ends with false.
        /// </summary>
        void WizardWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int SpiEnter = cSPI.SPIEnter("WizardWindow.WizardWindow_Closing");
            try
            {
                // Closing after Finish or Cancel has set the result must not run the cancel step.
                if (this.DialogResult != null)
                    return;

                // With no DataContext there is no object to cancel, so the window closes without a
                // cancel step.
                if (this.DataContext == null)
                    return;

                m_WizNav.NextOperation = WizardNavigation.Direction.Cancel;
                PropTabItem PropTab = m_MFTObject.RunWizard(ref m_WizNav);

                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cSPI.SPIExit(SpiEnter);
            }
        }
        #endregion

    }
}
