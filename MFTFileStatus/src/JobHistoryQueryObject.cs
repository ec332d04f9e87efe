using System;
using System.Collections.ObjectModel;
using System.Linq;
using JalmeDor;

namespace MFTFileStatus
{
    /// <summary>
    /// The Job History tab: the job list to choose from and the job runs the selected hub returned.
    /// </summary>
    public class JobHistoryQueryObject
    {
        private const string ModuleName = "JobHistoryQueryObject";

        internal JobHistoryControl JobHistoryCtl { get; set; }
        public string ExportPath { get; set; } = "";
        /// <summary>The jobs (rule sets) of the selected hub, by name.</summary>
        public ObservableCollection<RuleSetStatus> JobSelectionItems { get; } = new ObservableCollection<RuleSetStatus>();
        public ObservableCollection<MFTJobStatistics> Items { get; } = new ObservableCollection<MFTJobStatistics>();

        /// <summary>Fills the job list from the rule sets the selected hub reported.</summary>
        public void LoadJobSelectionItems()
        {
            JobSelectionItems.Clear();
            foreach (RuleSetStatus Job in Globals.g_RuleSetDictionary.Values.OrderBy(j => j.ObjectName))
                JobSelectionItems.Add(Job);
        }

        /// <summary>
        /// Asks the hub for the run history of the job chosen in the job list (all jobs when none is).
        /// </summary>
        public void ExecuteQuery(HubStatus Hub, int PageNumber, long RangeNext)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ExecuteQuery");
                if (Hub == null)
                    return;
                RuleSetStatus Job = null;
                Globals.g_MainWindow.Dispatcher.Invoke(new Action(() =>
                {
                    Job = Globals.g_MainWindow.comboHistoryJobs.SelectedItem as RuleSetStatus;
                    Items.Clear();
                }));
                MFTFileStatusRequest Request = StatusProvider.NewRequest(MFTFileStatusRequest.CommandTypes.QueryJobStatistics);
                Request.RuleSetId = Job?.MFTRuleSetStatus.RuleSetId ?? Guid.Empty;
                Request.RangeStart = (int)RangeNext;
                Globals.g_MainWindow.BusyTaskStart("Querying Hub Service...");
                Globals.g_StatusProvider.SendQuery(Hub, Request, ReplyReceived);
            }
            catch (Exception ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(ex);
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        private void ReplyReceived(MFTFileStatusPkg Pkg)
        {
            if (Pkg.JobStatistics != null)
            {
                foreach (MFTJobStatistics Run in Pkg.JobStatistics)
                    Items.Add(Run);
            }
            if ((Pkg.Flags & MFTFileStatusPkg.MFTFileStatusPkg_Flags.EndOfReply) != 0 && (ExportPath ?? "").Length > 0)
                Globals.g_MainWindow.ExportHistoryReady();
        }
    }
}
