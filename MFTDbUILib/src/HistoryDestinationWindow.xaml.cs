/*
 * Shows a modal dialog that lets the user pick one history database from a list the caller
 * supplies, and returns the pick or null. The caller goes through GetDestinationHistoryDB, which
 * stores the list and then opens the window. Window_Loaded then binds the window to itself.
 * cmdStart_Click accepts the choice only when one is selected. Each method pairs an SPIEnter trace
 * call with an SPIExit in its finally block, and hands exceptions to DebugNotify instead of
 * rethrowing them.
 */
using MFTDbHistoryLib;
using LandaRia;
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace MFTDbUILib
{
    /// <summary>
    /// Interaction logic for HistoryDestinationWindow.xaml
    /// </summary>
    internal partial class HistoryDestinationWindow : Window, INotifyPropertyChanged

    {
        #region Private data
        /// <summary>
        /// Backing field for SelectedDestination, which the dialog's bindings set when the user
        /// picks an item.
        /// </summary>
        private HistoryDBListItem _SelectedDestination;

        /// <summary>
        /// Raises PropertyChanged for the named property, and does nothing when no handler is
        /// attached.
        /// </summary>
        private void OnWindowPropertyChanged(String PropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises no change notification, so it must be assigned before the window loads; bindings
        /// read it once, when DataContext is set.
        /// </summary>
        public List<HistoryDBListItem> DestinationList { get; set; }
        public HistoryDBListItem SelectedDestination
        {
            get { return _SelectedDestination; }
            set
            {
                // Raises a notification only when the value actually changes, so assigning the
                // same item again stays silent.
                if (this._SelectedDestination != value)
                {
                    this._SelectedDestination = value;
                    this.OnWindowPropertyChanged("SelectedDestination");
                }
            }
        }

        private String ModuleName = "HistoryDestinationWindow";

        #endregion

        public HistoryDestinationWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays 0 if MELRADEXEnter throws, and that 0 is what the finally block passes to
            // MELRADEXExit.
            int TraceHandle = 0;
            try
            {
                TraceHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Window_Loaded", SPIBase.EnterExitTraceLevels.iTraceLevel_0_Normal);
                // Makes the window its own binding source, so the XAML can reach DestinationList
                // and SelectedDestination.
                this.DataContext = this;
            }
            catch (Exception oExc)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(oExc, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceHandle);
            }
        }

        internal HistoryDBListItem GetDestinationHistoryDB(List<HistoryDBListItem> PossibleDestinations)
        {
            int TraceHandle = 0;
            try
            {
                TraceHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".GetDestinationHistoryDB", SPIBase.EnterExitTraceLevels.iTraceLevel_0_Normal);

                this.DestinationList = PossibleDestinations;
                this.ShowDialog();
                // ShowDialog blocks until the window closes. DialogResult is true only when
                // cmdStart_Click accepted a selection; closing any other way makes this return
                // null.
                if (this.DialogResult != true)
                    return null;
                return SelectedDestination;
            }
            catch (Exception oExc)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(oExc, this);
                // A failure returns null, the same result as a cancelled dialog.
                return null;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceHandle);
            }
        }

        private void cmdStart_Click(object sender, RoutedEventArgs e)
        {
            int TraceHandle = 0;
            try
            {
                TraceHandle = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".cmdStart_Click", SPIBase.EnterExitTraceLevels.iTraceLevel_0_Normal);
                // Validate the fields
                if (this.SelectedDestination == null)
                {
                    MFTDbUI.g_WPFThemes.DisplayAlert("You have not selected a destination History database. ");
                    // Leaves the dialog open so the user can still pick; the finally block still
                    // runs SPIExit.
                    return;
                }
                // GetDestinationHistoryDB checks this true value before it returns
                // SelectedDestination.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception oExc)
            {
                MFTDbUI.g_WPFThemes.DebugNotify(oExc, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(TraceHandle);
            }
        }



    }
}
