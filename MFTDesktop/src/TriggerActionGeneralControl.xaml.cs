/*
 * Code-behind for a trigger action page whose browse button lets the user pick a script or program
 * file and writes it back into txtStartScriptPath. BrowseForScript_Click passes the trimmed
 * current text to BrowseForScript and stores whatever it returns. BrowseForScript opens a file
 * dialog seeded from that text and returns either a new command line or the input unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;


using SPIEMailLib;

namespace MFTDesktop {

    public partial class TriggerActionGeneralControl: UserControl
    {
        bool       m_ControlLoaded      ;

        private void TriggerActionGeneralControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_ControlLoaded) {
                Globals.g_WPFThemes.SetControlToTheme(this);

                Globals.g_WPFThemes.SetPanelToTheme(panelPage);
                m_ControlLoaded = true;
            }
        }

        private void BrowseForScript_Click(object sender, RoutedEventArgs e)
        {
            try {
                // BrowseForScript returns its argument unchanged on cancel or error, so the text
                // box is then left as it was apart from trimming.
                txtStartScriptPath.CurrentText = BrowseForScript(Convert.ToString(txtStartScriptPath.CurrentText).Trim());

            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }
        }

        private string BrowseForScript( string WorkScriptPath)
        {
            // Pairs of label and pattern; FilterIndex is 1-based, so the 4 below selects the
            // fourth pair, the combined .bat and .vbs filter.
            const string kExtensions = "Batch file (*.bat)|*.bat|Programs (*.exe)|*.exe|Windows Scripting Host (*.vbs)|*.vbs|Batch & Script Files (*.bat; *.vbs)|*.Bat; *.Vbs|All Files|*.*";

            string lResult = null;

            // Set before the try so that a cancelled dialog or any exception returns the caller's
            // text unchanged.
            lResult = WorkScriptPath;
            
            try {
                // WorkScriptPath is passed by ref, so the emptiness test and the returned string
                // below use its value as left by this call, not the original argument.
                var lWorkPath = SPIBaseSource.cSPI.SPI_ParseDelimitedString(ref WorkScriptPath, " ").Trim();

                Microsoft.Win32.OpenFileDialog BrowseFile = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Browse Batch/Script Files",
                    FileName = SPIBaseSource.cSPI.SPI_GetFileFromPath(lWorkPath),
                    Filter = kExtensions,
                    FilterIndex = 4,
                    CheckFileExists = true,
                    DefaultExt = ".bat",
                };

                // With no remaining text the dialog opens in the shared data folder for the
                // product version instead of a folder taken from the parsed path.
                if (!string.IsNullOrEmpty(WorkScriptPath)) {
                    BrowseFile.InitialDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(lWorkPath);
                }
                else {
                    BrowseFile.InitialDirectory = SPIBaseSource.cSPI.SharedDataFolderForProductVersion;
                }

                // ShowDialog returns a nullable bool, and this test counts any result other than
                // false as acceptance.
                if (BrowseFile.ShowDialog(Window.GetWindow(this)) != false) {
                    BrowseFile.FileName = Globals.g_cSPIW.MELRADEX_UNCPath(BrowseFile.FileName);

                    // The chosen file is quoted so spaces in its path survive, and the contents of
                    // WorkScriptPath are appended after a space; if WorkScriptPath is empty, the
                    // result ends in a trailing space.
                    lResult = $"\"{BrowseFile.FileName}\" {WorkScriptPath}";
                }

                BrowseFile = null;

            }
            catch (Exception e1) {
                Globals.g_WPFThemes.DebugNotify(e1, this);
            }

            return lResult;
        }

        bool         EventsSubscribed    ;

        public TriggerActionGeneralControl()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        void SubscribeToEvents()
        {
            if (EventsSubscribed) {
                return;
            }

            EventsSubscribed = true;

            Loaded += TriggerActionGeneralControl_Loaded;
        }
    }

}
