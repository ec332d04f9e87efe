using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalmeDor;
using LandaRia;
using MFTConnectorLib;
using SPIComServiceSetLib;

namespace MFTFileStatus
{
    /// <summary>
    /// Holds state shared by the whole program: the main window, the theme, the service and
    /// connector sets, the hub list, the status provider and the query objects of each tab.
    /// </summary>
    internal static class Globals
    {
        private const string ModuleName = "Globals";

        /// <summary>The tab whose content is shown; the commands' CanExecute test it.</summary>
        internal enum TabType { None, RootPathSummary, BrowseFiles, RuleSets, ActionLog, History, Alerts }

        internal static MainWindow g_MainWindow;
        internal static SPIWPFLib.WPFTheme g_WPFThemes;
        internal static ComServiceSet ServiceSet;
        internal static MFTConnectorSet ConnectorSet;
        internal static StatusProvider g_StatusProvider;
        internal static LogQueryObject g_LogQueryObject;
        internal static JobHistoryQueryObject g_JobHistoryQueryObject;
        internal static AlertsQueryObject g_AlertsQueryObject;
        internal static TabType g_SelectedTabType = TabType.None;

        /// <summary>The hubs identified in the connection configuration (LoadHubServers).</summary>
        internal static ObservableCollection<HubStatus> g_HubServers = new ObservableCollection<HubStatus>();
        /// <summary>A hub named on the command line (/H or /8), added to g_HubServers when the window loads.</summary>
        internal static HubStatus g_HubFromInit;
        internal static string g_LastHubServerNameUpper;
        /// <summary>Set when the program is started from an endpoint (no operand sets it): Identify Hubs is hidden.</summary>
        internal static bool g_FromEndpoint;
        /// <summary>An actions log query given on the command line (/L, /E, /G), run once the first hub is loaded.</summary>
        internal static QueryDB.ActionsQueriesRow g_StartupLogQuery;
        internal static readonly object g_LockStatusItems = new object();
        /// <summary>Exports of the actions log are truncated to this many records.</summary>
        internal static int g_MaxLogRecords = 100000;

        /// <summary>The root node of the Rule Sets tree (the selected hub's rule sets).</summary>
        internal static TreeNodeObject g_RuleSetRootNode = new TreeNodeObject(new StatusObject(StatusObject.StatusObjectType.Hub, "Rule Sets"));
        /// <summary>The selected hub's rule sets by RuleSetId.</summary>
        internal static Dictionary<Guid, RuleSetStatus> g_RuleSetDictionary = new Dictionary<Guid, RuleSetStatus>();

        internal static void DisplayAlert(string Msg)
        {
            g_WPFThemes.DisplayAlert(Msg, g_MainWindow);
        }

        /// <summary>
        /// Asks the selected hub for the detailed status of a rule set; the reply arrives as a status
        /// package like every other.
        /// </summary>
        internal static void DisplayDetailedStatus(Guid RuleSetId)
        {
            MFTHubRequest Request = new MFTHubRequest();
            Request.RequestType = MFTHubRequest.RequestTypes.DetailedStatus;
            Request.RequestId = Guid.NewGuid();
            Request.RuleSetId = RuleSetId;
            g_MainWindow.BusyTaskStart("Sending command...");
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                g_StatusProvider.ExecuteHubRequest(Request, g_MainWindow);
            });
        }

        /// <summary>Opens the help file at a topic.</summary>
        internal static void DisplayHelpTopic(string HelpTopicId)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DisplayHelpTopic");
                System.Windows.Forms.Help.ShowHelp(null, SPIBaseSource.AppPath + "MFT.chm", System.Windows.Forms.HelpNavigator.TopicId, HelpTopicId);
            }
            catch (Exception ex)
            {
                g_WPFThemes.DebugNotify(ex, g_MainWindow);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
