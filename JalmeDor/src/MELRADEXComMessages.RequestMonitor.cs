#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
using LandaRia;
#endregion

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to describe a request to monitor one or more drives and optionally attributes about the changes that occur to objects in
    /// monitored drives.  Various filtering rules allow the client to automatically ignore changes to certain kinds of objects in monitored drives.
    /// 
    /// Refer to the MELRADEXAuditDataService.cs file's AuditDataService.Subscribe method for specific details regarding each field's usage.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class RequestMonitor
    {
        ///<summary>
        /// Bit flags for RequestMonitor.Flags.
        ///</summary>
        [Flags]
        public enum RequestFlags
        {
            /// <summary>
            /// Flags can be combined, for example SetEndJournalUSN | MonitorOpenFiles = 5. None
            /// means no optional behavior is requested.
            /// </summary>
            None = 0,
            ///<summary>
            /// Enable the feature to identify the starting (end) point of each batch. This USN is used as the stop point for the next
            /// file system scan.
            ///</summary>
            SetEndJournalUSN = 1,
            ///<summary>
            /// Return the age of the oldest record in the journal in the ResponseQueryJournal message, rather than the age of the current journal record 
            /// (slows query!)
            ///</summary>
            ReturnAgeOldest = 2,
            ///<summary>
            /// Monitor open files
            ///</summary>
            MonitorOpenFiles = 4,
            ///<summary>
            /// Monitor security and object ACL changes
            ///</summary>
            MonitorSecurity = 8,
            ///<summary>
            /// Monitor file/object locking
            ///</summary>
            FileLocking = 0x10,
            ///<summary>
            /// Clear any prior job that is still in cache when starting
            ///</summary>
            ClearAnyPriorJob = 0x20,
            ///<summary>
            /// Use a less aggressive FRN scan logic supplement the file system scan
            ///</summary>
            LongFRNScan = 0x40,
            ///<summary>
            /// When set, the monitoring service will not populate the open file event .LockInfo structures
            /// with the current list of open file locks.  When a state exchange is performed before a log 
            /// scan, this flag causes the service to populate the published state exchange with the current 
            /// set of open locks.  When not set, the service publishes log lock records representing open file 
            /// locks during the scan then the state exchange requests are returned with a flag that indicates 
            /// that the state exchanges are incomplete (representing those open file locks from the end of the
            /// audit log to the present).  This behavior ensures that the hard limit on state exchange message
            /// body size is never exceeded.
            /// THIS IS A CLIENT-SPECIFIC REQUEST, NOT REGISTERED WITH THE PUBLISHER
            ///</summary>
            DoNotReturnLocks = 0x80
        }

        ///<summary>
        /// The types of requests a client can make to to the monitoring service.
        ///</summary>
        public enum RequestTypes
        {
#pragma warning disable CS1591
            /// <summary>
            /// Values are sent on the wire as part of the contract. Renumbering an existing member
            /// would change how requests from other builds are read.
            /// </summary>
            None = 0,
            StartMonitor = 1,
#pragma warning restore CS1591
            StopMonitor = 2,
            ReadJournal = 3,
            QueryJournal = 4,
            PauseJournal = 5,
            ResizeJournal = 6,
            EndRelation = 7,
            EndJob = 8
        }

        ///<summary>
        /// The unique ID to for this request distinct from all other requests.
        ///</summary>
        [DataMember(Order = 1)]
        public Guid RequestId { get; set; }

        ///<summary>
        /// Unique identifier assigned by the tracking database's DataBase DAO object to the job associated with 
        /// this request.  This one field (along with monitoring rules) act as the collective primary key.
        ///</summary>
        [DataMember(Order = 2)]
        public Guid JobId { get; set; }
        /// <summary>
        /// JobKey, RelationId and RootIndex together make up RootKey. Changing any of them after a
        /// request is stored under that key orphans the entry.
        /// </summary>
        [DataMember(Order = 3)]
        public Guid JobKey { get; set; }
        [DataMember(Order = 4)]
        public Guid ComServiceId { get; set; }
        [DataMember(Order = 5)]
        public string JobDisplayId { get; set; }

        ///<summary>
        /// Assigned from the RequestTypes enumeration to describe the type of request (initialize, stop, submit an array of
        /// monitoring rules, etc.)
        ///</summary>
        [DataMember(Order = 6)]
        public RequestTypes RequestType { get; set; }

        ///<summary>
        /// A monitored drive loaded into cache by the client by passing an array of monitor rules of type RequestTypes.AddRules.
        /// It serves to identify the drive of the audit entry in order to locate the affected object's full path in the tracking 
        /// database.  Together with JobId, this is the collective primary key.
        ///</summary>
        [DataMember(Order = 7)]
        public int RelationId { get; set; }

        ///<summary>
        /// Identifies the monitor rule in the drive's monitor rule array (of class MonitorRule) that corresponds to the audit entry
        /// whose information/attributes is being pulled from the driver.  This rule has a RootIndex property with the matching ID.
        /// Though this rule's path is the folder path that contains the object whose audit entry was picked up, the object itself 
        /// could be anywhere in the drive because cross-drive links and mount points could direct the object to you to a different
        /// drive.
        ///</summary>
        [DataMember(Order = 8)]
        public int RootIndex { get; set; }

        ///<summary>
        /// The path of the folder containing the audited object. (see comment for RootIndex)
        ///</summary>
        [DataMember(Order = 9)]
        public string RootPath { get; set; }

        ///<summary>
        /// The log file's ID. This serves as identification that the file system and client are talking about the same log.
        /// This value is ignored when setting 0 (zero).
        ///</summary>
        [DataMember(Order = 10)]
        public long StartJournalId { get; set; }

        ///<summary>
        /// The file system Usn/LSN to start scanning from. If processing a particular audit entry for which you already have the
        /// path, (due to scanning the tracking database for what to do) then set this value equal to the record's USN/LSN, then set
        /// stopUsn equal to the audit entry's USN/LSN + 1.
        ///</summary>
        [DataMember(Order = 11)]
        public long StartUSN { get; set; }

        ///<summary>
        /// Place a ceiling on how far to go back when searching for audited objects.
        ///</summary>
        [DataMember(Order = 12)]
        public long StopUSN { get; set; }

        ///<summary>
        /// Places a ceiling on the NTFS monitor log file's size. Normally this value is read from the "YourService_Jobs" table
        /// and passed to the monitor for each drive. In many cases, a zero value (zero takes on a special meaning) will prompt
        /// the monitor (in response to a journalInitialize request) to open the persisted journal file and read back the journal's
        /// existing maximum size.  This behavior is done to comply with the Win32 NT log API, which dictates that to resize a log,
        /// you have to know how big (in bytes) you want the log to be when done, and you can't just ask for the amount of bytes to
        /// add like some file system APIs.
        ///</summary>
        [DataMember(Order = 13)]
        public long MaxJournalSize { get; set; }

        ///<summary>
        /// Application-defined bitmap describing standard request options. Described in the RequestFlags class.
        /// One of the most important of which is the big performance setting SetEndJournalUSN, which sends back
        /// with every audit entry the current trailing edge of the log scan, down to a batched group of 400-500
        /// entries.
        ///</summary>
        [DataMember(Order = 14)]
        public RequestFlags Flags { get; set; }

        ///<summary>
        /// The user ID of the user making the request (used for logging purposes).
        ///</summary>
        [DataMember(Order = 15)]
        public string RequestorUserId { get; set; }
        /// <summary>
        /// Alias of RequestorUserId with no storage of its own. Only RequestorUserId is a
        /// DataMember, so only it is serialized.
        /// </summary>
        public string RequesterUserId
        {
            get { return (this.RequestorUserId); }
            set { this.RequestorUserId = value; }
        }

        ///<summary>
        /// The name of the machine making the request (used for tracking and security purposes).
        ///</summary>
        [DataMember(Order = 16)]
        public string RequestorMachine { get; set; }
        /// <summary>
        /// Alias of RequestorMachine. Reads and writes go straight through to the serialized
        /// property.
        /// </summary>
        public string RequesterMachine
        {
            get { return (this.RequestorMachine); }
            set { this.RequestorMachine = value; }
        }

        ///<summary>
        /// The optional rules filter the log entries, and also tell the monitor how big a grand child object can be before
        /// a grandchild directory containing just object references is converted to a grandchild directory containing entire
        /// object structures.
        ///</summary>
        [DataMember(Order = 17)]
        public MonitorRule[] Rules { get; set; }

        /// <summary>
        /// Members without summaries are still DataMembers. Their Order values fix their position
        /// in the serialized contract.
        /// </summary>
        [DataMember(Order = 18)]
        public bool ViaServiceBus { get; set; }

        [DataMember(Order = 19)]
        public long VolumeId { get; set; }

        [DataMember(Order = 20)]
        public int ClientVersion { get; set; }

        ///<summary>
        /// Represents a unique instance the collection of monitor rules that, when processed together, determines
        /// which USN log records will be published as monitor events to this subscriber.  All RuleSetIds received
        /// by a client from the publisher method must match the RuleSetId that is registered by the client via the
        /// subscription method.
        ///</summary>
        [DataMember(Order = 23)]
        public Guid RuleSetId { get; set; }

        /// <summary>
        /// String tag for use in dictionaries, etc.
        /// </summary>
        public string RootKey
        {
            // The key joins three values with '|', for example "<JobKey guid>|3|0" for RelationId
            // 3 and RootIndex 0. JobId is not part of it, so two requests with the same JobKey,
            // relation and index produce the same key.
            get { return (this.JobKey.ToString() + "|" + this.RelationId.ToString() + "|" + this.RootIndex.ToString()); }
        }

        ///<summary>
        /// Returns a string representation of an instance of the object.
        ///</summary>
        public override string ToString()
        {
            // The builder starts large because each rule's own dump is appended below the header
            // lines.
            StringBuilder sb = new StringBuilder(4096);

            // The header is indented over three lines. VolumeId uses n0 grouping so large volume
            // numbers stay readable.
            sb.AppendFormat("{0} JobId={1}, JobDisplayId={2}" + Environment.NewLine +
                            "    RequestType={3}, JobKey={4}" + Environment.NewLine +
                            "    RelationId={5}, RootIndex={6}, VolumeId={7:n0}, RootPath={8}",
                "RequestMonitor", JobId.ToString(), JobDisplayId,
                RequestType.ToString(), JobKey.ToString(),
                RelationId, RootIndex, VolumeId, RootPath);
            sb.Append(Environment.NewLine);
            // Journal id, USNs and ClientVersion are printed as hex with a 0x prefix.
            // MaxJournalSize is printed as a grouped decimal.
            sb.AppendFormat("    MaxJournalSize={0:n0}, StartJournalId=0x{1:x}, StartUSN=0x{2:x}, StopUSN=0x{3:x}, Flags={4}" + Environment.NewLine +
                "    RequestId={5}, RequesterUserId={6}, RequesterMachine={7}" + Environment.NewLine +
                "    ComServiceId={8}, ViaServiceBus={9}, ClientVersion=0x{10:x}",
            MaxJournalSize, StartJournalId, StartUSN, StopUSN, Flags.ToString(),
            RequestId.ToString(), RequesterUserId, RequesterMachine,
            ComServiceId.ToString(), ViaServiceBus, ClientVersion);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
            // A null Rules array is allowed and just leaves the rule section out of the dump.
            if (Rules != null)
            {
                // A blank line goes before each rule so the multi-line rule dumps stay visually
                // separate.
                foreach (MonitorRule rule in Rules)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Environment.NewLine);
                    sb.Append(rule.ToString());
                }
            }

            return (sb.ToString());
        }

        /// <summary>
        /// Deep copy of Rules so the clone's rule array and its rule objects can be changed without
        /// touching the original. Unlike the other Clone methods here, this one keeps the same
        /// RequestId.
        /// </summary>
        public RequestMonitor Clone()
        {
            RequestMonitor clone = null;

            // MemberwiseClone copies the strings and Guids directly. Only Rules needs a separate
            // copy.
            clone = (RequestMonitor)this.MemberwiseClone();
            // the Clone() implementation of ICloneable is apparently *supposed* to create a deep clone
            // sharing contained object references between the original and clone
            clone.RequestId = this.RequestId;
            if (this.Rules != null)
            {
                // GetUpperBound(0) + 1 equals Length for this single-dimension array, so the new
                // array matches the original size.
                clone.Rules = new MonitorRule[this.Rules.GetUpperBound(0) + 1];
                for (int i = 0; i <= this.Rules.GetUpperBound(0); i++)
                {
                    // A null element in Rules would throw here. The loop assumes every slot holds
                    // a rule.
                    clone.Rules[i] = this.Rules[i].Clone();
                }
            }

            return (clone);
        }
    }
}
#pragma warning restore
