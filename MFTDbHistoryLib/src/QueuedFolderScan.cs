/*
 * Describes one queued folder scan keyed by its FolderScanId GUID. Its Flags integer packs three
 * fields: flag bits in the low 16 bits, a scan reason code in bits 16–23, and a retry reason in
 * bits 24–31. ScanReason and RetryReason extract the upper two by masking. ToString prints each of
 * the three parts separately. ClassSize reports a fixed size figure.
 */
using System;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib {
    public class QueuedFolderScan : IIdentifier<Guid> {     
        [Flags]
        public enum QueuedFolderScan_Flags {
            None = 0,
            ScanSubfolders = 0x0000001,
            Scheduled = 0x0000004,
            FromSubfolder = 0x0000008,
            RescanFolder = 0x0000010,
            ForRelativeDateRule = 0x0000020,
            IsFolder = 0x0000040,
            /// <summary>
            /// The ScanReason_* values are whole numbers within this byte, not separate bits.
            /// RetryPathTooLong (0x03) overlaps ArchiveThin (0x01) and NoJournal (0x02), so a
            /// single reason must be matched by comparing ScanReason for equality. Testing bits
            /// with &amp; or HasFlag would also match those other reasons.
            /// </summary>
            ScanReasonMask = 0x00FF0000,
            ScanReason_ArchiveThin = 0x00010000,
            ScanReason_NoJournal = 0x00020000,
            ScanReason_RetryPathTooLong = 0x00030000,
            ScanReason_AgentOptimize = 0x00040000,
            ScanReason_RenameUnMon = 0x00050000,
            ScanReason_RenameFail = 0x00060000,
            ScanReason_Rules = 0x00070000,
            ScanReason_Requested = 0x00080000,
            ScanReason_FirstUse = 0x00090000,
            ScanReason_JobChanged = 0x000A0000,
            ScanReason_NotEnoughHistory = 0x000B0000,
            ScanReason_FRNNotFound = 0x000C0000,
            ScanReason_VolChanged = 0x000D0000,
            ScanReason_Retry = 0x000E0000,
            ScanReason_AttemptFolderDelete = 0x000F0000,
            ScanReason_FileSizeRetry = 0x00100000,
            ScanReason_Requeue = 0x00110000,
            ScanReason_TruncateDelete = 0x00120000,
            ScanReason_OpenRetry = 0x00130000,
            ScanReason_Changed = 0x00140000,
            ScanReason_RetryPath = 0x00150000,
            ScanReason_AdvOpenFileRetry = 0x00160000,
            ScanReason_BackupRootThin = 0x00170000,
            /// <summary>
            /// These three codes sit high in the reason byte, apart from the consecutive run
            /// 0x01–0x17.
            /// </summary>
            ScanReason_LargeJrnl = 0x00CF0000,
            ScanReason_BadUSN = 0x00E00000,
            ScanReason_NewJournalId = 0x00F00000,

            /// <summary>
            /// Same top-byte retry reason layout as QueuedAction. RetryReason decodes it.
            /// </summary>
            RetryReasonMask = unchecked((int)0xFF000000)
        }

        public Guid FolderScanId { get; set; }
        public Int32 VolumeId { get; set; }
        public String VolScanPath { get; set; }
        public String VolScanPathKey { get; set; }
        public DateTime WhenToScan { get; set; }
        public Guid RuleSetId { get; set; }
        public Int16 BusyHubId { get; set; }
        public Int16 RetryCount { get; set; }
        public Byte Priority { get; set; }
        public Int32 Flags { get; set; }
        public Int32 RootGroupId { get; set; }

        Guid IIdentifier<Guid>.Id { get { return this.FolderScanId; } set { this.FolderScanId = value; } }

        public QueuedFolderScan_Flags TypedFlags {
            get { return (QueuedFolderScan_Flags)this.Flags; }
            set { this.Flags = (Int32)value; }
        }

        /// <summary>
        /// Keeps only bits 16–23. Example: Flags 0x00030001 gives 0x00030000, which is
        /// ScanReason_RetryPathTooLong and prints by that name.
        /// </summary>
        public QueuedFolderScan_Flags ScanReason { get { return this.TypedFlags & QueuedFolderScan_Flags.ScanReasonMask; } }

        /// <summary>
        /// Identical extraction to QueuedAction.RetryReason. The &amp; 0xFF undoes sign extension
        /// when bit 31 is set.
        /// </summary>
        public LandaRia.SPIBase.EventCategory RetryReason {
            get {
                return (LandaRia.SPIBase.EventCategory)unchecked(
                    (Int16)((this.Flags & (Int32)0xFF000000) >> 24 & 0xFF));
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("QueuedFolderScan VolumeId={0:n0}", this.VolumeId);
            sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
            sb.AppendFormat(", VolScanPath={0}", this.VolScanPath);
            sb.AppendFormat(", FolderScanId={0}", this.FolderScanId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Priority={0:n0}", this.Priority);
            sb.AppendFormat(", WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.WhenToScan.ToLocalTime());
            // The 0xffff mask leaves only the low flag bits. The scan reason and retry reason
            // follow as separate fields.
            sb.AppendFormat(", Flags={0}", this.TypedFlags & (QueuedFolderScan_Flags)0xffff);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("ScanReason={0}", this.ScanReason);
            // The retry reason is omitted when it equals EventCategory.nothing, while RetryCount
            // is always printed.
            if (this.RetryReason != LandaRia.SPIBase.EventCategory.nothing) {
                sb.AppendFormat(", RetryReason={0}", this.RetryReason);
            }
            sb.AppendFormat(", RetryCount={0:n0}", this.RetryCount);
            return sb.ToString();
        }

        /// <summary>
        /// Pure arithmetic on constants: 48 + 12 + 16 = 76. It is the same for every instance,
        /// whatever the length of VolScanPath.
        /// </summary>
        public int ClassSize {
            get {
                return unchecked(
                    (12 * 4)
                    + (12 * 1 + (16))
                );
            }
        }
    }

}
