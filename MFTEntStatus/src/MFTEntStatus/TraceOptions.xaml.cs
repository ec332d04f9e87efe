/*
 * Dialog for starting or stopping tracing on a status server. ShowForm stores the server item and
 * the command request, then shows the window modally. Each trace button fills the command's
 * RequestTrace with a request type and a detail mask built from the checked boxes, sends it with
 * StatusSendCommandAsync, reports the outcome from ExData and closes the dialog. The constructor
 * wires the click, load and resize handlers once, and loading applies the shared theme and the
 * main window's icon.
 */
using SPIComServiceSetLib;
using JalmeDor;
using LandaRia;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using SPIWPFLib;
using System;
using System.Windows;
using static SPIWPFLib.WPFScreen;

namespace MFTEntStatus
{
    /// <summary>
    /// Interaction logic for TraceOptions.xaml
    /// </summary>
    public partial class TraceOptions : Window
    {
        const string ModuleName = "TraceOptions";

        /// <summary>
        /// Both fields are set only by ShowForm, and the button handlers read them. The dialog must
        /// therefore be opened through ShowForm, not by calling ShowDialog directly.
        /// </summary>
        private ComServiceItem m_StatusServer;
        private CommandRequest m_Command;
        /// <summary>
        /// Guards SubscribeToEvents so that a second call does not attach every handler twice.
        /// </summary>
        private bool EventsSubscribed = false;

        internal void ShowForm(ComServiceItem StatusServer, CommandRequest Command)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("TraceOptions.ShowForm");

                m_StatusServer = StatusServer;
                m_Command = Command;

                // ShowDialog does not return until the window closes. The button handlers run
                // during this call, and SPIExit in the finally block runs only after the dialog is
                // gone.
                this.ShowDialog();

            }
            catch (SPIException er)
            {
                SyncStatusGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(er), this,
                    showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// This async void handler disables the window and shows a wait cursor for the whole
        /// request. Its own try block catches exceptions raised after the await. The finally block
        /// re-enables the window, including after the goto that skips sending.
        /// </summary>
        private async void btnStartTrace_Click(object sender, RoutedEventArgs e)
        {
            const string ModuleName = "btnStartTrace_Click";

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("TraceOptions.btnStartTrace_Click");

                this.IsEnabled = false;
                this.Cursor = System.Windows.Input.Cursors.Wait;

                RequestTrace cTrace = m_Command.RequestTrace;
                // The mask starts at 0 and gets one flag ORed in for each checked box. For
                // example, Job and IO checked gives Job | IO. Wrap only changes the request type.
                cTrace.LogDetailLevel = 0;
                // GetValueOrDefault treats an indeterminate (null) checkbox as unchecked.
                if (chkTraceWrap.IsChecked.GetValueOrDefault())
                {
                    cTrace.RequestType = RequestTrace.RequestTypes.TraceStartWrap;
                }
                else
                {
                    cTrace.RequestType = RequestTrace.RequestTypes.TraceStart;
                }
                if (chkTraceJob.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.Job;
                }
                if (chkTraceIO.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.IO;
                }
                if (chkTraceJrnl.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.Journal;
                }

                // Memory statistics can be requested only when starting. The stop handler never
                // adds this flag.
                if (chkTraceMemory.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.MemoryStats;
                }

                // If no box is checked, an alert is shown and nothing is sent. The dialog stays
                // open so the user can choose options.
                if (cTrace.LogDetailLevel == 0)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5544), // Please select at least one Trace option.
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                    goto HandleExit;
                }

                // After the await, a non-null ExData is treated as failure and its Message is
                // shown. A null ExData shows the submitted notice.
                await m_StatusServer.StatusSendCommandAsync(m_Command);

