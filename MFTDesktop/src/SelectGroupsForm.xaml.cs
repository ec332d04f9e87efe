using System;

using LandaRia;
using SPIWPFLib;
using static LandaRia.SPIBase;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Data;
using Telerik.Windows.Data;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public partial class SelectGroupsForm : Window
    {
        private const string ModuleName = "SelectGroupsForm";
        /// <summary>
        /// Prevents the Loaded and SizeChanged handlers from being attached more than once.
        /// </summary>
        bool EventsSubscribed = false;
        public SelectGroupsForm()
        {
            InitializeComponent();
            Globals.g_WPFThemes.SetRadGridviewTheme(gridFilters);
            SubscribeToEvents();
        }

        void SelectGroupsForm_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts at 0 so the finally block can call SPIExit even if SPIEnter throws.
            int SPIExitTrace = 0;
            try
            {
                // add a trace file entry
                SPIExitTrace = SPIBaseSource.cSPI.SPIEnter("SelectGroupsForm.SelectGroupsForm_Loaded", EnterExitTraceLevels.DefaultLevel);
                Icon = Globals.g_MainWindow.Icon;

                // set the theme colors for the page
                Globals.g_WPFThemes.SetWindowToTheme(this);
                Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true);
                Globals.g_WPFThemes.SetPanelToTheme(panelBusy, null, null, null, true);

                // After the first sizing to content, the window switches to Manual. Later growth
                // of the tree or grid then does not resize the window, and the user's size is
                // kept.
                SizeToContent = SizeToContent.Manual;
            }

            // handle any exceptions
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIExitTrace);
            }
        }

        /// <summary>
        /// Fills in a tree node's children when it is expanded. The casts assume each tree item is
        /// a DirectoryEntryInfo and DataContext is an ActiveDirectoryHelper. A mismatch throws and
        /// is reported rather than loading anything.
        /// </summary>
        private void DETree_LoadChildren(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            int SPIExitTrace = 0;
            try
            {
                // add a trace file entry
                SPIExitTrace = SPIBaseSource.cSPI.SPIEnter("SelectGroupsForm.DETree_LoadChildren", EnterExitTraceLevels.DefaultLevel);

                // make sure we have tree information to view
                if (DataContext == null)
                {
                    // The finally block still runs, so the trace entry is closed on this early
                    // return too.
                    return;
                }

                // get control that triggered the sender
                RadTreeViewItem SenderControl = (RadTreeViewItem)e.OriginalSource;
                DirectoryEntryInfo SenderEntryInfo = (DirectoryEntryInfo)SenderControl.Item;

                // load the tree entries
                ((ActiveDirectoryHelper)DataContext).LoadOnDemandDirectoryEntries(SenderEntryInfo);
            }

            // handle any exceptions
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(SPIExitTrace);
            }
        }

        // runs when user clicks the cancel button, just return false since they are canceling the operation.
        private void Cancel_Clicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // runs when the user clicks the OK button, return true since they are accepting the selection
        private void Ok_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = true;
            }

            // handle any exceptions
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// DataContext must be an ActiveDirectoryHelper here. If it is null or another type, the
        /// exception goes to DebugNotify and nothing loads.
        /// </summary>
        private void GetGroupList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // load the groups and user this User is a member of
                ((ActiveDirectoryHelper)DataContext).LoadGroupsAndUser();
            }

            // handle any exceptions
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Runs after every resize, including the first sizing to content, to keep the window on
        /// the screen.
        /// </summary>
        private void SelectGroupsForm_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WPFScreen.FitOntoScreen(this, e);
        }

        /// <summary>
        /// Busy state follows the bound message text: a non-empty message shows the indicator and
        /// an empty or null message hides it. The handler fires on every binding update because
        /// NotifyOnTargetUpdated is set.
        /// </summary>
        private void BusyTaskMessage_Updated(object sender, DataTransferEventArgs e)
        {
            try
            {
                // check if a busy message is set
                if (!string.IsNullOrEmpty(tbBusy.Text))
                {
                    // check if window is not busy
                    if (!BusyIndicator.IsBusy)
                    {
                        BusyIndicator.IsBusy = true;
                    }
                }
                else if (BusyIndicator.IsBusy)
                {
                    BusyIndicator.IsBusy = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += SelectGroupsForm_Loaded;
            this.SizeChanged += SelectGroupsForm_SizeChanged;
        }
    }
}
