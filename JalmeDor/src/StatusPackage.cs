/*
 * Carries one job's status from a publisher to subscribers as a WCF data contract, and can split
 * an oversized package into pieces that each fit a byte budget. ClassSize estimates the serialized
 * size and caches it in _ClassSize, so code that changes the payload must reset that cache to 0
 * before reading the size again. MoveStatus is called on the same instance repeatedly. Each call
 * clones the header into a new package, moves whichever sections fit into that clone, and leaves
 * the rest here with their StatusChange bits still set and ChangesPending true. ToString and
 * StatusPackageSummary produce full and short multi-line dumps for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Runtime.Serialization;
using LandaRia;
using SPIStdEnumLib;

namespace JalmeDor
{
    /// <summary>
    /// The contract namespace and the Order values fix the wire form, so both sides must agree on
    /// them. Members without DataMember are not serialized and stay local to the sender:
    /// LastChangeDate, LockStatusList, ChangesPending, PublisherDetailLevel and the size cache.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusPackage
    {
        /// <summary>
        /// Bit flags meant to be combined with | and tested with &amp;. Each member is a distinct
        /// power of two, so any set of them fits in one int.
        /// </summary>
        [Flags]
        public enum StatusPkg_Flags
        {
            None                = 0,
            JobUsesLocking      = 1,
            LockingErrors       = 2,
            SyncEndpointClient  = 4
            , SQLProtectJob     = 8
            , MFTRuleSet        = 16
            , PromptForStartComment     = 32
            , PromptForStopComment      = 64
            , ForLogReceiver            = 128
            , GroupStatus               = 256
            , InMFTScheduledGroup = 512
            , DeletingRoots = 1024
            , HistoryDeleteActive = 2048
        }
        /// <summary>
        /// Cached result of ClassSize, where 0 means not yet computed. It is not a DataMember, so a
        /// received package recomputes its size on first read.
        /// </summary>
        private int _ClassSize;

        [DataMember(Order = 1)]
        public SPIBase.SPIProgramIds    PublisherType { get; set; }

        [DataMember(Order = 2)]
        public string                   PublisherMachine { get; set; }

        [DataMember(Order=3)]
        public Guid                     JobId { get; set; }
        
        [DataMember(Order = 4)]
        public Guid                     DBGuid { get; set; }

        [DataMember(Order = 5)]
        public Int32                    ScheduleId { get; set; }

        [DataMember(Order = 6)]
        public DBConnectInfo            DBConnectInfo { get; set; }

        [DataMember(Order = 7)]
        public JobStatus                JobStatus { get; set; }

        [DataMember(Order = 8)]
        public JobStatistics            JobStatistics { get; set; }
        
        [DataMember(Order = 9)]
        public JobStatistics            RelationStatistics { get; set; }
        
        [DataMember(Order = 10)]
        public FileActionStatus[]       FileActionStatuses { get; set; }

        [DataMember(Order = 11)]
        public FileActionStatus[]       PendingActions { get; set; }

        [DataMember(Order = 12)]
        public string[]                 QueuedForRetry { get; set; }

        [DataMember(Order = 13)]
        public LockStatus[]             LockStatuses { get; set; }

        [DataMember(Order = 14)]
        public string                   ScanSubFolder { get; set; }

        [DataMember(Order = 15)]
        public string                   Messages { get; set; }

        [DataMember(Order = 16)]
        public PublisherInfo.StatusChangeFlags StatusChange { get; set; }

        [DataMember(Order = 17)]
        public StatusPkg_Flags          Flags { get; set; }

        [DataMember(Order = 18)]
        public List<string>             ClientMachines { get; set; }

        public DateTime                 LastChangeDate { get; set; } = SPIBase.DBDateZero;  // Any changes to any Classes?

        [DataMember(Order = 19)]
        public Guid                     RuleSetId { get; set; }

        [DataMember(Order = 20)]
        public JobStatisticsL           JobStatisticsL { get; set; }

        [DataMember(Order = 21)]
        public Guid                     JobKey { get; set; }

        [DataMember(Order = 22)]
        public int                      NumSystemAlerts { get; set; }   // Alerts & Notifications
        
        [DataMember(Order = 31)]
        public List<ObjectChange>       ObjectChangeList { get; set; }  // List of Files/Folders changed for Destination-Only packages

        [DataMember(Order = 32)]
        public Guid         RequestId { get; set; }

        [DataMember(Order = 34)]
        public int                      NumSystemUnresolvedAlerts { get; set; }  // Alerts


        /// <summary>
        /// Keyed lock view that is never serialized. MoveStatus nulls it in every piece it returns
        /// while this instance keeps it, and ClassSize does not count it.
        /// </summary>
        public Dictionary<Guid, LockStatus>    LockStatusList { get; set; }    // Locks

        /// <summary>
        /// MoveStatus sets this true when sections remain after a split and false once the whole
        /// payload has been handed over.
        /// </summary>
        public bool ChangesPending { get; set; }

        /// <summary>
        /// This is used to tell Subscribers what the caller asked for
        /// </summary>
        public SubscribeRequest.StatusDetailFlags   PublisherDetailLevel { get; set; }

        /// <summary>
        /// Builds a multi-line log dump. The header fields come first, on four lines, and then each
        /// non-null section follows after a blank line, with each array headed by its item count.
        /// </summary>
        public override string ToString()
        {
            //  Summary line is similar format to JobRunningStatus.ToString()
            StringBuilder Results = new StringBuilder(2048);
            Results.Append("StatusPackage ");
            Results.AppendFormat("PublisherType={0}, JobId={1}, PublisherDetailLevel={2}"
                                , PublisherType.ToString(), JobId.ToString(), PublisherDetailLevel.ToString());
            Results.AppendFormat(", RequestId={0}", RequestId);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    ScheduleId={0}", ScheduleId);
            Results.AppendFormat(", RuleSetId={0}", RuleSetId);
            Results.AppendFormat(", DBGuid={0}", DBGuid);
            Results.AppendFormat(", JobKey={0}", JobKey);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    PublisherMachine={0}, LastChangeDate={1:yyyy-MM-dd HH:mm:ss}", PublisherMachine, LastChangeDate);
            Results.AppendFormat(", ChangesPending={0}", ChangesPending);
            // Reading ClassSize here fills the _ClassSize cache as a side effect, so a later
            // change to a section needs the cache reset before the size is trusted again.
            Results.AppendFormat(", ClassSize={0:n0}", ClassSize);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    StatusChange={0}, Flags={1}", StatusChange.ToString(), Flags.ToString());
            Results.AppendFormat(", NumSystemAlerts={0:n0}", NumSystemAlerts);
            Results.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", NumSystemUnresolvedAlerts);
            if (ClientMachines != null)
            {
                Results.Append(Environment.NewLine);
                Results.Append("    ClientMachines=");
                // Each machine is followed by a comma and the last comma is then removed, e.g. a
                // list of a and b prints ClientMachines=a,b. An empty list prints only the label.
                foreach (string cm in ClientMachines) { Results.Append(cm); Results.Append(","); }
                if (ClientMachines.Count > 0)
                    Results.Remove(Results.Length - 1, 1);
            }
            // Null and empty strings are both skipped, so this line only appears when there is
            // text.
            if ((ScanSubFolder ?? string.Empty).Length > 0)
            {
                Results.Append(Environment.NewLine);
                Results.AppendFormat("    ScanSubFolder={0}", ScanSubFolder);
            }
            if ((Messages ?? string.Empty).Length > 0)
            {
                Results.Append(Environment.NewLine);
                Results.AppendFormat("    Messages={0}", Messages);
            }

            if (DBConnectInfo != null) { Results.Append(Environment.NewLine); Results.Append(Environment.NewLine); Results.Append(DBConnectInfo.ToString()); }
            if (JobStatus != null) { Results.Append(Environment.NewLine); Results.Append(Environment.NewLine); Results.Append(JobStatus.ToString()); }
            if (JobStatistics != null) { Results.Append(Environment.NewLine); Results.Append(Environment.NewLine); Results.Append(JobStatistics.ToString()); }
            if (JobStatisticsL != null) { Results.Append(Environment.NewLine); Results.Append(Environment.NewLine); Results.Append(JobStatisticsL.ToString()); }
            if (RelationStatistics != null){ Results.Append(Environment.NewLine); Results.Append(Environment.NewLine); Results.Append("RelationStatistics "); Results.Append(RelationStatistics.ToString()); }
            if (FileActionStatuses != null)
            {
                Results.Append(Environment.NewLine); Results.Append(Environment.NewLine);
                Results.AppendFormat("FileActionStatuses: ({0:n0} items)", FileActionStatuses.Count());
                bool FirstFAS = true;
                // Items after the first get an extra newline, so entries are separated by a blank
                // line while the first sits directly under its header.
                foreach (FileActionStatus FAS in FileActionStatuses) { if (!FirstFAS) Results.Append(Environment.NewLine); else FirstFAS = false; Results.Append(Environment.NewLine); Results.Append(FAS.ToString()); }
            }
            if (PendingActions != null)
            {
                Results.Append(Environment.NewLine); Results.Append(Environment.NewLine);
                Results.AppendFormat("PendingActions: ({0:n0} items)", PendingActions.Count());
                bool FirstFAS = true;
                foreach (FileActionStatus FAS in PendingActions) { if (!FirstFAS) Results.Append(Environment.NewLine); else FirstFAS = false; Results.Append(Environment.NewLine); Results.Append(FAS.ToString()); }
            }
            if (QueuedForRetry != null)
            {
                Results.Append(Environment.NewLine); Results.Append(Environment.NewLine);
                Results.AppendFormat("QueuedForRetry: ({0:n0} items)", QueuedForRetry.Count());
                // Retry entries are plain strings, one per line, with no blank line between them.
                foreach (string QFR in QueuedForRetry) { Results.Append(Environment.NewLine); Results.Append(QFR); }
            }
            if(LockStatuses != null)
            {
                Results.Append(Environment.NewLine); Results.Append(Environment.NewLine);
                Results.AppendFormat("LockStatuses: ({0:n0} items)", LockStatuses.Count());
                bool FirstLS = true;
                foreach (LockStatus LS in LockStatuses) { if (!FirstLS) Results.Append(Environment.NewLine); else FirstLS = false; Results.Append(Environment.NewLine); Results.Append(LS.ToString()); }
            }

            if(LockStatusList != null)
            {
                Results.Append(Environment.NewLine); Results.Append(Environment.NewLine);
                Results.AppendFormat("LockStatusList: ({0:n0} items)", LockStatusList.Count());
                bool FirstLS = true;
                // Only the values are printed; the Guid keys are not shown.
                foreach (LockStatus LS in LockStatusList.Values)
                {
                    if (!FirstLS) Results.Append(Environment.NewLine);
                    else FirstLS = false;
                    Results.Append(Environment.NewLine);
                    Results.Append(LS.ToString());
                }
            }

            if (ObjectChangeList != null)
            {
                // The count header is written just before the first item, so an empty list prints
                // nothing at all, unlike the arrays above, which print a zero count.
                bool FirstOCL = true;
                foreach (ObjectChange oc in ObjectChangeList) 
                { 
                    Results.Append(Environment.NewLine); 
                    Results.Append(Environment.NewLine);
                    if (FirstOCL)
                    {
                        FirstOCL = false;
                        Results.AppendFormat("ObjectChangeList.Count={0:n0}", ObjectChangeList.Count);
                        Results.Append(Environment.NewLine);
                    }
                    Results.Append(oc.ToString()); 
                }
            }

            return Results.ToString();
        }

        /// <summary>
        /// Summarizes the Status Package as a short string for debugging
        /// </summary>
        /// <returns></returns>
        public string StatusPackageSummary()
        {
            //  Summary line is similar format to JobRunningStatus.ToString()
            StringBuilder Results = new StringBuilder(2048);
            // Same header as ToString except that ClassSize is left out, so this summary does not
            // fill the size cache. Sections are only named here, not expanded.
            Results.Append("StatusPackageSummary ");
            Results.AppendFormat("PublisherType={0}, JobId={1}, PublisherDetailLevel={2}"
                                 , PublisherType.ToString(), JobId.ToString(), PublisherDetailLevel.ToString());
            Results.AppendFormat(", RequestId={0}", RequestId);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    ScheduleId={0}", ScheduleId);
            Results.AppendFormat(", RuleSetId={0}", RuleSetId);
            Results.AppendFormat(", DBGuid={0}", DBGuid);
            Results.AppendFormat(", JobKey={0}", JobKey);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    PublisherMachine={0}, LastChangeDate={1:yyyy-MM-dd HH:mm:ss}", PublisherMachine, LastChangeDate);
            Results.AppendFormat(", ChangesPending={0}", ChangesPending);
            Results.Append(Environment.NewLine);
            Results.AppendFormat("    StatusChange={0}, Flags={1}", StatusChange.ToString(), Flags.ToString());
            Results.AppendFormat(", NumSystemAlerts={0:n0}", NumSystemAlerts);
            Results.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", NumSystemUnresolvedAlerts);
            if (ClientMachines != null)
            {
                Results.Append(Environment.NewLine);
                Results.Append("    ClientMachines=");
                foreach (string cm in ClientMachines) { Results.Append(cm); Results.Append(","); }
                if (ClientMachines.Count > 0)
                    Results.Remove(Results.Length - 1, 1);
            }
            if ((ScanSubFolder ?? string.Empty).Length > 0)
            {
                Results.Append(Environment.NewLine);
                Results.AppendFormat("    ScanSubFolder={0}", ScanSubFolder);
            }
            if ((Messages ?? string.Empty).Length > 0)
            {
                Results.Append(Environment.NewLine);
                Results.AppendFormat("    Messages={0}", Messages);
            }

            // Each section name present is appended followed by ", ".
            Results.Append(Environment.NewLine);
            Results.Append("    Classes present: ");
            if (DBConnectInfo != null) { Results.Append("DBConnectInfo, "); }
            if (JobStatus != null) { Results.Append("JobStatus, "); }
            if (JobStatistics != null) { Results.Append("JobStatistics, "); }
            if (JobStatisticsL != null) { Results.Append("JobStatisticsL, "); }
            if (RelationStatistics != null){ Results.Append("RelationStatistics, "); }
            if (FileActionStatuses != null)
            {
                Results.Append("FileActionStatuses, ");
            }
            if (PendingActions != null)
            {
                Results.Append("PendingActions, ");
            }
            if (QueuedForRetry != null)
            {
                Results.Append("QueuedForRetry, ");
            }
            if(LockStatuses != null)
            {
                Results.Append("LockStatuses, ");
            }

            if(LockStatusList != null)
            {
                Results.Append("LockStatusList, ");
            }

            if (ObjectChangeList != null)
            {
                Results.Append("ObjectChangeList, ");
            }

            // Cuts the final two characters. When no section is present it trims the ": " of the
            // label instead, leaving "    Classes present".
            Results.Length -= 2;   // Remove trailing ","

            return Results.ToString();
        }

        /// <summary>
        /// This method handles removing parts of the message from this status object and placing them in the returned object.
        /// e.g. Only pop FileActionStatuses into the returned status object if there's sufficient bandwidth avaiable. The reason
        /// we need this method is there's no way in SOA to write individual object - we need to write the whole object each time
        /// so as soon as we exceed the bytes available we'll need to break the message down into smaller parts.
        /// </summary>
        /// <param name="BytesAvail"></param>
        /// <returns></returns>
        public StatusPackage MoveStatus(int BytesAvail)
        {
            StatusPackage  Results = null;

            // MemberwiseClone is shallow, so the clone shares the same arrays, lists and section
            // objects. A section moved to Results is therefore handed over by reference, and this
            // instance drops its own reference rather than clearing the contents.
            Results = (StatusPackage)MemberwiseClone();    // Create a duplicate - we'll remove the contents from this as we go so we can cleanly go back to the caller
            // Both size caches are reset because the clone copied the cached value and this
            // instance's payload is about to change. No piece ever carries LockStatusList or a
            // pending marker.
            Results._ClassSize = 0;
            Results.ChangesPending = false;
            Results.LockStatusList = null;
            _ClassSize = 0;
            
            // ClassSize is recomputed here over the full payload. If it fits, the clone already
            // holds every section and the original StatusChange, so this instance is emptied and
            // the clone is returned whole. Example: a size of 900 with BytesAvail 1000 takes this
            // path, and 1200 does not.
            if(ClassSize <= BytesAvail)  // so we can fit everything on - set changes pending false
            {
                ChangesPending = false;
                StatusChange    = PublisherInfo.StatusChangeFlags.None;
                DBConnectInfo   = null; 
                FileActionStatuses = null; 
                JobStatistics   = null;
                JobStatisticsL  = null;
                JobStatus       = null; 
                LockStatuses    = null;
                PendingActions  = null;
                QueuedForRetry  = null;
                RelationStatistics = null;
                ClientMachines  = null;
                ObjectChangeList = null;
                _ClassSize = 0;
                return Results;
            }


            // From here on the package is split. This instance keeps whatever does not fit and
            // stays marked pending, and the clone starts with no change bits.
            ChangesPending = true;
            Results.StatusChange    = PublisherInfo.StatusChangeFlags.None;

            // The Basic bit goes to the first piece and is cleared here, so later pieces, which
            // still carry the header fields, do not report it again.
            if((StatusChange & PublisherInfo.StatusChangeFlags.Basic) != 0)
            {
                Results.StatusChange    = PublisherInfo.StatusChangeFlags.Basic;
                StatusChange            &= ~PublisherInfo.StatusChangeFlags.Basic;   // turn off
            }

            // The clone is stripped to its header fields so that its ClassSize measures only the
            // header cost.
            Results.DBConnectInfo   = null;
            Results.FileActionStatuses = null;
            Results.JobStatistics   = null;
            Results.JobStatisticsL  = null;
            Results.JobStatus       = null;
            Results.LockStatuses    = null;
            Results.PendingActions  = null;
            Results.QueuedForRetry  = null;
            Results.RelationStatistics = null;
            Results.ClientMachines  = null;
            Results.ObjectChangeList= null;
            Results._ClassSize      = 0;
            // Example: BytesAvail 5000 and a header of 300 leave 4700. HeaderBytesAvail keeps that
            // figure so the FileActionStatuses step can tell whether any bytes have been spent
            // since the header.
            BytesAvail              -= Results.ClassSize;
            int HeaderBytesAvail    = BytesAvail;
            _ClassSize              = 0;

            // The following so that the clinets list is always presented at the start - simplifies status detail writing.
            if ((StatusChange & PublisherInfo.StatusChangeFlags.ClientMachines) != 0 && ClientMachines == null)
            {
                ClientMachines      = new List<string>();    // Force it to every report at least once - will have 0 items if scan
            }
            if (ClientMachines != null)
            {
                // Each name costs 2 bytes plus its UTF-8 length, and a null name counts as empty.
                // Example: names srv1 and pc cost 6 + 4 = 10.
                int ClientMachinesLen = 0;
                UTF8Encoding UTF8 = new UTF8Encoding();
                foreach (string cm in ClientMachines) { ClientMachinesLen += 2 + UTF8.GetByteCount((cm ?? "")); }
                
                // Each whole-section step below uses a strict < and the same hand-over: the
                // reference goes into the clone and its bit is set there, then the local reference
                // is nulled, the bit is cleared here and the budget is reduced. A section that
                // does not fit stays here with its bit set for the next call.
                if (ClientMachinesLen < BytesAvail)
                {
                    Results.ClientMachines  = ClientMachines;
                    Results.StatusChange   |= PublisherInfo.StatusChangeFlags.ClientMachines;

                    ClientMachines          = null;
                    StatusChange            &= ~PublisherInfo.StatusChangeFlags.ClientMachines;
                    BytesAvail              -= ClientMachinesLen;
                }
            }

            if (DBConnectInfo != null)
            {
                int DCIClassLen = DBConnectInfo.ClassSize;
                if(DCIClassLen < BytesAvail)
                {
                    Results.DBConnectInfo   = DBConnectInfo;
                    Results.StatusChange   |= PublisherInfo.StatusChangeFlags.DBConnectInfo;

                    DBConnectInfo            = null;
                    StatusChange            &= ~PublisherInfo.StatusChangeFlags.DBConnectInfo;
                    BytesAvail              -= DCIClassLen;
                }
            }

            if(this.JobStatistics != null)
            {
                int JSClassLen = JobStatistics.ClassSize;
                if(JSClassLen < BytesAvail)
                {
                    Results.JobStatistics   = this.JobStatistics;
                    Results.StatusChange   |= PublisherInfo.StatusChangeFlags.JobStatistics;

                    this.JobStatistics       = null;
                    StatusChange            &= ~PublisherInfo.StatusChangeFlags.JobStatistics;
                    BytesAvail              -= JSClassLen;
                }
            }
            if(this.JobStatisticsL != null)
            {
                int JSLClassLen = JobStatisticsL.ClassSize;
                if(JSLClassLen < BytesAvail)
                {
                    Results.JobStatisticsL   = this.JobStatisticsL;
                    Results.StatusChange   |= PublisherInfo.StatusChangeFlags.JobStatisticsL;

                    this.JobStatisticsL      = null;
                    StatusChange            &= ~PublisherInfo.StatusChangeFlags.JobStatisticsL;
                    BytesAvail              -= JSLClassLen;
                }
            }

            if (this.JobStatus != null)
            {
                int JSClassLen = JobStatus.ClassSize;
                if (JSClassLen < BytesAvail)
                {
                    Results.JobStatus       = this.JobStatus;
                    Results.StatusChange   |= PublisherInfo.StatusChangeFlags.JobStatus;

                    this.JobStatus           = null;
                    StatusChange            &= ~PublisherInfo.StatusChangeFlags.JobStatus;
                    BytesAvail              -= JSClassLen;
                }
            }

            if (RelationStatistics != null)
            {
                int RSCLen = RelationStatistics.ClassSize;
                if (RSCLen < BytesAvail)
                {
                    Results.RelationStatistics = RelationStatistics;
                    Results.StatusChange  |= PublisherInfo.StatusChangeFlags.RelationStatistics;

                    RelationStatistics      = null;
                    StatusChange           &= ~PublisherInfo.StatusChangeFlags.RelationStatistics;
                    BytesAvail             -= RSCLen;
                }
            }

            if ((StatusChange & PublisherInfo.StatusChangeFlags.LockStatuses) != 0 && LockStatuses == null)
            {
                LockStatuses    = new LockStatus[0];    // Force it to every report at least once - will have 0 items if scan
            }
            if (LockStatuses != null)
            {
                // LockStatuses is the one array split item by item. NumLockStatus counts the
                // longest prefix whose running size stays within BytesAvail. Example: sizes 100,
                // 200 and 300 with 350 available give running totals of 100, 300 and 600, so the
                // prefix is 2.
                int NumLockStatus = 0;
                int LSLen = 0;
                for (int i = 0; i <= LockStatuses.GetUpperBound(0); ++i)
                {
                    LSLen += LockStatuses[i].ClassSize;
                    if (LSLen > BytesAvail)
                        break;
                    ++NumLockStatus;
                }
                if (NumLockStatus > 0)
                {
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.LockStatuses;
                    BytesAvail -= LSLen;

                    // A full fit hands the whole array over and clears the bit. A partial fit
                    // copies the prefix into the clone and keeps the remainder here with the bit
                    // still set, so the next call resumes at the first unsent lock.
                    if (NumLockStatus == LockStatuses.Count())
                    {
                        Results.LockStatuses = LockStatuses;
                        LockStatuses = null;

                        StatusChange &= ~PublisherInfo.StatusChangeFlags.LockStatuses;
                    }
                    else    // partial LockStatuses
                    {
                        // LockStatuses that fit on to the returned message
                        Results.LockStatuses = new LockStatus[NumLockStatus];
                        Array.Copy(LockStatuses, Results.LockStatuses, NumLockStatus);

                        // create new array with what's left  
                        LockStatus[] NewLockStatuses = new LockStatus[LockStatuses.Count() - NumLockStatus];
                        Array.Copy(LockStatuses, NumLockStatus, NewLockStatuses, 0, LockStatuses.Count() - NumLockStatus);
                        LockStatuses = NewLockStatuses;
                    }
                }
                else if(LockStatuses.Count() == 0)
                {
                    // A forced empty array costs nothing and is reported once, so the receiver
                    // sees the zero-item state. A non-empty array whose first item does not fit is
                    // left untouched.
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.LockStatuses;
                    LockStatuses = null;
                    StatusChange &= ~PublisherInfo.StatusChangeFlags.LockStatuses;
                }
            }

            if ((StatusChange & PublisherInfo.StatusChangeFlags.FileActionStatuses) != 0 && FileActionStatuses == null)
            {
                FileActionStatuses = new FileActionStatus[0];    // Force it to every report at least once - will have 0 items if scan
            }

            if (FileActionStatuses != null)
            {

                // Unlike LockStatuses, the action list moves all or nothing. Example:
                // HeaderBytesAvail 4700, no bytes spent since the header and FASLen 6000. The list
                // is still sent, and BytesAvail drops to -1300 for the checks that follow.
                int FASLen = 0;
                // Measured as a whole. If the set does not fit even when no section has been moved
                // yet, it is sent anyway so the split always makes progress.
                for (int i = 0; i <= FileActionStatuses.GetUpperBound(0); ++i) { FASLen += FileActionStatuses[i].ClassSize; }
                if (FASLen < BytesAvail || BytesAvail == HeaderBytesAvail)
                {
                    Results.FileActionStatuses = FileActionStatuses;
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.FileActionStatuses;

                    FileActionStatuses = null;
                    StatusChange &= ~PublisherInfo.StatusChangeFlags.FileActionStatuses;
                    BytesAvail -= FASLen;
                }
            }

            if ((StatusChange & PublisherInfo.StatusChangeFlags.PendingActions) != 0 && PendingActions == null)
            {
                PendingActions = new FileActionStatus[0];    // Force it to every report at least once - will have 0 items if scan
            }

            if (PendingActions != null)
            {

                int PALen = 0;
                for (int i = 0; i <= PendingActions.GetUpperBound(0); ++i) { PALen += PendingActions[i].ClassSize; }

                // Pending actions have no oversize exception, so if they do not fit they wait for
                // a later call, even in a piece that holds nothing else.
                if (PALen < BytesAvail)
                {
                    Results.PendingActions = PendingActions;
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.PendingActions;

                    PendingActions = null;
                    StatusChange &= ~PublisherInfo.StatusChangeFlags.PendingActions;
                    BytesAvail -= PALen;
                }
            }

            if ((StatusChange & PublisherInfo.StatusChangeFlags.QueuedForRetry) != 0 && QueuedForRetry == null)
            {
                QueuedForRetry = new string[0];    // Force it to every report at least once - will have 0 items if scan
            }
            if (QueuedForRetry != null)
            {
                // Retry entries are costed like client machines: 2 bytes plus the UTF-8 length,
                // with null counted as empty.
                int QFRLen = 0;
                 UTF8Encoding UTF8 = new UTF8Encoding();
                for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); ++i)
                { QFRLen += 2 + UTF8.GetByteCount((QueuedForRetry[i] ?? "")); }
                if (QFRLen < BytesAvail)
                {
                    Results.QueuedForRetry = QueuedForRetry;
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.QueuedForRetry;

                    QueuedForRetry = null;
                    StatusChange &= ~PublisherInfo.StatusChangeFlags.QueuedForRetry;
                    BytesAvail -= QFRLen;
                }
            }

            // A zero-count list is skipped entirely, so an empty ObjectChangeList stays here and
            // the clone keeps the null set earlier.
            if(ObjectChangeList != null && ObjectChangeList.Count() > 0)
            {
                Results.ObjectChangeList = new List<ObjectChange>();
                int FirstObjectChangeItemPostponed = -1;
                for (int i = 0; i < ObjectChangeList.Count; ++i)
                {
                    int ChangeLen = ObjectChangeList[i].ClassSize + 8;  // +8 is allowance for item overhead in list
                    // Items are taken in order until one does not fit. Everything from that item
                    // on waits, even when a later, smaller item would still fit.
                    if (ChangeLen > BytesAvail)
                    {
                        FirstObjectChangeItemPostponed = i;
                        break;
                    }
                    Results.ObjectChangeList.Add(ObjectChangeList[i]);
                    Results.StatusChange |= PublisherInfo.StatusChangeFlags.ObjectChange;
                    BytesAvail -= ChangeLen;
                }
                // If an item was postponed then move this item and the rest of the list to the beginning of the list
                if(FirstObjectChangeItemPostponed == -1)
                {
                    // Every item went out, so the list and its bit are cleared here.
                    ObjectChangeList = null;
                    StatusChange &= ~PublisherInfo.StatusChangeFlags.ObjectChange;
                }
                else
                {
                    // The unsent tail becomes the new list and the bit stays set. If the very
                    // first item did not fit, the clone still holds an empty list but gets no
                    // ObjectChange bit.
                    List<ObjectChange> Leftovers = new List<ObjectChange>();
                    for(int i = FirstObjectChangeItemPostponed; i < ObjectChangeList.Count; ++i)
                    {
                        Leftovers.Add(ObjectChangeList[i]);
                    }
                    ObjectChangeList = Leftovers;
                }
            }

            // ChangesPending on this instance tells whether anything is left for another call.
            return Results;

        }

        /// <summary>
        /// Estimated byte size, used as the budget currency in MoveStatus. It is computed only
        /// while the cache is 0 and then reused, so any change to a section must be preceded by
        /// resetting _ClassSize, as MoveStatus does.
        /// </summary>
        public int  ClassSize
        {
            get
            {
                // Only need to calc this once (class is read only once transmitted)
                if (_ClassSize == 0)
                {
                    // The fixed header cost adds up to 16 + 4 + 96 + 8 + 96 = 220 bytes.
                    _ClassSize = 16;    // GUID
                    _ClassSize += 4;    // Int32
                    _ClassSize += 12 * 8;    // 12 DateTimes
                    _ClassSize += 8;
                    _ClassSize += 96;
                    UTF8Encoding UTF8 = new UTF8Encoding();
                    // String concatenation treats null as empty, so null fields add nothing.
                    // Example: PublisherMachine "ab" with the other two null adds 6 + 2, for 228
                    // in all.
                    _ClassSize += 6 + UTF8.GetByteCount(PublisherMachine + ScanSubFolder + Messages);     // Strings - flags - Lengths

                    // Now the addition of the classes
                    if (DBConnectInfo != null)
                        _ClassSize += DBConnectInfo.ClassSize;
                    if (JobStatus != null)
                        _ClassSize += JobStatus.ClassSize;
                    if (JobStatistics != null)
                        _ClassSize += JobStatistics.ClassSize;
                    if (JobStatisticsL != null)
                        _ClassSize += JobStatisticsL.ClassSize;
                    if (RelationStatistics != null)
                        _ClassSize += RelationStatistics.ClassSize;
                    if (FileActionStatuses != null)
                    {
                        foreach (FileActionStatus fas in FileActionStatuses)
                        {
                            _ClassSize += fas.ClassSize;
                        }
                    }
                    if (PendingActions != null)
                    {
                        foreach (FileActionStatus pa in PendingActions)
                        {
                            _ClassSize += pa.ClassSize;
                        }
                    }
                    if (QueuedForRetry != null)
                    {
                        // Each retry entry costs 8 bytes plus 2 plus its UTF-8 length. Example:
                        // one entry "abc" adds 8 + 2 + 3 = 13.
                        _ClassSize += 8 * QueuedForRetry.Length;
                        for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); ++i)
                        { _ClassSize += 2 + UTF8.GetByteCount((QueuedForRetry[i] ?? "")); }
                    }
                    if (LockStatuses != null)
                    {
                        foreach (LockStatus ls in LockStatuses)
                        {
                            _ClassSize += ls.ClassSize;     // Only the changed LockStatuses sent
                        }
                    }
                    if (ClientMachines != null)
                    {
                        foreach (string cm in ClientMachines) { _ClassSize += 2 + UTF8.GetByteCount((cm ?? "")); }
                    }
                    if(ObjectChangeList != null)
                    {
                        // Each change adds 8 bytes on top of its own size, matching the per-item
                        // allowance MoveStatus uses when it fills a piece.
                        _ClassSize += 8 * ObjectChangeList.Count;
                        foreach(ObjectChange oc in ObjectChangeList)
                        {
                            _ClassSize += oc.ClassSize;
                        }
                    }
                }

                return _ClassSize;
            }
        }
        
    }
}