                if (m_Command.ExData != null)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5545) + "\r\n" + m_Command.ExData.Message, // The following error occurred when requesting to start logging...
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                }
                else
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5546), // Request has been submitted to start logging. Please refresh grid to see log enabled.
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                }

                // Close runs after both a successful send and an ExData failure. The dialog stays
                // open only when no option was checked or an exception was caught.
                Close();
            }
            catch (SPIException er)
            {
                SyncStatusGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(er), this,
                    showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                this.IsEnabled = true;
                this.Cursor = System.Windows.Input.Cursors.Arrow;

                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            HandleExit:
            return;

        }
        /// <summary>
        /// Same flow as the start handler, but it sends TraceStop with a mask from the Job, IO and
        /// Journal boxes only. The wrap and memory boxes are not read.
        /// </summary>
        private async void btnStopTrace_Click(object sender, RoutedEventArgs e)
        {
            const string ModuleName = "btnStopTrace_Click";

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("TraceOptions.btnStopTrace_Click");

                this.IsEnabled = false;
                this.Cursor = System.Windows.Input.Cursors.Wait;

                RequestTrace cTrace = m_Command.RequestTrace;
                // Resetting the mask to 0 before ORing means only the boxes checked now are
                // included. An empty mask stops the request before it is sent.
                cTrace.LogDetailLevel = 0;
                cTrace.RequestType = RequestTrace.RequestTypes.TraceStop;
                if (chkTraceJob.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.Job;
                }
                if (chkTraceIO.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.IO;
                }
                if (chkTraceJrnl.IsChecked.GetValueOrDefault())
                {
                    cTrace.LogDetailLevel |= SPIStdEnumLib.SPIEnums.LogDetailLevels.Journal;
                }

                if (cTrace.LogDetailLevel == 0)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5547), // Please select at least one Trace option.
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                    goto HandleExit;
                }

                await m_StatusServer.StatusSendCommandAsync(m_Command);

                if (m_Command.ExData != null)
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5548) + "\r\n" + m_Command.ExData.Message, // The following error occurred when requesting to stop logging...
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
                }
                else
                {
                    SyncStatusGlobals.g_WPFThemes.DisplayAlert(
                        SPIBaseSource.SPI_Msg(5549), // Request has been submitted to stop logging. Please refresh grid to see log disabled.
                        this,
                        showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);

                }
                Close();
            }
            catch (SPIException er)
            {
                SyncStatusGlobals.g_WPFThemes.DisplayAlert(SPIException.SPI_ExceptionMessage(er), this,
                    showWindowStartupLocation:System.Windows.WindowStartupLocation.CenterOwner);
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                this.IsEnabled = true;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

            HandleExit:
            return;

        }

        /// <summary>
        /// The theme is applied on load rather than in the constructor. The icon is copied from
        /// g_frmEntStatus, so the main window must already be assigned.
        /// </summary>
        private void TraceOptions_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("TraceOptions.TraceOptions_Loaded");

                SyncStatusGlobals.g_WPFThemes.SetWindowToTheme(this);
                SyncStatusGlobals.g_WPFThemes.SetPanelToTheme(panelOptions, includeBorder: true, fillInterior: true);

                this.Icon = SyncStatusGlobals.g_frmEntStatus.Icon;
            }
            catch (Exception er)
            {
                SyncStatusGlobals.g_WPFThemes.DebugNotify(er, this);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

        }

        private void TraceOptions_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.FitOntoScreen(e);
        }

        //--- Constructors ---//
        public TraceOptions()
        {
            // InitializeComponent creates btnStartTrace, btnStopTrace and the other named
            // elements. It must run before SubscribeToEvents, which attaches handlers to those
            // buttons.
            InitializeComponent();
            this.SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed == true)
            {
                return;
            }
            this.EventsSubscribed = true;

            this.btnStartTrace.Click += new System.Windows.RoutedEventHandler(this.btnStartTrace_Click);
            this.btnStopTrace.Click += new System.Windows.RoutedEventHandler(this.btnStopTrace_Click);
            this.Loaded += new System.Windows.RoutedEventHandler(this.TraceOptions_Loaded);
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.TraceOptions_SizeChanged);
        }
    }
}
