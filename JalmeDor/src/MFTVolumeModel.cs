/*
 * Plain serialized description of one volume: its id, owning computer and agent, path, and the
 * file-copy and disk-busy limits. ToString formats it for logs.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace JalmeDor
    {
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTVolumeModel
        {
        [DataMember(Order = 1)]
        public int VolumeId { get; set; }
        [DataMember(Order = 2)]
        public int ComputerId { get; set; }
        [DataMember(Order = 3)]
        public int AgentId { get; set; }
        [DataMember(Order = 4)]
        public string VolumePath { get; set; }
        [DataMember(Order = 5)]
        public short MaxFileCopies { get; set; }
        [DataMember(Order = 6)]
        public int MaxDiskBusy { get; set; }

        public override string ToString()
            {
            // The path starts a second line with no indent, and the two limits print in the
            // reverse of their declaration order.
            StringBuilder SB = new StringBuilder(2048);
            SB.Append("MFTVolumeModel ");
            SB.AppendFormat("VolumeId={0:n0}", VolumeId);
            SB.AppendFormat(", ComputerId={0:n0}", ComputerId);
            SB.AppendFormat(", AgentId={0:n0}", AgentId);
            SB.Append(Environment.NewLine);
            SB.AppendFormat("VolumePath={0}", VolumePath);
            SB.AppendFormat(", MaxDiskBusy={0:n0}", MaxDiskBusy);
            SB.AppendFormat(", MaxFileCopies={0:n0}", MaxFileCopies);
            return SB.ToString();
            }
        }
    }
