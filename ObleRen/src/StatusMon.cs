/*
 * Keeps live status rows for display from status packages delivered by one service set per watched
 * product. Each package flows through ProcessStatusPackages under one lock: it creates or updates
 * a job row keyed by schedule, database and rule set. That job row is placed under a per-folder
 * group row, and the sender's alert count and hub totals are then refreshed. Job and group rows
 * share one case-insensitive dictionary, which is the only lookup for existing rows; the
 * observable lists are what the display binds to. Dispose detaches and disposes the sets so no
 * further packages arrive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;
using static SPIBaseSource;

namespace ObleRen
{
    /// <summary>
    /// The status monitor of the status programs. It holds one service set per product it watches
    /// and builds the status rows from the status packages those sets receive: a JobStatusItem per
    /// job, a group row per desktop folder (its counters are the sum of its jobs, pushed up by the
    /// rows themselves) and a HubStatusItem per hub whose counters are the totals of its jobs.
    /// </summary>
    public class StatusMon : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Prefix of the routine names passed to SPIEnter, and the JobDisplayId given to each
        /// service set.
        /// </summary>
        private const string ModuleName = "StatusMon";

        /// <summary>
        /// Raised for every change of StatusList, with the list itself as first argument.
        /// </summary>
        public delegate void StatusListChangedEventHandler(ObservableCollection<JobStatusItem> ChangedList, NotifyCollectionChangedEventArgs e);
        public event StatusListChangedEventHandler StatusListChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly SPIBase m_cSPI;
        private readonly string m_ComputerName;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Holds both job rows and group rows under their keys, ignoring case; it is only read or
        /// changed under m_Lock.
        /// </summary>
        private readonly Dictionary<string, JobStatusItem> m_Rows = new Dictionary<string, JobStatusItem>(StringComparer.OrdinalIgnoreCase);
        private bool disposedValue;

        /// <summary>Job and group rows; groups are top-level rows, their jobs are in Children.</summary>
        public ObservableCollection<JobStatusItem> StatusList { get; } = new ObservableCollection<JobStatusItem>();
        /// <summary>One row per hub that sent status.</summary>
        public ObservableCollection<HubStatusItem> HubList { get; } = new ObservableCollection<HubStatusItem>();
        /// <summary>The latest system alert count of each publishing computer.</summary>
        public Dictionary<string, int> NumSystemAlertsByMachine { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>One service set per watched product.</summary>
        public List<ComServiceSet> ServiceSets { get; } = new List<ComServiceSet>();
        /// <summary>The first product's service set; null when no product is watched.</summary>
        public ComServiceSet ServiceSet => ServiceSets.Count > 0 ? ServiceSets[0] : null;

        public StatusMon(SPIBase clsSPI, string ComputerName) : this(clsSPI, new List<SPIBase.ProductIds> { clsSPI.SPI_ProductId }, ComputerName)
        {
        }

        public StatusMon(SPIBase clsSPI, List<SPIBase.ProductIds> AllowedProducts, string ComputerName)
        {
            // Starts at 0 so the finally block has a value to pass to SPIExit even when SPIEnter
            // throws.
            int RoutineIdx = 0;
            try
            {
                // Also stores the SPIBase in the static cSPI imported from SPIBaseSource, so any
                // StatusMon built later replaces the value there.
                cSPI = clsSPI;
                m_cSPI = clsSPI;
                m_ComputerName = ComputerName;
                RoutineIdx = m_cSPI.SPIEnter(ModuleName + ".New");
                // Subscribed before any service set is added, so rows created by the first
                // packages are already relayed.
                StatusList.CollectionChanged += (s, e) => StatusListChanged?.Invoke(StatusList, e);
                foreach (SPIBase.ProductIds ProductId in AllowedProducts)
                    AddServerSet(ProductId);
            }
            finally
            {
                clsSPI.SPIExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Adds the service set of a product: its configuration is loaded and its status packages
        /// come to this monitor.
        /// </summary>
        public ComServiceSet AddServerSet(SPIBase.ProductIds ProductId)
        {
            // Each call adds a new set, even for a product already watched, so listing a product
            // twice makes its packages processed by two sets.
            var ComConfig = new SPIComConfig(m_cSPI, ProductId);
            ComConfig.InitServiceConfig2(false, false);
            var Set = new ComServiceSet(m_cSPI, ComConfig);
            Set.JobDisplayId = ModuleName;
            // The handler runs on whatever thread the set raises the event on, which is why
            // processing takes m_Lock.
            Set.StatusPackagesEvent += ProcessStatusPackages;
            ServiceSets.Add(Set);
            return Set;
        }

        /// <summary>
        /// Creates or updates the rows of each package and rolls the counters up to the group
        /// and hub rows.
        /// </summary>
        public void ProcessStatusPackages(StatusPackage[] StatusPackages, Guid ComServiceId)
        {
            int RoutineIdx = m_cSPI.SPIEnter(ModuleName + ".ProcessStatusPackages");
            try
            {
                // Rows, dictionaries and observable collections are changed and their events
                // raised while this lock is held, on the delivering thread.
                lock (m_Lock)
                {
                    foreach (StatusPackage Pkg in StatusPackages)
                    {
                        // Null entries in the batch are skipped rather than failing the whole
                        // batch.
                        if (Pkg == null) continue;
                        // A package without a publisher is booked under the empty name, so it gets
                        // a hub row with an empty HubName.
                        string Machine = Pkg.PublisherMachine ?? "";
                        // Packages carrying neither job status nor statistics only update the
                        // alert count and hub totals.
                        if (Pkg.JobStatus != null || Pkg.JobStatistics != null)
                            UpdateJobRow(Pkg, ComServiceId);
                        int Prior;
                        // The first package from a machine always counts as a change, even with 0
                        // alerts; e.g. counts 3, 3, 0 update the hub and raise PropertyChanged on
                        // the first and third package only.
                        if (!NumSystemAlertsByMachine.TryGetValue(Machine, out Prior) || Prior != Pkg.NumSystemAlerts)
                        {
                            NumSystemAlertsByMachine[Machine] = Pkg.NumSystemAlerts;
                            FindOrCreateHub(Machine).HubSystemAlerts = Pkg.NumSystemAlerts;
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NumSystemAlerts"));
                        }
                        // Runs for every package, so every publisher gets a hub row and its totals
                        // are recomputed from all job rows each time.
                        UpdateHubTotals(Machine);
                    }
                }
            }
            finally
            {
                m_cSPI.SPIExit(RoutineIdx);
            }
        }

        private void UpdateJobRow(StatusPackage Pkg, Guid ComServiceId)
        {
            // Without JobStatus, an object holding only the package's DBGuid and ScheduleId is
            // used so the code below can read ScheduleId and FolderId either way.
            JobStatus Status = Pkg.JobStatus ?? new JobStatus { DBGuid = Pkg.DBGuid, ScheduleId = Pkg.ScheduleId };
            // The package's ScheduleId wins unless it is 0; e.g. package id 0 with
            // JobStatus.ScheduleId 17 keys the row by 17.
            string Key = JobStatusItem.CreateJobKey(Pkg.ScheduleId != 0 ? Pkg.ScheduleId : Status.ScheduleId, Pkg.DBGuid, Pkg.RuleSetId);
            JobStatusItem Row;
            // Placement under a group or at top level is decided only here, when the row is
            // created; a later FolderId change does not move the row.
            if (!m_Rows.TryGetValue(Key, out Row))
            {
                Row = new JobStatusItem
                {
                    JobId = Pkg.JobId,
                    DBGuid = Pkg.DBGuid,
                    ScheduleId = Status.ScheduleId,
                    RuleSetId = Pkg.RuleSetId,
                    JobKey = Pkg.JobKey,
                    ComServiceId = ComServiceId,
                    DesktopFolderId = Status.FolderId
                };
                m_Rows.Add(Key, Row);
                if (Status.FolderId != 0)
                {
                    JobStatusItem Group = FindOrCreateGroup(Pkg.DBGuid, Status.FolderId, Status.DesktopFolderName);
                    // ParentNode is set before any counter setter runs, so even the first
                    // statistics reach the group row.
                    Row.ParentNode = Group;
                    Group.Children.Add(Row);
                    Group.ChildrenListUpdated();
                }
                else
                {
                    // Jobs with FolderId 0 have no group and are listed at top level beside the
                    // group rows.
                    StatusList.Add(Row);
                }
            }
            // Updated on every package, so a job moves to the hub of whichever machine published
            // it last.
            Row.ServerName = Pkg.PublisherMachine;
            // Status fields are copied only from a real JobStatus, never from the object built
            // when it is missing.
            if (Pkg.JobStatus != null)
            {
                Row.ScheduleName = Status.JobName;
                Row.JobStatus = (SPIEnums.JobObjectStatus)(int)Status.Status;
                Row.JobStartTime = Status.JobStartTime;
                Row.JobCompletedTime = Status.JobCompletedTime;
                Row.NextExecution = Status.NextExecution;
            }
            JobStatistics Stats = Pkg.JobStatistics;
            if (Stats != null)
            {
                // Each setter pushes its change into the group row.
                Row.BytesCopied = Stats.BytesCopied;
                Row.BytesTransmitted = Stats.BytesTransmitted;
                Row.NumJrnlEvents = Stats.JournalItemsProcessed;
                Row.NumJrnlSkipped = Stats.JournalItemsSkipped;
                Row.ItemsScanned = Stats.FilesScanned;
                Row.FoldersScanned = Stats.FoldersScanned;
                // Files and folders are added together, e.g. 5 files and 2 folders added give
                // ItemsAdded 7; deleted and altered counts are summed the same way.
                Row.ItemsAdded = Stats.FilesAdded + Stats.FoldersAdded;
                Row.ItemsReplaced = Stats.FilesReplaced;
                Row.ItemsDeleted = Stats.FilesDeleted + Stats.FoldersDeleted;
                Row.ItemsAltered = Stats.FilesAltered + Stats.FoldersAltered;
                Row.NumExceptions = Stats.NumExceptions;
                Row.NumLocks = Stats.NumLocks;
                Row.NumActiveTasks = Stats.NumActiveTasks;
                Row.NumQueuedTasks = Stats.NumQueuedTasks;
                Row.QueuedRetries = Stats.NumQueuedForRetry;
                Row.QueuedFolderScans = Stats.QueuedFolderScans;
                Row.QueuedJrnlEvents = Stats.QueuedJrnlEvents;
                Row.QueuedFolderItems = Stats.QueuedFolderItems;
                Row.NumAlerts = Stats.NumAlerts;
            }
            // Copied for every package that reaches this method, with or without statistics.
            Row.NumSystemUnresolvedAlerts = Pkg.NumSystemUnresolvedAlerts;
        }

        private JobStatusItem FindOrCreateGroup(Guid DBGuid, int FolderId, string FolderName)
        {
            // Group keys use Guid.Empty where job keys use the rule set, and live in m_Rows beside
            // the job keys.
            string Key = JobStatusItem.CreateGroupKey(DBGuid, FolderId, Guid.Empty);
            JobStatusItem Group;
            if (!m_Rows.TryGetValue(Key, out Group))
            {
                // A group row is created with the folder name from the first job of that folder; a
                // null name becomes the empty string.
                Group = new JobStatusItem { IsGroup = true, DBGuid = DBGuid, DesktopFolderId = FolderId, ScheduleName = FolderName ?? "" };
                m_Rows.Add(Key, Group);
                StatusList.Add(Group);
            }
            return Group;
        }

        private HubStatusItem FindOrCreateHub(string HubName)
        {
            // Hubs are matched by ordinal comparison of invariant-uppercased names, through a
            // linear search of HubList on each call.
            HubStatusItem Hub = HubList.FirstOrDefault(h => string.Equals(h.HubNameUpper, HubName.ToUpperInvariant(), StringComparison.Ordinal));
            if (Hub == null)
            {
                Hub = new HubStatusItem { HubName = HubName, HubNameUpper = HubName.ToUpperInvariant() };
                HubList.Add(Hub);
            }
            return Hub;
        }

        /// <summary>
        /// A hub row's counters are the totals of the job rows (not the group rows) it ran.
        /// </summary>
        private void UpdateHubTotals(string HubName)
        {
            HubStatusItem Hub = FindOrCreateHub(HubName);
            // IsJob keeps group rows out, so folder totals are not counted twice; the match is on
            // the name each row last recorded in ServerName.
            List<JobStatusItem> Jobs = m_Rows.Values.Where(r => r.IsJob && string.Equals(r.ServerName, HubName, StringComparison.OrdinalIgnoreCase)).ToList();
            Hub.HubActiveActions = Jobs.Sum(r => r.NumActiveTasks);
            Hub.HubActionsQueued = Jobs.Sum(r => r.NumQueuedTasks);
            Hub.HubLockCount = Jobs.Sum(r => r.NumLocks);
            Hub.HubQueuedFolderScans = Jobs.Sum(r => r.QueuedFolderScans);
            // QueuedFileStateScans, the active scan counts and QueuedDestBytes are not set by
            // UpdateJobRow, so these sums use whatever those row properties hold.
            Hub.HubQueuedStateScans = Jobs.Sum(r => r.QueuedFileStateScans);
            Hub.HubActiveFolderScans = Jobs.Sum(r => r.NumActiveFolderScans);
            Hub.HubActiveStateScans = Jobs.Sum(r => r.NumActiveFileStateScans);
            Hub.HubDestBytesQueued = Jobs.Sum(r => r.QueuedDestBytes);
        }

        public void Dispose()
        {
            // The flag makes a second Dispose call do nothing.
            if (disposedValue) return;
            disposedValue = true;
            foreach (ComServiceSet Set in ServiceSets)
            {
                // The handler is removed before the set is disposed, so nothing the set raises
                // while shutting down reaches this monitor; the rows and lists are kept as they
                // are.
                Set.StatusPackagesEvent -= ProcessStatusPackages;
                Set.Dispose();
            }
            ServiceSets.Clear();
        }
    }
}
