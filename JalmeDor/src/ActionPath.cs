/*
 * Carries one file path through a file operation as a data contract: where the file lives (server,
 * root, name, volume and file ids), how to open, copy or restore it (flag sets, open parameters,
 * SQL restore settings, credentials) and what came of it (result code, exception data, byte and
 * copy counts). Members marked DataMember go over the wire in their Order sequence. The others,
 * such as the change-journal position, history flags and history row, stay local, and
 * MergeUnSerializedMembers puts them back onto another instance. Clone gives a copy whose nested
 * objects are cloned and whose history row is dropped. ToString writes a multi-line log dump that
 * shortens or masks credentials.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Text;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SPIFileIOShared")]
    public class ActionPath
    {
        /// <summary>
        /// Order 20 places this member after Order 19 on the wire even though it is declared first,
        /// because data contract serialization sorts members by Order, not by declaration.
        /// </summary>
        [DataMember(Order = 20)]
        public Guid FileIOGuid { get; set; } = Guid.Empty;

        [DataMember(Order = 1)]
        public Int32 IdxPath { get; set; }
        [DataMember(Order = 2)]
        public ActionResults ActionResult { get; set; }
        [DataMember(Order = 3)]
        public Int32 ArchiveVersion { get; set; }
        [DataMember(Order = 4)]
        public Int32 ArchiveVersionPrior { get; set; }
        [DataMember(Order = 5)]
        public bool IsSourcePath { get; set; }
        [DataMember(Order = 6)]
        public bool IsFTP { get; set; }
        /// <summary>
        /// No DataMember, so this flag set is not serialized; MergeUnSerializedMembers is what
        /// carries it from one instance to another.
        /// </summary>
        public DestinationTypeFlags DestinationTypeFlag { set; get; }
        /// <summary>
        /// Not serialized and not copied by MergeUnSerializedMembers, so a deserialized instance
        /// has it null until something assigns it.
        /// </summary>
        public LandaRia.SPIException ResultEx { set; get; }
        [DataMember(Order = 7)]
        public MELRADEXExceptionData ResultExData { set; get; }
        [DataMember(Order = 8)]
        public string ComServiceAccessName { set; get; }
        [DataMember(Order = 9)]
        public string ServerName { set; get; }
        [DataMember(Order = 10)]
        public string RootPath { set; get; }
        [DataMember(Order = 11)]
        public string FileName { set; get; }
        [DataMember(Order = 12)]
        public string ArchAttrFileName { set; get; }
        [DataMember(Order = 13)]
        public string NewFileName { set; get; }
        [DataMember(Order = 14)]
        public ActionPathFlags Flags { set; get; }
        /// <summary>
        /// Not serialized; MergeUnSerializedMembers copies it from the source path.
        /// </summary>
        public FileHistoryFlags FileHistFlags { set; get; }
        [DataMember(Order = 15)]
        public MELRADEXFileRequest.MELRADEX_File_Request_Flags OpenFlags { set; get; }
        [DataMember(Order = 16)]
        public SPIFileRequest2 SuperOpenParams { set; get; }
        [DataMember(Order = 17)]
        public long BytesDeleted { set; get; }
        [DataMember(Order = 18)]
        public TimeSpan AgentTimeDiff { get; set; }
        [DataMember(Order = 19)]
        public MELRADEXFtpProperties FtpProperties { get; set; }
        [DataMember(Order = 21)]
        public SPIStdEnumLib.SPIEnums.TokenPrivileges RequiredPrivileges { get; set; }
        /// <summary>
        /// ToString prints only the first two characters of this and the next two string members,
        /// followed by three dots, and only when the value is longer than two characters.
        /// </summary>
        [DataMember(Order=22)]
        public string AgentReg1 { get; set; }
        [DataMember(Order=23)]
        public string AgentReg2 { get; set; }
        [DataMember(Order=24)]
        public string PathUserId { get; set; }
        /// <summary>
        /// ToString never prints this value: it writes *** when the value is longer than two
        /// characters and nothing otherwise.
        /// </summary>
        [DataMember(Order=25)]
        public string PathPassword { get; set; }
        [DataMember(Order=26)]
        public long FileRecoverySize { set; get; }
        [DataMember(Order = 27)]
        public DateTime FileRecoveryLastWriteTime { set; get; }
        [DataMember(Order = 28)]
        public CopyStats CopyStats { get; set; }
        [DataMember(Order = 29)]
        public bool IsSQLDb { get; set; }
        [DataMember(Order = 30)]
        public Int32 SQLBackupFileType { get; set; }
        [DataMember(Order = 31)]
        public Int32 SQLAuthType { get; set; }
        [DataMember(Order = 32)]
        public string SQLSeedFileName { get; set; }
        [DataMember(Order = 33)]
        public SqlFileItem[] SQLRelocationFiles { set; get; }
        /// <summary>
        /// Backing field; the ComServerName setter keeps ComServerNameUpper in step with it.
        /// </summary>
        private string _ComServerName = null;
        [DataMember(Order = 34)]
        public string ComServerName 
        { 
            get
            {
                return _ComServerName;
            }
            // Deserialization assigns DataMember properties through their setters, so this setter
            // also rebuilds the unserialized ComServerNameUpper on the receiving side; null clears
            // both.
            set
            {
                _ComServerName = value;
                if (_ComServerName != null)
                    ComServerNameUpper = _ComServerName.ToUpperInvariant();
                else
                    ComServerNameUpper = null;
            }
        }
        [DataMember(Order = 35)]
        public long FileId { set; get; }
        [DataMember(Order = 36)]
        public long InstanceId { set; get; }
        [DataMember(Order = 37)]
        public long VolumeId { set; get; }
        [DataMember(Order = 38)]
        public long ParentFolderId { set; get; }

        /// <summary>
        /// Starts as an empty string; the VolumeKey setter stores values upper-cased, and
        /// MergeUnSerializedMembers writes this field directly with an already upper-cased value.
        /// </summary>
        private string _VolumeKey = "";
        private DateTime _USNDate;
        [DataMember(Order = 39)]
        public int RootIndex { get; set; }
        [DataMember(Order = 40)]
        public int AgentVersion { get; set; }
        [DataMember(Order = 41)]
        public string BackupFolder { get; set; }
        [DataMember(Order = 42)]
        public Int32 StorageType { get; set;}
        [DataMember(Order = 43)]
        public string AltRootPath { get; set; }
        /// <summary>
        /// ToString formats this float with n0, so 1234.6 is written rounded as 1,235 with the
        /// current culture's group separator.
        /// </summary>
        [DataMember(Order = 44)]
        public float MaxDiskBusyForVolume { get; set; }
        [DataMember(Order = 45)]
        public Int32 ArchiveAttrVersionNum { get; set; }
        [DataMember(Order = 46)]
        public string AmazonRegionName { get; set; } = null;
        [DataMember(Order = 47)]
        public FRN FRN { set; get; }
        [DataMember(Order = 48)]
        public float DestLimitBytesPerMS { set; get; }

        // Not serialized
        public string ComServerNameUpper { set; get; }
        /// <summary>
        /// Every assignment is upper-cased with the invariant culture, so keys that differ only in
        /// case become equal.
        /// </summary>
        public string VolumeKey
        {
            get
            {
                return _VolumeKey;
            }
            set
            {
                _VolumeKey = value.ToUpperInvariant();
            }
        }
        /// <summary>
        /// Not serialized; a non-zero USN makes ToString print the VolumeKey, USN, USNDate and FRN
        /// line.
        /// </summary>
        public long USN { set; get; }
        public DateTime USNDate
        {
            get
            {
                return _USNDate;
            }
            // SpecifyKind keeps the ticks but marks the value Unspecified, so a UTC or local time
            // is stored as the same clock reading without its kind.
            set
            {
                _USNDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        /// <summary>
        /// Typed as object and never serialized; Clone sets it to null in the copy, and
        /// MergeUnSerializedMembers fills it only when this instance has none.
        /// </summary>
        public object FileHistoryRow { set; get; }

        /// <summary>
        /// Assigns through the USNDate setter, so a new instance starts with
        /// LandaRia.SPIBase.DBDateZero marked with Unspecified kind.
        /// </summary>
        public ActionPath()
        {
            USNDate = LandaRia.SPIBase.DBDateZero;
        }

        /// <summary>
        /// Same as ToString(0): no margin and the default detail level.
        /// </summary>
        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// Writes fixed lines of scalar fields, each prefixed by Indent spaces. Optional sections
        /// follow only when they carry data: rename names, change-journal position, copy
        /// statistics, FTP settings, open parameters, exception objects and SQL relocation files.
        /// Nested objects are formatted with Indent + 4. DetailLevel is passed only to
        /// SuperOpenParams.
        /// </summary>
        public string ToString(int Indent, SPIStdEnumLib.SPIEnums.LogDetailLevels DetailLevel = default(SPIStdEnumLib.SPIEnums.LogDetailLevels))
        {
            string Marg = "";
            if (Indent > 0)
                Marg = new string(' ', Indent);
            StringBuilder sb = new StringBuilder(1024);
            sb.Append(Marg + "ActionPath ");
            sb.AppendFormat("ActionResult={0}", ActionResult.ToString());
            sb.AppendFormat(", RootIndex={0:n0}", RootIndex);
            sb.AppendFormat(", IdxPath={0:n0}", IdxPath);
            sb.AppendFormat(", BytesDeleted={0:n0}", BytesDeleted);
            sb.AppendFormat(", AgentTimeDiff={0}", AgentTimeDiff);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    IsSourcePath={0}", IsSourcePath);
            sb.AppendFormat(", ServerName={0}", ServerName);
            sb.AppendFormat(", RootPath={0}", RootPath);
            sb.AppendFormat(", FileName={0}", FileName);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    BackupFolder={0}", BackupFolder);
            sb.AppendFormat(", AltRootPath={0}", AltRootPath);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    VolumeId={0:n0}", VolumeId);
            sb.AppendFormat(", FileId={0:n0}", FileId);
            sb.AppendFormat(", InstanceId={0:n0}", InstanceId);
            sb.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId);
            sb.AppendFormat( ", MaxDiskBusyForVolume={0:n0}", MaxDiskBusyForVolume);
            sb.AppendFormat(", DestLimitBytesPerMS={0:n0}", DestLimitBytesPerMS);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    ComServerName={0}", ComServerName);
            sb.AppendFormat(", ComServiceAccessName={0}", ComServiceAccessName);
            // GetBytes yields the four bytes of the int in machine order; reversing them on a
            // little-endian machine puts the high byte first, so 0x01020304 prints as
            // AgentVersion=1.2.3.4.
            var AgentVers = BitConverter.GetBytes(AgentVersion).Reverse().ToList();
            if (AgentVers.Count() == 4)
                sb.AppendFormat(", AgentVersion={0}.{1}.{2}.{3}",
                    AgentVers[0], AgentVers[1],
                    AgentVers[2], AgentVers[3]);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    FileIOGuid={0}", FileIOGuid.ToString());
            sb.AppendFormat(", ArchiveVersion={0}", ArchiveVersion);
            sb.AppendFormat(", ArchiveVersionPrior={0}", ArchiveVersionPrior);
            sb.AppendFormat(", ArchiveAttrVersionNum={0}", ArchiveAttrVersionNum);
            sb.AppendFormat(", IsFTP={0}", IsFTP);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    DestinationTypeFlag={0}", DestinationTypeFlag.ToString());
            sb.AppendFormat(", Flags={0}", Flags.ToString());
            sb.AppendFormat(", OpenFlags={0}", OpenFlags.ToString());
            sb.AppendFormat(", FileHistFlags={0}", FileHistFlags.ToString());
            sb.AppendFormat(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    IsSQLDb={0}, SQLBackupFileType={1}, SQLAuthType={2}, SQLSeedFileName={3}",
                IsSQLDb, SQLBackupFileType, SQLAuthType, SQLSeedFileName);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    RequiredPrivileges={0}, AgentReg1=",
                RequiredPrivileges.ToString());
            // A null value or one of two characters or fewer leaves the field blank after the
            // equals sign.
            if ((AgentReg1 ?? "").Length > 2)
                sb.AppendFormat("{0}...", AgentReg1.Substring(0, 2));
            sb.Append(", AgentReg2=");
            if ((AgentReg2 ?? "").Length > 2)
                sb.AppendFormat("{0}...", AgentReg2.Substring(0, 2));
            sb.Append(", PathUserId=");
            if ((PathUserId ?? "").Length > 2)
                sb.AppendFormat("{0}...", PathUserId.Substring(0, 2));
            sb.Append(", PathP=");
            if ((PathPassword ?? "").Length > 2)
                sb.Append("***");
            // StorageType is held as Int32 and cast to the StorageTypes enum only for display; a
            // value with no enum name prints as its number.
            sb.AppendFormat(", StorageType={0}", (SPIStdEnumLib.MFTEnums.StorageTypes)StorageType);
            sb.AppendFormat(", AmazonRegionName={0}", AmazonRegionName);
            sb.Append(Environment.NewLine);
            sb.Append(Marg);
            sb.AppendFormat("    FileRecoverySize={0:n0}", FileRecoverySize);
            sb.AppendFormat(", FileRecoveryLastWriteTime={0:yyyy-MM-dd HH:mm:ss}", FileRecoveryLastWriteTime);
            if (FileHistoryRow == null)
                sb.Append(", FileHistoryRow=(Nothing)");
            else
                sb.Append(", FileHistoryRow=(Present)");
            // The rename line appears only when NewFileName or ArchAttrFileName is non-empty; null
            // counts as empty.
            if ((NewFileName ?? "").Length > 0 ||
                    (ArchAttrFileName ?? "").Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Marg);
                sb.AppendFormat("    NewFileName={0}", NewFileName);
                sb.AppendFormat(", ArchAttrFileName={0}", ArchAttrFileName);
            }
            // The change-journal line appears when USN or either FRN part is non-zero; USN is
            // written in hex, so 31 shows as 0x1f.
            if (USN != 0 || FRN.FRN1 != 0 || FRN.FRN2 != 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Marg);
                sb.AppendFormat("    VolumeKey={0}", VolumeKey);
                sb.AppendFormat(", USN=0x{0:x}", USN);
                sb.AppendFormat(", USNDate={0:yyyy-MM-dd HH:mm:ss}", USNDate);
                sb.AppendFormat(", {0}", FRN.ToString());
            }
            if (CopyStats != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine + CopyStats.ToString(Indent + 4));
            }
            if (FtpProperties != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine + FtpProperties.ToString(Indent + 4));
            }
            // Open parameters are dumped only for a path whose result is not NoAction (value 0) or
            // for the source path.
            if (ActionResult != 0 || IsSourcePath)
            {
                if (SuperOpenParams != null)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Environment.NewLine + SuperOpenParams.ToString(Indent + 4, DetailLevel));
                }
            }
            if (ResultEx != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine + ResultEx.ToString(Indent + 4));
            }
            if (ResultExData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine + ResultExData.ToString(Indent + 4));
            }
            // Each relocation file goes on its own line through its ToString; an empty array
            // prints only the leading line break.
            if (SQLRelocationFiles != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Marg);
                foreach (var RFi in SQLRelocationFiles)
                {
                    sb.Append(Environment.NewLine);
                    sb.AppendFormat("RelocationFile: {0}", RFi.ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// NoAction is the first member and so equals 0, the default for a new instance and the
        /// value ToString tests against.
        /// </summary>
        public enum ActionResults
        {
            NoAction,
            Busy,
            Success,
            NeedsRetry,
            NeedsOpenRetry,
            PathLost,
            Failure,
            PathOffline,
            ReevaluateRule,
            Abandoned,
            Cancelled,
            Conflict,
            ConnectionPending,
            Discarded,
            Exception,
            FailedOnGenSignature,
            FailureParentSystem,
            Failure_DirNotEmpty,
            Failure_FilenameBlocked,
            FileException,
            Incomplete,
            Initialized,
            NeedsAction,
            Network,
            NotFound,
            OrigContentMissing,
            Pending,
            RESULT_ERROR_TIMEOUT,
            RESULT_NEEDCOPY,
            RESULT_REMOTE_EXCEPTION,
            SendingDone,
            SendingFailed,
            Skipped,
            Software,
            WaitingOnAgent,
        }
        /// <summary>
        /// Flags enum: values combine bitwise, and ToString lists the set names separated by
        /// commas.
        /// </summary>
        [Flags]
        public enum DestinationTypeFlags
        {
            None = 0,
            IsEFS = 1,
            IsDeltas = 2,
            IsCompressed = 4,
            IsArchive = 8,
            IsSlow = 0x10
        }
        [Flags]
        public enum ActionPathFlags
        {
            None = 0,
            CanSetCompression = 1,
            UseGetFindData = 2,
            WriteSecurity = 4,
            WriteSecurityAfter = 8,
            ParentFolderExists = 0x10,
            IsArchivePath = 0x20,
            DeleteContents = 0x40,
            CopyEvenIfStreams = 0x80,
            ArchiveVersionSet = 0x100,
            SqlVerifyBackupFile = 0x200,
            SqlLeaveDbStateUnrecovered = 0x400,
            SqlRestoreRelocateAllFiles = 0x800,
            SqlRestoreToRelocatonFiles = 0x1000,
            UsesChangeJournal = 0x2000,
            NoSymbolicLinkCheck = 0x4000,
            SqlRestoreInStandby = 0x8000,
            SqlCloseExistingConnections = 0x10000,
            ArchiveAttrFileCreated = 0x20000,
            ParentIdInPath = 0x40000,
            TraceSecurity = 0x80000,
            UseLocalSystemForIO = 0x100000,
            FailedSetOwner = 0x200000,
            FailedSetSecurity = 0x400000,
            IN_LINE_SECURITY = 0x800000,
            IsArchived = 0x1000000,
            IsTruncated = 0x2000000,
            NoFastFileWrite = 0x4000000,
            SECURITY_SOURCE_1 = 0x8000000,
            SECURITY_SOURCE_2 = 0x10000000,
            VerifyAfterCopy = 0x20000000,
            AlterSACLs = 0x40000000,
            /// <summary>
            /// 1 &lt;&lt; 31 is the Int32 sign bit, so this member is -2147483648 and any set that
            /// includes it is negative.
            /// </summary>
            RecurseFolders = 1 << 31,
        }

        /// <summary>
        /// Named bits skip from 0x100 to 0x40000 and omit 0x08000000, so a value containing an
        /// unnamed bit formats as a plain number instead of names.
        /// </summary>
        [Flags]
        public enum FileHistoryFlags
        {
            None = 0,
            HistError = 0x00000001,
            MultiChanges = 0x00000002,
            DiffSizes = 0x00000004,
            Invalidated = 0x00000008,
            CantMove = 0x00000010,
            NoSource = 0x00000020,
            NoAccess = 0x00000040,
            UnknownSource = 0x00000080,
            SecurSourceDefaulted = 0x00000100,
            CopyPer = 0x00040000,
            CopyAudit = 0x00080000,
            CopyOwner = 0x00100000,
            Rename = 0x00200000,
            CopySecurity = 0x00400000,
            SizeFiltered = 0x00800000,
            No1stFolder = 0x01000000,
            NoFolder = 0x02000000,
            NoFile = 0x04000000,
            Skip = 0x10000000,
            ParentAction = 0x20000000,
            ResolvedChange = 0x40000000
        }

        #region Not on the wire
        /// <summary>
        /// MemberwiseClone copies every field as is. Reference members with their own Clone are
        /// then replaced by clones, so the copy does not share those nested objects with this one.
        /// FileHistoryRow is cleared, so the copy carries no history row.
        /// </summary>
        public ActionPath Clone()
        {
            ActionPath NewActnPath = null;
            NewActnPath = (ActionPath) this.MemberwiseClone();
            NewActnPath.FileHistoryRow = null;
            if (ResultEx != null)
                NewActnPath.ResultEx = ResultEx.Clone();
            if (ResultExData != null)
                NewActnPath.ResultExData = ResultExData.Clone();
            if (SuperOpenParams != null)
                NewActnPath.SuperOpenParams = SuperOpenParams.Clone();
            if (FtpProperties != null)
                NewActnPath.FtpProperties = FtpProperties.Clone();
            if (CopyStats != null)
                NewActnPath.CopyStats = CopyStats.Clone();
            if (SQLRelocationFiles != null)
            {
                // A new array is filled element by element with clones, so changing a relocation
                // entry on one copy leaves the other unchanged.
                NewActnPath.SQLRelocationFiles = new SqlFileItem[SQLRelocationFiles.Length];
                for (int Idx = 0; Idx < SQLRelocationFiles.Length; Idx++)
                    NewActnPath.SQLRelocationFiles[Idx] = SQLRelocationFiles[Idx].Clone();
            }
            return NewActnPath;
        }

        /// <summary>
        /// Copies the non-wire state of SourceActnPath onto this instance, along with RootIndex and
        /// FRN; FileHistoryRow is taken only when this instance has none, so an existing row is
        /// kept.
        /// </summary>
        public void MergeUnSerializedMembers(ActionPath SourceActnPath)
        {
            this.DestinationTypeFlag = SourceActnPath.DestinationTypeFlag;
            this.FileHistFlags = SourceActnPath.FileHistFlags;
            this.RootIndex = SourceActnPath.RootIndex;
            // Writes the field directly; the source's VolumeKey getter already returns an
            // upper-cased value, so the setter would change nothing.
            this._VolumeKey = SourceActnPath.VolumeKey;
            this.USN = SourceActnPath.USN;
            // Goes through the setter, which marks the kind Unspecified again.
            this.USNDate = SourceActnPath.USNDate;
            this.FRN = SourceActnPath.FRN;
            if (this.FileHistoryRow == null)
                this.FileHistoryRow = SourceActnPath.FileHistoryRow;
        }
        #endregion
    }
}
