/*
 * Describes one queued state scan keyed by its StateScanId GUID. It uses the same Flags layout as
 * a folder scan: low 16 flag bits, a scan reason byte in bits 16–23, and a retry reason in bits
 * 24–31. The scan reason is read through QueuedFolderScan's enum, so its codes are named there.
 * ClassSize estimates the size from fixed terms plus the Subfolder length.
 */
using System;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib {
    public class QueuedStateScan : IIdentifier<Guid> {
        [Flags]
        public enum QueuedStateScan_Flags {
            None = 0,
            ScanSubfolders = 0x0000001,
            RescanFolder = 0x0000010,
            ForRelativeDateRule = 0x0000020,
            IsFolder = 0x0000040,

            ScanReasonMask = 0x00FF0000,

            RetryReasonMask = unchecked((int)0xFF000000)
        }

        public Guid StateScanId { get; set; }
        public Guid RuleSetId { get; set; }
        public String Subfolder { get; set; }
        public String SubfolderKey { get; set; }
        public DateTime WhenToScan { get; set; }
        public Int64 TriggerFileId { get; set; }
        public Byte Priority { get; set; }
        public Int16 BusyHubId { get; set; }
        public Int32 Flags { get; set; }
        public Int16 RetryCount { get; set; }

        Guid IIdentifier<Guid>.Id { get { return this.StateScanId; } set { this.StateScanId = value; } }

        public QueuedStateScan_Flags TypedFlags {
            get { return (QueuedStateScan_Flags)this.Flags; }
            set { this.Flags = (Int32)value; }
        }

        /// <summary>
        /// Masks bits 16–23 and re-casts through int, because the value moves between two enum
        /// types. Example: Flags 0x00080040 yields 0x00080000, read as ScanReason_Requested.
        /// </summary>
        public QueuedFolderScan.QueuedFolderScan_Flags ScanReason {
            get { return (QueuedFolderScan.QueuedFolderScan_Flags)((int)this.TypedFlags & (int)QueuedStateScan_Flags.ScanReasonMask); }
        }

        /// <summary>
        /// Same top-byte decoding as the other queued types. Example: 0x0A000000 gives 10.
        /// </summary>
        public LandaRia.SPIBase.EventCategory RetryReason {
            get {
                return (LandaRia.SPIBase.EventCategory)unchecked(
                    (Int16)((this.Flags & (Int32)0xFF000000) >> 24 & 0xFF));
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("QueuedStateScan StateScanId={0}", this.StateScanId);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
            sb.AppendFormat(", Priority={0:n0}", this.Priority);
            sb.AppendFormat(", TriggerFileId={0:n0}", this.TriggerFileId);
            sb.AppendFormat(", RetryCount={0:n0}", this.RetryCount);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Subfolder={0}", this.Subfolder);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.WhenToScan.ToLocalTime());
            // The low 16 flag bits are printed alone. The reason fields follow as named values.
            sb.AppendFormat(", Flags={0}", this.TypedFlags & (QueuedStateScan_Flags)0xffff);
            sb.AppendFormat(", ScanReason={0}", this.ScanReason);
            if (this.RetryReason != LandaRia.SPIBase.EventCategory.nothing) {
                sb.AppendFormat(", RetryReason={0}", this.RetryReason);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fixed part 56 + 60 = 116, plus two bytes per Subfolder character plus one terminator
        /// character. A null Subfolder counts as empty: 116 + 2 = 118. The Subfolder "abc" gives
        /// 116 + 8 = 124.
        /// </summary>
        public int ClassSize {
            get {
                return unchecked(
                    (14 * 4)
                    + (12 + 8 + 8 + (32))
                    + (((this.Subfolder??String.Empty).Length+1) * 2)
                );
            }
        }
    }

}
