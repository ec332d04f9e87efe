using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using JalmeDor;

namespace MFTFileStatus
{
    /// <summary>The completed actions a query read, loaded LoadSize records at a time.</summary>
    public class CompletedActionsList : ObservableCollection<MFTCompletedAction>
    {
        public int LoadSize { get; set; } = 500;
    }

    /// <summary>
    /// The Actions Log tab: its query, the completed actions the selected hub returned and the
    /// export that waits for them.
    /// </summary>
    public class LogQueryObject : INotifyPropertyChanged
    {
        private const string ModuleName = "LogQueryObject";

        public QueryDB.ActionsQueriesRow SelectedQuery { get; set; } = new QueryDB.ActionsQueriesRow();
        internal ActionLogControl ActionLogCtl { get; set; }
        /// <summary>When set, the query reads up to g_MaxLogRecords records and ExportActionsReady writes them here.</summary>
        public string ExportPath { get; set; } = "";
        public CompletedActionsList CompletedActionsVirtualList { get; private set; } = new CompletedActionsList();

        private int m_TotalItemsAvailable;
        public int TotalItemsAvailable
        {
            get { return m_TotalItemsAvailable; }
            set { m_TotalItemsAvailable = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TotalItemsAvailable")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Empties the grid for a new query.</summary>
        public void RebindLogGrid()
        {
            CompletedActionsVirtualList = new CompletedActionsList();
            TotalItemsAvailable = 0;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CompletedActionsVirtualList"));
        }

        /// <summary>
        /// Asks the hub for the completed actions of the query from record RangeNext on; the caller
        /// has started the busy indicator.
        /// </summary>
        public void ExecuteQuery(HubStatus Hub, int PageNumber, long RangeNext)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteQuery");
                if (Hub == null)
                {
                    Globals.g_MainWindow.BusyTaskEnd();
                    return;
                }
                MFTFileStatusRequest Request = StatusProvider.NewRequest(MFTFileStatusRequest.CommandTypes.QueryCompleted);
                Request.Flags |= (MFTFileStatusRequest.MFTFileStatusRequest_Flags)SelectedQuery.Flags;
                Request.RuleSetId = SelectedQuery.RuleSetId;
                Request.ServerId = SelectedQuery.ServerId;
                Request.VolumeId = SelectedQuery.VolumeId;
                Request.ParentFolderId = SelectedQuery.FolderId;
                Request.FileId = SelectedQuery.FileId;
                Request.ExecId = SelectedQuery.ExecId;
                Request.GroupId = SelectedQuery.GroupId;
                Request.LowDate = (SelectedQuery.NumDays > 0 || SelectedQuery.NumHours > 0) ?
                    DateTime.UtcNow.AddDays(-SelectedQuery.NumDays).AddHours(-SelectedQuery.NumHours) : SelectedQuery.DateLow;
                Request.HighDate = SelectedQuery.DateHigh;
                Request.RangeStart = (int)RangeNext;
                Request.RangeNumRecords = CompletedActionsVirtualList.LoadSize;
                Globals.g_StatusProvider.SendQuery(Hub, Request, Pkg => ReplyReceived(Pkg, Hub, PageNumber));
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Adds a reply's actions; at its end an export reads the next page until it has all records
        /// (at most g_MaxLogRecords) and then writes the file.
        /// </summary>
        private void ReplyReceived(MFTFileStatusPkg Pkg, HubStatus Hub, int PageNumber)
        {
            if (Pkg.CompletedActions != null)
            {
                foreach (MFTCompletedAction Action in Pkg.CompletedActions)
                    CompletedActionsVirtualList.Add(Action);
            }
            TotalItemsAvailable = Pkg.TotalItemsAvailable;
            if ((Pkg.Flags & MFTFileStatusPkg.MFTFileStatusPkg_Flags.EndOfReply) == 0 || (ExportPath ?? "").Length == 0)
                return;
            if (CompletedActionsVirtualList.Count < Math.Min(TotalItemsAvailable, Globals.g_MaxLogRecords) &&
                (Pkg.CompletedActions?.Count ?? 0) > 0)
            {
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                ExecuteQuery(Hub, PageNumber + 1, CompletedActionsVirtualList.Count);
                return;
            }
            Globals.g_MainWindow.ExportActionsReady();
        }
    }
}
