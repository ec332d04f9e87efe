/*
 * Holds the program's shared static state, which other code reads and writes directly: the crypto
 * object, the theme, the product database hub, the main window, and schedule and server
 * references. Two helpers sit beside that state. One makes a dialog's owner the main window when
 * that window is visible. The other opens the compiled help file at a topic in the user's UI
 * language.
 */
using MFTDbHubLib;
using SPICryptoLib;
using IxlaLia;
using LandaRia;
using SPIStdBaseWLib;
using SPIWPFLib;
using SyncDBLib;
using SyncSQLDBLib;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace MFTUtil
{
    static class Globals
    {
        private const string ModuleName = "Globals";

        /// <summary>
        /// The values are explicit and not contiguous; 3 is not a member.
        /// </summary>
        internal enum DatabaseMethod
        {
            CreateNewJet = 1,
            OpenExistingJet = 2,
            CreateNewSQL = 4,
            OpenExistingSQL=5
        }

        internal static SPICrypto g_cCrypto;
        internal static WPFTheme g_WPFThemes = null;

        internal static string g_HelpTopicId = "";

        /// <summary>
        /// The product database.
        /// </summary>
        internal static MFTDbHub g_cMFTDb = null;

        /// <summary>
        /// The main window, so that it's accessible by any code.
        /// </summary>
        internal static MainWindow g_MainWindow = null;

        internal static DateTime g_DBCopyStart = SPIBase.DBDateZero;

        internal static MFTDbHubLib.Schedule g_ManualStartSchedule = null;

        internal static Guid g_AlwaysOnIntervalSetId = Guid.Empty;

        internal static int g_OldServerIdOfNewHubServer = 0;

        internal static MFTDbHubLib.Server g_Hubserver = null;

        internal static DatabaseMethod UserMethod;

        /// <summary>
        /// Sets the owner of a window to be the Main app window if it has been initialized and visibility is true.
        /// </summary>
        /// <param name="Win"></param>
        internal static void SetWinOwner(Window Win)
        {
            // A main window that is hidden or not yet created is not used as owner; the window is
            // centered on screen instead, and its Owner is left unchanged.
            if ((System.Windows.Application.Current.MainWindow != null) && (System.Windows.Application.Current.MainWindow.IsVisible))
                Win.Owner = System.Windows.Application.Current.MainWindow;
            else
                Win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Database opened for all active code.
        /// </summary>
        internal static MELRADEXAdoNet cAdoNet;
        internal static SyncDBAccess cSyncDBAccess;
        internal static SyncSQLDB g_Sync9DBAccess;
        internal static SPIBaseW g_cSPIW;


        public static void DisplayHelpTopic(string HelpTopicId = "")
        {
            int s = 0;
            try
            {
                s = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");

                // An empty or null topic id falls back to topic 1.
                if (string.IsNullOrEmpty(HelpTopicId))
                    HelpTopicId = "1";
                string twoLetter = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                // With a German UI culture, the first try is AppPath + de\MFT.de.chm; if that file
                // is missing, AppPath + MFT.chm is used.
                string HelpPath = SPIBaseSource.AppPath + twoLetter + "\\MFT." + twoLetter + ".chm";
                if (!File.Exists(HelpPath))
                    HelpPath = SPIBaseSource.AppPath + "MFT.chm";
                // The working directory of the whole process changes to the help file's folder and
                // stays changed after this method returns.
                System.Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpPath);
                Help.ShowHelp(new System.Windows.Forms.Form(), HelpPath, HelpNavigator.TopicId, HelpTopicId);
            }
            catch (Exception err)
            {
                g_WPFThemes.DebugNotify(err);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(s);
            }
        }

    }
}
