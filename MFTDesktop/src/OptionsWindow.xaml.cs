/*
 * Hosts the global options control in a window: on load it takes the main window's icon and theme,
 * binds the control to the main window's GlobalOptionsObj and fits itself onto the screen,
 * refitting on each resize. On closing it asks before discarding unapplied changes.
 */
namespace MFTDesktop {
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using LandaRia;

    public partial class OptionsWindow : Window {
        
        private const string ModuleName = "OptionsWindow";

        private bool EventsSubscribed = false;

        public OptionsWindow() {
            this.InitializeComponent();
            this.SubscribeToEvents();
        }

        /// <summary>
        /// The flag keeps handlers from being attached twice if this is called again.
        /// </summary>
        private void SubscribeToEvents() {
            if(EventsSubscribed) {
                return;
            }
            EventsSubscribed = true;

            this.Activated += OptionsWindow_Activated;
            this.Closing += OptionsWindow_Closing;
            this.Loaded += OptionsWindow_Loaded;
            this.SizeChanged += OptionsWindow_SizeChanged;
        }

        #region Event Handling

        void OptionsWindow_Activated(object sender, EventArgs e) {

            // -1 means no tab is selected; the first tab is chosen on each activation until one
            // is.
            if(this.MFTGlobalOptionsControl.TabControl.SelectedIndex == -1) {
                this.MFTGlobalOptionsControl.TabControl.SelectedIndex = 0;
            }
        }


        private void OptionsWindow_Closing(object sender, CancelEventArgs e) {

            int nEntryId = 0;
            try {
                nEntryId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Level2);

                // The Apply button's DataContext is cast to the edited MFTObject; with unapplied
                // changes the user must confirm. Confirming calls CancelUpdates and lets the
                // window close; declining sets Cancel so it stays open.
                if(this.MFTGlobalOptionsControl.cmdApply.DataContext != null) {
                    MFTObject DataContext = (MFTObject)this.MFTGlobalOptionsControl.cmdApply.DataContext;
                    if(DataContext.HasChanges) {
                        if(Globals.g_WPFThemes.DisplayConfirm("Do you want to discard your changes?", null, null, WindowStartupLocation.CenterOwner, null, 400, true)) {
                            DataContext.CancelUpdates();
                        } else {
                            e.Cancel = true;
                        }
                    }
                }
            } catch(Exception ex) {
                // Errors are logged and not rethrown, so the close goes ahead after a failure.
                SPIBaseSource.SPI_AssertErrAttach(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(nEntryId);
            }
        }

        private void OptionsWindow_Loaded(object sender, RoutedEventArgs e) {
            int nEntryId = 0;
            try {
                nEntryId = SPIBaseSource.cSPI.SPIEnter(ModuleName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name, LandaRia.SPIBase.EnterExitTraceLevels.Level2);

                Icon = Globals.g_MainWindow.Icon;
                
                Globals.g_WPFThemes.SetWindowToTheme(this);

                MFTGlobalOptionsControl.DataContext = Globals.g_MainWindow.GlobalOptionsObj;

                SPIWPFLib.WPFScreen.FitOntoScreen(this);

            } catch(Exception ex) {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            } finally {
                SPIBaseSource.cSPI.SPIExit(nEntryId);
            }
        }

        private void OptionsWindow_SizeChanged(object sender, SizeChangedEventArgs e) {

            // The size arguments let the window be kept on screen after each resize.
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }

        #endregion
    }
}
