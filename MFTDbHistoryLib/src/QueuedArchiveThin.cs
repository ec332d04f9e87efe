/*
 * Represents one file queued for archive thinning, keyed through IIdentifier by FileId. It carries
 * the root path, the next date to thin and an int flags word with a typed view. ToString gives a
 * single-line form with the date shown in local time.
 */
using System;
using System.Text;

namespace MFTDbHistoryLib {
    public class QueuedArchiveThin : IIdentifier<Int64> {
        [Flags]
        public enum QueuedArchiveThin_Flags {
            None = 0,
            ForStateClean = 0x0000002,
            ForBackupRootThinning = 0x0000004            
        }

        public Int64 FileId { get; set; }
        public Guid RootPathId { get; set; }
        public DateTime NextThinDate { get; set; }
        public Int32 Flags { get; set; }

        Int64 IIdentifier<Int64>.Id {
            get {
                return this.FileId;
            }
            set {
                this.FileId = value;
            }
        }

        /// <summary>
        /// Shares the Flags integer. Bit 1 has no name here, so setting it makes the flags print
        /// partly as a number.
        /// </summary>
        public QueuedArchiveThin_Flags TypedFlags { 
            get { return (QueuedArchiveThin_Flags)this.Flags; }
            set { this.Flags = (Int32)value; }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("QueuedArchiveThin FileId={0:n0}", this.FileId);
            // NextThinDate is shown in local time, without milliseconds.
            sb.AppendFormat(", NextThinDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.NextThinDate.ToLocalTime());
            sb.AppendFormat(", RootPathId={0}", this.RootPathId);
            sb.AppendFormat(", Flags={0}", this.TypedFlags);
            return sb.ToString();
        }
    }
}
