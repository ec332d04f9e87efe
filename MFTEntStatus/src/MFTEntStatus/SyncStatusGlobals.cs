/*
 * Shared application state for the status viewer. The main window, theme, status monitor,
 * connector set and tracing switches are static fields that other classes read and set directly.
 * Assigning g_cStatusMon moves its two event handlers to the new monitor. Those handlers add up
 * the per-machine alert counts into the main window and record the UTC time of the latest
 * status-list change. CreateClientsFromDB turns each configured service into a service item, and
 * DisplayHelpTopic opens the compiled help file that matches the UI language.
 */
using MFTConnectorLib;
using Microsoft.Win32;
using SPIComConfigLib;
using SPIComServiceSetLib;
using LandaRia;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using ObleRen;
using SPIWPFLib;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Windows;
using static SPIWPFLib.WPFScreen;

namespace MFTEntStatus
{
    static class SyncStatusGlobals
    {
        const string ModuleName = "SyncStatusGlobals";

        public static EnterpriseStatus g_frmEntStatus;

        public static SPIWPFLib.WPFTheme g_WPFThemes;

        private static StatusMon _g_cStatusMon;

        internal static Dictionary<Guid, ComServiceItem> ComServiceByDBGuid = new Dictionary<Guid, ComServiceItem>();

        internal static MFTConnectorSet ConnectorSet;

        internal static double g_AlertsWidth;
        internal static double g_AlertsHeight;

        public static bool WrapTracingOn = false;
        public static bool AgentTracingOn = false;

        /// <summary>
        /// Starts ten seconds after type initialization. Each StatusListChanged event resets it to
        /// the current UTC time.
        /// </summary>
        internal static DateTime LastRuleSetListChange = DateTime.UtcNow.AddSeconds(10);

        /// <summary>
        /// The setter is Synchronized, so for this static property it runs under a lock on the
        /// type. It detaches the handlers from the old monitor before storing the new one, so a
        /// replaced monitor no longer updates the window. Assigning null only detaches.
        /// </summary>
        internal static StatusMon g_cStatusMon
        {
            get { return _g_cStatusMon; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if ((_g_cStatusMon != null))
                {
                    _g_cStatusMon.StatusListChanged -= g_cStatusMon_StatusListChanged;
                    _g_cStatusMon.PropertyChanged -= g_cStatusMon_PropertyChanged;
                }
                _g_cStatusMon = value;
                if ((value != null))
                {
                    value.StatusListChanged += g_cStatusMon_StatusListChanged;
                    value.PropertyChanged += g_cStatusMon_PropertyChanged;
                }
            }
        }
        /// <summary>
        /// Rebuilds the total from scratch on each NumSystemAlerts change instead of adding a
        /// difference. For example, machines with 2 and 3 alerts give 5. g_frmEntStatus must be
        /// assigned before the monitor raises this event.
        /// </summary>
        private static void g_cStatusMon_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NumSystemAlerts")
            {
                g_frmEntStatus.NumSystemAlerts = 0;
                foreach (int numAlerts in g_cStatusMon.NumSystemAlertsByMachine.Values)
                {
                    g_frmEntStatus.NumSystemAlerts += numAlerts;
                }
            }
        }

        /// <summary>
        /// Calls FindOrCreateServiceItem once for each service configuration, passing an empty
        /// second argument and the AC_SERVERS_FROM_XML flag. Exceptions are logged and rethrown, so
        /// the caller's handler deals with them.
        /// </summary>
        internal static void CreateClientsFromDB()
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("SyncStatusGlobals.CreateClientsFromDB");

                foreach (ServiceConfig cService in g_cStatusMon.ServiceSet.clsSPIComConfig.ServiceConfigList())
                {
                    g_cStatusMon.ServiceSet.FindOrCreateServiceItem(cService.ComputerName, "", SPIStdEnumLib.MFTEnums.AgentConfig_Flags.AC_SERVERS_FROM_XML);
                }
                ;
            }
            catch (Exception er)
            {
                SPIBaseSource.SPI_AssertErrAttach(er);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }

        }

        private static void g_cStatusMon_StatusListChanged(System.Collections.ObjectModel.ObservableCollection<JobStatusItem> ChangedList, NotifyCollectionChangedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("SyncStatusGlobals.g_cStatusMon_StatusListChanged");

                // Only the time of the change is stored. The changed list and the event arguments
                // are not read.
                LastRuleSetListChange = DateTime.UtcNow;
            }
            catch (Exception er)
            {
                g_WPFThemes.DebugNotify(er);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// A null or empty topic falls back to "1". The method first looks for a culture-specific
        /// file: with a French UI this is AppPath + "fr\MFT.fr.chm". If that file does not exist,
        /// it uses AppPath + "MFT.chm". The process working directory is changed to the help file's
        /// folder before the file is opened by topic id.
        /// </summary>
        public static void DisplayHelpTopic(string HelpTopicId = "")
        {
            const string ModuleName = "DisplayHelpTopic";

            int RoutineIdx = 0;
            string HelpFilename;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter("SyncStatusGlobals.DisplayHelpTopic");

                if (String.IsNullOrEmpty(HelpTopicId))
                {
                    HelpTopicId = "1";
                }

                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                HelpFilename = SPIBaseSource.AppPath + culture + "\\MFT." + culture + ".chm";
                if (File.Exists(HelpFilename) == false)
                {
                    HelpFilename = SPIBaseSource.AppPath + "MFT.chm";
                }

                System.Environment.CurrentDirectory = SPIBaseSource.cSPI.SPI_GetDirFromPath(HelpFilename);
                // A new Form is passed as the parent window of the help viewer, and TopicId
                // navigation uses HelpTopicId as the topic.
                System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Form(), HelpFilename, System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
            }
            catch (Exception er)
            {
                g_WPFThemes.DebugNotify(er);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        public enum SyncCancelChoices
        {
            IgnoreRequest = 0,
            CancelSkipStep = 2,
            CancelSkipJob = 3
        }

        public const int HelpNavigator_TopicId = 15;
    }
}
