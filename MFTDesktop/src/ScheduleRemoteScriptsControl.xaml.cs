/*
 * Code-behind for a WPF control that edits a start script path, a finish script path and a wait
 * time. The constructor gives the wait-time picker a 24-hour "HH:mm" display and attaches the
 * Loaded handler, which applies theming only once. Both browse handlers send their box's trimmed
 * text to BrowseForScript and write its result back. BrowseForScript opens a file dialog seeded
 * from that text and, when a file is picked, returns the quoted path followed by the rest of the
 * command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static SPIBaseSource;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleRemoteScriptsControl.xaml
    /// </summary>
    public partial class ScheduleRemoteScriptsControl : UserControl
    {
        /// <summary>
        /// Set after the first successful theming pass, because Loaded can fire again whenever the
        /// control is re-added to the visual tree.
        /// </summary>
        bool m_ControlLoaded = false;
        /// <summary>
        /// Guards SubscribeToEvents so the Loaded handler is attached at most once.
        /// </summary>
        bool EventsSubscribed = false;

        public ScheduleRemoteScriptsControl()
        {
            InitializeComponent();
            // A fresh DateTimeFormatInfo replaces the culture's own, which lets the next line set
            // the pattern, so 2:05 PM displays as 14:05.
            rdtScriptWait.Culture = new System.Globalization.CultureInfo("en-US");
            rdtScriptWait.Culture.DateTimeFormat = new System.Globalization.DateTimeFormatInfo();
            rdtScriptWait.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            // Runs after InitializeComponent so the control exists when its Loaded event is
            // hooked.
            SubscribeToEvents();
        }

        private void ScheduleRemoteScriptsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!m_ControlLoaded)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions2);

                    m_ControlLoaded = true;
                }
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void BrowseOnFinish(object sender, RoutedEventArgs e)
        {
            try
            {                
                // If the dialog is cancelled or fails, BrowseForScript returns its input, so the
                // box keeps its current text.
                txtEndScriptPath.CurrentText = BrowseForScript(Convert.ToString(txtEndScriptPath.CurrentText).Trim());
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private void BrowseOnStart(object sender, RoutedEventArgs e)
        {
            try
            {
                txtStartScriptPath.CurrentText = BrowseForScript(Convert.ToString(txtStartScriptPath.CurrentText).Trim());
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
        }

        private string BrowseForScript(string WorkScriptPath)
        {
            // The result starts as the unmodified input, so a cancel or an exception returns the
            // original text even though the parse call below takes WorkScriptPath by ref.
            string szReturnValue = null;
            szReturnValue = WorkScriptPath;
            try
            {
                // The first space-delimited token is treated as the executable and supplies the
                // dialog's starting file name and folder.
                string szExe = SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref WorkScriptPath, " ").Trim();
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "Browse Batch/Script Files";
                dlg.FileName = cSPI.SPI_GetFileFromPath(szExe);
                dlg.Filter = "Batch file (*.bat)|*.bat|Programs (*.exe)|*.exe|Windows Scripting Host (*.vbs)|*.vbs|Batch & Script Files (*.bat; *.vbs)|*.Bat; *.Vbs|All Files|*.*";
                // FilterIndex counts from 1, so 4 selects the combined "Batch & Script Files"
                // entry covering .bat and .vbs.
                dlg.FilterIndex = 4;
                dlg.CheckFileExists = true;
                dlg.DefaultExt = ".bat";
                // Falls back to the shared data folder when nothing remains after the parse;
                // otherwise it opens in the executable's folder.
                if (System.String.IsNullOrEmpty(WorkScriptPath))
                {
                    dlg.InitialDirectory = cSPI.SharedDataFolderForProductVersion;
                }
                else
                {
                    dlg.InitialDirectory = cSPI.SPI_GetDirFromPath(szExe, false);
                }
                // ShowDialog returns bool?, so only an explicit true (not false or null) counts as
                // a selection; the owner is the window hosting this control.
                if (dlg.ShowDialog(Window.GetWindow(this)) == true)
                {
                    dlg.FileName = Globals.g_cSPIW.MELRADEX_UNCPath(dlg.FileName);
                    // Quoting keeps a path with spaces as one token, e.g. picking C:\Scripts\run
                    // job.bat with nothing left in WorkScriptPath yields "C:\Scripts\run job.bat"
                    // in quotes plus a trailing space.
                    szReturnValue = "\"" + dlg.FileName + "\" " + WorkScriptPath;
                }
                dlg = null;
            }
            catch (Exception Ex)
            {
                Globals.g_WPFThemes.DebugNotify(Ex, this);
            }
            return szReturnValue;
        }

        private void SubscribeToEvents()
        {
            if (!EventsSubscribed)
            {
                EventsSubscribed = true;

                this.Loaded += new RoutedEventHandler(ScheduleRemoteScriptsControl_Loaded);
            }
        }
    }
}
