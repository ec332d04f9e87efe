using System;
using System.Collections.Generic;
using System.Text;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;
using System.ServiceModel;
using SPIStdEnumLib;
using System.ServiceModel.Channels;

namespace JalmeDor  
{
    /// <summary>
    /// MELRADEXServerService service statistics.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTRootStats
    {
        /// <summary>
        /// Backing field for NextScheduleTime, which always stores the value with
        /// DateTimeKind.Unspecified whatever kind the caller passed.
        /// </summary>
        private DateTime _NextScheduleTime;

        /// <summary>
        /// ID of the physical volume (aka spindle).
        /// </summary>
        [DataMember(Order = 1)]
        public int VolumeId { get; set; }

        /// <summary>
        /// ID of desktop folder that is the root path.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid RootPathId { get; set; }

        /// <summary>
        /// Returns the GUID of the ruleset.
        /// </summary>
        [DataMember(Order = 3)]
        public Guid RuleSetId { get; set; }

        /// <summary>
        /// ID of file system path associated with the root's folder.
        /// </summary>
        [DataMember(Order = 4)]
        public Int64 RootPathFileId { get; set; }

        /// <summary>
        /// Name of agent that resolves to host (IP address).
        /// </summary>
        [DataMember(Order = 5)]
        public string AgentName { get; set; }

        /// <summary>
        /// Server name.
        /// </summary>
        [DataMember(Order = 6)]
        public string ServerName { get; set; }

        /// <summary>
        /// Returns a full path.
        /// </summary>
        [DataMember(Order = 7)]
        public string RootPath { get; set; }        

        /// <summary>
        /// Returns the name of the ruleset.
        /// </summary>
        [DataMember(Order = 8)]
        public string RuleSetName { get; set; }

        /// <summary>
        /// Total number of files verified based on results of journal or state compares. This includes files scanned in 'active' folders.
        /// </summary>
        [DataMember(Order = 9)]
        public Int64 ItemsScanned { get; set; }

        /// <summary>
        /// Number of items (files and folders) that have been successfuly saved to the database.
        /// </summary>
        [DataMember(Order = 10)]
        public Int64 ItemsAdded { get; set; }

        /// <summary>
        /// Number of items (files and folders) that have been replaced in the database.
        /// </summary>
        [DataMember(Order = 11)]
        public Int64 ItemsReplaced { get; set; }

        /// <summary>
        /// Number of items (files and folders) that have deleted in the database based on state scans.
        /// </summary>
        [DataMember(Order = 12)]
        public Int64 ItemsDeleted { get; set; }

        /// <summary>
        /// Number of file state changes.
        /// Only quick and bulk mode scans will result in ChangeAttr count of 0.
        /// </summary>
        [DataMember(Order = 13)]
        public Int64 ItemsAltered { get; set; }

        /// <summary>
        /// The number of file state scans.
        /// Only Cumulative and bulk mode scans will result in this state. 
        /// </summary>
        [DataMember(Order = 14)]
        public Int64 NumStateCompares { get; set; }

        /// <summary>
        /// The number of file state folder scans.
        /// </summary>
        [DataMember(Order = 15)]
        public Int64 NumFileStateFolderScans { get; set; }

        /// <summary>
        /// The number of folder scans.
        /// </summary>
        [DataMember(Order = 16)]
        public Int64 NumFolderScans { get; set; }

        /// <summary>
        /// The number of folders queued for scans.
        /// When filestate or bulkmode scans are in effect this is a count of the number of files queued for action.
        /// </summary>
        [DataMember(Order = 17)]
        public Int32 QueuedFolderScans { get; set; }

        /// <summary>
        /// Count of active actions that have been queued.
        /// Note that batch compress and delete actions are not counted here.
        /// </summary>
        [DataMember(Order = 18)]
        public Int32 NumActiveActions { get; set; }

        /// <summary>
        /// The accumulated file size on all data pushed in bytes.
        /// </summary>
        [DataMember(Order = 19)]
        public Int64 CompletedSourceBytes { get; set; }

        /// <summary>
        /// The accumulated file size on all data pushed in bytes.
        /// This accounts for backup folders (not same as bytes pushed) and delta updates.
        /// </summary>
        [DataMember(Order = 20)]
        public Int64 CompletedDestBytes { get; set; }

        /// <summary>
        /// The accumulated size of data pushed in bytes.
        /// </summary>
        [DataMember(Order = 21)]
        public Int64 BytesTransmitted { get; set; }

        /// <summary>
        /// Folders with active scans and the flags of each scan.
        /// </summary>
        [DataMember(Order = 22)]
        public Dictionary<string, QueuedFolderScan_Flags> ActiveFolderScans { get; set; }

        /// <summary>
        /// State flags for scanner.
        /// </summary>
        [DataMember(Order = 23)]
        public MFTRootStats_Flags Flags { get; set; }

        /// <summary>
        /// Returns next job time, if any, to interested parties.
        /// </summary>
        [DataMember(Order = 24)]
        public DateTime NextScheduleTime
        {
            get { return _NextScheduleTime; }
            // The kind is reset but the ticks are kept, so a UTC or local value is not converted;
            // callers must agree on which clock the ticks are in.
            set { _NextScheduleTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        /// <summary>
        /// Number of journal items processed.
        /// </summary>
        [DataMember(Order = 25)]
        public Int64 JournalItemsProcessed { get; set; }

        /// <summary>
        /// Number of journal items skipped.
        /// </summary>
        [DataMember(Order = 26)]
        public Int64 JournalItemsSkipped { get; set; }

        /// <summary>
        /// Returns displayable status.
        /// </summary>
        public string JournalItemsSkippedDisplay
        {
            get
            {
                // The n0 format adds group separators with no decimals, so 1234567 shows as
                // "1,234,567 Journal Items Skipped" in an en-US culture.
                return string.Format("{0:n0} Journal Items Skipped", this.JournalItemsSkipped);
            }
        }

        /// <summary>
        /// Count of actions that have been queued.
        /// </summary>
        [DataMember(Order = 27)]
        public Dictionary<byte, MFTActionsQueued> ActionsQueued { get; set; }

        /// <summary>
        /// Server id used to index table in mibhub.
        /// </summary>
        [DataMember(Order = 28)]
        public int ServerId { get; set; }

        /// <summary>
        /// Permisssions granted to current login user.
        /// </summary>
        [DataMember(Order = 29)]
        public SPIEnums.PermissionGrantedFlags PermissionsGranted { get; set; }

        /// <summary>
        /// Number of unresolved alerts.
        /// </summary>
        [DataMember(Order = 30)]
        public int UnresolvedAlerts { get; set; }

        /// <summary>
        /// Number of files in DB handled by ruleset.
        /// </summary>
        [DataMember(Order = 31)]
        public Int64 TotalFilesInDB { get; set; }

        /// <summary>
        /// Number of folders in DB handled by ruleset.
        /// </summary>
        [DataMember(Order = 32)]
        public Int64 TotalFoldersInDB { get; set; }

        /// <summary>
        /// Number of filesystem objects in DB matching ruleset.
        /// </summary>
        [DataMember(Order = 33)]
        public Int64 TotalItemInstancesInDB { get; set; }

        /// <summary>
        /// Full JobObjectStatus value.
        /// </summary>
        [DataMember(Order = 34)]
        public SPIEnums.JobObjectStatus RootPathStatus { get; set; }

        /// <summary>
        /// Total file data bytes copied by server (not accounting for delta update or other savings).
        /// </summary>
        [DataMember(Order = 35)]
        public Int64 DataBytesCopied { get; set; }

        /// <summary>
        /// Accumulated size of data transport saved through delta update in bytes.
        /// </summary>
        [DataMember(Order = 36)]
        public Int64 DeltaLocalBytes { get; set; }

        /// <summary>
        /// The group id of the root.
        /// </summary>
        [DataMember(Order = 37)]
        public Int32 RootGroupId { get; set; }

        /// <summary>
        /// Flags for MFTBase object.
        /// </summary>
        [Flags]
        public enum MFTRootStats_Flags : int
        {
            None = 0,
            IsDisabled = 0x00000001,
            IsActive = 0x00000002,
            OnSchedule = 0x00000004,
            RootBlockFileActions = 0x00000008,
            RuleSetBlockFileActions = 0x00000010,
            RuleSetDisabled = 0x00000020,
            IsArchiveRoot = 0x00000040,
            IsBackupRoot = 0x00000080,
        }

        /// <summary>
        /// Flags set in QueueFolderScans.Dictionary Value pair.
        /// </summary>
        [Flags]
        public enum QueuedFolderScan_Flags : int
        {
            None = 0,
            ScanSubfolders = 0x00000001,
            Scheduled = 0x00000004,
            FromSubfolder = 0x00000008,
            RescanFolder = 0x00000010,
            ForRelativeDateRule = 0x00000020,
            IsFolder = 0x00000040,

            /// <summary>
            /// The scan reason is a number held in bits 16 to 23, not a single flag. Mask with
            /// ScanReasonMask and compare for equality; a plain HasFlag test gives false matches
            /// because reasons share bits (0x00030000 contains 0x00010000 and 0x00020000).
            /// </summary>
            ScanReasonMask = 0xff0000,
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
            /// These reasons sit high in the 0x00FF0000 range, apart from the small sequential
            /// ones, and still fit inside ScanReasonMask.
            /// </summary>
            ScanReason_LargeJrnl = 0x00CF0000,
            ScanReason_BadUSN = 0x00E00000,
            ScanReason_NewJournalId = 0x00F00000,

            /// <summary>
            /// The top byte holds a retry reason. The unchecked cast is needed because 0xff000000
            /// is above int.MaxValue and becomes a negative int.
            /// </summary>
            RetryReasonMask = unchecked((int)0xff000000),
        }

        /// <summary>
        /// Clones this thing...
        /// Copies primitive fields first then specific - must update when changed
        /// </summary>
        /// <returns></returns>
        public MFTRootStats Clone()
        {
            // Shallow copy: value fields and strings are copied, and both collections still point
            // at this instance's dictionaries until they are replaced below.
            MFTRootStats clone = null;
            clone = this.MemberwiseClone() as MFTRootStats;
            // The clone never carries active folder scans, so ToString and ClassSize on the clone
            // leave them out.
            clone.ActiveFolderScans = null;

            // When ActionsQueued is empty, the clone keeps the same empty dictionary reference
            // that MemberwiseClone copied; only a non-empty dictionary gets a new one.
            if (this.ActionsQueued != null && this.ActionsQueued.Count > 0)
            {
                clone.ActionsQueued = new Dictionary<byte, MFTActionsQueued>();

                foreach (var Action in this.ActionsQueued.Values)
                {
                    // Entries are keyed again by each action's Priority, not by the original key.
                    // Add throws if two actions share a Priority.
                    clone.ActionsQueued.Add(Action.Priority, Action.Clone());
                }
            }

            return clone;
        }

        /// <summary>
        /// Top-level summary with no indent.
        /// </summary>
        public override string ToString()
        {
            return this.ToString(0);
        }

        /// <summary>
        /// Returns a descriptive string.
        /// </summary>
        /// <param name="Indent">Representing current nest level.</param>
        /// <returns></returns>
        public string ToString(int Indent)
        {
            // A zero or negative Indent gives no padding.
            string Pad = "";

            if (Indent > 0)
            {
                Pad = new string(' ', Indent);
            }

            StringBuilder sb = new StringBuilder(2048);

            sb.Append(Pad);

            sb.AppendFormat("MFTRootStats RuleSetName={0}", this.RuleSetName);
            sb.AppendFormat(", AgentName={0}", this.AgentName);
            sb.AppendFormat(", ServerName={0}", this.ServerName);
            sb.AppendFormat(", RootPath={0}", this.RootPath);
            sb.AppendFormat(", RootPathStatus={0}", this.RootPathStatus);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("VolumeId={0:n0}", this.VolumeId);
            sb.AppendFormat(", RootPathId={0}", this.RootPathId);
            sb.AppendFormat(", ServerId={0:n0}", this.ServerId);
            sb.AppendFormat(", RootPathFileId={0:n0}", this.RootPathFileId);
            sb.AppendFormat(", RootGroupId={0:n0}", this.RootGroupId);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("ItemsScanned={0:n0}", this.ItemsScanned);
            sb.AppendFormat(", ItemsAdded={0:n0}", this.ItemsAdded);
            sb.AppendFormat(", ItemsReplaced={0:n0}", this.ItemsReplaced);
            sb.AppendFormat(", ItemsDeleted={0:n0}", this.ItemsDeleted);
            sb.AppendFormat(", ItemsAltered={0:n0}", this.ItemsAltered);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("QueuedFolderScans={0:n0}", this.QueuedFolderScans);
            sb.AppendFormat(", NextScheduleTime={0:g}", this.NextScheduleTime);
            sb.AppendFormat(", UnresolvedAlerts={0:n0}", this.UnresolvedAlerts);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("NumActiveActions={0:n0}", this.NumActiveActions);
            sb.AppendFormat(", Flags={0}", this.Flags);
            sb.AppendFormat(", JournalItemsProcessed={0:n0}", this.JournalItemsProcessed);
            sb.AppendFormat(", JournalItemsSkipped={0:n0}", this.JournalItemsSkipped);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("CompletedDestBytes={0:n0}", this.CompletedDestBytes);
            sb.AppendFormat(", CompletedSourceBytes={0:n0}", this.CompletedSourceBytes);
            sb.AppendFormat(", BytesTransmitted={0:n0}", this.BytesTransmitted);
            sb.AppendFormat(", DataBytesCopied={0:n0}", this.DataBytesCopied);
            sb.AppendFormat(", DeltaLocalBytes={0:n0}", this.DeltaLocalBytes);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("TotalFilesInDB={0:n0}", this.TotalFilesInDB);
            sb.AppendFormat(", TotalFoldersInDB={0:n0}", this.TotalFoldersInDB);
            sb.AppendFormat(", TotalItemInstancesInDB={0:n0}", this.TotalItemInstancesInDB);
            sb.Append(Environment.NewLine);

            sb.Append(Pad + "    ");
            sb.AppendFormat("NumStateCompares={0:n0}", this.NumStateCompares);
            sb.AppendFormat(", NumFileStateFolderScans={0:n0}", this.NumFileStateFolderScans);
            sb.AppendFormat(", NumFolderScans={0:n0}", this.NumFolderScans);
            // Reading ClassSize here runs the whole size estimate, including nested actions, each
            // time the string is built.
            sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);

            if (this.ActiveFolderScans != null)
            {
                sb.Append(Environment.NewLine);

                foreach (var FolderPair in this.ActiveFolderScans)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Pad + "    ");
                    // FolderPair.Value is a QueuedFolderScan_Flags that mixes flags and a coded
                    // reason, so the enum text may list combined names instead of one reason.
                    sb.AppendFormat("ActiveFolderScan={0}, Reason={1}", FolderPair.Key, FolderPair.Value);
                }
            }

            if (this.ActionsQueued != null)
            {
                sb.Append(Environment.NewLine);

                foreach (var Action in this.ActionsQueued.Values)
                {
                    sb.Append(Environment.NewLine);
                    // Nested actions are indented four spaces deeper than this block.
                    sb.Append(Action.ToString(4 + Indent));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rough memory estimate in bytes, not an exact measurement. Fixed parts are counted by
        /// field width, and strings and collections are counted by content. Field changes must be
        /// reflected here by hand.
        /// </summary>
        public int ClassSize
        {
            get
            {
                int ClassSize = 0;

                // Guesses: 6 four-byte fields, 20 eight-byte fields, 14 more four-byte slots, one
                // 8-byte value and 32 bytes of object overhead.
                ClassSize = 4 * 6;
                ClassSize += 8 * 20;
                ClassSize += 4 * 14;
                ClassSize += 8;
                ClassSize += 32;

                UTF8Encoding UTF8Enc = new UTF8Encoding();

                // String concatenation treats null as empty, so missing names add nothing. The
                // strings are measured as UTF-8 bytes, not as in-memory UTF-16.
                ClassSize += 8 + UTF8Enc.GetByteCount(this.AgentName + this.ServerName + this.RootPath + this.RuleSetName);

                if (this.ActiveFolderScans != null)
                {
                    foreach (var FolderPair in this.ActiveFolderScans)
                    {
                        ClassSize += 4 + 8; // Size of enum and Folder String Reference = 12
                        // The key is measured in UTF-8 plus 2 bytes; a folder "C:\a" adds 12 + 2 +
                        // 4 = 18 bytes.
                        ClassSize += 2 + UTF8Enc.GetByteCount(FolderPair.Key ?? ""); // Our best estimate.
                    }
                }

                if (this.ActionsQueued != null)
                {
                    foreach (var Action in this.ActionsQueued.Values)
                    {
                        ClassSize += Action.ClassSize;
                    }
                }

                return ClassSize;
            }
        }
    }
}
