/*
 * Holds static state shared by the configuration program's windows and opens its compiled help
 * file at a topic. DisplayHelpTopic prefers a help file in a subfolder named for the UI culture's
 * two-letter language, falls back to the one in the program folder, makes that file's folder the
 * current directory, then shows the topic. Failures are reported through g_WPFThemes, so the theme
 * must be set before help is opened.
 */
using ObleRen;
using SPIComServiceSetLib;
using SPIWPFLib;
using StatusWebConfigurationLib;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace StatusWebConfig
{
    /// <summary>
    /// State shared by the configuration program's windows: the theme, the Status Web
    /// configuration, the status monitor with its current service set, the listed servers and the
    /// license data of the License tab.
    /// </summary>
    internal static class ConfigGlobals
    {
        private const string ModuleName = "ConfigGlobals";

        internal static WPFTheme g_WPFThemes;
        internal static MainWindow g_MainWindow;
        internal static StatusWebConfiguration g_StatusWebConfiguration;
        internal static StatusMon g_StatusMon;
        internal static ComServiceSet g_CurServiceSet;
        internal static ObservableCollection<SchedulerServiceItem> g_Servers = new ObservableCollection<SchedulerServiceItem>();
        internal static LicenseData g_cLicenseData;

        internal static void DisplayHelpTopic(string HelpTopicId = "")
        {
            int nPosn = 0;

            try
            {
                nPosn = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");

                // An empty topic id opens topic "1".
                if (string.IsNullOrEmpty(HelpTopicId))
                    HelpTopicId = "1";

                string lCulture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                // For a German UI this gives AppPath + "de\MFT.de.chm", so AppPath must already
                // end with a separator.
                string lHelpFilename = SPIBaseSource.AppPath + lCulture + "\\MFT." + lCulture + ".chm";
                if (File.Exists(lHelpFilename) == false)
                    lHelpFilename = SPIBaseSource.AppPath + "MFT.chm";

                System.Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(lHelpFilename);
                System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Form(), lHelpFilename, System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                // Receives 0 when SPIEnter itself threw.
                SPIBaseSource.cSPI.SPIExit(nPosn);
            }
        }
    }
}
