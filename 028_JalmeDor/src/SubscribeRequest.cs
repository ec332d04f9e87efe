using LandaRia;
using VelvaTec;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class SubscribeRequest
    {
        /// <summary>
        /// Order values are not the declaration order; serialization follows Order, so reordering
        /// the source is safe but changing a number is not.
        /// </summary>
        [DataMember(Order = 15)]
        public string CommandText { get; set; }

        [DataMember(Order = 11)]
        public bool ViaServiceBus { get; set; }
        
        [DataMember(Order = 8)]
        public StatusDetailFlags DetailsNeeded { get; set; }
        
        [DataMember(Order = 9)]
        public Guid JobId { get; set; }
        
        [DataMember(Order = 10)]
        public Guid DBGuid { get; set; }

        [DataMember(Order = 3)]
        public Guid ComServiceId { get; set; }

        [DataMember(Order = 2)]
        public Guid RequestorJobId { get; set; }
        /// <summary>
        /// Alias of RequestorJobId with no DataMember, so only the Requestor spelling is
        /// serialized; both names share one value.
        /// </summary>
        public Guid RequesterJobId
        {
            get
            {
                return RequestorJobId;
            }
            set
            {
                RequestorJobId = value;
            }
        }

        [DataMember(Order = 12)]
        public string ClientMachine { get; set; }
        
        [DataMember(Order = 13)]
        public int ClientVersion { get; set; }

        [DataMember(Order = 4)]
        public string RequestorUserId { get; set; }
        /// <summary>
        /// Alias of RequestorUserId; not serialized on its own.
        /// </summary>
        public string RequesterUserId
        {
            get
            {
                return RequestorUserId;
            }
            set
            {
                RequestorUserId = value;
            }
        }

        [DataMember(Order = 5)]
        public string RequestorMachine { get; set; }
        /// <summary>
        /// Alias of RequestorMachine; not serialized on its own.
        /// </summary>
        public string RequesterMachine
        {
            get
            {
                return RequestorMachine;
            }
            set
            {
                RequestorMachine = value;
            }
        }

        [DataMember(Order = 6)]
        public string RequestorSID { get; set; }
        /// <summary>
        /// Alias of RequestorSID; not serialized on its own.
        /// </summary>
        public string RequesterSID
        {
            get
            {
                return RequestorSID;
            }
            set
            {
                RequestorSID = value;
            }
        }

        [DataMember(Order = 7)]
        public string RequestorGroups { get; set; }
        /// <summary>
        /// Alias of RequestorGroups; not serialized on its own.
        /// </summary>
        public string RequesterGroups
        {
            get
            {
                return RequestorGroups;
            }
            set
            {
                RequestorGroups = value;
            }
        }

        [DataMember(Order = 14)]
        public Guid RequestId { get; set; }

        [DataMember(Order = 1)]
        public SPIBase.SPIProgramIds SubscriberType { get; set; }
        
        #region ToString, Clone, New
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.Append("SubscribeRequest ");
            sb.AppendFormat("SubScriberType={0}, DetailsNeeded={1}, ViaServiceBus={2}", SubscriberType.ToString(), DetailsNeeded.ToString(), ViaServiceBus);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    RequesterJobId={0}, ComServiceId={1}", RequesterJobId.ToString(), ComServiceId.ToString());
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    JobId={0}, DBGuid={1}", JobId.ToString(), DBGuid.ToString());
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    RequesterUserId={0}, RequesterMachine={1}, RequesterSID={2}", RequesterUserId, RequesterMachine, RequesterSID);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    CommandText={0}", CommandText);
            sb.AppendFormat(", RequestId={0}", RequestId);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    ClientMachine={0}, ClientVersion=0x{1:x}", ClientMachine, ClientVersion);
            // Group contents are never written to the log, only whether any exist and whether one
            // contains ADMIN in any letter case.
            if ((RequesterGroups ?? string.Empty).Length == 0)
                sb.Append(", RequesterGroups=(none)");
            else
            {
                if (RequesterGroups.ToUpperInvariant().Contains("ADMIN"))
                    sb.Append(", RequesterGroups=(present)");
                else
                    sb.Append(", RequesterGroups=(some)");
            }
            return sb.ToString();
        } // ToString

        [Flags]
        public enum StatusDetailFlags
        {
            None = 0,
            
            ObjChanges = 0x1,
            Summary = 0x2,
            Detailed = 0x4,
            LockStatus = 0x8,
            Unsubscribe = 0x10,
            Commands = 0x20,
            Publisher = 0x40,
            RelationStatus = 0x80,
            DBConnectInfo = 0x100,
            CommandResponses = 0x200,
            FileActions = 0x400,
            PendingActions = 0x800,
            LockStatusAll = 0x1000,
            SchedulerActions = 0x2000,
            StandAloneJobs = 0x4000,
            RuleSetGroup = 0x8000,
            RelayedRequest = 0x10000
        }

        /// <summary>
        /// Shallow copy, so string and enum members are shared, but each clone gets a fresh
        /// RequestId so it is a distinct request.
        /// </summary>
        public SubscribeRequest Clone()
        {
            SubscribeRequest sr = (SubscribeRequest)this.MemberwiseClone();
            sr.RequestId = System.Guid.NewGuid();
            return sr;
        }
        #endregion ToString, Clone, New
    }
} // namespace JalmeDor
