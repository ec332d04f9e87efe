/*
 * Holds the alert queries the Alerts tab can run and the alerts returned for the selected one. The
 * constructor seeds the list with one row named System Alerts and selects it, so SelectedQuery is
 * set from construction. ExecuteAlertsQuery copies the selected row's filters into a QueryAlerts
 * request, clears Alerts, starts the busy indicator and hands the request to the status provider,
 * whose callback appends the alerts of each package.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalmeDor;

namespace MFTFileStatus
{
    /// <summary>
    /// The Alerts tab: the saved alert queries (the first is the System Alerts query) and the alerts
    /// the selected hub returned for the selected one.
    /// </summary>
    public class AlertsQueryObject
    {
        private const string ModuleName = "AlertsQueryObject";

        public AlertsQueryObject()
        {
            SavedQueryList.Add(new QueryDB.AlertQueriesRow() { QueryName = "System Alerts" });
            SelectedQuery = SavedQueryList[0];
        }

        public List<QueryDB.AlertQueriesRow> SavedQueryList { get; } = new List<QueryDB.AlertQueriesRow>();
        public QueryDB.AlertQueriesRow SelectedQuery { get; set; }
        public ObservableCollection<MFTAlert> Alerts { get; } = new ObservableCollection<MFTAlert>();

        /// <summary>Asks the selected hub for the alerts of the selected query.</summary>
        public void ExecuteAlertsQuery()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteAlertsQuery");
                HubStatus Hub = Globals.g_StatusProvider.SelectedHubServer;
                // With no selected hub nothing is sent, and Alerts keeps its previous content.
                if (Hub == null)
                    return;
                QueryDB.AlertQueriesRow Query = SelectedQuery;
                MFTFileStatusRequest Request = StatusProvider.NewRequest(MFTFileStatusRequest.CommandTypes.QueryAlerts);
                // The OR keeps any flags NewRequest already set and adds the query's own.
                Request.Flags |= (MFTFileStatusRequest.MFTFileStatusRequest_Flags)Query.Flags;
                // The alert types travel in CommandText.
                Request.CommandText = Query.AlertTypes;
                Request.RuleSetId = Query.RuleSetId;
                Request.ServerId = Query.ServerId;
                Request.VolumeId = Query.VolumeId;
                Request.ParentFolderId = Query.FolderId;
                Request.FileId = Query.FileId;
                // A relative window takes precedence over DateLow. For example, NumDays 2 and
                // NumHours 3 at 12:00 UTC give a LowDate of 09:00 two days earlier, 51 hours back;
                // with both at zero or less, the stored DateLow is used.
                Request.LowDate = (Query.NumDays > 0 || Query.NumHours > 0) ?
                    DateTime.UtcNow.AddDays(-Query.NumDays).AddHours(-Query.NumHours) : Query.DateLow;
                Request.HighDate = Query.DateHigh;
                // Invoke waits until the list is cleared, so alerts from an earlier query are gone
                // before the new request is sent.
                Globals.g_MainWindow.Dispatcher.Invoke(new Action(() => Alerts.Clear()));
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                // The callback can run once per package; a package whose Alerts is null adds
                // nothing.
                Globals.g_StatusProvider.SendQuery(Hub, Request, Pkg =>
                {
                    if (Pkg.Alerts != null)
                        foreach (MFTAlert Alert in Pkg.Alerts) Alerts.Add(Alert);
                });
            }
            finally
            {
                // There is no catch, so an exception reaches the caller once the trace exit has
                // run.
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}
