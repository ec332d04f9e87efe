/*
 * Holds the live status, display text and counters of one scheduled job or job group, for binding
 * to a WPF screen through INotifyPropertyChanged. Most setters ignore a repeated value, store a
 * new one, mark HasChanges, and raise PropertyChanged for the property and for every computed
 * property that reads it. Items form a tree through ParentNode and Children. Many count setters
 * push only the change since their last push into the parent, so a parent holds the sum of its
 * attached children. UpdateParentCounts adds or removes a child's whole totals and must run when a
 * child is attached or detached. Icon text is computed lazily and cached until JobStatus changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using System.Text;
using static SPIBaseSource;
using LandaRia;
using SPIStdEnumLib;     //Configuration Services common enum functions

namespace ObleRen
{
    /// <summary>
    /// Serializable so the item can travel with the standard .NET serializers. CompareTo orders
    /// items by JobIconSort, then ScheduleName, then SchedulerName.
    /// </summary>
    [Serializable]
    public class JobStatusItem : INotifyPropertyChanged, IComparable<JobStatusItem>
    {
        /// <summary>
        /// Central notifier used by every setter. SetHasChanges is false only from ElapsedTime when
        /// the rounded minute count has not moved, so per-second ticks refresh the screen without
        /// marking the item dirty.
        /// </summary>
        private void OnPropertyChanged(string name, bool SetHasChanges = true)
        {
            //Set the HasChanges property so objects can be saved when changes occur.
            if (SetHasChanges)
            {
                // HasChanges is set even when nothing is subscribed, so an item built off screen
                // still reports changes. Nothing in this class clears the flag.
                HasChanges = true;
            }

            if (PropertyChanged != null)
            {
                // Logging runs only when at least one listener is attached, so changes made before
                // binding are not logged.
                if (cSPI.cSPILog.LogIsActive)
                    cSPI.cSPILog.InsertMsg(String.Format("JobStatusItem changed {0}", name), true, true);

                // The sender is always this item and the argument carries only the property name.
                // A WPF binding re-reads that property, which is how computed getters such as
                // JobPackageLine refresh.
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The field target puts NonSerialized on the compiler-generated delegate field behind the
        /// event. Subscribers such as screen controls are therefore left out when the item is
        /// serialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        //Scheduler Name, a job can run on multiple schedulers.
        private SortedDictionary<string, Guid> _SchedulerList = new SortedDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Internal, so only code in this assembly can create items. All other state starts from
        /// field initialisers: empty strings, SPIBase.DBDateZero for the three dates, and an empty
        /// SchedulerList that ignores case in its keys.
        /// </summary>
        internal JobStatusItem()
        {
        }
        //Has changes so it knows it must be saved.
        public bool HasChanges { get; set; }

        //Application Id, for determining which COM interface to use.
        public SPIBase.ProductIds ProductId { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        public Guid ComServiceId { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        public Guid DBGuid { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        private Guid _JobId;
        public Guid JobId
        {
            get
            {
                return _JobId;
            }

            set
            {
                // Assigning an equal Guid is ignored, so neither HasChanges nor PropertyChanged is
                // touched. The same guard is used by almost every setter below.
                if (value != _JobId)
                {
                    _JobId = value;

                    OnPropertyChanged("JobId");
                }
            }
        }

        //Scheduler name or names to display for this job.
        public string SchedulerName
        {
            // The display name is chosen in priority order. A busy job shows ServerName in upper
            // case. A non-blank PreferredSchedulerName is shown in upper case next. A single
            // SchedulerList key is shown as stored. An empty list falls back to ServerName in
            // lower case. Two or more keys become one line each. For example, keys "Beta" and
            // "alpha" give "alpha", a line break, and "Beta".
            get
            {
                //Job currently running, show the scheduler actually running the job.
                if (IsBusy)
                    return ServerName.ToUpperInvariant();

                //Scheduler grid preferred scheduler, if entered and valid.
                if ((PreferredSchedulerName ?? string.Empty).Length > 0)
                    return PreferredSchedulerName.ToUpperInvariant();

                // ElementAtOrDefault(0) on a one-entry dictionary returns that key, so the case
                // the caller stored it in is kept.
                if (SchedulerList.Count == 1)
                {
                    //1 row, return name.
                    return SchedulerList.Keys.ElementAtOrDefault(0);
                }

                // ServerName starts as "" and its setter refuses blanks, so this branch returns ""
                // until a server name has been set.
                if (SchedulerList.Count == 0)
                {
                    //No data, return last known scheduler.
                    return ServerName.ToLowerInvariant();
                }

                //Return lines in alpabetical order with CrLf in between.
                List<string> OrderedList = SchedulerList.Keys.OrderBy(s => s).ToList();

                // OrderBy with the default string comparer sorts in current-culture order. This
                // can differ from the ordinal, case-insensitive order of the SortedDictionary,
                // which SchedulerNameList uses.
                return string.Join(Environment.NewLine, OrderedList);
            }
        }

        //Comma separated list of the schedulers this job can run on.
        public string SchedulerNameList
        {
            get
            {
                // The keys come out in the dictionary's ordinal, case-insensitive order, joined by
                // ", ". An empty list gives "".
                return string.Join(", ", SchedulerList.Keys.ToArray());
            }
        }

        //Scheduler Name, a job can run on multiple schedulers.
        public SortedDictionary<string, Guid> SchedulerList
        {
            get
            {
                // Returns the live dictionary, not a copy, and the property has no setter. Adding
                // or removing keys raises no event, so callers must call SchedulerListChanged
                // afterwards to refresh SchedulerName and SchedulerNameList.
                return _SchedulerList;
            }
        }

        //Signal updates to collection list.
        internal void SchedulerListChanged()
        {
            //Notifiy listener there are changes.
            OnPropertyChanged("SchedulerName");
            // Each of the three notifications also sets HasChanges, so a change to the scheduler
            // list marks the item for saving.
            OnPropertyChanged("SchedulerList");
            OnPropertyChanged("SchedulerNameList");
        }

        // The last scheduler to update this item, not necessarily the current scheduler if job has moved.
        // Use SchedulerName to see current scheduler.
        private string _ServerName = "";
        public string ServerName
        {
            get
            {
                return _ServerName;
            }

            set
            {
                // A null or empty value is dropped even when it differs from the stored name, so
                // the last non-blank server name is kept.
                if (value != _ServerName)
                {
                    if ((value ?? string.Empty).Length > 0)
                    {
                        _ServerName = value;
                        // Only SchedulerName is notified here. Bindings to ServerName are not told
                        // about the change.
                        OnPropertyChanged("SchedulerName");
                    }
                }
            }
        }

        //Prefereed scheduler, if defined then that name is used on fields on the screen.
        public string PreferredSchedulerName { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        public Guid RuleSetId { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        public int ScheduleId { get; set; }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList
        public Guid JobKey { get; set; }

        //Relationship identifier, from MELRADEXSyncRepSource.cMELRADEXWorkSet.CurrentRelationIdRead
        public int RelationId { get; set; }

        //Any error message associated with the job.
        private string _ErrorMessage = "";
        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }
            set
            {
                // ErrorMessage has no dependent computed properties, so only its own notification
                // is raised.
                if (value != _ErrorMessage)
                {
                    _ErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList, also set by scheduler when job starts.
        private string _ScheduleName = "";
        public string ScheduleName
        {
            get
            {
                return _ScheduleName;
            }

            set
            {
                if (value != _ScheduleName)
                {
                    // JobPackageLine is built from ScheduleName, so it is notified too.
                    // RelationName, NumSteps and StepNum do the same.
                    _ScheduleName = value;
                    OnPropertyChanged("ScheduleName");
                    OnPropertyChanged("JobPackageLine");
                }
            }
        }

        //lkpSyncObjectType, job type
        private SPIEnums.SyncObjectTypes _JobType;
        public SPIEnums.SyncObjectTypes JobType
        {
            get
            {
                return _JobType;
            }

            set
            {
                // JobTypeName, ScheduleInfoVisibility and JobIconSort all branch on JobType, so
                // all three are re-announced with it.
                if (value != _JobType)
                {
                    _JobType = value;
                    OnPropertyChanged("JobType");
                    OnPropertyChanged("JobTypeName");
                    OnPropertyChanged("ScheduleInfoVisibility");
                    OnPropertyChanged("JobIconSort");
                }
            }
        }

        //In screen class JobStatusGroup.xaml.cs.
        //Returns Job, Schedule, or Endpoint Monitor based on job type and if MFT job or another job.
        public string JobTypeName
        {
            get
            {
                // Maps JobType to a label. Schedule gives "Schedule". RTScheduler gives "Job" when
                // IsMFT, otherwise "Endpoint Monitor" when IsSyncEndpoint, else "Real-Time
                // Monitor". Every other type gives "Job". IsMFT and IsSyncEndpoint are tested in
                // that order, so an MFT endpoint reads "Job".
                switch (JobType)
                {
                    case SPIEnums.SyncObjectTypes.Schedule:
                        {
                            return "Schedule";
                        }

                    case SPIEnums.SyncObjectTypes.RTScheduler:
                        {
                            if (IsMFT)
                                return "Job";

                            if (IsSyncEndpoint)
                                return "Endpoint Monitor";
                            else
                                return "Real-Time Monitor";
                        }

                    default:
                        {
                            return "Job";
                        }
                }
            }
        }

        //From lkpSyncRelationship.RelationName
        private string _RelationName = "";
        public string RelationName
        {
            get
            {
                return _RelationName;
            }
            set
            {
                if (value != _RelationName)
                {
                    _RelationName = value;
                    OnPropertyChanged("RelationName");
                    OnPropertyChanged("JobPackageLine");
                }
            }
        }

        //For screen only, schedule name followed by job name on next line.
        public string JobPackageLine
        {
            get
            {
                // The result always has two lines, schedule then relation. The second line is a
                // single space when RelationName is blank. It is also a single space when
                // RelationName equals ScheduleName and NumSteps is one or less, so the row keeps
                // its height.
                if ((RelationName ?? string.Empty).Length > 0)
                {
                    // A multi-step item still shows its relation even if the names match. For
                    // example, ScheduleName "Nightly", RelationName "Copy", NumSteps 3, StepNum 2
                    // and JobType Schedule give "Nightly", a line break, and "Copy (Job 2 of 3)".
                    // A non-Schedule type drops the "(Job 2 of 3)" suffix.
                    if (RelationName != ScheduleName || NumSteps > 1)
                    {
                        if (NumSteps > 1 && JobType == SPIEnums.SyncObjectTypes.Schedule)
                        {
                            return ScheduleName + Environment.NewLine + RelationName + String.Format(" (Job {0} of {1})", StepNum, NumSteps);
                        }
                        else
                        {
                            return ScheduleName + Environment.NewLine + RelationName;
                        }
                    }
                }

                //No job name or schedule and job names are the same.
                return ScheduleName + Environment.NewLine + " ";
            }
        }

        /// <summary>
        /// Returns the visibility as the text "Collapsed" or "Visible" rather than a Visibility
        /// value. Endpoint monitors hide their details block.
        /// </summary>
        public string DetailsVisibility
        {
            get
            {
                if (IsSyncEndpoint)
                    return "Collapsed";
                else
                    return "Visible";
            }
        }

        /// <summary>
        /// The time row is shown only for Schedule and AlertSchedule types, and never for an
        /// endpoint, whatever its type.
        /// </summary>
        public string ScheduleInfoVisibility
        {
            get
            {
                //For endpoints and job types without a schedule, hide the schedule time.
                if (IsSyncEndpoint || (JobType != SPIEnums.SyncObjectTypes.Schedule && JobType != SPIEnums.SyncObjectTypes.AlertSchedule))
                    return "Collapsed";
                else
                    return "Visible";
            }
        }

        //Used to sort the list so groups and real-time jobs are on top, etc.
        public short JobIconSort
        {
            get
            {
                short JobSort = 0;

                // Smaller values sort first in CompareTo. A non-empty RuleSetId wins over the
                // type: 15 for a Schedule, 10 for anything else. Otherwise RTScheduler is 20,
                // Schedule 30, AlertSchedule 40 and any other type 50. For example, a rule-set job
                // of type RTScheduler scores 10 and sorts ahead of a plain RTScheduler at 20.
                if (RuleSetId != Guid.Empty)
                {
                    //Groups first.
                    if (JobType == SPIEnums.SyncObjectTypes.Schedule)
                        JobSort += 15;
                    else
                        JobSort += 10;
                }
                else if (JobType == SPIEnums.SyncObjectTypes.RTScheduler)
                {
                    JobSort += 20;
                }
                else if (JobType == SPIEnums.SyncObjectTypes.Schedule)
                {
                    JobSort += 30;
                }
                else if (JobType == SPIEnums.SyncObjectTypes.AlertSchedule)
                {
                    JobSort += 40;
                }
                else
                {
                    JobSort += 50;
                }

                return JobSort;
            }
        }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.JobStatusList.JobStatus.
        private SPIEnums.JobObjectStatus _JobStatus;
        public SPIEnums.JobObjectStatus JobStatus
        {
            get
            {
                return _JobStatus;
            }
            set
            {
                if (value != _JobStatus)
                {
                    // The new status is stored before JobStatusPrior is checked, so the first move
                    // away from NotRun records that new status. Later changes leave JobStatusPrior
                    // alone until something sets it back to NotRun.
                    _JobStatus = value;

                    if (JobStatusPrior == SPIEnums.JobObjectStatus.NotRun)
                    {
                        //Save last status in case job completes later.
                        JobStatusPrior = _JobStatus;
                    }

                    //Clear selected image, it will be rebuilt by next get call.
                    _StatusIconName = null;
                    // Both icon caches are cleared together because one StatusIconInfo call fills
                    // both. The next read of either JobIconType or StatusIconName recomputes them
                    // for the new status.
                    _JobIconType = null;

                    OnPropertyChanged("JobStatus");
                    OnPropertyChanged("Duration");
                    OnPropertyChanged("DisplayBusyTooltip");
                    OnPropertyChanged("JobIconType");
                    OnPropertyChanged("StatusIconName");
                    OnPropertyChanged("JobStatusDisplay");
                    OnPropertyChanged("JobIconSort");
                    OnPropertyChanged("IsBusy");
                    // Every property listed here reads JobStatus directly or through IsBusy, so
                    // each must be re-announced or the screen keeps stale text and visibility.
                    OnPropertyChanged("SchedulerName");         //For non-MFT jobs only one scheduler, also used for $ column.
                    OnPropertyChanged("DetailsBusyVisibility");
                    OnPropertyChanged("DetailsStoppedVisibility");
                }
            }
        }

        //JobStatus when started.
        public SPIEnums.JobObjectStatus JobStatusPrior { get; set; }

        //Job time this row was updated by scheduler.
        private DateTime _JobStartTime = SPIBase.DBDateZero;
        public DateTime JobStartTime
        {
            get
            {
                return _JobStartTime;
            }
            set
            {
                // JobStartTime is compared and stored as given. Duration subtracts it from
                // DateTime.UtcNow, and JobStartTimeLocal converts it with ToLocalTime, so a UTC
                // value is expected.
                if (value != _JobStartTime)
                {
                    _JobStartTime = value;

                    OnPropertyChanged("JobStartTime");
                    OnPropertyChanged("JobStartTimeLocal");
                    OnPropertyChanged("Duration");
                    OnPropertyChanged("StartAndStopTimes");
                }
            }
        }

        //Time scheduler started processing the job.  Exreported via MELRADEXMonitorLib with JobStatus value
        private DateTime _RootsStartTime;
        /// <summary>
        /// RootsStartTime feeds only StartAndStopTimes notification here; no getter in this class
        /// reads it.
        /// </summary>
        public DateTime RootsStartTime
        {
            get
            {
                return _RootsStartTime;
            }
            set
            {
                if (value != _RootsStartTime)
                {
                    _RootsStartTime = value;

                    OnPropertyChanged("RootsStartTime");
                    OnPropertyChanged("StartAndStopTimes");
                }
            }
        }

        //JobStartTime in local time zone.
        public DateTime JobStartTimeLocal
        {
            get
            {
                // DBDateZero marks "never set". It is returned untouched so that a time-zone shift
                // cannot turn the marker into a different value that no longer matches it.
                if (_JobStartTime == SPIBase.DBDateZero)
                {
                    //Don't adjust if it's not used.
                    return _JobStartTime;
                }
                else
                {
                    // ToLocalTime treats a Local-kind value as already local and any other kind as
                    // UTC before converting.
                    return _JobStartTime.ToLocalTime();
                }
            }
        }


        //JobCompletedTime, MELRADEXSyncRepSource.cMELRADEXWorkSet.JobStatusList.JobCompletedTime
        private DateTime _JobCompletedTime = SPIBase.DBDateZero;
        public DateTime JobCompletedTime
        {
            get
            {
                return _JobCompletedTime;
            }
            set
            {
                // Duration and StartAndStopTimes both depend on the completion time, so both are
                // re-announced.
                if (value != _JobCompletedTime)
                {
                    _JobCompletedTime = value;

                    OnPropertyChanged("JobCompletedTime");
                    OnPropertyChanged("JobCompletedTimeLocal");
                    OnPropertyChanged("Duration");
                    OnPropertyChanged("StartAndStopTimes");
                }
            }
        }

        //JobCompletedTime in local time zone.
        public DateTime JobCompletedTimeLocal
        {
            get
            {
                if (_JobCompletedTime == SPIBase.DBDateZero)
                {
                    //Don't adjust if it's not used.
                    return _JobCompletedTime;
                }
                else
                {
                    return _JobCompletedTime.ToLocalTime();
                }
            }
        }

        //From MELRADEXSyncRepSource.cMELRADEXWorkSet.ScheduleList.NextExecution
        private DateTime _NextExecution = SPIBase.DBDateZero;
        public DateTime NextExecution
        {
            get
            {
                return _NextExecution;
            }

            set
            {
                if (value != _NextExecution)
                {
                    _NextExecution = value;

                    OnPropertyChanged("NextExecution");
                    OnPropertyChanged("NextExecutionLocal");
                }
            }
        }

        //Return current value for screen.
        public DateTime NextExecutionLocal
        {
            // Returns the stored NextExecution unchanged, with no time-zone conversion. Its
            // notification comes from the NextExecution setter.
            get
            {
                return _NextExecution;
            }
        }

        //Total journal events processed.
        private long _NumJrnlEvents;
        public long NumJrnlEvents
        {
            get
            {
                return _NumJrnlEvents;
            }

            set
            {
                // JournalEventsTotal and ActivityCount are sums that include this value, so both
                // are re-announced.
                if (value != _NumJrnlEvents)
                {
                    _NumJrnlEvents = value;

                    OnPropertyChanged("NumJrnlEvents");
                    OnPropertyChanged("JournalEventsTotal");
                    OnPropertyChanged("ActivityCount");
                }
            }
        }

        //Total journal events skipped.
        private long _NumJrnlSkipped;
        public long NumJrnlSkipped
        {
            get
            {
                return _NumJrnlSkipped;
            }

            set
            {
                if (value != _NumJrnlSkipped)
                {
                    _NumJrnlSkipped = value;

                    OnPropertyChanged("NumJrnlSkipped");
                    OnPropertyChanged("JournalEventsTotal");
                    OnPropertyChanged("ActivityCount");
                }
            }
        }

        public long JournalEventsTotal
        {
            get
            {
                // Sum of processed and skipped journal events. For example, 120 processed and 30
                // skipped give 150.
                return NumJrnlEvents + NumJrnlSkipped;
            }
        }

        //File changes from Hub job.
        private long _FileStateChanges;
        public long FileStateChanges
        {
            get
            {
                return _FileStateChanges;
            }

            set
            {
                // FileStateChanges is one of the three terms of ActivityCount.
                if (value != _FileStateChanges)
                {
                    _FileStateChanges = value;

                    OnPropertyChanged("FileStateChanges");
                    OnPropertyChanged("ActivityCount");
                }
            }
        }

        //File changes from Hub job.
        private long _HubFileStateChanges;
        public long HubFileStateChanges
        {
            get
            {
                return _HubFileStateChanges;
            }

            set
            {
                // This setter also raises ActivityCount. The sum in ActivityCount reads
                // FileStateChanges, NumJrnlEvents and NumJrnlSkipped.
                if (value != _HubFileStateChanges)
                {
                    _HubFileStateChanges = value;

                    OnPropertyChanged("HubFileStateChanges");
                    OnPropertyChanged("ActivityCount");
                }
            }
        }

        public long ActivityCount
        {
            get
            {
                // For example, 10 file state changes, 120 journal events and 30 skipped give 160.
                return FileStateChanges + NumJrnlEvents + NumJrnlSkipped;
            }
        }

        //Total queued items waiting to be run, these are folders and arch segments.
        //Journal events are not included here.
        private long _QueuedFolderItems;
        /// <summary>
        /// Each Prior field holds the part of its counter already added into ParentNode. The setter
        /// adds only the difference, and UpdateParentCounts resets these fields after adding or
        /// removing whole totals.
        /// </summary>
        private long PriorQueuedFolderItems;
        public long QueuedFolderItems
        {
            get
            {
                return _QueuedFolderItems;
            }

            set
            {
                if (value != _QueuedFolderItems)
                {
                    _QueuedFolderItems = value;
                    // Worked example: PriorQueuedFolderItems is 5 and the new value is 8, so the
                    // parent gains 3 and Prior becomes 8. The parent is changed through its own
                    // setter, so it repeats the step for its parent and the change climbs the
                    // whole tree.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedFolderItems += (_QueuedFolderItems - PriorQueuedFolderItems);
                        // With no parent, Prior is left as it was. UpdateParentCounts(true) later
                        // adds the full current value and resets Prior, so nothing is counted
                        // twice.
                        PriorQueuedFolderItems = _QueuedFolderItems;
                    }

                    OnPropertyChanged("QueuedFolderItems");
                }
            }
        }

        //Journal events queued to be processed.
        private long _QueuedJrnlEvents;
        public long QueuedJrnlEvents
        {
            get
            {
                return _QueuedJrnlEvents;
            }

            set
            {
                if (value != _QueuedJrnlEvents)
                {
                    // QueuedJrnlEvents has no Prior field and is not passed to ParentNode, so a
                    // parent's value is only what is assigned to it directly.
                    _QueuedJrnlEvents = value;
                    OnPropertyChanged("QueuedJrnlEvents");
                }
            }
        }

        //Number of active tasks for this job.
        private int _NumActiveTasks;
        private int PriorNumActiveTasks;
        public int NumActiveTasks
        {
            get
            {
                return _NumActiveTasks;
            }

            set
            {
                if (value != _NumActiveTasks)
                {
                    _NumActiveTasks = value;
                    // Same delta push as QueuedFolderItems. For example, 2 active tasks dropping
                    // to 0 take 2 off the parent's NumActiveTasks.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumActiveTasks += (_NumActiveTasks - PriorNumActiveTasks);
                        PriorNumActiveTasks = _NumActiveTasks;
                    }

                    OnPropertyChanged("NumActiveTasks");
                }
            }
        }

        //Number of queued tasks for this job.
        private int _NumQueuedTasks;
        private int PriorNumQueuedTasks;
        public int NumQueuedTasks
        {
            get
            {
                return _NumQueuedTasks;
            }

            set
            {
                if (value != _NumQueuedTasks)
                {
                    _NumQueuedTasks = value;
                    // Same delta push. NumQueuedTasks is also added and removed in
                    // UpdateParentCounts.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumQueuedTasks += (_NumQueuedTasks - PriorNumQueuedTasks);
                        PriorNumQueuedTasks = _NumQueuedTasks;
                    }

                    OnPropertyChanged("NumQueuedTasks");
                }
            }
        }

        //Calculated duration using start and stop dates.
        public TimeSpan Duration
        {
            get
            {
                // A busy job with a real start time shows time since start, measured against
                // DateTime.UtcNow and passed through SPIBase.RoundSeconds with 1. The value moves
                // with the clock, but PropertyChanged for Duration is raised only by the
                // JobStatus, JobStartTime and JobCompletedTime setters.
                if (IsBusy && _JobStartTime > SPIBase.DBDateZero)
                    return SPIBase.RoundSeconds((DateTime.UtcNow - _JobStartTime), 1);
                else
                {
                    // A stopped job shows completion minus start, for example start 10:00 and
                    // completion 10:05 give five minutes. A completion earlier than the start,
                    // such as a new start after an older completion, gives TimeSpan.Zero.
                    if (_JobCompletedTime >= _JobStartTime)
                        return SPIBase.RoundSeconds((_JobCompletedTime - _JobStartTime), 1);
                    else
                        return TimeSpan.Zero;
                }
            }
        }

        //Status line returned by the MELRADEXScheduler COM interface, RTGetJobStatusString.
        private string _StatusLine1 = "";
        public string StatusLine1
        {
            get
            {
                return _StatusLine1;
            }
            set
            {
                if (value != _StatusLine1)
                {
                    _StatusLine1 = value;
                    OnPropertyChanged("StatusLine1");
                }
            }
        }

        //Status details returned by the MELRADEXScheduler COM interface, RTGetJobStatusString.
        private string _StatusLine2 = "";
        public string StatusLine2
        {
            get
            {
                return _StatusLine2;
            }
            set
            {
                if (value != _StatusLine2)
                {
                    _StatusLine2 = value;
                    OnPropertyChanged("StatusLine2");
                }
            }
        }

        //Endpoint monitor job.
        private bool _IsSyncEndpoint;
        public bool IsSyncEndpoint
        {
            get
            {
                return _IsSyncEndpoint;
            }
            set
            {
                // IsBusy counts a Waiting endpoint as busy, so every property built on IsBusy is
                // re-announced with this flag, along with the two visibility properties that test
                // it directly.
                if (value != _IsSyncEndpoint)
                {
                    _IsSyncEndpoint = value;

                    OnPropertyChanged("IsSyncEndpoint");
                    OnPropertyChanged("ScheduleInfoVisibility");
                    OnPropertyChanged("DetailsVisibility");
                    OnPropertyChanged("DisplayBusyTooltip");
                    OnPropertyChanged("IsBusy");
                    OnPropertyChanged("SchedulerName");         //For non-MFT jobs only one scheduler, also used for $ column.
                    OnPropertyChanged("DetailsBusyVisibility");
                    OnPropertyChanged("DetailsStoppedVisibility");
                }
            }
        }

        //Elapsed time for this job, MELRADEXSyncRepSource.cMELRADEXWorkSet.JobStatusList.ElapsedTime.
        private TimeSpan _ElapsedTime = TimeSpan.Zero;
        /// <summary>
        /// Holds the last rounded minute count. It starts at -1 so the first non-zero ElapsedTime
        /// always counts as a minute change and sets HasChanges.
        /// </summary>
        private int _ElapsedTimeTotalMinues = -1;
        /// <summary>
        /// Null until the first change of ElapsedTime. It is then the TimeSpan text, such as
        /// "01:02:03".
        /// </summary>
        private string _ElapsedTimeDisplay;
        public TimeSpan ElapsedTime
        {
            get
            {
                return _ElapsedTime;
            }
            set
            {
                if (value != _ElapsedTime)
                {
                    // Convert.ToInt32 rounds half to even. For example, 89 seconds is 1.48 minutes
                    // and becomes 1, 91 seconds becomes 2, and 150 seconds, exactly 2.5 minutes,
                    // becomes 2.
                    int ElapsedTimeTotalMinues = Convert.ToInt32(value.TotalMinutes);
                    bool ElapsedTimeTotalMinuesChanged = false;

                    // Only a change in the rounded minutes marks the item dirty. A tick from 61 to
                    // 62 seconds stays at 1 minute and does not set HasChanges.
                    if (ElapsedTimeTotalMinues != _ElapsedTimeTotalMinues)
                    {
                        ElapsedTimeTotalMinuesChanged = true;
                        _ElapsedTimeTotalMinues = ElapsedTimeTotalMinues;
                    }

                    _ElapsedTime = value;
                    // The display text is built once per change here, so the ElapsedTimeDisplay
                    // getter never formats anything.
                    _ElapsedTimeDisplay = _ElapsedTime.ToString();

                    //If elapsed time changes, update the string property so the screen will refresh.
                    OnPropertyChanged("ElapsedTime", ElapsedTimeTotalMinuesChanged);
                    // Both notifications are always raised, so the screen refreshes every second.
                    // Only the HasChanges side effect depends on the minute test.
                    OnPropertyChanged("ElapsedTimeDisplay", ElapsedTimeTotalMinuesChanged);
                }
            }
        }

        //String value used for screen and dataset output to XML file.
        //For CSV the ElapsedTime is typedef'd converted to a string using the same
        //logic as this property.
        public string ElapsedTimeDisplay
        {
            get
            {
                // ElapsedTimeDisplay has no setter and is refreshed only by the ElapsedTime
                // setter. It stays null while ElapsedTime has never moved off zero.
                return _ElapsedTimeDisplay;
            }
        }

        //SQL Protect job.
        private bool _IsSQLProtect;
        public bool IsSQLProtect
        {
            get
            {
                return _IsSQLProtect;
            }
            set
            {
                if (value != _IsSQLProtect)
                {
                    _IsSQLProtect = value;
                    OnPropertyChanged("IsSQLProtect");
                }
            }
        }

        //Job is "busy" so update screen is more frequently, MELRADEXEnums.JobObjectStatus.IsBusy. 
        public bool IsBusy
        {
            get
            {
                // Busy when SPIEnums.JobObjectStatusIsBusy reports the status as busy. It is also
                // busy when an endpoint monitor sits in Waiting, since an endpoint waiting for
                // events counts as running.
                return SPIEnums.JobObjectStatusIsBusy(JobStatus) || (JobStatus == SPIEnums.JobObjectStatus.Waiting && IsSyncEndpoint);
            }
        }

        //True if job is running, not stopped.
        public bool DisplayBusyTooltip
        {
            get
            {
                // Same value as IsBusy, exposed under its own name so a tooltip binding can be
                // announced separately.
                return IsBusy;
            }
        }

        //True if job is running, not stopped.
        public Visibility DetailsBusyVisibility
        {
            get
            {
                // DetailsBusyVisibility and DetailsStoppedVisibility are exact opposites, so
                // exactly one of the two detail blocks is visible at a time.
                if (IsBusy)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        //True if job is running, not stopped.
        public Visibility DetailsStoppedVisibility
        {
            get
            {
                if (!IsBusy)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        //The description of this status, for $ column on main screen and Job Status tabs.
        //The name of a status, such as Error.
        private string _JobIconType;
        public string JobIconType
        {
            get
            {
                //Value is selected in get StatusIconName.
                if (_JobIconType == null)
                {
                    // The out argument writes straight into _JobIconType while the returned icon
                    // name fills _StatusIconName. One call therefore primes both caches whichever
                    // getter runs first. The group flag passed is RuleSetId being non-empty, not
                    // IsGroup.
                    _StatusIconName = SPIEnums.StatusIconInfo(JobType, JobStatus, (RuleSetId != Guid.Empty), IsSQLProtect, IsSyncEndpoint, out _JobIconType);
                }

                return _JobIconType;
            }
        }

        //Status description for display, same as JobIconType.
        public string JobStatusDisplay
        {
            // Alias of JobIconType, so it shares that cache and is refreshed by the same JobStatus
            // notification.
            get
            {
                //Return the image type.
                return JobIconType;
            }
        }

        //The URL for the icon for the job row, includes end user customizations.
        private string _StatusIconName;
        public string StatusIconName
        {
            get
            {
                //Set by get JobIconType.
                if (_StatusIconName == null)
                {
                    // Same call as in JobIconType. Changes to JobType, RuleSetId, IsSQLProtect or
                    // IsSyncEndpoint do not clear these caches; only the JobStatus setter does.
                    _StatusIconName = SPIEnums.StatusIconInfo(JobType, JobStatus, (RuleSetId != Guid.Empty), IsSQLProtect, IsSyncEndpoint, out _JobIconType);
                }

                return _StatusIconName;
            }
        }

        //Times for the display.
        public string StartAndStopTimes
        {
            get
            {
                // msg stays null when nothing applies, such as for a busy Schedule item.
                string msg = null;

                // Uses JobObjectStatusIsBusy rather than IsBusy, so a Waiting endpoint falls to
                // the stopped branch here even though IsBusy reports it as busy.
                if (SPIEnums.JobObjectStatusIsBusy(JobStatus))
                {
                    if (JobType != SPIEnums.SyncObjectTypes.Schedule)
                    {
                        msg = string.Format("Job Enabled: {0:g}", JobStartTimeLocal);
                    }
                }
                else
                {
                    if (JobType != SPIEnums.SyncObjectTypes.Schedule)
                    {
                        msg = string.Format("Job Last Enabled: {0:g}", JobStartTimeLocal);
                    }

                    // The "Disabled" line is added only for a Stopped status with a real
                    // completion time. For example, a stopped job gives "Job Last Enabled:
                    // <start>", a line break, and "Job Disabled: <end>", both in the current
                    // culture's short date and time.
                    if (JobCompletedTime != SPIBase.DBDateZero && JobStatus == SPIEnums.JobObjectStatus.Stopped)
                    {
                        // For a Schedule item msg is still null here, and concatenating null
                        // yields "", so the text starts with a line break.
                        msg = msg + Environment.NewLine + string.Format("Job Disabled: {0:g}", JobCompletedTimeLocal);
                    }
                }

                return msg;
            }
        }

        //Rules: Use set once for top level job.
        //Groups: If prior has no value then update lower level job.
        //Parent level only: Add all child lower level jobs to parent.  
        //Child level only: just has own count, no parent.

        //The total number of alerts for this job and all alert schedules, MELRADEXMonitorLib.MELRADEXSyncRepSource.JobStatus.NumUnresolvedAlerts.
        private int _NumAlerts;
        private int PriorNumAlerts;
        public int NumAlerts
        {
            get
            {
                return _NumAlerts;
            }

            set
            {
                if (value != _NumAlerts)
                {
                    _NumAlerts = value;
                    // Same delta push as the other counters. Because each level's setter pushes to
                    // its own parent, a group's NumAlerts ends up as the sum over its whole
                    // subtree.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumAlerts += (_NumAlerts - PriorNumAlerts);
                        PriorNumAlerts = _NumAlerts;
                    }

                    OnPropertyChanged("NumAlerts");
                }
            }
        }

        //Observer alerts running no scheduler.
        private int _TotalAlerts;
        private int PriorTotalAlerts;
        public int TotalAlerts
        {
            get
            {
                return _TotalAlerts;
            }
            set
            {
                if (value != _TotalAlerts)
                {
                    _TotalAlerts = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.TotalAlerts += (_TotalAlerts - PriorTotalAlerts);
                        PriorTotalAlerts = _TotalAlerts;
                    }

                    OnPropertyChanged("TotalAlerts");
                }
            }
        }

        //SchedTotalAlerts, accumulated from lkpAlertSchedule.
        private int _SchedTotalAlerts;
        private int PriorSchedTotalAlerts;
        public int SchedTotalAlerts
        {
            get
            {
                return _SchedTotalAlerts;
            }

            set
            {
                if (value != _SchedTotalAlerts)
                {
                    _SchedTotalAlerts = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.SchedTotalAlerts += (_SchedTotalAlerts - PriorSchedTotalAlerts);
                        PriorSchedTotalAlerts = _SchedTotalAlerts;
                    }

                    OnPropertyChanged("SchedTotalAlerts");
                }
            }
        }

        //The number of alerts resolved by a user.
        private int _NumResolvedAlerts;
        private int PriorNumResolvedAlerts;
        public int NumResolvedAlerts
        {
            get
            {
                return _NumResolvedAlerts;
            }

            set
            {
                if (value != _NumResolvedAlerts)
                {
                    _NumResolvedAlerts = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumResolvedAlerts += (_NumResolvedAlerts - PriorNumResolvedAlerts);
                        PriorNumResolvedAlerts = _NumResolvedAlerts;
                    }

                    OnPropertyChanged("NumResolvedAlerts");
                }
            }
        }

        //System alerts that have not been resolved.
        private int _NumUnresolvedSystemAlerts;
        /// <summary>
        /// No parent push here. UpdateParentCounts copies this value onto the parent instead of
        /// adding it, so the parent shows the last child counted.
        /// </summary>
        public int NumSystemUnresolvedAlerts
        {
            get
            {
                return _NumUnresolvedSystemAlerts;
            }
            set
            {
                if (value != _NumUnresolvedSystemAlerts)
                {
                    _NumUnresolvedSystemAlerts = value;
                    OnPropertyChanged("NumSystemUnresolvedAlerts");
                }
            }
        }

        //Errors, such as files and folders that could not be copied.
        private int _NumErrors;
        private int PriorNumErrors;
        public int NumErrors
        {
            get
            {
                return _NumErrors;
            }

            set
            {
                if (value != _NumErrors)
                {
                    _NumErrors = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumErrors += (_NumErrors - PriorNumErrors);
                        PriorNumErrors = _NumErrors;
                    }

                    OnPropertyChanged("NumErrors");
                }
            }
        }

        //Step Errors, such as files and folders that could not be copied.
        private int _NumErrorsStep;
        /// <summary>
        /// The Step counters have no Prior field and are not summed into ParentNode or by
        /// UpdateParentCounts. A parent keeps only what is assigned to it directly.
        /// </summary>
        public int NumErrorsStep
        {
            get
            {
                return _NumErrorsStep;
            }

            set
            {
                if (value != _NumErrorsStep)
                {
                    _NumErrorsStep = value;
                    OnPropertyChanged("NumErrorsStep");
                }
            }
        }

        //Exceptions, like file access errors and retries.
        private int _NumExceptions;
        private int PriorNumExceptions;
        public int NumExceptions
        {
            get
            {
                return _NumExceptions;
            }

            set
            {
                if (value != _NumExceptions)
                {
                    _NumExceptions = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumExceptions += (_NumExceptions - PriorNumExceptions);
                        PriorNumExceptions = _NumExceptions;
                    }

                    OnPropertyChanged("NumExceptions");
                }
            }
        }

        //Step Exceptions, like file access errors and retries.
        private int _NumExceptionsStep;
        public int NumExceptionsStep
        {
            get
            {
                return _NumExceptionsStep;
            }

            set
            {
                if (value != _NumExceptionsStep)
                {
                    _NumExceptionsStep = value;
                    OnPropertyChanged("NumExceptionsStep");
                }
            }
        }

        //Number of bytes copied.
        private long _BytesCopied;
        private long PriorBytesCopied;
        public long BytesCopied
        {
            get
            {
                return _BytesCopied;
            }

            set
            {
                if (value != _BytesCopied)
                {
                    _BytesCopied = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.BytesCopied += (_BytesCopied - PriorBytesCopied);
                        PriorBytesCopied = _BytesCopied;
                    }

                    OnPropertyChanged("BytesCopied");
                    OnPropertyChanged("BytesCopiedFormatted");
                }
            }
        }

        public string BytesCopiedFormatted
        {
            get
            {
                // Formatting is left to cSPI.SPI_FormatByteCount. The text is re-read when
                // BytesCopied announces BytesCopiedFormatted.
                return cSPI.SPI_FormatByteCount(BytesCopied);
            }
        }

        //Step count of number of bytes copied.
        private long _BytesCopiedStep;
        public long BytesCopiedStep
        {
            get
            {
                return _BytesCopiedStep;
            }

            set
            {
                if (value != _BytesCopiedStep)
                {
                    _BytesCopiedStep = value;
                    OnPropertyChanged("BytesCopiedStep");
                }
            }
        }

        //Number of locks.
        private int _NumLocks;
        private int PriorNumLocks;
        public int NumLocks
        {
            get
            {
                return _NumLocks;
            }

            set
            {
                if (value != _NumLocks)
                {
                    _NumLocks = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.NumLocks += (_NumLocks - PriorNumLocks);
                        PriorNumLocks = _NumLocks;
                    }

                    OnPropertyChanged("NumLocks");
                }
            }
        }

        //Number of items discovered during current file state scan or journal processing.
        private long _ItemsScanned;
        private long PriorItemsScanned;
        public long ItemsScanned
        {
            get
            {
                return _ItemsScanned;
            }

            set
            {
                if (value != _ItemsScanned)
                {
                    _ItemsScanned = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.ItemsScanned += (_ItemsScanned - PriorItemsScanned);
                        PriorItemsScanned = _ItemsScanned;
                    }

                    OnPropertyChanged("ItemsScanned");
                }
            }
        }

        //Number of items discovered during current file state scan or journal processing.
        private long _ItemsScannedStep;
        public long ItemsScannedStep
        {
            get
            {
                return _ItemsScannedStep;
            }

            set
            {
                if (value != _ItemsScannedStep)
                {
                    _ItemsScannedStep = value;
                    OnPropertyChanged("ItemsScannedStep");
                }
            }
        }

        //Number of items added.
        private long _ItemsAdded;
        private long PriorItemsAdded;
        public long ItemsAdded
        {
            get
            {
                return _ItemsAdded;
            }

            set
            {
                if (value != _ItemsAdded)
                {
                    _ItemsAdded = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.ItemsAdded += (_ItemsAdded - PriorItemsAdded);
                        PriorItemsAdded = _ItemsAdded;
                    }

                    // Logs each change with the schedule name and the count formatted with
                    // thousands separators.
                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("ScheduleName={0}, ItemsAdded={1:n0}", ScheduleName, _ItemsAdded), true, true);

                    OnPropertyChanged("ItemsAdded");
                    OnPropertyChanged("NumActions");
                }
            }
        }

        //Total number of items added, altered, deleted and replaced.
        public long NumActions
        {
            get
            {
                // For example, 2 added, 1 altered, 3 deleted and 0 replaced give 6. Each of the
                // four setters announces NumActions.
                return ItemsAdded + ItemsAltered + ItemsDeleted + ItemsReplaced;
            }
        }

        //Step number of items added.
        private long _ItemsAddedStep;
        public long ItemsAddedStep
        {
            get
            {
                return _ItemsAddedStep;
            }

            set
            {
                if (value != _ItemsAddedStep)
                {
                    _ItemsAddedStep = value;
                    OnPropertyChanged("ItemsAddedStep");
                }
            }
        }

        //Number of files replaced.
        private long _ItemsReplaced;
        private long PriorItemsReplaced;
        public long ItemsReplaced
        {
            get
            {
                return _ItemsReplaced;
            }

            set
            {
                if (value != _ItemsReplaced)
                {
                    _ItemsReplaced = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.ItemsReplaced += (_ItemsReplaced - PriorItemsReplaced);
                        PriorItemsReplaced = _ItemsReplaced;
                    }

                    OnPropertyChanged("ItemsReplaced");
                    OnPropertyChanged("NumActions");
                }
            }
        }

        //Step number of files replaced.
        private long _ItemsReplacedStep;
        public long ItemsReplacedStep
        {
            get
            {
                return _ItemsReplacedStep;
            }

            set
            {
                if (value != _ItemsReplacedStep)
                {
                    _ItemsReplacedStep = value;
                    OnPropertyChanged("ItemsReplacedStep");
                }
            }
        }

        //Number of items deleted.
        private long _ItemsDeleted;
        private long PriorItemsDeleted;
        public long ItemsDeleted
        {
            get
            {
                return _ItemsDeleted;
            }

            set
            {
                if (value != _ItemsDeleted)
                {
                    _ItemsDeleted = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.ItemsDeleted += (_ItemsDeleted - PriorItemsDeleted);
                        PriorItemsDeleted = _ItemsDeleted;
                    }

                    OnPropertyChanged("ItemsDeleted");
                    OnPropertyChanged("NumActions");
                }
            }
        }

        //Step number of items deleted.
        private long _ItemsDeletedStep;
        public long ItemsDeletedStep
        {
            get
            {
                return _ItemsDeletedStep;
            }

            set
            {
                if (value != _ItemsDeletedStep)
                {
                    _ItemsDeletedStep = value;
                    OnPropertyChanged("ItemsDeletedStep");
                }
            }
        }

        //Number of files altered, such as by attribute copying.
        private long _ItemsAltered;
        private long PriorItemsAltered;
        public long ItemsAltered
        {
            get
            {
                return _ItemsAltered;
            }

            set
            {
                if (value != _ItemsAltered)
                {
                    _ItemsAltered = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.ItemsAltered += (_ItemsAltered - PriorItemsAltered);
                        PriorItemsAltered = _ItemsAltered;
                    }

                    OnPropertyChanged("ItemsAltered");
                    OnPropertyChanged("NumActions");
                }
            }
        }

        //Step number of files altered, such as by attribute copying.
        private long _ItemsAlteredStep;
        public long ItemsAlteredStep
        {
            get
            {
                return _ItemsAlteredStep;
            }

            set
            {
                if (value != _ItemsAlteredStep)
                {
                    _ItemsAlteredStep = value;
                    OnPropertyChanged("ItemsAlteredStep");
                }
            }
        }

        //Number of bytes transmitted.
        private long _BytesTransmitted;
        private long PriorBytesTransmitted;
        public long BytesTransmitted
        {
            get
            {
                return _BytesTransmitted;
            }

            set
            {
                if (value != _BytesTransmitted)
                {
                    _BytesTransmitted = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.BytesTransmitted += (_BytesTransmitted - PriorBytesTransmitted);
                        PriorBytesTransmitted = _BytesTransmitted;
                    }

                    OnPropertyChanged("BytesTransmitted");
                    OnPropertyChanged("BytesTransmittedFormatted");
                }
            }
        }

        public string BytesTransmittedFormatted
        {
            get
            {
                return cSPI.SPI_FormatByteCount(BytesTransmitted);
            }
        }

        //Tooltip for BytesTransmitted, so not assigned to new lines in the screen.
        public string BytesTransmittedTooltip
        {
            get
            {
                // Fixed tooltip text built on each read. It takes no values from the item.
                return
                "Bytes Transmitted reflects bytes sent when copying files and does not include journal reading. " + Environment.NewLine +
                "Transmission sizes are increased by network overhead and control messages, which is typically 15%. " + Environment.NewLine +
                "Transmission sizes are decreased by delta processing and compression. " + Environment.NewLine +
                "Copying to local, FTP, Storage Services, and UNC paths does not increment this counter. ";
            }
        }

        //Remaining number of tasks to process.
        private long _QueuedActions;
        private long PriorQueuedActions;
        public long QueuedActions
        {
            get
            {
                return _QueuedActions;
            }

            set
            {
                if (value != _QueuedActions)
                {
                    _QueuedActions = value;
                    // Same delta push as the other queued counters.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedActions += (_QueuedActions - PriorQueuedActions);
                        PriorQueuedActions = _QueuedActions;
                    }

                    OnPropertyChanged("QueuedActions");
                }
            }
        }

        //Tooltip for NumQueuedInDB, so not assigned to new lines in the screen.  This value is cleared if no tasks remain in the DB, and is checked for every tick.
        private string _NumQueuedInDBToolTip;
        public string NumQueuedInDBToolTip
        {
            get
            {
                return _NumQueuedInDBToolTip;
            }
            set
            {
                // Plain string inequality, so null and "" count as different values and switching
                // between them raises the event.
                if (value != _NumQueuedInDBToolTip)
                {
                    _NumQueuedInDBToolTip = value;
                    OnPropertyChanged("NumQueuedInDBToolTip");
                }
            }
        }

        //Number of retries waiting in the database.
        private int _QueuedRetries;
        private int PriorQueuedRetries;
        public int QueuedRetries
        {
            get
            {
                return _QueuedRetries;
            }

            set
            {
                if (value != _QueuedRetries)
                {
                    _QueuedRetries = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedRetries += (_QueuedRetries - PriorQueuedRetries);
                        PriorQueuedRetries = _QueuedRetries;
                    }

                    OnPropertyChanged("QueuedRetries");
                }
            }
        }


        //HubQueuedFolderScans from scheduler.
        private long _HubQueuedFolderScans;
        public long HubQueuedFolderScans
        {
            get
            {
                return _HubQueuedFolderScans;
            }

            set
            {
                // Only this item's own notification is guarded by the change test.
                if (value != _HubQueuedFolderScans)
                {
                    _HubQueuedFolderScans = value;
                    OnPropertyChanged("HubQueuedFolderScans");
                }

                //Always set on the parent as scheduler value has no increment/decrement.
                if (ParentNode != null)
                {
                    // The parent is assigned on every call, changed or not, and is overwritten
                    // rather than added to. With several children the parent shows whichever child
                    // was set last, and the parent's own setter passes the value on up the tree.
                    // UpdateParentCounts does not touch these Hub values.
                    ParentNode.HubQueuedFolderScans = value;
                }
            }
        }

        //HubQueuedStateScans from scheduler.
        private long _HubQueuedStateScans;
        public long HubQueuedStateScans
        {
            get
            {
                return _HubQueuedStateScans;
            }

            set
            {
                if (value != _HubQueuedStateScans)
                {
                    _HubQueuedStateScans = value;
                    OnPropertyChanged("HubQueuedStateScans");
                }

                //Always set on the parent as scheduler value has no increment/decrement.
                if (ParentNode != null)
                {
                    ParentNode.HubQueuedStateScans = value;
                }
            }
        }

        //HubActiveActions from scheduler.
        private int _HubActiveActions;
        public int HubActiveActions
        {
            get
            {
                return _HubActiveActions;
            }

            set
            {
                if (value != _HubActiveActions)
                {
                    _HubActiveActions = value;

                    if (cSPI.cSPILog.LogIsActive)
                        cSPI.cSPILog.InsertMsg(String.Format("{0} HubActiveActions={1:n0}", JobPackageLine, HubActiveActions), true, true);

                    OnPropertyChanged("HubActiveActions");
                }

                // Overwritten on the parent like HubQueuedFolderScans, and assigned even when this
                // item's own value did not change.
                if (ParentNode != null)
                {
                    ParentNode.HubActiveActions = value;
                }
            }
        }

        //HubActiveFolderScans from scheduler.
        private int _HubActiveFolderScans;
        public int HubActiveFolderScans
        {
            get
            {
                return _HubActiveFolderScans;
            }

            set
            {
                if (value != _HubActiveFolderScans)
                {
                    _HubActiveFolderScans = value;
                    OnPropertyChanged("HubActiveFolderScans");
                }

                if (ParentNode != null)
                {
                    ParentNode.HubActiveFolderScans = value;
                }
            }
        }

        //HubActiveStateScans from scheduler.
        private int _HubActiveStateScans;
        public int HubActiveStateScans
        {
            get
            {
                return _HubActiveStateScans;
            }

            set
            {
                if (value != _HubActiveStateScans)
                {
                    _HubActiveStateScans = value;
                    OnPropertyChanged("HubActiveStateScans");
                }

                if (ParentNode != null)
                {
                    ParentNode.HubActiveStateScans = value;
                }
            }
        }


        //Total size of queued items waiting to be run.
        //Journal events are not included here.
        private long _QueuedDestBytes;
        private long PriorQueuedDestBytes;
        public long QueuedDestBytes
        {
            get
            {
                return _QueuedDestBytes;
            }

            set
            {
                if (value != _QueuedDestBytes)
                {
                    _QueuedDestBytes = value;

                    // Same delta push. QueuedDestBytesFormatted is re-announced below because it
                    // is built from this value.
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedDestBytes += (_QueuedDestBytes - PriorQueuedDestBytes);
                        PriorQueuedDestBytes = _QueuedDestBytes;
                    }

                    OnPropertyChanged("QueuedDestBytes");
                    OnPropertyChanged("QueuedDestBytesFormatted");
                }
            }
        }

        //Formatted queued items waiting to be run.
        public string QueuedDestBytesFormatted
        {
            get
            {
                return cSPI.SPI_FormatByteCount(QueuedDestBytes);
            }
        }

        //Folder scans waiting in the database.
        private long _QueuedFolderScans;
        private long PriorQueuedFolderScans;
        public long QueuedFolderScans
        {
            get
            {
                return _QueuedFolderScans;
            }

            set
            {
                if (value != _QueuedFolderScans)
                {
                    _QueuedFolderScans = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedFolderScans += (_QueuedFolderScans - PriorQueuedFolderScans);
                        PriorQueuedFolderScans = _QueuedFolderScans;
                    }

                    OnPropertyChanged("QueuedFolderScans");
                }
            }
        }

        //Full file state scans waiting in the database.
        private long _QueuedFileStateScans;
        private long PriorQueuedFileStateScans;
        public long QueuedFileStateScans
        {
            get
            {
                return _QueuedFileStateScans;
            }

            set
            {
                if (value != _QueuedFileStateScans)
                {
                    _QueuedFileStateScans = value;
                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.QueuedFileStateScans += (_QueuedFileStateScans - PriorQueuedFileStateScans);
                        PriorQueuedFileStateScans = _QueuedFileStateScans;
                    }

                    OnPropertyChanged("QueuedFileStateScans");
                }
            }
        }
        //Number of queued compare file state scans on source and destination servers.
        private long _FileStateCompares;
        private long PriorFileStateCompares;
        public long FileStateCompares
        {

            get
            {
                return _FileStateCompares;
            }

            set
            {
                if (value != _FileStateCompares)
                {
                    _FileStateCompares = value;

                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.FileStateCompares += (_FileStateCompares - PriorFileStateCompares);
                        PriorFileStateCompares = _FileStateCompares;
                    }

                    OnPropertyChanged("FileStateCompares");
                }
            }
        }

        //Number of folders scanned, such as for state comparisons.
        private long _FoldersScanned;
        private long PriorFoldersScanned;
        public long FoldersScanned
        {
            get
            {
                return _FoldersScanned;
            }

            set
            {
                if (value != _FoldersScanned)
                {
                    _FoldersScanned = value;

                    if (ParentNode != null)
                    {
                        //Accumulate newly updated value and remove the prior accmulated value.
                        ParentNode.FoldersScanned += (_FoldersScanned - PriorFoldersScanned);
                        PriorFoldersScanned = _FoldersScanned;
                    }

                    OnPropertyChanged("FoldersScanned");
                    OnPropertyChanged("FoldersScannedTooltip");
                }
            }
        }

        public string FoldersScannedTooltip
        {
            get
            {
                // Thousands-separated count in the current culture, followed by a second fixed
                // line. For example, 12345 folders read "12,345 Folders Scanned." in an English
                // culture.
                return
                string.Format("{0:n0} Folders Scanned. ", FoldersScanned) + Environment.NewLine +
                "Each scan represents a single folder. ";
            }
        }

        //Combined count of file state and folder scan processing.
        public int NumActiveScans
        {
            get
            {
                // Sum of the two active scan counts, such as 3 folder scans and 1 file state scan
                // giving 4. Both setters announce NumActiveScans.
                return NumActiveFolderScans + NumActiveFileStateScans;
            }
        }

        //Tooltip for NumActiveScans , so not assigned to new lines in the screen.  This value is cleared if no tasks remain in the DB, and is checked for every tick.
        private string _NumActiveScansToolTip;
        public string NumActiveScansToolTip
        {
            get
            {
                return _NumActiveScansToolTip;
            }
            set
            {
                // The three tests together fire exactly when the two strings differ, with null
                // counting as different from any string including "". This is the same result the
                // simple != test gives in the other string setters.
                if ((value == null && _NumActiveScansToolTip != null)
                || ((value != null) && (_NumActiveScansToolTip == null))
                || ((value != null) && (_NumActiveScansToolTip != null) && (value != _NumActiveScansToolTip)))
                {
                    _NumActiveScansToolTip = value;
                    OnPropertyChanged("NumActiveScansToolTip");
                }
            }
        }

        //Active scans.
        //Number of active scans assigned to service threads.
        private int _NumActiveFolderScans;
        private int PriorNumActiveFolderScans;
        public int NumActiveFolderScans
        {
            get
            {
                return _NumActiveFolderScans;
            }

            set
            {
                if (value != _NumActiveFolderScans)
                {
                    _NumActiveFolderScans = value;

                    //Accumulate newly updated value and remove the prior accmulated value.
                    if (ParentNode != null)
                    {
                        // The change is pushed before the notifications, so a parent's
                        // NumActiveScans is also re-announced through its own setter.
                        ParentNode.NumActiveFolderScans += (_NumActiveFolderScans - PriorNumActiveFolderScans);
                        PriorNumActiveFolderScans = _NumActiveFolderScans;
                    }

                    OnPropertyChanged("NumActiveFolderScans");
                    OnPropertyChanged("NumActiveScans");
                }
            }
        }

        //Number of active scans assigned to service threads.
        private int _NumActiveFileStateScans;
        private int PriorNumActiveFileStateScans;
        public int NumActiveFileStateScans
        {
            get
            {
                return _NumActiveFileStateScans;
            }

            set
            {
                if (value != _NumActiveFileStateScans)
                {
                    _NumActiveFileStateScans = value;

                    //Accumulate newly updated value and remove the prior accmulated value.
                    if (ParentNode != null)
                    {
                        ParentNode.NumActiveFileStateScans += (_NumActiveFileStateScans - PriorNumActiveFileStateScans);
                        PriorNumActiveFileStateScans = _NumActiveFileStateScans;
                    }

                    OnPropertyChanged("NumActiveFileStateScans");
                    OnPropertyChanged("NumActiveScans");
                }
            }
        }

        //Last execution id.
        private long _ExecId;
        public long ExecId
        {
            get
            {
                return _ExecId;
            }

            set
            {
                // ExecId has no dependent properties and is not pushed to the parent.
                if (value != _ExecId)
                {
                    _ExecId = value;

                    OnPropertyChanged("ExecId");
                }
            }
        }

        //The last desktop folder ID the user accessed.  When the job completes the desktop can be refreshed.
        private int _DesktopFolderId;
        public int DesktopFolderId
        {
            get
            {
                return _DesktopFolderId;
            }

            set
            {
                // DesktopFolderId, DesktopFolderIdGuid and DesktopFolderName are stored and
                // announced independently, and nothing here keeps them consistent.
                if (value != _DesktopFolderId)
                {
                    _DesktopFolderId = value;

                    OnPropertyChanged("DesktopFolderId");
                }
            }
        }

        //The last desktop folder ID the user accessed.  When the job completes the desktop can be refreshed.
        private Guid _DesktopFolderIdGuid;
        public Guid DesktopFolderIdGuid
        {
            get
            {
                return _DesktopFolderIdGuid;
            }

            set
            {
                if (value != _DesktopFolderIdGuid)
                {
                    _DesktopFolderIdGuid = value;

                    OnPropertyChanged("DesktopFolderIdGuid");
                }
            }
        }

        //The last desktop folder name the user accessed.  When the job completes the desktop can be refreshed.
        private string _DesktopFolderName;
        public string DesktopFolderName
        {
            get
            {
                return _DesktopFolderName;
            }

            set
            {
                if (value != _DesktopFolderName)
                {
                    _DesktopFolderName = value;

                    OnPropertyChanged("DesktopFolderName");
                }
            }
        }

        //Number of steps in scheduler, Schedule jobs may have more than one job to run.
        private int _NumSteps;
        public int NumSteps
        {
            get
            {
                return _NumSteps;
            }

            set
            {
                // NumSteps above 1 changes how JobPackageLine is built, so the line is
                // re-announced.
                if (value != _NumSteps)
                {
                    _NumSteps = value;

                    OnPropertyChanged("NumSteps");
                    OnPropertyChanged("JobPackageLine");
                }
            }
        }

        //Current step in scheduler.
        private int _StepNum;
        public int StepNum
        {
            get
            {
                return _StepNum;
            }

            set
            {
                if (value != _StepNum)
                {
                    _StepNum = value;

                    OnPropertyChanged("StepNum");
                    OnPropertyChanged("JobPackageLine");
                }
            }
        }

        //SQL database name.
        private string _SQLDBName = "";
        public string SQLDBName
        {
            get
            {
                return _SQLDBName;
            }

            set
            {
                if (value != _SQLDBName)
                {
                    _SQLDBName = value;

                    OnPropertyChanged("SQLDBName");
                }
            }
        }

        //SQL server name.
        private string _SQLServerName = "";
        public string SQLServerName
        {
            get
            {
                return _SQLServerName;
            }

            set
            {
                if (value != _SQLServerName)
                {
                    _SQLServerName = value;

                    OnPropertyChanged("SQLServerName");
                }
            }
        }

        //SQL failover server name.
        private string _SQLFailServer = "";
        public string SQLFailServer
        {
            get
            {
                return _SQLFailServer;
            }

            set
            {
                if (value != _SQLFailServer)
                {
                    _SQLFailServer = value;

                    OnPropertyChanged("SQLFailServer");
                }
            }
        }

        /// <summary>
        /// Register1 and Register2 are plain announced strings that start as "".
        /// </summary>
        private string _Register1 = "";
        public string Register1
        {
            get
            {
                return _Register1;
            }

            set
            {
                if (value != _Register1)
                {
                    _Register1 = value;

                    OnPropertyChanged("Register1");
                }
            }
        }

        private string _Register2 = "";
        public string Register2
        {
            get
            {
                return _Register2;
            }

            set
            {
                if (value != _Register2)
                {
                    _Register2 = value;

                    OnPropertyChanged("Register2");
                }
            }
        }

        /// <summary>
        /// Unique key for this job or group.
        /// </summary>
        public string EntKey
        {
            get
            {
                // Groups and jobs use different key formats, so a group and a job cannot collide
                // as long as their identifiers differ. A group passes ScheduleId as its numeric id
                // and RuleSetId as its Guid id.
                if (IsGroup)
                    return CreateGroupKey(DBGuid, ScheduleId, RuleSetId);

                // A job with neither ScheduleId nor RuleSetId falls back to the negated
                // RelationId. For example, ScheduleId 0 and RelationId 42 give key id -42, so the
                // key ends in "_-42" and cannot match a real ScheduleId.
                int KeyId = ScheduleId;

                //No schedule, use the negative relation id.
                if (KeyId == 0 && RuleSetId == Guid.Empty)
                    KeyId = -RelationId;

                // CreateJobKey ignores KeyId whenever RuleSetId is set, so rule-set jobs are keyed
                // by their Guid alone.
                return CreateJobKey(KeyId, DBGuid, RuleSetId);
            }
        }

        /// <summary>
        /// Full group name including parent groups, blank for jobs.
        /// </summary>
        public string GroupFullName
        {
            get
            {
                // Only groups have a full name; any job returns "".
                if (!IsGroup)
                    return "";

                // Recurses up ParentNode, joining names with ", ". For example, a group "Leaf"
                // under "Sub" under top-level "Root" gives "Root, Sub, Leaf".
                if (ParentNode != null)
                    return ParentNode.GroupFullName + ", " + ScheduleName;

                return ScheduleName;
            }
        }

        /// <summary>
        /// Create the key for a job.
        /// </summary>
        public static string CreateJobKey(int ScheduleId, Guid DBGuid, Guid RuleSetId)
        {
            // A non-empty rule set Guid is the whole key, with no database Guid.
            if (RuleSetId != Guid.Empty)
                return RuleSetId.ToString();

            // Otherwise the key is the database Guid, an underscore and the schedule id, such as
            // the Guid text followed by "_17".
            return DBGuid.ToString() + "_" + ScheduleId.ToString();
        }

        /// <summary>
        /// Create the key for a group.
        /// </summary>
        public static string CreateGroupKey(Guid DBGuid, int GroupId, Guid GroupIdGuid)
        {
            // The "{0}" format gives the same text as the Guid's ToString, so a Guid-keyed group
            // key looks like a rule-set job key.
            if (GroupIdGuid != Guid.Empty)
                return string.Format("{0}", GroupIdGuid);

            // The "G" before the number keeps numeric group keys apart from job keys built from
            // the same database Guid and number.
            return string.Format("{0}_G{1}", DBGuid, GroupId);
        }

        /// <summary>
        /// May be null; ShortDisplay and ToString both check before reading it.
        /// </summary>
        public Dictionary<string, SPIEnums.PermissionGrantedFlags> GroupPermissions { get; set; }

        /// <summary>
        /// The prompt flags and messages are plain auto-properties with no notification and no
        /// effect on HasChanges.
        /// </summary>
        public bool PromptForStartComment { get; set; }
        public string PromptForStartMessage { get; set; }
        public bool PromptForStopComment { get; set; }
        public string PromptForStopMessage { get; set; }

        public JobStatusItem Clone()
        {
            // MemberwiseClone is shallow. The copy shares SchedulerList, Children, ParentNode,
            // GroupPermissions and the PropertyChanged delegate with the original, and copies the
            // Prior counters and icon caches as they stand.
            return ((JobStatusItem)MemberwiseClone());
        }

        /// <summary>
        /// Return short version of job.
        /// </summary>
        /// <returns></returns>
        public string ShortDisplay()
        {
            // Compact one-or-two line summary of identity fields. The GroupPermissions count is
            // appended only when the dictionary exists.
            StringBuilder Data = new StringBuilder(4096);

            Data.AppendFormat("JobStatusItem JobId={0}", JobId);
            Data.AppendFormat(", RuleSetId={0}", RuleSetId);
            Data.AppendFormat(", ScheduleId={0}", ScheduleId);
            Data.AppendFormat(", DesktopFolderId={0}", DesktopFolderId);
            Data.AppendFormat(", DesktopFolderIdGuid={0}", DesktopFolderIdGuid);
            Data.AppendLine();

            Data.AppendFormat("    IsGroup={0}", IsGroup);
            Data.AppendFormat(", IsMFT={0}", IsMFT);
            Data.AppendFormat(", ServerName={0}", ServerName);

            if (GroupPermissions != null)
                Data.AppendFormat(", GroupPermissions.Count={0:n0}", GroupPermissions.Count);

            return Data.ToString();
        }

        /// <summary>
        /// Return current values.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Reads nearly every property. Reading JobIconType and StatusIconName fills their
            // caches if they were empty, and EntKey and the visibility getters are evaluated along
            // the way.
            StringBuilder Data = new StringBuilder(4096);

            Data.AppendFormat("JobStatusItem SchedulerNameList={0}", SchedulerNameList);
            Data.AppendFormat(", JobId={0}", JobId);
            Data.AppendFormat(", RuleSetId={0}", RuleSetId);
            Data.AppendFormat(", IsGroup={0}", IsGroup);
            Data.AppendFormat(", IsMFT={0}", IsMFT);
            Data.AppendLine();

            Data.AppendFormat("    ScheduleName={0}", ScheduleName);
            Data.AppendFormat(", RelationName={0}", RelationName);            
            Data.AppendFormat(", EntKey={0}", EntKey);            
            Data.AppendFormat(", ComServiceId={0}", ComServiceId);
            Data.AppendLine();

            Data.AppendFormat("    ServerName={0}", ServerName);
            Data.AppendFormat(", ScheduleId={0}", ScheduleId);
            Data.AppendFormat(", RelationId={0}", RelationId);
            Data.AppendFormat(", NumSteps={0:n0}", NumSteps);
            Data.AppendFormat(", StepNum={0:n0}", StepNum);
            Data.AppendFormat(", DBGuid={0}", DBGuid);            
            Data.AppendLine();

            Data.AppendFormat("    JobType={0}", JobType);
            // This may be the first read after a JobStatus change, in which case it runs
            // StatusIconInfo.
            Data.AppendFormat(", JobIconType={0}", JobIconType);
            Data.AppendFormat(", StatusIconName={0}", StatusIconName);
            Data.AppendFormat(", JobIconSort={0}", JobIconSort);            
            Data.AppendLine();

            Data.AppendFormat("    JobStatus={0}", JobStatus);
            Data.AppendFormat(", JobStatusPrior={0}", JobStatusPrior);
            Data.AppendFormat(", HasChanges={0}", HasChanges);
            Data.AppendFormat(", ExecId={0:n0}", ExecId);
            Data.AppendLine();

            Data.AppendFormat("    DesktopFolderName={0}", DesktopFolderName);
            Data.AppendFormat(", DesktopFolderId={0}", DesktopFolderId);
            Data.AppendFormat(", DesktopFolderIdGuid={0}", DesktopFolderIdGuid);

            // Prints only the parent's schedule name to avoid walking the whole parent chain.
            if (ParentNode != null)
                Data.AppendFormat(", ParentNode.ScheduleName={0}", ParentNode.ScheduleName);
            else
                Data.AppendFormat(", ParentNode=(null)");

            Data.AppendLine();

            Data.AppendFormat("    StartAndStopTimes={0}", StartAndStopTimes);
            Data.AppendLine();

            Data.AppendFormat("    StatusLine1={0}", StatusLine1);
            Data.AppendLine();

            Data.AppendFormat("    StatusLine2={0}", StatusLine2);
            Data.AppendLine();

            Data.AppendFormat("    ErrorMessage={0}", ErrorMessage);
            Data.AppendFormat(", JobStatusDisplay={0}", JobStatusDisplay);
            Data.AppendLine();

            Data.AppendFormat("    IsSyncEndpoint={0}", IsSyncEndpoint);
            Data.AppendFormat(", IsSQLProtect={0}", IsSQLProtect);
            Data.AppendFormat(", IsBusy={0}", IsBusy);
            Data.AppendFormat(", PromptForStartComment={0}", PromptForStartComment);
            Data.AppendFormat(", PromptForStopComment={0}", PromptForStopComment);
            Data.AppendLine();

            Data.AppendFormat("    PromptForStartMessage={0}", PromptForStartMessage);
            Data.AppendFormat(", PromptForStopMessage={0}", PromptForStopMessage);
            Data.AppendLine();

            Data.AppendFormat("    DetailsVisibility={0}", DetailsVisibility);
            Data.AppendFormat(", ScheduleInfoVisibility={0}", ScheduleInfoVisibility);
            Data.AppendFormat(", DetailsBusyVisibility={0}", DetailsBusyVisibility);
            Data.AppendFormat(", DetailsStoppedVisibility={0}", DetailsStoppedVisibility);
            Data.AppendLine();

            Data.AppendFormat("    JobStartTimeLocal={0}", JobStartTimeLocal);
            Data.AppendFormat(", JobCompletedTimeLocal={0}", JobCompletedTimeLocal);
            Data.AppendFormat(", Duration={0}", Duration);
            Data.AppendFormat(", NextExecutionLocal={0}", NextExecutionLocal);
            Data.AppendLine();

            // The counter block is shared with UpdateParentCounts, which prints the parent's
            // counts the same way.
            DisplayCounts(Data);
            Data.AppendLine();

            Data.AppendFormat("    SQLDBName={0}", SQLDBName);
            Data.AppendFormat(", SQLServerName={0}", SQLServerName);
            Data.AppendFormat(", SQLFailServer={0}", SQLFailServer);
            Data.AppendFormat(", Register1={0}", Register1);
            Data.AppendFormat(", Register2={0}", Register2);

            // Each permission entry goes on its own line after a "GroupPermissions:" header.
            if (GroupPermissions != null)
            {
                Data.AppendLine();
                Data.Append("GroupPermissions:");

                foreach (KeyValuePair<string, SPIEnums.PermissionGrantedFlags> _data in GroupPermissions)
                {
                    Data.AppendLine();
                    Data.AppendFormat("Group={0}, Permissions={1}", _data.Key, _data.Value);
                }
            }

            Data.AppendLine();
            return Data.ToString();
        }

        /// <summary>
        /// Display test count fields.
        /// </summary>
        /// <param name="Msg"></param>
        private void DisplayCounts(StringBuilder Msg)
        {
            // Writes every counter formatted with thousands separators, in fixed groups, into the
            // caller's builder. The last group has no trailing line break, so callers add their
            // own.
            Msg.AppendFormat("    NumLocks={0:n0}", NumLocks);
            Msg.AppendFormat(", NumJrnlEvents={0:n0}", NumJrnlEvents);
            Msg.AppendFormat(", NumJrnlSkipped={0:n0}", NumJrnlSkipped);
            Msg.AppendFormat(", FileStateChanges={0:n0}", FileStateChanges);
            Msg.AppendFormat(", HubFileStateChanges={0:n0}", HubFileStateChanges);
            Msg.AppendLine();

            Msg.AppendFormat("    QueuedFolderItems={0:n0}", QueuedFolderItems);
            Msg.AppendFormat(", QueuedJrnlEvents={0:n0}", QueuedJrnlEvents);
            Msg.AppendFormat(", NumActiveTasks={0:n0}", NumActiveTasks);
            Msg.AppendLine();

            Msg.AppendFormat("    NumAlerts={0:n0}", NumAlerts);
            Msg.AppendFormat(", TotalAlerts={0:n0}", TotalAlerts);
            Msg.AppendFormat(", SchedTotalAlerts={0:n0}", SchedTotalAlerts);
            Msg.AppendFormat(", NumResolvedAlerts={0:n0}", NumResolvedAlerts);
            Msg.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", NumSystemUnresolvedAlerts);

            Msg.AppendFormat(", NumErrors={0:n0}", NumErrors);
            Msg.AppendFormat(", NumErrorsStep={0:n0}", NumErrorsStep);
            Msg.AppendFormat(", NumExceptions={0:n0}", NumExceptions);
            Msg.AppendFormat(", NumExceptionsStep={0:n0}", NumExceptionsStep);
            Msg.AppendLine();

            Msg.AppendFormat("    BytesCopied={0:n0}", BytesCopied);
            Msg.AppendFormat(", BytesCopiedStep={0:n0}", BytesCopiedStep);
            Msg.AppendFormat(", ItemsScanned={0:n0}", ItemsScanned);
            Msg.AppendFormat(", ItemsScannedStep={0:n0}", ItemsScannedStep);
            Msg.AppendFormat(", ItemsAdded={0:n0}", ItemsAdded);
            Msg.AppendFormat(", ItemsAddedStep={0:n0}", ItemsAddedStep);
            Msg.AppendLine();

            Msg.AppendFormat("    ItemsReplaced={0:n0}", ItemsReplaced);
            Msg.AppendFormat(", ItemsReplacedStep={0:n0}", ItemsReplacedStep);
            Msg.AppendFormat(", ItemsDeleted={0:n0}", ItemsDeleted);
            Msg.AppendFormat(", ItemsDeletedStep={0:n0}", ItemsDeletedStep);
            Msg.AppendFormat(", ItemsAltered={0:n0}", ItemsAltered);
            Msg.AppendFormat(", ItemsAlteredStep={0:n0}", ItemsAlteredStep);
            Msg.AppendLine();

            Msg.AppendFormat("    BytesTransmitted={0:n0}", BytesTransmitted);
            Msg.AppendFormat(", NumActiveFolderScans={0:n0}", NumActiveFolderScans);
            Msg.AppendFormat(", NumActiveFileStateScans={0:n0}", NumActiveFileStateScans);
            Msg.AppendFormat(", FileStateCompares={0:n0}", FileStateCompares);
            Msg.AppendFormat(", FoldersScanned={0:n0}", FoldersScanned);
            Msg.AppendLine();

            Msg.AppendFormat("    QueuedActions={0:n0}", QueuedActions);
            Msg.AppendFormat(", QueuedDestBytes={0:n0}", QueuedDestBytes);
            Msg.AppendFormat(", QueuedRetries={0:n0}", QueuedRetries);
            Msg.AppendFormat(", QueuedFolderScans={0:n0}", QueuedFolderScans);
            Msg.AppendFormat(", QueuedFileStateScans={0:n0}", QueuedFileStateScans);            
        }

        /// <summary>
        /// Orders first by the JobIconSort rank, so groups come before real-time jobs and so on.
        /// Ties are broken by ScheduleName, and remaining ties by SchedulerName.
        /// </summary>
        public int CompareTo(JobStatusItem other)
        {
            int result = 0;

            //First by job type, which base drill in could be different.
            result = this.JobIconSort.CompareTo(other.JobIconSort);

            //All same name last.
            if (result == 0)
            {
                // string.CompareTo is culture-sensitive, so the order follows the current
                // culture's rules for case and accents.
                result = this.ScheduleName.CompareTo(other.ScheduleName);

                if (result == 0)
                {
                    //All same, sort by scheduler last, sometimes it's the blank name so put it last.
                    result = this.SchedulerName.CompareTo(other.SchedulerName);
                }
            }

            return result;
        }

        /// <summary>
        /// Sequence (order) of rule sets to be processed in.
        /// </summary>
        public short RuleSetSeq { get; set; }

        /// <summary>
        /// Is this a group?
        /// </summary>
        public bool IsGroup { get; set; }

        /// <summary>
        /// Opposite of isgroup.
        /// </summary>
        public bool IsJob
        {
            // IsJob is derived from IsGroup, and neither raises a notification.
            get
            {
                return !IsGroup;
            }
        }

        /// <summary>
        /// Is this a MFT job running on more than one scheduler?
        /// </summary>
        public bool IsMFT { get; set; }

        /// <summary>
        /// Used to auto expend group nodes.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// Group has a schedule associated, RuleSetId is Group ID.
        /// </summary>
        public bool HasGroupSchedule { get; set; }

        /// <summary>
        /// If this item is a detail item link to the parent node to support accumulation of count fields.
        /// </summary>
        public JobStatusItem ParentNode { get; set; }

        /// <summary>
        /// List of child nodes for this row.
        /// </summary>
        private ObservableCollection<JobStatusItem> _Children = new ObservableCollection<JobStatusItem>();
        /// <summary>
        /// The collection has no setter, and adding to it does not set the child's ParentNode.
        /// Callers keep both links, call ChildrenListUpdated so HasChildren is re-read, and call
        /// UpdateParentCounts(true) so the counts follow.
        /// </summary>
        public ObservableCollection<JobStatusItem> Children
        {
            get
            {
                return _Children;
            }
        }

        /// <summary>
        /// Returns true if there are child nodes, so screen can auto compute indent.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                // Read on demand. Changes to Children are announced only through
                // ChildrenListUpdated, not by this getter.
                return (this.Children.Count > 0);
            }
        }

        //Events call this to signal a .AddItem() or RemoveAt().
        internal void ChildrenListUpdated()
        {
            //Re-evaulate row indent.
            OnPropertyChanged("HasChildren");
        }

        /// <summary>
        /// Calculate parent node counts.  
        /// </summary>
        /// <param name="Increment"></param>
        internal void UpdateParentCounts(bool Increment)
        {
            //Top level jobs have no parent.
            if (ParentNode == null)
                return;

            // Logged before any counter moves, so the log shows the direction of the change.
            if (cSPI.cSPILog.LogIsActive)
                cSPI.cSPILog.InsertMsg(String.Format("UpdateParentCounts ScheduleName={0}, Increment={1}", ScheduleName, Increment), true, true);

            // Each += goes through the parent's setter. That setter pushes its own delta to the
            // grandparent, so one call updates every level up to the root. For example, a child
            // with ItemsAdded 5 joining a parent at 7 takes the parent to 12.
            if (Increment)
            {
                ParentNode.BytesCopied += BytesCopied;
                ParentNode.BytesTransmitted += BytesTransmitted;
                ParentNode.FileStateCompares += FileStateCompares;
                ParentNode.FoldersScanned += FoldersScanned;

                ParentNode.ItemsAdded += ItemsAdded;
                ParentNode.ItemsAltered += ItemsAltered;
                ParentNode.ItemsDeleted += ItemsDeleted;
                ParentNode.ItemsReplaced += ItemsReplaced;
                ParentNode.ItemsScanned += ItemsScanned;

                ParentNode.NumActiveFileStateScans += NumActiveFileStateScans;
                ParentNode.NumActiveFolderScans += NumActiveFolderScans;
                ParentNode.NumActiveTasks += NumActiveTasks;
                ParentNode.NumAlerts += NumAlerts;
                ParentNode.NumErrors += NumErrors;
                ParentNode.NumExceptions += NumExceptions;
                ParentNode.NumLocks += NumLocks;
                ParentNode.NumResolvedAlerts += NumResolvedAlerts;
                // Copied rather than added, in both branches, so detaching a child still leaves
                // that child's value on the parent.
                ParentNode.NumSystemUnresolvedAlerts = NumSystemUnresolvedAlerts;       //Replace, does not increment.
                ParentNode.NumQueuedTasks += NumQueuedTasks;

                ParentNode.QueuedActions += QueuedActions;
                ParentNode.QueuedDestBytes += QueuedDestBytes;
                ParentNode.QueuedFileStateScans += QueuedFileStateScans;
                ParentNode.QueuedFolderItems += QueuedFolderItems;
                ParentNode.QueuedFolderScans += QueuedFolderScans;
                ParentNode.QueuedRetries += QueuedRetries;

                ParentNode.SchedTotalAlerts += SchedTotalAlerts;
                ParentNode.TotalAlerts += TotalAlerts;
            }
            else
            {
                // Removal subtracts the child's current values. These match the Prior amounts
                // already pushed, because while ParentNode is set every counter setter keeps Prior
                // in step.
                ParentNode.BytesCopied -= BytesCopied;
                ParentNode.BytesTransmitted -= BytesTransmitted;
                ParentNode.FileStateCompares -= FileStateCompares;
                ParentNode.FoldersScanned -= FoldersScanned;

                ParentNode.ItemsAdded -= ItemsAdded;
                ParentNode.ItemsAltered -= ItemsAltered;
                ParentNode.ItemsDeleted -= ItemsDeleted;
                ParentNode.ItemsReplaced -= ItemsReplaced;
                ParentNode.ItemsScanned -= ItemsScanned;

                ParentNode.NumActiveFileStateScans -= NumActiveFileStateScans;
                ParentNode.NumActiveFolderScans -= NumActiveFolderScans;
                ParentNode.NumActiveTasks -= NumActiveTasks;
                ParentNode.NumAlerts -= NumAlerts;
                ParentNode.NumErrors -= NumErrors;
                ParentNode.NumExceptions -= NumExceptions;
                ParentNode.NumLocks -= NumLocks;
                ParentNode.NumResolvedAlerts -= NumResolvedAlerts;
                ParentNode.NumSystemUnresolvedAlerts = NumSystemUnresolvedAlerts;       //Replace, does not increment.
                ParentNode.NumQueuedTasks -= NumQueuedTasks;

                ParentNode.QueuedActions -= QueuedActions;
                ParentNode.QueuedDestBytes -= QueuedDestBytes;
                ParentNode.QueuedFileStateScans -= QueuedFileStateScans;
                ParentNode.QueuedFolderItems -= QueuedFolderItems;
                ParentNode.QueuedFolderScans -= QueuedFolderScans;
                ParentNode.QueuedRetries -= QueuedRetries;

                ParentNode.SchedTotalAlerts -= SchedTotalAlerts;
                ParentNode.TotalAlerts -= TotalAlerts;
            }

            //Update our saved values for next count.
            PriorBytesCopied = BytesCopied;
            // After either branch, Prior equals the current value. Later setter calls then push
            // only new differences on top of what was just added or removed.
            PriorBytesTransmitted = BytesTransmitted;
            PriorFileStateCompares = FileStateCompares;
            PriorFoldersScanned = FoldersScanned;

            PriorItemsAdded = ItemsAdded;
            PriorItemsAltered = ItemsAltered;
            PriorItemsDeleted = ItemsDeleted;
            PriorItemsReplaced = ItemsReplaced;
            PriorItemsScanned = ItemsScanned;

            PriorNumActiveFileStateScans = NumActiveFileStateScans;
            PriorNumActiveFolderScans = NumActiveFolderScans;
            PriorNumActiveTasks = NumActiveTasks;
            PriorNumAlerts = NumAlerts;
            PriorNumErrors = NumErrors;
            PriorNumExceptions = NumExceptions;
            PriorNumLocks = NumLocks;
            PriorNumResolvedAlerts = NumResolvedAlerts;
            PriorNumQueuedTasks = NumQueuedTasks;

            PriorQueuedActions = QueuedActions;
            PriorQueuedDestBytes = QueuedDestBytes;
            PriorQueuedFileStateScans = QueuedFileStateScans;
            PriorQueuedFolderItems = QueuedFolderItems;
            PriorQueuedFolderScans = QueuedFolderScans;
            PriorQueuedRetries = QueuedRetries;

            PriorSchedTotalAlerts = SchedTotalAlerts;
            PriorTotalAlerts = TotalAlerts;

            // The log shows the parent's identity and its full counter block after the change.
            if (cSPI.cSPILog.LogIsActive)
            {
                StringBuilder Msg = new StringBuilder(4096);

                Msg.AppendFormat("JobStatusItem.UpdateParentCounts ParentNode.ScheduleName={0}", ParentNode.ScheduleName);
                Msg.AppendFormat(", JobId={0}", ParentNode.JobId);
                Msg.AppendFormat(", RuleSetId={0}", ParentNode.RuleSetId);
                Msg.AppendFormat(", IsGroup={0}", ParentNode.IsGroup);
                Msg.AppendFormat(", IsMFT={0}", ParentNode.IsMFT);
                Msg.AppendLine();

                // Calls the parent's private DisplayCounts, which C# allows because both objects
                // are of the same class.
                ParentNode.DisplayCounts(Msg);
                cSPI.cSPILog.InsertMsg(Msg.ToString(), true, true);
            }
        }

        /// <summary>
        /// ModuleName is not read anywhere in the code shown.
        /// </summary>
        private const string ModuleName = "JobStatusItem";
    }
}
