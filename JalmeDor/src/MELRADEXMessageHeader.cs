/*
 * Carries the routing and identity fields that travel with a request or reply between machines, as
 * a WCF data contract: job, source and request ids, machine names, requester program, user,
 * culture and segment flags. Every instance built through the constructor takes the next number
 * from a shared static counter, so headers created on any thread get distinct MessageSegment
 * values. Clone copies all fields, that number included, without taking a new one.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;

using LandaRia;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXMessageHeader
    {
        /// <summary>
        /// Process-wide and publicly writable. Interlocked.Increment returns the incremented value,
        /// so the first header built gets 1.
        /// </summary>
        public static long s_MessageSegment = 0;

        public MELRADEXMessageHeader()
        {
            // DataContractSerializer does not run constructors, so a deserialized header keeps the
            // MessageSegment it was sent with and does not consume a local number.
            MessageSegment = Interlocked.Increment(ref s_MessageSegment);
        }

        [DataMember(Order = 1)]
        public Guid JobId { get; set; }

        [DataMember(Order = 2)]
        public string TargetMachineUpper { get; set; }

        [DataMember(Order = 3)]
        public string RequestMachineUpper { get; set; }

        [DataMember(Order = 4)]
        public Guid SourceId { get; set; }

        [DataMember(Order = 5)]
        public Guid RequestId { get; set; }

        [DataMember(Order = 6)]
        public Guid OriginalRequestId { get; set; }

        [DataMember(Order = 7)]
        public bool IsReply { get; set; }

        [DataMember(Order = 8)]
        public SPIBase.SPIProgramIds RequesterProgramType { get; set; }

        [DataMember(Order = 9)]
        public string SenderIPAddress { get; set; }

        /// <summary>
        /// By default a header marks a message that both starts and ends in one segment.
        /// </summary>
        [DataMember(Order = 10)]
        public HeaderFlags Flags { get; set; } = HeaderFlags.StartOfMessage | HeaderFlags.EndOfMessage;

        [DataMember(Order = 11)]
        public long MessageSegment { get; set; }

        [DataMember(Order = 12)]
        public string JobDisplayId { get; set; }

        [DataMember(Order = 15)]
        public string RequesterCultureId { get; set; }

        [DataMember(Order = 16)]
        public string RequesterUserId { get; set; }

        /// <summary>
        /// The values are bit flags, so a middle segment carries None and a lone segment carries
        /// both bits.
        /// </summary>
        [Flags]
        public enum HeaderFlags
        {
            None = 0x00,
            StartOfMessage = 0x01,
            EndOfMessage = 0x02,
        }

        public MELRADEXMessageHeader Clone()
        {
            // The copy keeps the original's MessageSegment, because the constructor, and with it
            // the counter, is bypassed.
            return (MELRADEXMessageHeader)MemberwiseClone();
        }

        public override string ToString()
        {
            StringBuilder SB = new StringBuilder(4096);

            SB.AppendFormat("{0} ", "MELRADEXMessageHeader");
            SB.AppendFormat(" IsReply={0}", IsReply);
            SB.AppendFormat(", RequestId={0}", RequestId);
            SB.AppendFormat(", OriginalRequestId={0}", OriginalRequestId);
            SB.Append(Environment.NewLine);

            SB.AppendFormat("    RequesterProgramType={0}", RequesterProgramType);
            SB.AppendFormat(", RequestMachineUpper={0}", RequestMachineUpper);
            SB.AppendFormat(", TargetMachineUpper={0}", TargetMachineUpper);
            SB.AppendFormat(", SourceId={0}", SourceId);
            SB.Append(Environment.NewLine);

            SB.AppendFormat("    RequesterUserId={0}", RequesterUserId);
            SB.AppendFormat(", MessageSegment={0:n0}", MessageSegment);
            SB.AppendFormat(", SenderIPAddress={0}", SenderIPAddress);
            SB.Append(Environment.NewLine);

            SB.AppendFormat("    JobId={0}", JobId);
            SB.AppendFormat(", JobDisplayId={0}", JobDisplayId);
            SB.AppendFormat(", Flags={0}", Flags);
            SB.AppendFormat(", RequesterCultureId={0}", RequesterCultureId);

            return SB.ToString();
        }
    }
}
