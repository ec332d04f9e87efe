using System;
using System.Collections.Generic;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// A list of MELRADEX file locks. 
    /// This object is used to move file lock data between a DLL client and the 
    /// LockMgr.  
    /// 
    /// MoveLockStatus() hands as many locks as fit into a size limit over to
    /// another LockList and clears LockList_Flags.EndOfCompleteList on it while
    /// more locks remain.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class LockList
    {
        /// <summary>
        /// Flags associated with a LockList.
        /// </summary>
        [Flags]
        public enum LockList_Flags
        {
            None = 0,

            /// <summary>
            /// Job wants to open locks within the LockList.  When this flag is not set
            /// only File Closed events are given to the Job.
            /// </summary>
            ReturnLockList = 0x00000001,
            
            /// <summary>
            /// LockingServiceSID represents the lock owner, which is the LockMgr service.
            /// Otherwise lock owner is a desktop user, LockingServiceSID is SID name, and 
            /// LockOwner is the domain's SAM account name of the SID (no Security Domain prefix).
            /// </summary>
            LocksFromService = 0x00000002,
            
            /// <summary>
            /// Indicating that Locks is the start of the complete list of locks.
            /// </summary>
            StartOfCompleteList = 0x00000004,
            
            /// <summary>
            /// Indicating that Locks is the last part of the complete list of locks.
            /// MoveLockStatus() sets this flag for the receiving LockList.
            /// </summary>
            EndOfCompleteList = 0x00000008,
        }


        public LockList()
        {
            TimeStamp = LandaRia.SPIBase.DBDateZero;
        }


        /// <summary>
        /// A new unique ComServiceId assigned to this instance of the 
        /// Melradex.FileIO.dll.  Although each LockMgr.exe takes 0 as the 
        /// ComServiceId, each Melradex.FileIO.dll assigns itself a unique  
        /// identiifer and puts it in this member.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=1)]
        public Guid ComServiceId
        {
            get;
            set;
        }


        /// <summary>
        /// The Guid of the active job this list of locks is for.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=2)]
        public Guid JobKey
        {
            get;
            set;
        }


        private DateTime _TimeStamp;
        /// <summary>
        /// The time LockMgr initiated processing on sending in the LockList request.
        /// 
        /// The client saves this value and sends it to LockMgr on all future requests.
        /// The LockMgr only sends back LockList when the _TimeStamp has increased.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=3)]
        public DateTime TimeStamp
        {
            get { return _TimeStamp; }
            // Storing the value with DateTimeKind.Unspecified drops any Local or Utc tag the
            // caller set, so times compare and serialize the same whatever kind they arrived with.
            set { _TimeStamp = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }


        /// <summary>
        /// The various combined options this request is using.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=4)]
        public LockList_Flags Flags
        {
            get;
            set;
        }


        /// <summary>
        /// For external use ONLY! (IOHelper <--> LockMgrClient)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=5)]
        public List<LockStatus> Locks { get; set; } = new List<LockStatus>();


        /// <summary>
        /// For external use ONLY! (IOHelper <--> LockMgrClient)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=6)]
        public bool ViaServiceBus
        {
            get;
            set;
        }


        /// <summary>
        /// LockMgr responses only - IOHelper will copy the
        /// BlockNumber from the LockListResponse to the
        /// "next" LockListRequest
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=7)]
        public long BlockNumber
        {
            get;
            set;
        }


        /// <summary>
        /// Version of the client sending the request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=8)]
        public int ClientVersion
        {
            get;
            set;
        }


        /// <summary>
        /// Each LockList has random Guid sent to the LockMgr, and the LockMgr 
        /// returns the LockList to the MELRADEX process that requested it.  For 
        /// continuous LockList download processing events, this allows the client to 
        /// monitor that the data matches a request.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=9)]
        public Guid RequestId
        {
            get;
            set;
        }


        /// <summary>
        /// Number of locks held by JobKey
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=10)]
        public int NumLocksHeldByJobKey
        {
            get;
            set;
        }


        /// <summary>
        /// Copy as many of LockList.Locks as possible into jobs LockList, until MaxBytes is surpassed
        /// </summary>
        /// <param name="LockList">Client Job's (or whomever's) LockList to give the Locks to</param>
        /// <param name="MaxBytes">Amount of bytes to "fit" within, never surpass.</param>
        /// <returns>Actual number of bytes moved, remainder LockList.Locks remain with us</returns>
        public int MoveLockStatus(LockList LockList, int MaxBytes)
        {
            // Returns the sum of the ClassSize of every lock handed over; it is 0 when this list
            // is empty or the first lock alone exceeds MaxBytes.
            int BytesMoved = 0;


            //Always clear their LockList.Locks
            LockList.Locks.Clear();


            //Indicate that the client has all locks
            LockList.Flags |= LockList_Flags.EndOfCompleteList;


            //If work queue is empty, done            
            if (Locks.Count == 0)
                return BytesMoved;


            int index = 0;


            // Pre-sizing to the whole source count avoids regrowth while adding, at the cost of
            // spare capacity when only part of the list fits.
            LockList.Locks.Capacity = Locks.Count;


            //Move as many that will fit into response
            for (index = 0; index < Locks.Count; index++)
            {
                int	ItemSize = Locks[index].ClassSize;
                // The loop stops at the first lock that does not fit rather than skipping it, so
                // locks leave in their original order. For example, with MaxBytes 500 and sizes
                // 200, 250, 100, the first two move (450 bytes) and the 100-byte lock stays,
                // because 100 > 50.
                if (ItemSize > MaxBytes)
                {
                    break;  //Additional locks remain
                }


                BytesMoved += ItemSize;
                LockStatus tLockStatus = Locks[index];


                //Set this flag to show the last LockStatus has been reported to some
                //client.
                tLockStatus.Flags |= LockStatus.LockStatus_Flags.LockWasReportedToJob;


                // The same LockStatus object is shared with the target, not copied, so the flag
                // set just above is visible through both lists.
                LockList.Locks.Add(tLockStatus);  // copy the ref up


                // The budget is counted down, so each later item is tested against what is left
                // rather than against the original limit.
                MaxBytes -= ItemSize;
            }


            //Remove the LockList.Locks that moved in
            if (index >= Locks.Count)
            {
                Locks.Clear();  //All locks moved in
            }
            else
            {
                LockList.Flags &= ~LockList_Flags.EndOfCompleteList; //tell client there are more
                // Only the moved prefix is removed, so the next call continues with the first lock
                // that did not fit.
                Locks.RemoveRange(0, index);
            }


            return BytesMoved;
        }


        public override string ToString()
        {
            return ToString(true);
        }


        public string ToString(bool IncludeLocks)
        {
            StringBuilder sb = new StringBuilder(1024 * 4);


            sb.AppendFormat("LockList JobKey={0}, TimeStamp={1}", JobKey.ToString(), TimeStamp);
            sb.AppendFormat(", NumLocksHeldByJobKey={0:n0}", NumLocksHeldByJobKey);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("Flags={0}, ComServiceId={1}", Flags.ToString(), ComServiceId.ToString());
            sb.AppendFormat(", RequestId={0}", RequestId);
            sb.AppendFormat(", ClassSize={0:n0}", ClassSize);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("Locks.Count={0:n0}, BlockNumber={1:n0}, ViaServiceBus={2}, ClientVersion=0x{3:x}",
                Locks.Count,
                BlockNumber,
                ViaServiceBus,
                ClientVersion);


            if (IncludeLocks)
            {
                for (int i = 0; i < Locks.Count; i++)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Environment.NewLine);


                    sb.Append(Locks[i].ToString(4));
                }
            }


            return sb.ToString();
        }


        public int ClassSize
        {
            get
            {
                // A fixed size for the header fields plus each lock's own estimate; for example,
                // two locks of 200 and 250 give 84 + 450 = 534.
                int num = 0;
                num = 12;
                num += 8;
                num += 8;
                num += 8;
                num += 48;


                // Locks is a settable property and a deserializer can leave it null, so an absent
                // list counts as no locks.
                if (Locks != null)
                {
                    foreach (LockStatus tLockStatus in Locks)
                    {
                        num += tLockStatus.ClassSize;
                    }
                }


                return num;
            }
        }


        /// <summary>
        /// Makes a duplicate object, only use for deserialize to multiple objects benchmarking
        /// </summary>
        /// <returns></returns>
        public LockList Clone()
        {
            LockList NewLockList = null;


            NewLockList = (LockList)MemberwiseClone();
            // The copy gets a new RequestId, so it is never taken as an answer to the request of
            // the instance it was copied from.
            NewLockList.RequestId = Guid.NewGuid();


            if (Locks != null)
            {
                // Each lock is cloned as well, so flag changes made on the copy's locks do not
                // reach this instance.
                NewLockList.Locks = new List<LockStatus>(Locks.Count);
                foreach (LockStatus tLockStatus in Locks)
                {
                    NewLockList.Locks.Add(tLockStatus.Clone());
                }
            }


            return NewLockList;
        }
    }


    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class LockStatus
    {
        [Flags]
        public enum LockStatus_Flags
        {
            None = 0,
            ContainsSubfolder = 0x00000001,
            MonitorForClose = 0x00000002,
            CloseSentToJob = 0x00000004,
            ForceLockRelease = 0x00000008,
            MultipleLocks = 0x00000010,
            FileClosedEvent = 0x00000020,
            TestedForFolder = 0x00000040,
            LockRelease = 0x00000080,
            NoTriggerEventNeeded = 0x00000100,
            FolderLockNeeded = 0x00000200,
            LockWasReportedToJob = 0x00000400
        }


        public LockStatus()
        {
            LockStartTime = LandaRia.SPIBase.DBDateZero;
            NextLockTestTime = LandaRia.SPIBase.DBDateZero;
        }

        private DateTime _LockStartTime;
        [System.Runtime.Serialization.DataMember(Order=1)]
        public DateTime LockStartTime
        {
            get { return _LockStartTime; }
            set { _LockStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }


        [System.Runtime.Serialization.DataMember(Order=2)]
        public string LockingServiceSID
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Order=3)]
        public string ComputerName
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=4)]
        public int RelationId
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=5)]
        public int RootIndex
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=6)]
        public int RuleIndex
        {
            get;
            set;
        }


        /// <summary>
        /// The folder or file part of the LockPath
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=7)]
        public string Folder
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=8)]
        public string FileName
        {
            get;
            set;
        }


        /// <summary>
        /// The owner of the lock, if not locked by "This" Job
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=9)]
        public string LockOwner
        {
            get;
            set;
        }


        /// <summary>
        /// Users who tried to open the file.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=10)]
        public string[] BlockedUsers
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=11)]
        public LockStatus_Flags Flags
        {
            get;
            set;
        }


        [System.Runtime.Serialization.DataMember(Order=12)]
        public Guid LockId
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember(Order = 13)]
        public Guid JobKey
        {
            get;
            set;
        }


        /// <summary>
        /// This member and the two below have no DataMember, so they never travel over the wire and
        /// are only meaningful inside one process.
        /// </summary>
        private DateTime _NextLockTestTime;
        /// <summary>
        /// Used for MaxIdleTimeout.  For external use ONLY! (IOHelper/LokGen <--> LockMgrClient)
        /// </summary>
        public DateTime NextLockTestTime
        {
            get { return _NextLockTestTime; }
            set { _NextLockTestTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }


        /// <summary>
        /// Used for MaxIdleTimeout.  For internal use ONLY! (LockMgr <--> LockMgr)
        /// </summary>
        public LinkedListNode<LockStatus> LockTestNode { get; set; }


        /// <summary>
        /// Used for MaxIdleTimeout.  For internal use ONLY! (LockMgr <--> LockMgr)
        /// </summary>
        public Guid ActiveJobKeyForLockTestNode { get; set; }


        public LockStatus Clone()
        {
            // This is a shallow copy: BlockedUsers and LockTestNode are shared with the original,
            // and so is the cached _ClassSize.
            return (LockStatus)MemberwiseClone();
        }


        public override string ToString()
        {
            return ToString(0);
        }


        public string ToString(int Indent)
        {
            string spaces = "";
            if (Indent > 0) spaces = new string(' ', Indent);


            StringBuilder sb = new StringBuilder(1024);


            sb.Append(spaces + "LockStatus ");
            sb.AppendFormat("ComputerName={0}, Folder={1}, FileName={2}", ComputerName, Folder, FileName);


            sb.Append(Environment.NewLine);
            sb.Append(spaces + "    ");
            sb.AppendFormat("LockOwner={0}, LockingServiceSID={1}, LockStartTime.ToLocalTime={2:yyyy-MM-dd HH:mm:ss}",
                LockOwner, LockingServiceSID, LockStartTime.ToLocalTime());


            sb.Append(Environment.NewLine);
            sb.Append(spaces + "    ");
            sb.AppendFormat("RelationId={0}, RootIndex={1}, Flags={2}, NextLockTestTime.ToLocalTime={3:yyyy-MM-dd HH:mm:ss}, ActiveJobKeyForLockTestNode={4}",
                RelationId,
                RootIndex,
                Flags.ToString(),
                NextLockTestTime.ToLocalTime(),
                ActiveJobKeyForLockTestNode);


            sb.Append(Environment.NewLine);
            sb.Append(spaces + "    ");
            sb.AppendFormat("LockId={0}, JobKey={1}", LockId.ToString(), JobKey.ToString());
            sb.AppendFormat(", ClassSize={0:n0}", ClassSize);


            if (BlockedUsers != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(spaces + "    ");
                sb.AppendFormat("BlockedUsers={0}", LandaRia.SPIBase.DisplayArray(BlockedUsers, true));
            }


            return sb.ToString();
        }


        private int _ClassSize;
        public int ClassSize
        {
            get
            {
                // The size is computed once and then cached. Changes made to the strings or to
                // BlockedUsers afterwards do not change the result, and a clone keeps the value
                // already computed.
                if (_ClassSize == 0)
                {
                    _ClassSize = 16;
                    _ClassSize += 8;
                    _ClassSize += 12 * 4;
                    _ClassSize += 8;
                    _ClassSize += 12 * 4;


                    System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                    // Concatenation treats null strings as empty, so missing names add nothing
                    // beyond the fixed 10.
                    _ClassSize += 10 + utf8.GetByteCount(LockingServiceSID + ComputerName + Folder + FileName + LockOwner);


                    if (BlockedUsers != null)
                    {
                        _ClassSize += 8 * BlockedUsers.Length;
                        for (int i = 0; i <= BlockedUsers.GetUpperBound(0); i++)
                        {
                            // Each blocked user costs 8 plus 2 plus its UTF-8 length; a null entry
                            // counts as an empty string, so for example "ab" adds 12.
                            _ClassSize += 2 + utf8.GetByteCount(BlockedUsers[i] == null ? "" : BlockedUsers[i]);
                        }
                    }
                }
                return _ClassSize;
            }
        }
    }
}
