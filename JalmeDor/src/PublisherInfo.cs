/*
 * A data-contract status snapshot for one job publisher, with helpers that copy it, split it into
 * chunks that fit a byte budget, estimate its size and print it. Clone(StatusNeeded) makes a deep
 * copy that keeps only the sections whose StatusChangeFlags bits are requested. MoveStatus moves
 * sections out of this instance into a returned chunk until an estimated budget runs out, clearing
 * each moved section and its StatusChange bit here, so repeated calls drain what is left.
 * ClassSize supplies the size estimate that MoveStatus budgets against. The unserialized
 * LockStatusList is compared with a caller-owned dictionary of locks already sent, so lock updates
 * can resume across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SPIStdEnumLib;
using LandaRia;
using VelvaTec;

namespace JalmeDor
{
    /// <summary>
    /// The contract namespace together with each member's Order sets the serialized shape, so both
    /// ends must agree on them; renaming or reordering members changes what a
    /// DataContractSerializer peer expects.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class PublisherInfo
    {
        /// <summary>
        /// Order numbers run from 1 to 34 with no gaps; they fix the element order on the wire, so
        /// a new member should take the next free number rather than shift existing ones.
        /// </summary>
        [DataMember(Order = 1)]
        public SPIBase.SPIProgramIds PublisherType { get; set; }
        [DataMember(Order = 2)]
        public SubscribeRequest.StatusDetailFlags PublisherDetailLevel { get; set; }
        [DataMember(Order = 3)]
        public bool SendImmediately { get; set; }
        [DataMember(Order = 4)]
        public Guid JobId { get; set; }
        [DataMember(Order = 5)]
        public Guid ComServiceId { get; set; }
        [DataMember(Order = 6)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 7)]
        public string PublisherUserId { get; set; }
        [DataMember(Order = 8)]
        public string PublisherMachine { get; set; }
        [DataMember(Order = 9)]
        public int ScheduleId { get; set; }
        [DataMember(Order = 10)]
        public Guid DBGuid { get; set; }
        [DataMember(Order = 11)]
        public DBConnectInfo DBConnectInfo { get; set; }
        [DataMember(Order = 12)]
        public JobStatus JobStatus { get; set; }
        [DataMember(Order = 13)]
        public ObjectChange ObjectChange { get; set; }
        [DataMember(Order = 14)]
        public JobStatistics JobStatistics { get; set; }
        [DataMember(Order = 15)]
        public JobStatistics RelationStatistics { get; set; }
        [DataMember(Order = 16)]
        public FileActionStatus[] FileActionStatuses { get; set; }
        [DataMember(Order = 17)]
        public FileActionStatus[] PendingActions { get; set; }
        [DataMember(Order = 18)]
        public string[] QueuedForRetry { get; set; }
        [DataMember(Order = 19)]
        public LockStatus[] LockStatuses { get; set; }
        [DataMember(Order = 20)]
        public string ScanSubFolder { get; set; }
        [DataMember(Order = 21)]
        public string Messages { get; set; }
        /// <summary>
        /// A bit set naming the sections this object carries or still has to send; MoveStatus reads
        /// it on the source and rebuilds it on each chunk, and Clone(StatusNeeded) sets it from the
        /// requested bits.
        /// </summary>
        [DataMember(Order = 22)]
        public StatusChangeFlags StatusChange { get; set; }
        [DataMember(Order = 23)]
        public StatusPackage.StatusPkg_Flags Flags { get; set; }
        [DataMember(Order = 24)]
        public bool ViaServiceBus { get; set; }
        [DataMember(Order = 25)]
        public Guid RuleSetId { get; set; }
        [DataMember(Order = 26)]
        public int ClientVersion { get; set; }
        [DataMember(Order = 27)]
        public JobStatisticsL JobStatisticsL { get; set; }
        [DataMember(Order = 28)]
        public Guid JobKey { get; set; }
        /// <summary>
        /// The two remote-to-local id maps have no StatusChangeFlags bit: both Clone overloads
        /// always copy them, and MoveStatus always moves them into the first chunk without checking
        /// the budget.
        /// </summary>
        [DataMember(Order = 29)]
        public Dictionary<Guid , int> RemoteToLocalScheduleId { get; set; }
        [DataMember(Order = 30)]
        public Dictionary<Guid, int> RemoteToLocalExecId { get; set; }
        [DataMember(Order = 31)]
        public List<ObjectChange> ObjectChangeList { get; set; }
        [DataMember(Order = 32)]
        public Guid RequestId { get; set; }
        [DataMember(Order = 33)]
        public Dictionary<string, SPIEnums.PermissionGrantedFlags> PermissionsDictionary { get; set; }
        /// <summary>
        /// This is the last serialized member (Order 34); the lock dictionary declared just below
        /// has no DataMember attribute, so it stays local to this process. MoveStatus reads it as
        /// the full lock set, ToString prints it, Clone(StatusNeeded) drops it and Clone() copies
        /// it.
        /// </summary>
        [DataMember(Order = 34)]
        public int NumSystemUnresolvedAlerts { get; set; }
        //********************************************************
        public Dictionary<Guid, LockStatus> LockStatusList { get; set; }

        /// <summary>
        /// Each bit from Basic to PermissionsDictionary names one section or kind of change, so
        /// values combine, e.g. JobStatus | LockStatuses = 0x102.
        /// </summary>
        [Flags]
        public enum StatusChangeFlags
        {
            None = 0x0,
            Basic = 0x01,
            JobStatus = 0x02,
            ObjectChange = 0x04,
            JobStatistics = 0x08,
            RelationStatistics = 0x10,
            FileActionStatuses = 0x20,
            PendingActions = 0x40,
            QueuedForRetry = 0x80,
            LockStatuses = 0x100,
            DBConnectInfo = 0x200,
            /// <summary>
            /// Refresh asks MoveStatus to reset the caller's sent-lock record and send a clearing
            /// entry first; Clone(StatusNeeded) strips it from the copy, and MoveStatus clears it
            /// on the source at the end of each call.
            /// </summary>
            Refresh = 0x400,
            ClientMachines = 0x800,
            JobStatisticsL = 0x1000,
            PermissionsDictionary = 0x2000,
            /// <summary>
            /// All is 0x3FFF, the OR of the fourteen bits from Basic (0x01) through
            /// PermissionsDictionary (0x2000), so it includes Refresh and ClientMachines.
            /// </summary>
            All = 0x3FFF,
            /// <summary>
            /// 0x4000 lies above All's range, so a value of All doesn't include this bit.
            /// </summary>
            MultiStatusPublish = 0x4000,
        }
        //********************************************************
        public PublisherInfo Clone(StatusChangeFlags StatusNeeded)
        {
            // Builds a copy holding only the sections selected by StatusNeeded. Each selected,
            // non-null section is deep-copied through its own Clone. Each unselected section is
            // set to null, and a section that was null stays null from the memberwise copy.
            // Example: StatusNeeded = JobStatus | Refresh gives a copy with StatusChange 0x02, a
            // cloned JobStatus, and null DBConnectInfo, statistics, arrays and permissions.
            PublisherInfo ReturnObject = null;

            // MemberwiseClone copies every field by reference first; the checks below then replace
            // each reference section with a fresh clone or null, so the copy shares no mutable
            // section with this instance.
            ReturnObject = (PublisherInfo)MemberwiseClone();
            // A new RequestId gives each copy its own identity, separate from the source.
            ReturnObject.RequestId = System.Guid.NewGuid();
            // The full lock set isn't carried into a filtered copy; only the LockStatuses array,
            // if selected, goes with it.
            ReturnObject.LockStatusList = null;
            // Refresh is removed so the copy doesn't trigger a lock reset when it is later passed
            // through MoveStatus; every other requested bit is kept even if the matching section
            // is null.
            ReturnObject.StatusChange = (StatusNeeded & ~(StatusChangeFlags.Refresh));
            // Each block below follows one pattern: it acts only when the source section exists,
            // cloning it if its bit is in StatusNeeded and nulling the copy's reference otherwise.
            if (DBConnectInfo != null)
            {
                if ((StatusNeeded & StatusChangeFlags.DBConnectInfo) != 0)
                {
                    ReturnObject.DBConnectInfo = DBConnectInfo.Clone();
                }
                else
                {
                    ReturnObject.DBConnectInfo = null;
                }
            }

            if (PermissionsDictionary != null)
            {
                if ((StatusNeeded & StatusChangeFlags.PermissionsDictionary) != 0)
                {
                    ReturnObject.PermissionsDictionary = new Dictionary<string, SPIEnums.PermissionGrantedFlags>(this.PermissionsDictionary);
                }
                else
                {
                    ReturnObject.PermissionsDictionary = null;
                }
            }

            if (JobStatus != null)
            {
                if ((StatusNeeded & StatusChangeFlags.JobStatus) != 0)
                {
                    ReturnObject.JobStatus = (JobStatus.Clone());
                }
                else
                {
                    ReturnObject.JobStatus = null;
                }
            }
            if (ObjectChange != null)
            {
                if ((StatusNeeded & StatusChangeFlags.ObjectChange) != 0)
                {
                    ReturnObject.ObjectChange = (ObjectChange.Clone());
                }
                else
                {
                    ReturnObject.ObjectChange = null;
                }
            }
            // The list of object changes shares the ObjectChange bit with the single ObjectChange,
            // so one bit keeps or drops both; each element is cloned into a new list.
            if (ObjectChangeList != null)
            {
                if ((StatusNeeded & StatusChangeFlags.ObjectChange) != 0)
                {
                    ReturnObject.ObjectChangeList = new List<ObjectChange>();
                    foreach(ObjectChange objch in ObjectChangeList)
                    {
                        ReturnObject.ObjectChangeList.Add(objch.Clone());
                    }
                }
                else
                {
                    ReturnObject.ObjectChangeList = null;
                }
            }
            if (JobStatistics != null)
            {
                if ((StatusNeeded & StatusChangeFlags.JobStatistics) != 0)
                {
                    ReturnObject.JobStatistics = (JobStatistics.Clone());
                }
                else
                {
                    ReturnObject.JobStatistics = null;
                }
            }
            if (this.JobStatisticsL != null)
            {
                if ((StatusNeeded & StatusChangeFlags.JobStatisticsL) != 0)
                {
                    ReturnObject.JobStatisticsL = (JobStatisticsL.Clone());
                }
                else
                {
                    ReturnObject.JobStatisticsL = null;
                }
            }
            if (RelationStatistics != null)
            {
                if ((StatusNeeded & StatusChangeFlags.RelationStatistics) != 0)
                {
                    ReturnObject.RelationStatistics = (RelationStatistics.Clone());
                }
                else
                {
                    ReturnObject.RelationStatistics = null;
                }
            }
            if (FileActionStatuses != null)
            {
                // The array sections test the copy's StatusChange rather than StatusNeeded; the
                // two differ only in the Refresh bit, so the outcome is the same.
                if ((ReturnObject.StatusChange & StatusChangeFlags.FileActionStatuses) != 0)
                {
                    // For a one-dimensional array GetUpperBound(0) + 1 equals its length; an empty
                    // source gives upper bound -1, a zero-length copy and no loop passes.
                    ReturnObject.FileActionStatuses = new FileActionStatus[FileActionStatuses.GetUpperBound(0) + 1];
                    for (int i = 0; i <= FileActionStatuses.GetUpperBound(0); i++)
                    {
                        ReturnObject.FileActionStatuses[i] = FileActionStatuses[i].Clone();
                    }
                }
                else
                {
                    ReturnObject.FileActionStatuses = null;
                }
            }
            if (PendingActions != null)
            {
                if ((ReturnObject.StatusChange & StatusChangeFlags.PendingActions) != 0)
                {
                    ReturnObject.PendingActions = new FileActionStatus[PendingActions.GetUpperBound(0) + 1];
                    for (int i = 0; i <= PendingActions.GetUpperBound(0); i++)
                    {
                        ReturnObject.PendingActions[i] = PendingActions[i].Clone();
                    }
                }
                else
                {
                    ReturnObject.PendingActions = null;
                }
            }
            if (QueuedForRetry != null)
            {
                if ((ReturnObject.StatusChange & StatusChangeFlags.QueuedForRetry) != 0)
                {
                    ReturnObject.QueuedForRetry = new string[QueuedForRetry.GetUpperBound(0) + 1];
                    for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); i++)
                    {
                        // Strings are immutable, so copying the references into a new array is
                        // enough to keep the two arrays independent.
                        ReturnObject.QueuedForRetry[i] = QueuedForRetry[i];
                    }
                }
                else
                {
                    ReturnObject.QueuedForRetry = null;
                }
            }
            if (LockStatuses != null)
            {
                if ((ReturnObject.StatusChange & StatusChangeFlags.LockStatuses) != 0)
                {
                    ReturnObject.LockStatuses = new LockStatus[LockStatuses.GetUpperBound(0) + 1];
                    for (int i = 0; i <= LockStatuses.GetUpperBound(0); i++)
                    {
                        ReturnObject.LockStatuses[i] = LockStatuses[i].Clone();
                    }
                }
                else
                {
                    ReturnObject.LockStatuses = null;
                }
            }
            // These maps are copied whatever StatusNeeded holds, using the dictionary copy
            // constructor.
            if (this.RemoteToLocalScheduleId != null)
            {
                ReturnObject.RemoteToLocalScheduleId = new Dictionary<Guid, int>(this.RemoteToLocalScheduleId);
            }
            if (this.RemoteToLocalExecId != null)
            {
                ReturnObject.RemoteToLocalExecId = new Dictionary<Guid, int>(this.RemoteToLocalExecId);
            }
            
            return ReturnObject;
        }
        //********************************************************
        public PublisherInfo MoveStatus(int BytesAvail, Dictionary<Guid, LockStatus> LockStatusSent,bool AllLocks)
        {
            // Splits pending status into a chunk that fits BytesAvail and removes what was sent
            // from this instance. Sections move by reference, not by clone, so the chunk takes
            // ownership. A section that doesn't fit keeps its bit here and is offered again on the
            // next call. LockStatusSent is the caller's record of lock states already published;
            // it is read and updated so later calls send only new, changed or removed locks.
            // AllLocks also sends unsent locks that have no blocked users and no MultipleLocks
            // flag.
            PublisherInfo ReturnObject = (PublisherInfo)MemberwiseClone();

            // The full lock set never travels in a chunk; only the selected LockStatuses array
            // does.
            ReturnObject.LockStatusList = null;

            // Fast path: when no lock set needs diffing and the whole estimate fits (equality
            // allowed), the memberwise copy is returned as the one chunk and this instance is
            // emptied so the next call has nothing left to send.
            if ((this.LockStatusList == null) &&
            (this.ClassSize <= BytesAvail))
            {
                // The chunk keeps every other bit it had but drops LockStatuses; the LockStatuses
                // array reference itself still comes across from the memberwise copy.
                ReturnObject.StatusChange &= ~(StatusChangeFlags.LockStatuses);
                // Clearing the bits and every section here hands ownership of the shared section
                // objects to the returned chunk.
                StatusChange = StatusChangeFlags.None;
                DBConnectInfo = null;
                FileActionStatuses = null;
                JobStatistics = null;
                JobStatisticsL = null;
                JobStatus = null;
                LockStatuses = null;
                ObjectChange = null;
                ObjectChangeList = null;
                PendingActions = null;
                PermissionsDictionary = null;
                QueuedForRetry = null;
                RelationStatistics = null;
                RemoteToLocalScheduleId = null;
                RemoteToLocalExecId = null;
                return ReturnObject;
            }
            // Slow path: the chunk starts with no bits and gains one only for each section
            // actually moved below.
            ReturnObject.StatusChange = StatusChangeFlags.None;

            // Basic has no section of its own, so it moves to the first chunk at no cost and is
            // then cleared here so later chunks don't repeat it.
            if ((this.StatusChange & StatusChangeFlags.Basic) != 0)
            {
                ReturnObject.StatusChange |= StatusChangeFlags.Basic;
                this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.Basic);
            }

            // All section references are cleared on the chunk so that the ClassSize taken just
            // below measures only the fixed part and the strings.
            ReturnObject.DBConnectInfo = null;
            ReturnObject.FileActionStatuses = null;
            ReturnObject.JobStatistics = null;
            ReturnObject.JobStatisticsL = null;
            ReturnObject.JobStatus = null;
            ReturnObject.LockStatuses = null;
            ReturnObject.ObjectChange = null;
            ReturnObject.ObjectChangeList = null;
            ReturnObject.PendingActions = null;
            ReturnObject.PermissionsDictionary = null;
            ReturnObject.QueuedForRetry = null;
            ReturnObject.RelationStatistics = null;
            ReturnObject.RemoteToLocalScheduleId = null;
            ReturnObject.RemoteToLocalExecId = null;


            // This charges the chunk's base cost first. With all sections null ClassSize is 268 +
            // 10 + the UTF-8 bytes of the five strings, so strings of 20 bytes cost 298 and a
            // budget of 1000 leaves 702.
            BytesAvail -= ReturnObject.ClassSize;

            // The id maps are moved with no budget check, so BytesAvail can go negative here,
            // which then blocks every later section on this call.
            if (this.RemoteToLocalScheduleId != null)
            {
                ReturnObject.RemoteToLocalScheduleId = new Dictionary<Guid, int>(this.RemoteToLocalScheduleId);
                this.RemoteToLocalScheduleId = null;
                // Cost is 8 plus 20 per entry, the same rule ClassSize uses; three entries cost
                // 68.
                BytesAvail -= 8 + (ReturnObject.RemoteToLocalScheduleId.Count * 20);
            }

            if (this.RemoteToLocalExecId != null)
            {
                ReturnObject.RemoteToLocalExecId = new Dictionary<Guid, int>(this.RemoteToLocalExecId);
                this.RemoteToLocalExecId = null;
                BytesAvail -= 8 + (ReturnObject.RemoteToLocalExecId.Count * 20);
            }
            // Each single-object section below uses the same rule: it moves only if its estimate
            // is strictly less than what remains, then it is nulled here, its bit is cleared here
            // and set on the chunk, and its cost is charged. A section that doesn't fit is
            // skipped, but later, smaller sections can still fit, so the order of these blocks
            // sets the priority.
            if (DBConnectInfo != null)
            {
                int tempByteSize = DBConnectInfo.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.DBConnectInfo = DBConnectInfo;
                    ReturnObject.StatusChange |= StatusChangeFlags.DBConnectInfo;
                    DBConnectInfo = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.DBConnectInfo);
                    BytesAvail -= tempByteSize;
                }
            }

            if (PermissionsDictionary != null)
            {
                // Permissions are estimated at 40 bytes per entry with no fixed overhead, so an
                // empty dictionary costs 0 and moves whenever BytesAvail is positive.
                int tempByteSize = PermissionsDictionary.Count * 40;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.PermissionsDictionary = PermissionsDictionary;
                    ReturnObject.StatusChange |= StatusChangeFlags.PermissionsDictionary;
                    PermissionsDictionary = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.PermissionsDictionary);
                    BytesAvail -= tempByteSize;
                }
            }


            if (ObjectChange != null)
            {
                int tempByteSize = ObjectChange.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.ObjectChange = ObjectChange;
                    ReturnObject.StatusChange |= StatusChangeFlags.ObjectChange;
                    ObjectChange = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.ObjectChange);
                    BytesAvail -= tempByteSize;
                }
            }

            // Unlike the other sections, this list can be split across chunks; an empty list is
            // left in place untouched.
            if ((ObjectChangeList != null) &&
                (ObjectChangeList.Count > 0))
            {
                // The chunk always gets a list once this block runs, even an empty one if the
                // first item doesn't fit; in that case its ObjectChange bit stays unset.
                ReturnObject.ObjectChangeList = new List<ObjectChange>();
                int startIndex = -1;
                for (int i = 0; i<ObjectChangeList.Count; i++)
                {
                    // Each item costs its ClassSize plus 8, and it fits when that cost doesn't
                    // exceed what remains (equality fits here, unlike the strict checks on single
                    // sections). Example: with 100 left and items of 40 and 50, the first costs 48
                    // and leaves 52; the second costs 58, which exceeds 52, so startIndex becomes
                    // 1.
                    int tempByteSize = ObjectChangeList[i].ClassSize + 8;
                    if (tempByteSize > BytesAvail)
                    {
                        startIndex = i;
                        break;
                    }
                    ReturnObject.ObjectChangeList.Add(ObjectChangeList[i]);
                    ReturnObject.StatusChange |= StatusChangeFlags.ObjectChange;
                    BytesAvail -= tempByteSize;
                }
                // startIndex still -1 means every item fitted, so the list is dropped here and the
                // shared ObjectChange bit is cleared for both the list and the single
                // ObjectChange.
                if (startIndex == -1)
                {
                    ObjectChangeList = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.ObjectChange);
                }
                else
                {
                    // The unsent tail becomes this instance's new list, and the shared bit is set
                    // so the next call resumes from the first item that didn't fit.
                    List<ObjectChange> ChangeStatusRemainder = new List<ObjectChange>();

                    for (int i= startIndex; i<ObjectChangeList.Count;i++)
                    {
                        ChangeStatusRemainder.Add(ObjectChangeList[i]);
                    }
                    ObjectChangeList = ChangeStatusRemainder;
                    this.StatusChange |= StatusChangeFlags.ObjectChange;
                }
            }

            if (JobStatistics != null)
            {
                int tempByteSize = JobStatistics.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.JobStatistics = JobStatistics;
                    ReturnObject.StatusChange |= StatusChangeFlags.JobStatistics;
                    JobStatistics = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.JobStatistics);
                    BytesAvail -= tempByteSize;
                }
            }

            if (JobStatisticsL != null)
            {
                int tempByteSize = JobStatisticsL.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.JobStatisticsL = JobStatisticsL;
                    ReturnObject.StatusChange |= StatusChangeFlags.JobStatisticsL;
                    JobStatisticsL = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.JobStatisticsL);
                    BytesAvail -= tempByteSize;
                }
            }

            if (this.JobStatus != null)
            {
                int tempByteSize = JobStatus.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.JobStatus = JobStatus;
                    ReturnObject.StatusChange |= StatusChangeFlags.JobStatus;
                    JobStatus = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.JobStatus);
                    BytesAvail -= tempByteSize;
                }
            }

            if (this.RelationStatistics != null)
            {
                int tempByteSize = RelationStatistics.ClassSize;
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.RelationStatistics = RelationStatistics;
                    ReturnObject.StatusChange |= StatusChangeFlags.RelationStatistics;
                    RelationStatistics = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.RelationStatistics);
                    BytesAvail -= tempByteSize;
                }
            }

            // Lock updates are computed only when a full lock set exists and the LockStatuses bit
            // is still pending; a previous call that ran out of room leaves the bit set so this
            // block resumes.
            if ((LockStatusList != null) &&
                ((StatusChange & StatusChangeFlags.LockStatuses) != 0))
            {
                List<LockStatus> lockStatusChangeList = new List<LockStatus>();
                //****************************************
                bool moreLocks;
                // On Refresh the sent record is wiped and a LockStatus with an empty LockId is
                // queued first; its cost is charged without a budget check. Because Refresh is
                // only cleared at the end of this method, a later call that resumes the locks
                // doesn't wipe the record again.
                if ((StatusChange & StatusChangeFlags.Refresh) != 0)
                {
                    LockStatusSent.Clear();
                    //***************************
                    //send empty status to clear
                    LockStatus clearStatus = new LockStatus();
                    clearStatus.LockId = Guid.Empty;
                    lockStatusChangeList.Add(clearStatus);
                    BytesAvail -= clearStatus.ClassSize + 8;
                }
                moreLocks = false;
                //**************************************
                for (int i = LockStatusSent.Count - 1; i >= 0; i--)
                {
                    // Walking the sent record from its last index down, each lock that has left
                    // the full set is answered with a LockStatus carrying only its LockId and is
                    // dropped from the record; if one doesn't fit, moreLocks is set and the walk
                    // stops.
                    if (!LockStatusList.ContainsKey(LockStatusSent.Values.ElementAtOrDefault(i).LockId))
                    {
                        LockStatus clearItem = new LockStatus();
                        clearItem.LockId = LockStatusSent.Values.ElementAtOrDefault(i).LockId;
                        int tempByteSize = clearItem.ClassSize + 8;
                        if (tempByteSize > BytesAvail)
                        {
                            moreLocks = true;
                            break;
                        }
                        lockStatusChangeList.Add(clearItem);
                        //************************
                        BytesAvail -= tempByteSize;
                        LockStatusSent.Remove(clearItem.LockId);
                    }
                }
                // Every current lock is then checked against the record; the first lock that
                // should be sent but doesn't fit sets moreLocks and ends the loop, leaving the
                // rest for a later call.
                foreach (LockStatus item in LockStatusList.Values)
                {
                    LockStatus ls;

                    // For a lock already sent, a new copy goes out only when its NextLockTestTime
                    // is later than the recorded one, and the record is replaced with that copy so
                    // the same state isn't sent twice.
                    if (LockStatusSent.TryGetValue(item.LockId, out ls))
                    {
                        if (item.NextLockTestTime > ls.NextLockTestTime)
                        {
                            int tempByteSize = item.ClassSize + 8;
                            if (tempByteSize > BytesAvail)
                            {
                                moreLocks = true;
                                break;
                            }
                            //****************************
                            LockStatus statusChg = item.Clone();
                            lockStatusChangeList.Add(statusChg);
                            BytesAvail -= tempByteSize;
                            LockStatusSent[statusChg.LockId] = statusChg;
                        }
                    }
                    else
                    {
                        // A lock not yet sent goes out when AllLocks is true, when it has at least
                        // one blocked user, or when it has the MultipleLocks flag; once sent it is
                        // added to the record so later calls treat it as known.
                        if ((AllLocks) ||
                            ((item.BlockedUsers != null) && (item.BlockedUsers.Count() != 0)) ||
                            ((item.Flags & LockStatus.LockStatus_Flags.MultipleLocks) != 0))
                        {
                            int tempByteSize = item.ClassSize + 8;
                            if (tempByteSize > BytesAvail)
                            {
                                moreLocks = true;
                                break;
                            }
                            LockStatus statusChg = item.Clone();
                            lockStatusChangeList.Add(statusChg);
                            BytesAvail -= tempByteSize;
                            LockStatusSent.Add(statusChg.LockId, statusChg);
                        }
                    }
                }
                // The chunk gets the lock bit and array only if something was queued, including
                // the Refresh clearing entry.
                if (lockStatusChangeList.Count > 0)
                {
                    ReturnObject.StatusChange |= StatusChangeFlags.LockStatuses;
                    // This charges the whole current estimate of this instance on top of the
                    // per-lock costs already taken, which leaves less budget for the sections that
                    // follow.
                    BytesAvail -= this.ClassSize;
                    ReturnObject.LockStatuses = lockStatusChangeList.ToArray();
                }
                // The bit is cleared only when every wanted lock fitted; otherwise it stays set so
                // the next call continues, with LockStatusSent marking what has already gone out.
                if (!moreLocks)
                {
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.LockStatuses);
                }

            }


            
            // When the bit is pending but no array exists, an empty array is created so the chunk
            // can still carry an empty section with its bit; its cost is 0, so it moves whenever
            // BytesAvail is still positive.
            if (((StatusChange & (StatusChangeFlags.FileActionStatuses)) != 0) &&
                (this.FileActionStatuses == null))
            {
                this.FileActionStatuses = new FileActionStatus[0];
            }
            if (FileActionStatuses != null)
            {
                int tempByteSize = 0;
                // This array moves whole or not at all; its cost is the sum of each element's
                // ClassSize plus 8, so two elements of 30 and 50 cost 96 and need more than 96
                // left.
                for (int i = 0; i <= FileActionStatuses.GetUpperBound(0); i++)
                {
                    tempByteSize += FileActionStatuses[i].ClassSize + 8;
                }
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.FileActionStatuses = FileActionStatuses;
                    ReturnObject.StatusChange |= StatusChangeFlags.FileActionStatuses;
                    FileActionStatuses = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.FileActionStatuses);
                    BytesAvail -= tempByteSize;
                }
            }
            //******************************************
            if (((StatusChange & (StatusChangeFlags.PendingActions)) != 0) &&
                (this.PendingActions == null))
            {
                this.PendingActions = new FileActionStatus[0];
            }
            if (PendingActions != null)
            {
                int tempByteSize = 0;
                for (int i = 0; i <= PendingActions.GetUpperBound(0); i++)
                {
                    tempByteSize += PendingActions[i].ClassSize + 8;
                }
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.PendingActions = PendingActions;
                    ReturnObject.StatusChange |= StatusChangeFlags.PendingActions;
                    PendingActions = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.PendingActions);
                    BytesAvail -= tempByteSize;
                }
            }
            //********************************************
            if (((StatusChange & (StatusChangeFlags.QueuedForRetry)) != 0) &&
                (this.QueuedForRetry == null))
            {
                this.QueuedForRetry = new string[0];
            }
            if (QueuedForRetry != null)
            {
                int tempByteSize = 0;
                UTF8Encoding u8 = new UTF8Encoding();
                for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); i++)
                {
                    // Each retry entry costs 2 plus its UTF-8 byte count, with null counted as
                    // empty: ["ab", null] costs 4 + 2 = 6.
                    tempByteSize += 2 + u8.GetByteCount(QueuedForRetry[i] ?? "");
                }
                if (tempByteSize < BytesAvail)
                {
                    ReturnObject.QueuedForRetry = QueuedForRetry;
                    ReturnObject.StatusChange |= StatusChangeFlags.QueuedForRetry;
                    QueuedForRetry = null;
                    this.StatusChange &= (StatusChangeFlags)(~StatusChangeFlags.QueuedForRetry);
                    BytesAvail -= tempByteSize;
                }
            }
            //*********************************************************************

            this.StatusChange &= ~(StatusChangeFlags.Refresh);

            // Before this return the source's Refresh bit has been cleared, so a later call won't
            // repeat the lock reset; what remains here is only the sections and bits that didn't
            // fit.
            return ReturnObject;
        }
        //*************************************************
        public override string ToString()
        {
            // Produces a multi-line diagnostic dump. The scalar fields come first in a fixed
            // layout, then each non-null section follows after a blank line, using each section's
            // own ToString. It reads ClassSize, so every call also runs the size estimate.
            StringBuilder ss = new StringBuilder(2048);

            ss.Append("PublisherInfo ");
            ss.AppendFormat("PublisherType={0}, PublisherDetailLevel={1}", this.PublisherType.ToString(), this.PublisherDetailLevel.ToString());
            ss.Append(Environment.NewLine);
            ss.AppendFormat("    JobId={0}, ComServiceId={1}, JobDisplayId={2}", this.JobId.ToString(), this.ComServiceId.ToString(), this.JobDisplayId);
            ss.Append(Environment.NewLine);
            ss.AppendFormat("    ScheduleId={0}, DBGuid={1}", this.ScheduleId, this.DBGuid.ToString());
            ss.AppendFormat(", NumSystemUnresolvedAlerts={0:n0}", this.NumSystemUnresolvedAlerts);
            ss.Append(Environment.NewLine);
            ss.AppendFormat("    PublisherUserId={0}, PublisherMachine={1}", this.PublisherUserId, PublisherMachine);
            ss.AppendFormat(", ClassSize={0:n0}, SendImmediately={1}", this.ClassSize, this.SendImmediately);
            ss.Append(Environment.NewLine);
            // The client version is printed in hex with a 0x prefix, e.g. 258 prints as 0x102; the
            // n0 formats above use the current culture's group separator, e.g. 12,345.
            ss.AppendFormat("    ClientVersion=0x{0:x}", this.ClientVersion);
            ss.AppendFormat(", RequestId={0}",this.RequestId);
            ss.Append(Environment.NewLine);
            ss.AppendFormat("    StatusChange={0}", this.StatusChange);
            ss.Append(Environment.NewLine);
            ss.AppendFormat("    Flags={0}, ViaServiceBus={1}, RuleSetId={2}", this.Flags.ToString(), this.ViaServiceBus, this.RuleSetId);
            ss.AppendFormat(", JobKey={0}",this.JobKey);

            // The two optional strings are printed only when non-empty; null counts as empty here.
            if ((this.ScanSubFolder ?? string.Empty).Length > 0)
            {
                ss.Append(Environment.NewLine);
                ss.AppendFormat("    ScanSubFolder={0}", this.ScanSubFolder);
            }
            if ((this.Messages ?? string.Empty).Length > 0)
            {
                ss.Append(Environment.NewLine);
                ss.AppendFormat("    Messages={0}", this.Messages);
            }

            if (this.RemoteToLocalScheduleId != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append("RemoteToLocalScheduleId: ");
                ss.Append(SPIBase.DisplayDictionary(RemoteToLocalScheduleId, true));
            }
            if (this.RemoteToLocalExecId != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append("RemoteToLocalExecId: ");
                ss.Append(SPIBase.DisplayDictionary(RemoteToLocalExecId, true));
            }
            if (DBConnectInfo != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append(DBConnectInfo.ToString());
            }

            if (PermissionsDictionary != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append("PermissionsDictionary: ");
                ss.Append(SPIBase.DisplayDictionary(PermissionsDictionary, false));
            }

            if (this.JobStatus != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append(JobStatus.ToString());
            }
            if (ObjectChange != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append(this.ObjectChange.ToString());
            }
            // The item count is printed once, ahead of the first element; an empty list prints
            // nothing at all.
            if (ObjectChangeList != null)
            {
                bool FirstTime = true;
                foreach (ObjectChange item in ObjectChangeList)
                {
                    ss.Append(Environment.NewLine);
                    ss.Append(Environment.NewLine);
                    if (FirstTime)
                    {
                        FirstTime = false;
                        ss.AppendFormat("ObjectChangeList.Count={0:n0}", ObjectChangeList.Count);
                        ss.Append(Environment.NewLine);
                    }
                    ss.Append(item.ToString());
                }
            }
            if (this.JobStatistics != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append(JobStatistics.ToString());
            }
            if (this.JobStatisticsL != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append(JobStatisticsL.ToString());
            }
            if (RelationStatistics != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.Append("RelationStatistics ");
                ss.Append(RelationStatistics.ToString());
            }
            if (FileActionStatuses != null)
            {
                bool FirstTime = true;
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                // Array sections print their count even when it is zero, and each element after
                // the first is preceded by an extra blank line.
                ss.AppendFormat("FileActionStatuses: ({0:n0} items)", FileActionStatuses.Count());
                foreach (FileActionStatus item in FileActionStatuses)
                {
                    if (!(FirstTime))
                        ss.Append(Environment.NewLine);
                    else
                        FirstTime = false;
                    ss.Append(Environment.NewLine);
                    ss.Append(item.ToString());
                }
            }
            if (this.PendingActions != null)
            {
                bool FirstTime = true;
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.AppendFormat("PendingActions: ({0:n0} items)", PendingActions.Count());
                foreach (FileActionStatus item in PendingActions)
                {
                    if (!(FirstTime))
                        ss.Append(Environment.NewLine);
                    else
                        FirstTime = false;
                    ss.Append(Environment.NewLine);
                    ss.Append(item.ToString());
                }
            }
            if (QueuedForRetry != null)
            {
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.AppendFormat("QueuedForRetry: ({0:n0} items)", QueuedForRetry.Count());
                foreach (string item in QueuedForRetry)
                {
                    ss.Append(Environment.NewLine);
                    ss.Append(item);
                }
            }
            if (LockStatuses != null)
            {
                bool FirstTime = true;
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.AppendFormat("LockStatuses: ({0:n0} items)", LockStatuses.Count());
                foreach (LockStatus item in LockStatuses)
                {
                    if (!(FirstTime))
                        ss.Append(Environment.NewLine);
                    else
                        FirstTime = false;
                    ss.Append(Environment.NewLine);
                    ss.Append(item.ToString());
                }
            }
            // The local full lock set is printed too, even though it is never serialized, which
            // shows it alongside the LockStatuses array that goes over the wire.
            if (LockStatusList != null)
            {
                bool FirstTime = true;
                ss.Append(Environment.NewLine);
                ss.Append(Environment.NewLine);
                ss.AppendFormat("LockStatusList: ({0:n0} items)", LockStatusList.Count);
                foreach (LockStatus item in LockStatusList.Values)
                {
                    if (!(FirstTime))
                        ss.Append(Environment.NewLine);
                    else
                        FirstTime = false;
                    ss.Append(Environment.NewLine);
                    ss.Append(item.ToString());
                }
            }

            return ss.ToString();
        }
        //********************************************************
        public int ClassSize
        {
            get
            {
                // An estimate, in bytes, of the serialized size of the current contents;
                // MoveStatus uses it both for the fast-path test and for the chunk's base cost,
                // and its per-item rules match the ones MoveStatus charges. The first value is
                // overwritten at once, so the fixed part is 28 + 8 + 136 + 96 = 268.
                int largeSize = 200;
                largeSize = 28; //base size 
                largeSize += 8; //Dictionary item
                largeSize += 136; //4 guids 
                largeSize += 96; //Fixed-size Dictionaries
                
                UTF8Encoding u8 = new UTF8Encoding();
                // String concatenation treats null as empty, so null strings add nothing; the 10
                // is a fixed allowance for the five strings. Three ASCII strings of 5 characters
                // each add 10 + 15 = 25, and a non-ASCII character such as é counts as 2 bytes.
                largeSize += 10 + u8.GetByteCount(JobDisplayId + PublisherUserId + PublisherMachine + ScanSubFolder + Messages);
                if (this.RemoteToLocalScheduleId != null)
                {
                    // Each id map costs 8 plus 20 per entry, so an empty map still costs 8.
                    largeSize += 8 + (RemoteToLocalScheduleId.Count * 20);
                }
                if (this.RemoteToLocalExecId != null)
                {
                    largeSize += 8 + (RemoteToLocalExecId.Count * 20);
                }
                if (DBConnectInfo != null)
                {
                    largeSize += DBConnectInfo.ClassSize;
                }
                if (PermissionsDictionary != null)
                {
                    // Permissions are charged 40 per entry with no base cost, the same rule
                    // MoveStatus applies.
                    largeSize += PermissionsDictionary.Count * 40;
                }
                if (JobStatus != null)
                {
                    largeSize += JobStatus.ClassSize;
                }
                if (ObjectChange != null)
                    largeSize += ObjectChange.ClassSize;
                if (ObjectChangeList != null)
                {
                    // Collections add 8 per element plus each element's own ClassSize; an empty
                    // list or array contributes 0.
                    largeSize += 8 * ObjectChangeList.Count;
                    foreach (ObjectChange objCh in ObjectChangeList)
                    {
                        largeSize += objCh.ClassSize;
                    }
                }
                if (JobStatistics != null)
                    largeSize += JobStatistics.ClassSize;
                if (JobStatisticsL != null)
                    largeSize += JobStatisticsL.ClassSize;
                if (RelationStatistics != null)
                    largeSize += RelationStatistics.ClassSize;
                if (FileActionStatuses != null)
                {
                    largeSize += 8 * FileActionStatuses.Count();
                    foreach (FileActionStatus stat in FileActionStatuses)
                    {
                        largeSize += stat.ClassSize;
                    }
                }
                if (PendingActions != null)
                {
                    largeSize += 8 * PendingActions.Count();
                    foreach (FileActionStatus stat in PendingActions)
                    {
                        largeSize += stat.ClassSize;
                    }
                }
                if (QueuedForRetry != null)
                {
                    // Retry entries here cost 8 per element plus 2 and their UTF-8 bytes each, so
                    // ["ab"] adds 12; MoveStatus charges only the 2 plus bytes part for this
                    // section.
                    largeSize += 8 * QueuedForRetry.Count();
                    for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); i++)
                    {
                        largeSize += 2 + u8.GetByteCount(QueuedForRetry[i] ?? "");
                    }
                }
                if (LockStatuses != null)
                {
                    largeSize += 8 * LockStatuses.Count();
                    foreach (LockStatus stat in LockStatuses)
                    {
                        largeSize += stat.ClassSize;
                    }
                }

                return largeSize;
            }
        }
        //**********************************
        public PublisherInfo Clone()
        {
            // Makes a full deep copy with no filtering: every non-null section is cloned,
            // StatusChange is copied as it is, and only RequestId is replaced.
            PublisherInfo ReturnObject = null;

            // After the memberwise copy, each reference section is replaced below, so the copy and
            // the source don't share arrays, lists or section objects.
            ReturnObject = (PublisherInfo)MemberwiseClone();
            ReturnObject.RequestId = System.Guid.NewGuid();
            ReturnObject.LockStatusList = null;
            if (DBConnectInfo != null)
            {
                ReturnObject.DBConnectInfo = DBConnectInfo.Clone();
            }
            if (PermissionsDictionary != null)
            {
                ReturnObject.PermissionsDictionary = new Dictionary<string, SPIEnums.PermissionGrantedFlags>(this.PermissionsDictionary);
            }
            if (JobStatus != null)
            {
                ReturnObject.JobStatus = JobStatus.Clone();
            }
            if (ObjectChange != null)
            {
                ReturnObject.ObjectChange = ObjectChange.Clone();
            }
            if (ObjectChangeList != null)
            {
                ReturnObject.ObjectChangeList = new List<ObjectChange>(ObjectChangeList.Count);
                foreach (ObjectChange objch in ObjectChangeList)
                {
                    ReturnObject.ObjectChangeList.Add(objch.Clone());
                }
            }
            if (JobStatistics != null)
            {
                ReturnObject.JobStatistics = JobStatistics.Clone();
            }
            if (RelationStatistics != null)
            {
                ReturnObject.RelationStatistics = RelationStatistics.Clone();
            }
            if (FileActionStatuses != null)
            {
                ReturnObject.FileActionStatuses = new FileActionStatus[FileActionStatuses.GetUpperBound(0) + 1];
                for (int i = 0; i <= FileActionStatuses.GetUpperBound(0); i++)
                {
                    ReturnObject.FileActionStatuses[i] = FileActionStatuses[i].Clone();
                }
            }
            if (PendingActions != null)
            {
                ReturnObject.PendingActions = new FileActionStatus[PendingActions.GetUpperBound(0) + 1];
                for (int i = 0; i <= PendingActions.GetUpperBound(0); i++)
                {
                    ReturnObject.PendingActions[i] = PendingActions[i].Clone();
                }
            }
            if (QueuedForRetry != null)
            {
                ReturnObject.QueuedForRetry = new string[QueuedForRetry.GetUpperBound(0) + 1];
                for (int i = 0; i <= QueuedForRetry.GetUpperBound(0); i++)
                {
                    ReturnObject.QueuedForRetry[i] = QueuedForRetry[i];
                }
            }
            if (LockStatuses != null)
            {
                ReturnObject.LockStatuses = new LockStatus[LockStatuses.GetUpperBound(0) + 1];
                for (int i = 0; i <= LockStatuses.GetUpperBound(0); i++)
                {
                    ReturnObject.LockStatuses[i] = LockStatuses[i].Clone();
                }
            }
            if (JobStatisticsL != null)
            {
                ReturnObject.JobStatisticsL = JobStatisticsL.Clone();
            }
            // Unlike Clone(StatusNeeded), this keeps the full lock set; the entries are copied
            // into a new dictionary without calling Clone on them.
            if (this.LockStatusList != null)
            {
                ReturnObject.LockStatusList = new Dictionary<Guid, LockStatus>(this.LockStatusList);
            }
            // The id maps are copied into new dictionaries, so changing one object's map doesn't
            // alter the other's.
            if (this.RemoteToLocalScheduleId != null)
            {
                ReturnObject.RemoteToLocalScheduleId = new Dictionary<Guid, int>(this.RemoteToLocalScheduleId);
            }
            if (this.RemoteToLocalExecId != null)
            {
                ReturnObject.RemoteToLocalExecId = new Dictionary<Guid, int>(this.RemoteToLocalExecId);
            }
            return ReturnObject;
        }
        
    }
}
