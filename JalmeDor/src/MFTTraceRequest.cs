/*
 * Describes one request to start, stop, split or dump a trace for a job. It names the target
 * component, detail level, folder and retention, and records the requesting user, machine and
 * groups. Each new instance gets a fresh RequestId, and Clone keeps that rule by giving the copy a
 * new one.
 */
using SPIStdEnumLib;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
    {
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTTraceRequest
        {
        /// <summary>
        /// No explicit values, so None is 0 and is what RequestType holds until it is set.
        /// </summary>
        public enum RequestTypes
            {
            None,
            TraceStart,
            TraceStartWrap,
            TraceStop,
            TraceSplit,
            TraceDumpWrap,
            TraceDumpWrapAndContinue
            }

        /// <summary>
        /// Hub is 0, so a request that never sets TraceTarget targets Hub.
        /// </summary>
        public enum TraceTargets
            {
            Hub,
            FileIO,
            Journal,
            Status
            }

        [DataMember(Order = 1)]
        public Guid JobId { get; set; }
        [DataMember(Order = 2)]
        public Guid JobKey { get; set; }
        [DataMember(Order = 3)]
        public Guid ComServiceId { get; set; }
        [DataMember(Order = 4)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 5)]
        public RequestTypes RequestType { get; set; }
        [DataMember(Order = 6)]
        public SPIEnums.LogDetailLevels LogDetailLevel { get; set; }
        [DataMember(Order = 7)]
        public string TraceFolder { get; set; }
        [DataMember(Order = 8)]
        public string RequesterUserId { get; set; }
        [DataMember(Order = 9)]
        public string RequesterMachine { get; set; }
        [DataMember(Order = 10)]
        public string RequesterGroups { get; set; }
        /// <summary>
        /// Assigned when an instance is constructed; a deserialized request takes the sender's id
        /// instead, because the serializer sets members from the data.
        /// </summary>
        [DataMember(Order = 11)]
        public Guid RequestId { get; set; } = Guid.NewGuid();
        [DataMember(Order = 12)]
        public string TraceTitle { get; set; }
        [DataMember(Order = 13)]
        public TraceTargets TraceTarget { get; set; }
        [DataMember(Order = 15)]
        public int TraceRetention { get; set; }

        public override string ToString()
            {
            StringBuilder SB = new StringBuilder(2048);
            SB.AppendFormat("MFTTraceRequest JobId={0}, RequestType={1}, JobDisplayId={2}, TraceFolder={3}" + Environment.NewLine +
                            "    RequesterUserId={4}, RequesterMachine={5}, ComServiceId={6}, JobKey={7}", JobId.ToString(), RequestType.ToString(), JobDisplayId, TraceFolder,
                            RequesterUserId, RequesterMachine, ComServiceId.ToString(), JobKey.ToString());
            SB.Append(Environment.NewLine);
            SB.AppendFormat("    LogDetailLevel={0}", LogDetailLevel.ToString());
            SB.AppendFormat(", TraceRetention={0:n0}", TraceRetention);
            SB.AppendFormat(", RequestId={0}", RequestId);
            // Only whether groups are present is logged, never their contents.
            if (string.IsNullOrEmpty(RequesterGroups))
                {
                SB.Append(", RequesterGroups=(none)");
                }
            else
                {
                SB.Append(", RequesterGroups=(present)");
                }
            return SB.ToString();
            }

        public MFTTraceRequest Clone()
            {
            // All other members, including the strings, are shared with the original; only
            // RequestId is new, so the copy counts as a separate request.
            MFTTraceRequest CloneRequest = (MFTTraceRequest)MemberwiseClone();
            CloneRequest.RequestId = Guid.NewGuid();
            return CloneRequest;
            }
        }
    }
