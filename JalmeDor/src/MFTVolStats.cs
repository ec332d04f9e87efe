/*
 * Carries one volume's ids, names, limits and two separate flag sets, plus optional nested
 * statistics, as an ordered data contract. ToString lays this out over three or more indented
 * lines, includes ClassSize, and appends the statistics text indented four spaces when it is set.
 * ClassSize adds fixed constants, the UTF-8 length of the three names and the nested size. Clone
 * gives the copy its own statistics object, so either copy's statistics can change without
 * touching the other.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using SPIStdEnumLib;

namespace JalmeDor
    {
    /// <summary>
    /// Settings and statistics for one volume. VolumeStatistics is nested and may be null.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTVolStats
        {
        /// <summary>
        /// Each value is one bit, so any mix can be stored in Flags, and ToString prints a mix as
        /// its set names joined by commas.
        /// </summary>
        [Flags]
        public enum MFTVolStats_Flags
            {
            None = 0x00000000,
            Online = 0x00000001,
            ServerEnabled = 0x00000002,
            ServerBlockFileActions = 0x00000004
            }

        [DataMember(Order = 1)]
        public int VolumeId { get; set; }
        [DataMember(Order = 2)]
        public string AgentName { get; set; }
        [DataMember(Order = 3)]
        public string ServerName { get; set; }
        [DataMember(Order = 4)]
        public string VolumePath { get; set; }
        [DataMember(Order = 5)]
        public short PrimaryHubId { get; set; }
        /// <summary>
        /// Raw bits kept as int and shown through MFTEnums.Volume_Flags. This is separate from
        /// Flags below.
        /// </summary>
        [DataMember(Order = 6)]
        public int VolumeFlags { get; set; }
        [DataMember(Order = 7)]
        public MFTVolStats_Flags Flags { get; set; }
        [DataMember(Order = 8)]
        public MFTRootStats VolumeStatistics { get; set; }
        [DataMember(Order = 9)]
        public int ServerId { get; set; }
        [DataMember(Order = 10)]
        public int AgentId { get; set; }
        [DataMember(Order = 11)]
        public short MaxFileCopies { get; set; }
        [DataMember(Order = 12)]
        public int MaxDiskBusy { get; set; }

        public override string ToString()
            {
            StringBuilder SB = new StringBuilder(2048);
            SB.AppendFormat("MFTVolStats ServerName={0}", ServerName);
            SB.AppendFormat(", VolumePath={0}", VolumePath);
            SB.AppendFormat(", AgentName={0}", AgentName);
            // ClassSize is computed fresh here, so the printed size tracks the current names and
            // statistics.
            SB.AppendFormat(", ClassSize={0:n0}", ClassSize);
            SB.Append(Environment.NewLine);
            SB.Append("    ");

            SB.AppendFormat("VolumeId={0:n0}", VolumeId);
            SB.AppendFormat(", PrimaryHubId={0:n0}", PrimaryHubId);
            SB.AppendFormat(", ServerId={0:n0}", ServerId);
            SB.AppendFormat(", AgentId={0:n0}", AgentId);
            SB.Append(Environment.NewLine);
            SB.Append("    ");

            // The cast only changes how the stored int is printed. VolumeFlags itself keeps its
            // raw bits.
            SB.AppendFormat("VolumeFlags={0}", (MFTEnums.Volume_Flags)VolumeFlags);
            SB.AppendFormat(", Flags={0}", Flags);
            SB.AppendFormat(", MaxDiskBusy={0:n0}", MaxDiskBusy);
            SB.AppendFormat(", MaxFileCopies={0:n0}", MaxFileCopies);

            // A null VolumeStatistics leaves the statistics line out, so the text ends after the
            // limits line.
            if (VolumeStatistics != null)
                {
                SB.Append(Environment.NewLine);
                SB.Append("    ");
                SB.Append("VolumeStatistics: ");
                SB.Append(VolumeStatistics.ToString(4));
                }
            return SB.ToString();
            }

        /// <summary>
        /// Rough byte estimate. For example, AgentName "A1", ServerName "SRV" and VolumePath "D:\"
        /// give 16 + 48 + 16 + 6 + 8 = 94, plus VolumeStatistics.ClassSize when it is set.
        /// </summary>
        public int ClassSize
            {
            get
                {
                // Nothing is cached, so each read reflects the current strings and
                // VolumeStatistics.
                int ClassSize = 0;
                ClassSize = 16;  // Class Overhead
                ClassSize += 48;
                ClassSize += 16; // Cross Reference to VolumeStatistics, which we are summing below.
                UTF8Encoding u8 = new UTF8Encoding();
                // Concatenating first treats null names as empty, so they add no bytes. UTF-8
                // counts bytes, not characters: a path "D:\é" is 5 bytes, not 4.
                ClassSize += 6 + u8.GetByteCount(AgentName + ServerName + VolumePath);
                if (VolumeStatistics != null)
                    {
                    ClassSize += VolumeStatistics.ClassSize;
                    }
                return ClassSize;
                }
            }
        /// <summary>
        /// VolumeStatistics is copied, so changing the copy's statistics leaves the original
        /// unchanged.
        /// </summary>
        public MFTVolStats Clone()
            {
            MFTVolStats MemberClone = null;
            // Strings are immutable, so sharing their references with the copy cannot let one
            // object change the other's names.
            MemberClone = (MFTVolStats)MemberwiseClone();
            if (VolumeStatistics != null)
                {
                MemberClone.VolumeStatistics = VolumeStatistics.Clone();
                }
            return MemberClone;
            }
        }
    }
