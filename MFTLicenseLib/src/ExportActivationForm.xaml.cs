/*
 * Shows a modal dialog that copies the stored temporary license value into a file named
 * SPIActivationRequest.lic in a folder the user types or browses to. DisplayExport keeps the
 * SyncLicense reference, attaches the window to its parent and blocks in ShowDialog. Export_Click
 * checks the folder and then awaits PerformExportAsync, which reads the "TempLicense" control
 * value and writes it out. Each traced routine pairs SPIEnter with SPIExit in a finally block, so
 * the trace is closed on every exit path.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;

namespace MFTLicenseLib
{
    public partial class ExportActivationForm : Window
    {
        private const string ModuleName = "ExportActivationForm";

        SyncLicense m_cSyncLicense;

        /// <summary>
        /// Guards SubscribeToEvents so the Loaded and SizeChanged handlers are attached only once,
        /// even if it is called again.
        /// </summary>
        private bool EventsSubscribed = false;

        /// <summary>
        /// Display form.
        /// </summary>
        public void DisplayExport(Window ParentForm, SyncLicense clsSyncLicense)
        {
            // Set before the try so the finally block can still pass a value to SPIExit when
            // SPIEnter throws.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("ExportActivationForm.DisplayExport", LandaRia.SPIBase.EnterExitTraceLevels.Routine);

                m_cSyncLicense = clsSyncLicense;

                // Making the parent the owner keeps the modal dialog above it and lets it take
                // over the parent's icon.
                Owner = ParentForm;
                Icon = ParentForm.Icon;

                // Blocks until the window closes through a DialogResult assignment or a user
                // close.
                ShowDialog();
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("ExportActivationForm.cmdExport_Click", LandaRia.SPIBase.EnterExitTraceLevels.Routine);
                // Set before validation; the finally block clears it on every path, including the
                // early returns for a bad folder.
                BusyIndicator.IsBusy = true;

                // Only space characters are trimmed, so "  C:\Out  " becomes "C:\Out", but tabs
                // are kept.
                txtPath.Text = (txtPath.Text ?? "").Trim(' ');
                if (txtPath.Text.Length == 0)
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4156), this);
                    txtPath.Focus();
                    return;
                }

                // PerformExportAsync appends the file name straight onto this text, giving e.g.
                // C:\Out\SPIActivationRequest.lic.
                txtPath.Text = SPIBaseSource.cSPI.SPI_BackslashAtEnd(txtPath.Text);
                if (!Directory.Exists(txtPath.Text))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4157), this);
                    txtPath.Focus();
                    return;
                }

                // The returned bool is not used: the dialog stays open after an export, whether or
                // not anything was written.
                await PerformExportAsync(txtPath.Text);
                return;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
                // Only this error path closes the dialog, returning false to DisplayExport's
                // ShowDialog.
                DialogResult = false;
                return;
            }
            finally
            {
                BusyIndicator.IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Browse for Export folder.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FolderBrowserDialog fbd = new FolderBrowserDialog();
                fbd.Description = SPIBaseSource.SPI_Msg(4155);
                txtPath.Text = (txtPath.Text ?? "").Trim(' ');
                // Seeds the browser with the current text so browsing starts at the folder already
                // entered.
                fbd.SelectedPath = txtPath.Text;
                fbd.ShowNewFolderButton = true;

                // Cancelling keeps whatever path was typed before.
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtPath.Text = fbd.SelectedPath;
                }
                
                fbd.Dispose();
                fbd = null;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        // Perform the Export
        private async Task<bool> PerformExportAsync(string ExportFolder)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("ExportActivationForm.PerformExportAsync", LandaRia.SPIBase.EnterExitTraceLevels.Routine);

                // File.WriteAllText replaces any existing file with this name in the folder.
                string Path = ExportFolder + "SPIActivationRequest.lic";

                string tempLicense = await SyncLicense.g_cMftDb.ControlValueGetAsync("TempLicense", "");
                // An empty or missing value writes no file, shows no message and returns false.
                if (!string.IsNullOrEmpty(tempLicense))
                {
                    File.WriteAllText(Path, tempLicense);

                    SyncLicense.g_WPFThemes.DisplayAlert("Your license request file has been successfully exported. Please e-mail the SPIActivationRequest.lic file to licensing@vendor.example. A new license file will be returned to you. ", this);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Write and read failures are reported here and turned into false, so they never
                // reach Export_Click's catch.
                SPIBaseSource.SPI_AssertErrAttach(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void ExportActivationForm_Loaded(object sender, RoutedEventArgs e)
        {
            // Theming is applied once the visual tree has loaded.
            SyncLicense.g_WPFThemes.SetWindowToTheme(this);
            SyncLicense.g_WPFThemes.SetPanelToTheme(panelPage);
        }

        private void ExportActivationForm_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }

        public ExportActivationForm()
        {
            InitializeComponent();
            // Handlers are attached after InitializeComponent so the named controls already exist.
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;

            EventsSubscribed = true;

            Loaded += ExportActivationForm_Loaded;
            SizeChanged += ExportActivationForm_SizeChanged;
        }
    }
}
