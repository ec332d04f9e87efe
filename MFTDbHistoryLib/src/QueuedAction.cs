/*
 * Holds one queued file action as flat numeric and GUID columns, with typed views over the raw
 * byte action code and int flags. Its identity is the pair of destination file id and archive
 * number. Both the IIdentifier Id and Key read that pair from the live properties, so setting Id
 * rewrites those two properties. The Flags integer packs flag bits in its low 24 bits and a retry
 * reason in its top byte. ToString prints these apart, adding the source block and retry reason
 * only when they are set. QueuedActionKey compares and orders keys by file id, then archive
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib {
    public class QueuedAction : IIdentifier<ValueTuple<Int64, Int32>> {
        /// <summary>
        /// Stored through the byte ActionCode. The numbering has gaps (23–29, 48 and 50), so a byte
        /// in a gap casts to an unnamed value and prints as a plain number.
        /// </summary>
        public enum QueuedAction_ActionCodes : byte {
            None = 0, Copy = 1, Move = 2,
            Delete = 3, Alter = 4, Rename = 5,
            ArchiveAdd = 6, ArchiveDelete = 7, ArchiveAlter = 8, Compare = 9,
            Create = 10, FileExists = 11, FolderExists = 12,
            OpenFile = 13, CloseFile = 14, CloseFileSuccess = 15,
            ReadFileBlock = 16, WriteFileBlock = 17,
            StartDeltaCopy = 18, DeltaRequest = 19, ReturningDeltas = 20,
            JournalEvent = 21, JournalEventBusy = 22,
            FindData = 30, ServerInfo = 31, PathInfo = 32, VolumeInfo = 33,
            PrepareForCopy = 34,
            ConnectToPath = 35,
            FileUtility = 36, PauseCopyBlockSends = 37, ResumeCopyBlockSends = 38,
            CopyBlockError = 39, CancelFileActions = 40,
            SQLBackupDb = 41,
            ForwardRequest = 42,
            RefreshConfig = 43,
            SQLRestoreDb = 44,
            CancelJobTasks = 45,
            ExecuteStartScript = 46,
            ExecuteEndScript = 47,
            DeleteTempFiles = 49,
            ArchiveDeleteDir = 51,
            ArchiveAlterDir = 52
        }

        /// <summary>
        /// The low bits are independent flags. Bits 24–31 are not a flag but a retry reason number,
        /// which RetryReason extracts. 0xFF000000 is above int.MaxValue, hence the unchecked cast.
        /// </summary>
        [Flags]
        public enum QueuedAction_Flags {
            ForBackupFile = 0x00000001,
            ForAchiveThin = 0x00000002,
            AllowCheckpoint = 0x00000004,
            Folder = 0x00000008,
            HasStateScanTrigger = 0x00000010,
            SkipChangeCompare = 0x00000020,
            UseSourceInstance = 0x00000040,
            CreateDestAsArchive = 0x00000080,
            AllowTruncateDelete = 0x00000100,
            StoreAndForward = 0x00000200,
            RetryReasonMask = unchecked((int)0xFF000000)
        }

        public Int32 SourceVolumeId { get; set; }
        public Int32 DestVolumeId { get; set; }
        public Int64 SourceParentFolderId { get; set; }
        public Int64 SourceFileId { get; set; }
        public Int64 SourceInstanceId { get; set; }
        public Int64 SourceNewFileId { get; set; }
        public Int64 DestParentFolderId { get; set; }
        public Int64 DestFileId { get; set; }
        public Int64 DestInstanceId { get; set; }
        public Int64 DestNewFileId { get; set; }
        public Int64 QueuedBytes { get; set; }
        public Guid SourceRootPathId { get; set; }
        public Guid DestRootPathId { get; set; }
        public Guid RuleSetId { get; set; }
        public Guid RuleId { get; set; }
        public Int32 DestArchiveNumber { get; set; }
        public Int16 BusyHubId { get; set; }
        public Int16 RetryCount { get; set; }
        public Byte Priority { get; set; }
        /// <summary>
        /// Raw storage behind TypedActionCode. Both views read and write this one byte.
        /// </summary>
        public Byte ActionCode { get; set; }  
        public DateTime WhenToProcess { get; set; }
        public DateTime TriggerEventDate { get; set; }
        public Int32 Flags { get; set; }

        /// <summary>
        /// Explicit implementation, reachable only through an IIdentifier reference. The getter
        /// builds a new tuple on each read. The setter overwrites DestFileId and DestArchiveNumber,
        /// which also changes what Key returns afterwards.
        /// </summary>
        ValueTuple<Int64, Int32> IIdentifier<ValueTuple<Int64, Int32>>.Id { 
            get => new ValueTuple<Int64, Int32>(DestFileId, DestArchiveNumber); 
            set { DestFileId = value.Item1; DestArchiveNumber = value.Item2; }
        }

        /// <summary>
        /// Returns a struct copy, so later changes to this action do not alter a key already read.
        /// </summary>
        public QueuedActionKey Key {
            get => new QueuedActionKey { DestFileId = this.DestFileId, DestArchiveNumber = this.DestArchiveNumber };
        }

        public QueuedAction_ActionCodes TypedActionCode {
            get { return (QueuedAction_ActionCodes)this.ActionCode; }
            set { this.ActionCode = (Byte)value; }
        }

        public QueuedAction_Flags TypedFlags {
            get { return (QueuedAction_Flags)this.Flags; }
            set { this.Flags = (int)value; }
        }

        /// <summary>
        /// The right shift on a negative int sign-extends, and the final &amp; 0xFF strips that.
        /// Example: Flags 0x85000020 is negative; &amp; gives 0x85000000, &gt;&gt; 24 gives
        /// 0xFFFFFF85, &amp; 0xFF gives 0x85 (133), which is then cast to EventCategory.
        /// </summary>
        public LandaRia.SPIBase.EventCategory RetryReason { get {
                return (LandaRia.SPIBase.EventCategory)unchecked(
                    (Int16)((this.Flags & (Int32)0xFF000000) >> 24 & 0xFF));
            } 
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("QueuedAction ActionCode={0}", this.TypedActionCode);
            sb.AppendFormat(", Priority={0}", this.Priority);
            // WhenToProcess is converted to local time for display. TriggerEventDate below is
            // printed as stored.
            sb.AppendFormat(", WhenToProcess.ToLocalTime={0:yyyy-MM-dd HH:mm:ss.fff}", this.WhenToProcess.ToLocalTime());
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("DestFileId={0:n0}", this.DestFileId);
            sb.AppendFormat(", DestVolumeId={0:n0}", this.DestVolumeId);
            sb.AppendFormat(", DestParentFolderId={0:n0}", this.DestParentFolderId);
            sb.AppendFormat(", DestInstanceId={0:n0}", this.DestInstanceId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("DestRootPathId={0}", this.DestRootPathId);
            sb.AppendFormat(", DestNewFileId={0:n0}", this.DestNewFileId);
            sb.AppendFormat(", DestArchiveNumber={0:n0}", this.DestArchiveNumber);
            // The source fields are printed only when SourceFileId is nonzero. With zero, the
            // output goes straight to the BusyHubId line.
            if (this.SourceFileId != 0) {
                sb.Append(Environment.NewLine); sb.Append("    ");
                sb.AppendFormat("SourceFileId={0:n0}", this.SourceFileId);
                sb.AppendFormat(", SourceVolumeId={0:n0}", this.SourceVolumeId);
                sb.AppendFormat(", SourceParentFolderId={0:n0}", this.SourceParentFolderId);
                sb.AppendFormat(", SourceInstanceId={0:n0}", this.SourceInstanceId);
                sb.Append(Environment.NewLine); sb.Append("    ");
                sb.AppendFormat("SourceRootPathId={0}", this.SourceRootPathId);
                sb.AppendFormat(", SourceNewFileId={0:n0}", this.SourceNewFileId);
            }
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("BusyHubId={0:n0}", this.BusyHubId);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
            sb.AppendFormat(", RuleId={0}", this.RuleId);
            sb.AppendFormat(", QueuedBytes={0:n0}", this.QueuedBytes);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("RetryCount={0:n0}", this.RetryCount);
            sb.AppendFormat(", TriggerEventDate={0:yyyy-MM-dd HH:mm:ss.fff}", this.TriggerEventDate);
            // Masking with 0xffffff drops the retry reason byte, so only flag names appear here.
            // The reason is printed on its own just after.
            sb.AppendFormat(", Flags={0}", this.TypedFlags & (QueuedAction_Flags)0xffffff);
            if (this.RetryReason != LandaRia.SPIBase.EventCategory.nothing) {
                sb.AppendFormat(", RetryReason={0}", this.RetryReason);
            }
            return sb.ToString();
        }

    }

    /// <summary>
    /// Serves as its own comparer and equality check on DestFileId plus DestArchiveNumber. Compare
    /// and GetHashCode take the keys as arguments rather than using this instance.
    /// </summary>
    public struct QueuedActionKey : IComparer<QueuedActionKey>, IEquatable<QueuedActionKey> {
        public long DestFileId { get; set; }
        public int DestArchiveNumber { get; set; }

        public override string ToString() {
            return string.Format("QueuedActionKey.DestFileId={0:n0}, QueuedActionKey.DestArchiveNumber={1:n0}"
                , DestFileId, DestArchiveNumber);
        }

        public bool Equals(QueuedActionKey other) {
            return (this.DestFileId == other.DestFileId && this.DestArchiveNumber == other.DestArchiveNumber);
        }

        /// <summary>
        /// Hashes the sum of both fields, so equal keys always hash alike. Different keys can also
        /// collide: (10, 2) and (11, 1) both sum to 12.
        /// </summary>
        public int GetHashCode(QueuedActionKey obj) {
            return (obj.DestFileId + obj.DestArchiveNumber).GetHashCode();
        }

        /// <summary>
        /// DestFileId decides the order, and DestArchiveNumber breaks ties. Example: (5, 3) against
        /// (5, 7) ties on file id, then 3 &lt; 7 gives a negative result. Result 0 matches exactly
        /// when Equals is true.
        /// </summary>
        public int Compare(QueuedActionKey x, QueuedActionKey y) {
            int a = 0;
            a = x.DestFileId.CompareTo(y.DestFileId);
            if (a == 0) {
                a = x.DestArchiveNumber.CompareTo(y.DestArchiveNumber);
            }
            return a;
        }
    }
}
