using System;
using System.Runtime.Serialization;
using System.Text;

using LandaRia;
using SPIStdEnumLib;
using VelvaTec;

namespace JalmeDor
{
    /// A client's request to subscribe to status and other updates from a service
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class SubscribeRequest
    {
        /// lets service tell type of requestor for logging
        [DataMember(Order = 1)]
        public SPIBase.SPIProgramIds SubscriberType { get; set; }

        /// <summary>
        /// Flags enum: values are single bits so several details can be requested in one message
        /// and tested with bitwise AND. New members must take an unused power of two, since
        /// existing values cross the wire as numbers.
        /// </summary>
        [Flags]
        public enum StatusDetailFlags
        {
            /// <summary>
            /// None means no detail bits are set. Being zero, it can only be tested by equality,
            /// never by a bitwise test.
            /// </summary>
            None            = 0,

            /// update changes to states and jobs
            ObjChanges      = 0x0001,

            /// basic status summary of the service 
            Summary         = 0x0002,

            /// full status details of the service 
            Detailed        = 0x0004,

            /// lock status for specific the job Id
            LockStatus      = 0x0008,

            /// This is a terminate request
            Unsubscribe     = 0x0010,

            /// Service commands, like Start rescan, etc.
            Commands = 0x0020,

            /// Services responding
            Publisher = 0x0040,

            /// Status of services relation to each other
            RelationStatus  = 0x0080,

            /// Database connectivity info
            DBConnectInfo   = 0x0100,

            /// Command's response 
            CommandResponses= 0x0200,

            /// file move/copy etc. 
            FileActions     = 0x0400,

            /// check for Pending actions
            PendingActions  = 0x0800,

            /// lock status for specific all locks
            LockStatusAll   = 0x1000,

            /// Scheduler actions, schedules, delta sync monitoring, etc.
            SchedulerActions = 0x2000,

            /// Stand Alone Jobs, be they waiting or running
            StandAloneJobs  = 0x4000,

            /// rule set objects set and job are referencing 
            RuleSetGroup    = 0x8000,

            /// a request will be relayed "as received" and not with computer info before it going out
            RelayedRequest  = 0x10000,
            JobStatus = 0x20000,
            MelradexSubscriptionSaveForRestore = 0x40000,
            SendChangesOnly = 0x80000,

        }

        /// <summary>
        /// The DataMember Order numbers fix the serialized member order. Renumbering or reusing one
        /// breaks peers built against the current contract.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid RequestorJobId { get; set; }                // Id of the job doing the running of the console
        /// <summary>
        /// Alternate spelling that reads and writes the same backing property. It has no
        /// DataMember, so it is never serialized on its own.
        /// </summary>
        public Guid RequesterJobId { get => RequestorJobId; set => RequestorJobId = value; }
        
        [DataMember(Order = 3)]
        public Guid ComServiceId   { get; set; }                // caller specified id of the service it wants current

        [DataMember(Order = 4)]
        public string RequestorUserId { get; set; }             // user id of the requestor
        public string RequesterUserId { get => RequestorUserId; set => RequestorUserId = value; }
        
        [DataMember(Order = 5)]
        public string RequestorMachine { get; set; }            // computer name of the requestor
        public string RequesterMachine { get => RequestorMachine; set => RequestorMachine = value; }
        
        [DataMember(Order = 6)]
        public string RequestorSID { get; set; }                // SID of the requestor
        public string RequesterSID { get => RequestorSID; set => RequestorSID = value; }
        
        [DataMember(Order = 7)]
        public string RequestorGroups { get; set; }             // Semi colon separated string showing group access - " ; "
        public string RequesterGroups { get => RequestorGroups; set => RequestorGroups = value; }
        
        /// <summary>
        /// Bit combination of StatusDetailFlags, so any mix of requested details fits in one field.
        /// </summary>
        [DataMember(Order = 8)]
        public StatusDetailFlags DetailsNeeded { get; set; }    // if mode is Detailed then this must be included in message
        
        [DataMember(Order = 9)]
        public Guid JobId { get; set; }                         // optional Id of filter job to get status for this job
        
        [DataMember(Order = 10)]
        public Guid DBGuid { get; set; }    // GUID of Database that the requestor knows about

        [DataMember(Order = 11)]
        public bool ViaServiceBus { get; set; } // true if using service bus

        [DataMember(Order = 12)]
        public string ClientMachine { get; set; } // client computer name

        [DataMember(Order = 13)]
        public int ClientVersion { get; set; } // client version

        [DataMember(Order = 14)]
        public Guid RequestId { get; set; } // request id handle

        [DataMember(Order = 15)]
        public string CommandText { get; set; } // Command text, "Pause", "Resume", for publisher reply

        /// <summary>
        /// Multi-line log summary. The group string is reduced to a single marker so the log line
        /// stays short.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);

            s.Append("SubscribeRequest ");
            // Flags enums print as comma-separated member names, for example "Summary, Detailed"
            // when 0x0006 is set.
            s.AppendFormat("SubScriberType={0}, DetailsNeeded={1}, ViaServiceBus={2}", SubscriberType.ToString(), DetailsNeeded.ToString(), ViaServiceBus);
            s.Append(Environment.NewLine);
            s.AppendFormat("    RequesterJobId={0}, ComServiceId={1}", RequesterJobId.ToString(), ComServiceId.ToString());
            s.Append(Environment.NewLine);
            s.AppendFormat("    JobId={0}, DBGuid={1}", JobId.ToString(), DBGuid.ToString());
            s.Append(Environment.NewLine);
            s.AppendFormat("    RequesterUserId={0}, RequesterMachine={1}, RequesterSID={2}", RequesterUserId, RequesterMachine, RequesterSID);
            s.Append(Environment.NewLine);

            s.AppendFormat("    CommandText={0}", CommandText);
            s.AppendFormat(", RequestId={0}", RequestId);
            s.Append(Environment.NewLine);

            // ClientVersion is printed in lowercase hex, for example 0x1a2b for 6699.
            s.AppendFormat("    ClientMachine={0}, ClientVersion=0x{1:x}", ClientMachine, ClientVersion);

            // RequestorGroups can be large, so skip the entire string
            // Just show if has Admin or not
            if ((RequesterGroups ?? string.Empty).Length == 0)
            {
                s.Append(", RequesterGroups=(none)");
            }
            else
            {
                // Case-insensitive substring match, so any group name that contains "admin"
                // anywhere counts as present.
                if (RequesterGroups.ToUpperInvariant().Contains("ADMIN"))
                {
                    s.Append(", RequesterGroups=(present)");
                }
                else
                {
                    s.Append(", RequesterGroups=(some)");
                }
            }

            return s.ToString();
        }

        /// <summary>
        /// Shallow copy through MemberwiseClone. Strings and Guids are immutable, so the copy
        /// shares nothing that can change under it.
        /// </summary>
        public SubscribeRequest Clone()
        {
            SubscribeRequest subscribeRequestOut = (SubscribeRequest)this.MemberwiseClone();
            // A fresh RequestId keeps the copy from being matched to the original request's
            // replies.
            subscribeRequestOut.RequestId = Guid.NewGuid();
            
            return subscribeRequestOut;
        }
    }
}
