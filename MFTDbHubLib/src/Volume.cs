/*
 * Holds one disk volume record: the server and agent it belongs to, its path, serial and name,
 * flags, a primary hub id, limits on concurrent file copies and disk busy level, and audit fields.
 * It has navigation properties to two Server objects and to RootGroup and RootPath collections.
 * The constructor seeds both collections empty, so callers can add to a new volume at once. Id
 * maps explicitly to VolumeId, and ToString prints a four-line summary.
 */
using MFTDbHistoryLib;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace MFTDbHubLib
{
    public class Volume : IIdentifier<int>
    {
        public Volume()
        {
            RootGroups = new HashSet<RootGroup>();
            RootPaths = new HashSet<RootPath>();
        }

        #region <<< Public Properties >>>

		public int VolumeId { get; set; }
		public int ServerId { get; set; }
		public int AgentId { get; set; }
		public string VolumePath { get; set; }
		public int VolumeSerial { get; set; }
		public string VolumeName { get; set; }
		public int Flags { get; set; }
		public short PrimaryHubId { get; set; }
        public short AlterHubId { get; set; }
        public short MaxFileCopies { get; set; }
        public float MaxDiskBusy { get; set; }
        public DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        #endregion

        #region <<< Virtual Repository Mapping Properties >>>
        public virtual Server Server { get; set; }
        public virtual Server Server1 { get; set; }
        public virtual ICollection<RootGroup> RootGroups { get; set; }
        public virtual ICollection<RootPath> RootPaths { get; set; }
        #endregion

        /// <summary>
        /// Explicit implementation: generic code that reads or writes Id goes through VolumeId.
        /// </summary>
        int IIdentifier<int>.Id { get => VolumeId; set => VolumeId = value; }

        public override string ToString()
        {
            // The buffer size is only an initial capacity and does not cap the output.
            var sb = new StringBuilder(2048);
            sb.AppendFormat("Volume VolumeId={0:n0}, VolumePath={1}", VolumeId, VolumePath);
            sb.AppendFormat(", ServerId={0:n0}", ServerId);
            sb.AppendFormat(", AgentId={0:n0}", AgentId);
            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("PrimaryHubId={0:n0}", PrimaryHubId);
            sb.AppendFormat(", VolumeName={0}", VolumeName);
            sb.AppendFormat(", VolumeSerial={0:n0}", VolumeSerial);
            // The stored int is cast to Volume_Flags only so the output names the set bits.
            sb.AppendFormat(", Flags={0}", (Volume_Flags)Flags);
            
            sb.Append(Environment.NewLine);
            sb.Append("    ");
            // The n2 format keeps two decimals, e.g. 12.5 prints as 12.50.
            sb.AppendFormat("MaxDiskBusy={0:n2}", MaxDiskBusy);
            sb.AppendFormat(", MaxFileCopies={0:n0}", MaxFileCopies);

            sb.Append(Environment.NewLine); sb.Append("    ");
            // Unlike the other ids, AlterHubId has no n0 format, so 1200 prints as 1200 with no
            // separator.
            sb.AppendFormat("AlterHubId={0}", AlterHubId);
            // AlterDate is printed as stored, with no local-time conversion.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }

    }
}
