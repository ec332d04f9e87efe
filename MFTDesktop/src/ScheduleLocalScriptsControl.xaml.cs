/*
 * Hosts the local start and finish script settings of a schedule, themes its panels once on first
 * load, and lets the user pick each script through a file dialog. The constructor fixes the wait
 * time picker's culture before hooking Loaded. Both browse buttons pass their text box's trimmed
 * contents to BrowseForScript and write whatever it returns back into the same box.
 * BrowseForScript splits the text with cSPI.SPI_ParseDelimitedString, opens an OpenFileDialog
 * seeded from it, and on success builds a quoted file path followed by what the parse left over;
 * on cancel or error it returns its input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static SPIBaseSource;
using SPIWPFLib;
using Microsoft.Win32;
using MFTObjSecurityLib;
using System.Data.SqlClient;
using MFTCommonLib;
using System.Globalization;
using WelreRix;


namespace MFTDesktop
{
    /// <summary>
    /// Interaction logic for ScheduleLocalScriptsControl.xaml
    /// </summary>
    public partial class ScheduleLocalScriptsControl : UserControl
    {
        private bool m_ControlLoaded;
        private bool EventsSubscribed;
        public ScheduleLocalScriptsControl()
        {
            InitializeComponent();

            // Telerik's RadTimePicker culture is "at the collar" - the global setting - as opposed to the "customized" settings the
            // materialDesign controls do.  Until this is fixed we need to hardcode the culture info here.
            this.rdtScriptWait.Culture = new CultureInfo("en-US");
            // A fresh DateTimeFormatInfo replaces the en-US one, so the picker gets
            // culture-independent defaults with only the short time pattern overridden below.
            this.rdtScriptWait.Culture.DateTimeFormat = new System.Globalization.DateTimeFormatInfo();
            // HH is the 24-hour clock, so a wait of half past two in the afternoon shows as 14:30
            // with no AM/PM marker.
            this.rdtScriptWait.Culture.DateTimeFormat.ShortTimePattern = "HH:mm";

            SubscribeToEvents();
        }
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }

            EventsSubscribed = true;

            this.Loaded += new RoutedEventHandler(ScheduleLocalScriptsControl_Loaded);

        }
        private void ScheduleLocalScriptsControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_ControlLoaded == false)
                {
                    Globals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions, null, null, null);
                    Globals.g_WPFThemes.SetPanelToTheme(panelOptions2, null, null, null);
                    m_ControlLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
        private void BrowseOnFinish(object sender, RoutedEventArgs e)
        {
            try
            {
                // Canceling the dialog writes the trimmed original text back, because
                // BrowseForScript then returns its input unchanged.
                txtEndScriptPath.CurrentText = BrowseForScript((Convert.ToString(txtEndScriptPath.CurrentText)).Trim());
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
        private void BrowseOnStart(object sender, RoutedEventArgs e)
        {
            try
            {
                txtStartScriptPath.CurrentText = BrowseForScript((Convert.ToString(txtStartScriptPath.CurrentText)).Trim());
            }
            catch (Exception ex)
            {
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }
        }
        /// <summary>
        /// Returns the text to store in the box: the input itself if the dialog is canceled or
        /// anything throws, otherwise the chosen file in double quotes, a space, and whatever
        /// SPI_ParseDelimitedString left in WorkScriptPath.
        /// </summary>
        private string BrowseForScript(string WorkScriptPath)
        {
            string _Path = null;
            // Seeded with the input so that every early return and the catch path hand back the
            // caller's text untouched.
            _Path = WorkScriptPath;

            try
            {

                // WorkScriptPath goes by ref, so after this call it holds what the parser leaves
                // behind; the returned piece is taken as the script file and seeds the dialog's
                // file name and starting folder.
                string _FileName = cSPI.SPI_ParseDelimitedString(ref WorkScriptPath, " ").Trim();

                Microsoft.Win32.OpenFileDialog _New = new Microsoft.Win32.OpenFileDialog();
                _New.Title = "Browse Batch/Script Files";
                _New.FileName = cSPI.SPI_GetFileFromPath(_FileName);
                _New.Filter = "Batch file (*.bat)|*.bat|Programs (*.exe)|*.exe|Windows Scripting Host (*.vbs)|*.vbs|Batch & Script Files (*.bat; *.vbs)|*.Bat; *.Vbs|All Files|*.*";
                // FilterIndex is 1-based, so 4 preselects the combined batch and script filter;
                // CheckFileExists makes the dialog refuse names of files that do not exist.
                _New.FilterIndex = 4;
                _New.CheckFileExists = true;
                _New.DefaultExt = ".bat";
                // Set the inital bowse directory - if one is set in the textbox
                if (!(string.IsNullOrEmpty(WorkScriptPath)))
                {
                    // inital browse directory - if there was one enetered, MELRADEX_GetDirFromPath works with files and directories
                    _New.InitialDirectory = cSPI.SPI_GetDirFromPath(_FileName);
                }
                else
                {
                    // With nothing left in WorkScriptPath, the dialog opens in
                    // cSPI.SharedDataFolderForProductVersion.
                    _New.InitialDirectory = cSPI.SharedDataFolderForProductVersion;
                }

                // Passing the owning window makes the dialog modal to it; ShowDialog returns a
                // nullable bool, and anything other than true, including null, is treated as a
                // cancel.
                Nullable<bool> _Result = _New.ShowDialog(Window.GetWindow(this));

                if (_Result != true)
                {
                    return _Path;
                }

                _New.FileName = Globals.g_cSPIW.MELRADEX_UNCPath(_New.FileName);
                // If the converted name is C:\s\a.bat and WorkScriptPath holds -v, _Path becomes
                // "C:\s\a.bat" -v with the quotes; an empty WorkScriptPath still leaves a trailing
                // space.
                _Path = "\"" + _New.FileName + "\" " + WorkScriptPath;

                _New = null;

            }

            catch (Exception ex)
            {
                // Errors from parsing, the dialog or the path conversion are reported here, and
                // the method still returns _Path, which at that point is the untouched input.
                Globals.g_WPFThemes.DebugNotify(ex, this);
            }

            return _Path;
        }
    } // class ScheduleLocalScriptsControl

} // namespace
