/*
 * Records a checkpoint for one root group and root path: the journal id, the USN reached, the file
 * state instance id and the time of the last journal event. Its identity is the (RootGroupId,
 * RootPathId) tuple exposed through the explicit IIdentifier property, whose setter rewrites both
 * fields. The flags enum defines only None.
 */
using System;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib {
    public class RootCheckpoint : IIdentifier<ValueTuple<Int32, Guid>> {
        [Flags]
        public enum RootCheckpoint_Flags {
            None = 0
        }

        public Int32 RootGroupId { get; set; }
        public Guid RootPathId { get; set; }
        public Int64 JournalId { get; set; }
        public Int64 USNCheckpoint { get; set; }
        public Int64 FileStateInstanceId { get; set; }
        public DateTime LastJournalEventTime { get; set; }
        public Int32 Flags { get; set; }

        ValueTuple<Int32, Guid> IIdentifier<ValueTuple<Int32, Guid>>.Id {
            get => new ValueTuple<Int32, Guid>(this.RootGroupId, this.RootPathId);
            set { this.RootGroupId = value.Item1; this.RootPathId = value.Item2; }
        }

        public RootCheckpoint_Flags TypedFlags {
            get { return (RootCheckpoint_Flags)this.Flags; }
            set { this.Flags = (Int32)value; }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder(2048);

            // JournalId and USNCheckpoint print as unpadded lowercase hex. Example: 255 prints as
            // 0xff. A negative Int64 prints as 16 hex digits of its two's complement.
            sb.AppendFormat("RootCheckpoint RootGroupId={0:n0}, RootPathId={1}, JournalId=0x{2:x}",
                this.RootGroupId, this.RootPathId, this.JournalId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("USNCheckpoint=0x{0:x}", this.USNCheckpoint);
            sb.AppendFormat(", LastJournalEventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastJournalEventTime.ToLocalTime());
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FileStateInstanceId={0:n0}", this.FileStateInstanceId);
            // Only None is named, so any nonzero Flags value prints as a plain number.
            sb.AppendFormat(", Flags={0}", this.TypedFlags);
            return sb.ToString();
        }
    }
}
