/*
 * Shows a modal dialog that imports a license file picked by the user and reports the outcome back
 * to the caller. ImportLicense_Click checks the path and awaits PerformImport. PerformImport
 * decodes the file as XML text and rejects licenses that grant no seats to the running product. It
 * then saves the current "PermLicense" and "TempLicense" control values under "-1" keys and hands
 * the text to SyncLicense.GetLicensesAsync. Messages gathered in m_LicMsgs reach the caller
 * through DisplayLicenseImport's ref parameter after the dialog closes. A successful import closes
 * the form and, if the local service is connected, asks it for its status.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using NorriVik;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace MFTLicenseLib
{
    public partial class ImportLicenseForm : Window
    {
        private const string ModuleName = "ImportLicenseForm";

        /// <summary>
        /// Cleared at the start of each import and then filled with validation or GetLicensesAsync
        /// error text. It stays null if the user cancels before any import.
        /// </summary>
        string m_LicMsgs;
        SyncLicense m_cSyncLicense;

        private bool EventsSubscribed = false;

        /// <summary>
        /// Display form.
        /// </summary>
        public void DisplayLicenseImport(Window ParentForm, SyncLicense clsSyncLicense, ref string LicMsgs)
        {
            m_cSyncLicense = clsSyncLicense;

            Owner = ParentForm;
            Icon = ParentForm.Icon;

            ShowDialog();

            // Runs only after ShowDialog returns, so the caller gets the messages from the last
            // import attempt.
            LicMsgs = m_LicMsgs;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Browse for Import License file.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog fd = new OpenFileDialog();

                fd.Title = SPIBaseSource.SPI_Msg(4161);
                txtPath.Text = (txtPath.Text ?? string.Empty).Trim(' ');

                // With a path present, the dialog opens in that path's folder with its file name
                // already filled in.
                if ((txtPath.Text ?? string.Empty).Length > 0)
                {
                    fd.InitialDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(txtPath.Text, true);
                    fd.FileName = SPIBaseSource.cSPI.SPI_GetFileFromPath(txtPath.Text);
                }
                fd.DefaultExt = ".lic";

                fd.Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*";
                fd.FilterIndex = 0;

                // These checks mean only existing files can be returned.
                fd.CheckFileExists = true;
                fd.CheckPathExists = true;

                if (fd.ShowDialog(this) == true)
                {
                    txtPath.Text = fd.FileName;
                }
                
                fd = null;
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
        }

        private async void ImportLicense_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("ImportLicenseForm.ImportLicense_Click", LandaRia.SPIBase.EnterExitTraceLevels.Routine);

                // Trim() removes all whitespace here, unlike the space-only trim in Browse_Click.
                txtPath.Text = (txtPath.Text ?? "").Trim();
                if (string.IsNullOrEmpty(txtPath.Text))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4162), this);
                    txtPath.Focus();
                    return;
                }

                // File.Exists is also false for a directory, so picking a folder gets the same
                // alert.
                if (!File.Exists(txtPath.Text))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4163), this);
                    txtPath.SelectAll();
                    txtPath.Focus();
                    return;
                }

                // Set only after both checks pass. The finally block clears it on every later
                // path.
                BusyIndicator.IsBusy = true;

                // Import the License String
                bool db = await PerformImport(txtPath.Text);
                // Only success closes the form; failures leave it open so another file can be
                // chosen.
                if (db)
                    Close();
                return;
            }
            catch (Exception ex)
            {
                SyncLicense.g_WPFThemes.DebugNotify(ex, this);
                return;
            }
            finally
            {
                BusyIndicator.IsBusy = false;
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        // Perform the Import
        private async Task<bool> PerformImport(string Path)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("ImportLicenseForm.PerformImport", LandaRia.SPIBase.EnterExitTraceLevels.Routine);

                m_LicMsgs = "";

                // The first read uses BOM detection. A BOM-less UTF-16 file decodes here as
                // "<\0?\0…", fails the "<?" test and is re-read as little-endian UTF-16.
                string LicenseString = File.ReadAllText(Path);

                // convert license string from Unicode if necessary
                if (!LicenseString.StartsWith("<?"))
                {
                    LicenseString = File.ReadAllText(Path, new UnicodeEncoding());
                }

                // Text that still does not start with an XML declaration is rejected before any
                // license parsing.
                if (!LicenseString.StartsWith("<?"))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4171), this);
                    return false;
                }

                // If only user is blank key, then he is trying to import a blank license
                try
                {
                    // Any exception from loading or summarising, including an OverflowException
                    // from the checked sum below, becomes message 6444 plus the exception text
                    // instead of escaping.
                    using (MELRADEXLicense cLic = new MELRADEXLicense(SPIBaseSource.cSPI))
                    {
                        cLic.LoadLicenseString(LicenseString, false);
                        // A license is treated as blank for this product only when both its server
                        // and workstation counts are zero.
                        if (cLic.LicenseSummary(SPIBaseSource.cSPI.SPI_ProductId).Servers == 0 && cLic.LicenseSummary(SPIBaseSource.cSPI.SPI_ProductId).Workstations == 0)
                        {
                            if (SPIBaseSource.cSPI.ProductCategory == LandaRia.SPIBase.ProductCategories.SPIOpsMateProblemSolution
                                || SPIBaseSource.cSPI.ProductCategory == LandaRia.SPIBase.ProductCategories.SPISuite
                                || SPIBaseSource.cSPI.ProductCategory == LandaRia.SPIBase.ProductCategories.SPIMapitToolset)
                            {
                                // For these three categories, any seat for the three listed
                                // products is enough. For example, zero seats for the running
                                // product but 2 SPIMill workstations gives a sum of 2, no message,
                                // and the import continues.
                                if (checked(cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.MapitPro).Servers + cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.MapitPro).Workstations +
                                    cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.SpiMateElite).Servers + cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.SpiMateElite).Workstations +
                                    cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.SPIMill).Servers + cLic.LicenseSummary(LandaRia.SPIBase.ProductIds.SPIMill).Workstations) == 0)
                                {
                                    m_LicMsgs = string.Format(SPIBaseSource.SPI_Msg(6441), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBaseSource.cSPI.SPI_ProductId));
                                    // The message also names the license's own primary product
                                    // when it has one.
                                    if (cLic.PrimaryProductId != LandaRia.SPIBase.ProductIds.None)
                                    {
                                        m_LicMsgs += string.Format(SPIBaseSource.SPI_Msg(6442), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(cLic.PrimaryProductId));
                                    }
                                    m_LicMsgs += "\r\n\r\n" + SPIBaseSource.SPI_Msg(6443);
                                }
                            }
                            else
                            {
                                // Other categories reject every license with no seats for the
                                // running product.
                                m_LicMsgs = string.Format(SPIBaseSource.SPI_Msg(6441), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(SPIBaseSource.cSPI.SPI_ProductId));
                                if (cLic.PrimaryProductId != LandaRia.SPIBase.ProductIds.None)
                                {
                                    m_LicMsgs += string.Format(SPIBaseSource.SPI_Msg(6442), SPIBaseSource.cSPI.SPI_ProductNameAndVersionFromId(cLic.PrimaryProductId));
                                }
                                m_LicMsgs += "\r\n\r\n" + SPIBaseSource.SPI_Msg(6443);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_LicMsgs = SPIBaseSource.SPI_Msg(6444) + "\r\n" + LandaRia.SPIException.SPI_ExceptionMessage(ex);
                }
                // Any validation message stops the import before the stored values are touched.
                if ((m_LicMsgs ?? string.Empty).Length > 0)
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(m_LicMsgs);
                    return false;
                }

                // The current values are copied to the "-1" keys before GetLicensesAsync runs, so
                // the previous license text is still stored whatever that call does.
                var value = await SyncLicense.g_cMftDb.ControlValueGetAsync("PermLicense", "");
                await SyncLicense.g_cMftDb.ControlValueSetAsync("PermLicense-1", value);
                var value2 = await SyncLicense.g_cMftDb.ControlValueGetAsync("TempLicense", "");
                await SyncLicense.g_cMftDb.ControlValueSetAsync("TempLicense-1", value2);

                // The license text goes in as the last argument. An empty or null result counts as
                // success.
                string err = await m_cSyncLicense.GetLicensesAsync(false, false, null, null, LicenseString);
                m_LicMsgs = err;
                if (string.IsNullOrEmpty(m_LicMsgs))
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4164), this);
                }
                else
                {
                    SyncLicense.g_WPFThemes.DisplayAlert(string.Format(SPIBaseSource.SPI_Msg(5350), m_LicMsgs), this);
                    return false;
                }

                // The status request is sent only while the local service reports it is connected.
                if (SyncLicense.ServiceSet.LocalServiceItem.StatusConnected == true)
                {
                    SyncLicense.ServiceSet.LocalServiceItem.StatusGetServiceStatus(JalmeDor.StatusServiceStatus.Status_Flags.Flag1);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unexpected errors leave m_LicMsgs as it was at the point of failure, and
                // ImportLicense_Click keeps the form open.
                SyncLicense.g_WPFThemes.DebugNotify(ex);
                return false;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void ImportLicenseForm_Loaded(object sender, RoutedEventArgs e)
        {
            SyncLicense.g_WPFThemes.SetWindowToTheme(this);
            SyncLicense.g_WPFThemes.SetPanelToTheme(panelPage);
        }

        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SyncLicense.DisplayHelpTopic("1");
        }

        private void ImportLicenseForm_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SPIWPFLib.WPFScreen.FitOntoScreen(this, e);
        }

        public ImportLicenseForm()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;

            EventsSubscribed = true;

            Loaded += ImportLicenseForm_Loaded;
            SizeChanged += ImportLicenseForm_SizeChanged;
        }
    }
}
