/*
 * Holds, for one root path, a journal id, a USN checkpoint, the time of the last journal event and
 * a flag word. It also has a virtual navigation to that RootPath. ToString prints the id and
 * dates, with the numeric values in hex.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Text;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;

namespace SyncSQLDBLib
{
    public class RootCheckpoint
    {
        public System.Guid RootPathId { get; set; }
        public long JournalId { get; set; }
        public long USNCheckpoint { get; set; }
        public System.DateTime LastJournalEventTime { get; set; }
        public int Flags { get; set; }

        public virtual RootPath RootPath { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("RootCheckpoint RootPathId={0}", this.RootPathId);
            // Flags print in lowercase hex, so 3 shows as "0x3".
            sb.AppendFormat(", Flags=0x{0:x}", this.Flags);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // Both longs use unpadded hex. A negative value prints as 16 two's-complement digits.
            sb.AppendFormat("JournalId=0x{0:x}", this.JournalId);
            sb.AppendFormat(", USNCheckpoint=0x{0:x}", this.USNCheckpoint);
            sb.AppendFormat(", LastJournalEventTime={0:yyyy-MM-dd HH:mm:ss}", this.LastJournalEventTime);
            return sb.ToString();
        }
    }

}
