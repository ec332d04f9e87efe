using LandaRia;
using Microsoft.Win32;
using NorriVik;
using System;
using System.IO;
using System.Text;

namespace StatusWebConfig
{
    /// <summary>
    /// The License tab's data: the licence kept in the shared data folder, shown on the tab's
    /// labels. Import a licence file, activate it online, export an activation request and export
    /// the licence summaries. MainWindow creates it on the first visit to the tab.
    /// </summary>
    internal class LicenseData
    {
        private const string ModuleName = "LicenseData";
        private const string LicFileName = "SPILicense.lic";
        private const string TempLicFileName = "SPITempLicense.lic";
        private const string TrialFileName = "MFT Startup License.lic";

        private MELRADEXLicense m_cLicense;

        public LicenseData()
        {
            LoadLicense();
        }

        /// <summary>
        /// Loads the licence files and shows the licensed organisation on the License tab.
        /// </summary>
        private void LoadLicense()
        {
            int nPosn = 0;
            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadLicense");

                m_cLicense?.Dispose();
                m_cLicense = new MELRADEXLicense(SPIBaseSource.cSPI);
                m_cLicense.LoadLicenses(LicFileName, TempLicFileName, TrialFileName, SPIBaseSource.cSPI.SharedDataFolderForProductVersion);

                MainWindow lWindow = ConfigGlobals.g_MainWindow;
                lWindow.txtLicensedCompany.Content = m_cLicense.LicensedOrgName;
                lWindow.txtLicenseGroup.Content = m_cLicense.LicensedGroupName;
                lWindow.txtOrgId.Content = m_cLicense.LicensedOrgId;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// A licence file is accepted only when it is licence XML that loads; it then replaces the
        /// stored licence.
        /// </summary>
        public void ImportLicense()
        {
            int nPosn = 0;
            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ImportLicense");

                OpenFileDialog fd = new OpenFileDialog { DefaultExt = ".lic", Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*" };
                if (fd.ShowDialog(ConfigGlobals.g_MainWindow) != true)
                    return;

                string lLicenseString = File.ReadAllText(fd.FileName);
                if (!lLicenseString.StartsWith("<?"))
                    lLicenseString = File.ReadAllText(fd.FileName, new UnicodeEncoding());
                if (!lLicenseString.StartsWith("<?"))
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4171), ConfigGlobals.g_MainWindow);
                    return;
                }

                try
                {
                    using (MELRADEXLicense cLic = new MELRADEXLicense(SPIBaseSource.cSPI))
                        cLic.LoadLicenseString(lLicenseString, false);
                }
                catch (Exception ex)
                {
                    ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(6444) + "\r\n" + SPIException.SPI_ExceptionMessage(ex), ConfigGlobals.g_MainWindow);
                    return;
                }

                File.WriteAllText(SPIBaseSource.cSPI.SharedDataFolderForProductVersion + LicFileName, lLicenseString);
                LoadLicense();
                ConfigGlobals.g_WPFThemes.DisplayAlert(SPIBaseSource.SPI_Msg(4164), ConfigGlobals.g_MainWindow);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// Sends the activation request to the licence service; an accepted activation is saved.
        /// </summary>
        public void ActivateLicense()
        {
            int nPosn = 0;
            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ActivateLicense");

                string lMessages = "";
                if (m_cLicense.ActivateLicenses(m_cLicense.TempLicenseXML(), ref lMessages))
                {
                    m_cLicense.SaveLicenseChangesToFile(LicFileName, TempLicFileName, SPIBaseSource.cSPI.SharedDataFolderForProductVersion);
                    LoadLicense();
                }
                if ((lMessages ?? "").Length > 0)
                    ConfigGlobals.g_WPFThemes.DisplayAlert(lMessages, ConfigGlobals.g_MainWindow);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// Writes the activation request (the temporary licence) to a file for off-line activation.
        /// </summary>
        public void ExportActivation()
        {
            int nPosn = 0;
            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExportActivation");

                SaveFileDialog fd = new SaveFileDialog { FileName = "SPIActivationRequest.lic", DefaultExt = ".lic", Filter = "License Files (*.lic)|*.lic" };
                if (fd.ShowDialog(ConfigGlobals.g_MainWindow) == true)
                    File.WriteAllText(fd.FileName, m_cLicense.TempLicenseXML());
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }

        /// <summary>
        /// Writes one row per licensed product (counts, usage, expiration) as a CSV file.
        /// </summary>
        public void LicenseExportExcel()
        {
            int nPosn = 0;
            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LicenseExportExcel");

                SaveFileDialog fd = new SaveFileDialog { DefaultExt = ".csv", Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*" };
                if (fd.ShowDialog(ConfigGlobals.g_MainWindow) != true)
                    return;

                StringBuilder sb = new StringBuilder("Product,Servers,Workstations,UsedServers,UsedWorkstations,Expiration\r\n");
                foreach (var lItem in m_cLicense.LicenseSummaries)
                    sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5:yyyy-MM-dd}", lItem.Key, lItem.Value.Servers, lItem.Value.Workstations,
                        lItem.Value.UsedServers, lItem.Value.UsedWrksta, lItem.Value.Expiration));
                File.WriteAllText(fd.FileName, sb.ToString());
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }
    }
}
