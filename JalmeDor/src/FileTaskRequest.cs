/*
 * Defines the serializable request that carries a file task between machines. It also holds the
 * enums for its action codes and option bits, and two comparable keys used to queue it. Data
 * members travel in the message; the other members hold local state such as retry limits, timing
 * and row objects, which MergeUnSerializedMembers copies from another instance. Clone derives a
 * new request with a fresh RequestId and a parent chained to the first ancestor, resetting results
 * and stats unless told to keep them. CloneExact keeps the identity and deep-copies the attached
 * payloads, and CloneReferences gives a copy its own payload objects. ToString renders the whole
 * request for logs, showing only whether a symmetric key is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Text;

using LandaRia;
using SPIStdEnumLib;

using VelvaTec;

using SPICryptoLib;


namespace JalmeDor
{

    //  Development Note: When adding new properties to any DataContract, add them as defaulted, nullable properties at
    //  the END of the current list of properties. This keeps the serialization compatible with older
    //  assemblies sharing this DataContract definition.
    //
    //  Why? WCF deserializes DataContract classes by "Order" attribute, allowing the serialization of members
    //  in any order.  However, the "Order" attributes allow for duplicates.  By adding the new properties at the end of
    //  the DataContract and continuing with the highest "Order" values, we accomplish the desired compatibility with older assemblies.

    [DataContract]
    [KnownType(typeof(SPIFindData))]
    [KnownType(typeof(ServerInfo))]
    [KnownType(typeof(MELRADEXPathRequest))]
    [KnownType(typeof(SPIFileUtility))]
    [KnownType(typeof(FileBuffer))]
    [KnownType(typeof(MELRADEXVolumeInfoData))]
    [KnownType(typeof(DeltaRequest))]
    public class FileTaskRequest
    {
        public static long s_RequestOrder = 0L;

        /// <summary>
        /// File I/O type of a request, as the file task code names it by alias.
        /// </summary>
        public enum FileIOTypeTypes
        {
            /// <summary>
            /// The only member. Nothing in this class reads or stores a value of this type.
            /// </summary>
            None = 0
        }

        /// <summary>
        /// Action codes carry explicit values so their numbers stay fixed. The data contract
        /// serializer writes enum members by name, so renaming a member also changes what goes on
        /// the wire. Values 23 to 29 are not assigned.
        /// </summary>
        public enum ActionRequests
        {
            // server commands
            None = 0,
            Copy = 1,
            Move = 2,
            Delete = 3,
            Alter = 4,                  // Permission or Attribute Change
            Rename = 5,                 // only across same volume on same machine, or rename on FTP server

            ArchiveAdd = 6,
            ArchiveDelete = 7,
            ArchiveAlter = 8,

            // server response commands
            Compare = 9,

            // agent or server manager commands
            Create = 10,
            FileExists = 11,
            FolderExists = 12,
            OpenFile = 13,
            CloseFile = 14,
            CloseFileSuccess = 15,
            ReadFileBlock = 16,
            WriteFileBlock = 17,
            StartDeltaCopy = 18,
            DeltaRequest = 19,
            ReturningDeltas = 20,
            JournalEvent = 21,
            JournalEventBusy = 22,
            FindData = 30,
            ServerInfo = 31,
            PathInfo = 32,
            VolumeInfo = 33,
            PrepareForCopy = 34,
            ConnectToPath = 35,
            FileUtility = 36,
            PauseCopyBlockSends = 37,
            ResumeCopyBlockSends = 38,
            CopyBlockError = 39,
            CancelFileActions = 40,
            SQLBackupDb = 41,
            ForwardRequest = 42,
            RefreshConfig = 43,
            SQLRestoreDb = 44,
            CancelJobTasks = 45,
            ExecuteStartScript = 46,
            ExecuteEndScript = 47,
            ResendBlock = 48,
            DeleteTempFiles = 49,
            CancelRequest = 50,
            ArchiveDeleteDir = 51,
            ArchiveAlterDir = 52,
            AddItemsToHashList = 53,
            BackupSQLTransactionLog = 54,
            Browse = 55,
            BufferResendRequest = 56,
            CHECK_DEST_BEFORE_COPY = 57,
            CSendAndReceiveFile = 58,
            CancelCallerTasks = 59,
            CancelCopyBlockTasks = 60,
            CancelCopyToRemote = 61,
            CleanupOldCopies = 62,
            CloseDestDelete = 63,
            Connect = 64,
            ConnectUser = 65,
            Content = 66,
            CopyCancelUrgent = 67,
            CopyFileFromAgent = 68,
            CopyFileRequest = 69,
            CopyFileToAgent = 70,
            CopyThenLoadRequest = 71,
            CopyToSQL = 72,
            CopyToSQLStage2 = 73,
            CreatePath = 74,
            DataSinkResume = 75,
            DeltaRequestInProgress = 76,
            DisconnectUser = 77,
            ExecSQLText = 78,
            ExecuteActionPaths = 79,
            FileBufferDiscarded = 80,
            FileErrorReturnCMD = 81,
            FileInfo = 82,
            FileTrans = 83,
            FolderPermissions = 84,
            GetChildren = 85,
            GetProperties = 86,
            GetVersion = 87,
            IndexFilesInArchive = 88,
            IsBackupMode = 89,
            IsRestoreMode = 90,
            JobSearch = 91,
            Join = 92,
            KillTask = 93,
            ListPathAndSQLText = 94,
            OpenDest = 95,
            PauseDestWrites = 96,
            Ping = 97,
            RemoteCalcHashOnly = 98,
            RemoteCopy = 99,
            RemoveItemsFromHashList = 100,
            RepeatLastBlock = 101,
            ReportProgress = 102,
            ReportProgressForAllJobs = 103,
            ResendStreamBlock = 104,
            ResumeDestWrites = 105,
            ResumeWrites = 106,
            ServiceTaskNotification = 107,
            SetActTask = 108,
            SetOption = 109,
            Sleep = 110,
            SourceClient = 111,
            StreamFile = 112,
            TestPath = 113,
            Transfer = 114,
            TreeBuildRequest = 115,
            ValidateSQLDatabase = 116,
            WRITE_COPY_BLOCK = 117,
            WriteBlockBackRequest = 118,
            WriteDataToFileWithOffset = 119,
            WriteErrorReturned = 120,
            ZipFileCreate = 121,
            ffTransferWithForwarding = 122,
        }

        /// <summary>
        /// Bit flags meant to be combined with | and tested with &amp;; each member is a single
        /// bit. VerifyMFTMediaProcessing takes bit 5 (32) even though it is listed last, and bits 8
        /// to 11 are unused. Folder2 takes bit 31, so any value that includes it is a negative int.
        /// </summary>
        [Flags]
        public enum FileActionsFlags
        {
            None = 0,
            // file actions with sub folders (Subs)?
            HasSubs = 1,
            MultRules = 2,
            Folder = 4,
            RuleParent = 8,
            Actions = 16,
            // caller should NOT create delta filetasks, only create CRC filetasks
            DontScan = 64,
            UnNestDir = 128,
            Overridden = 1 << 12, //4096
            NoRuleApplies = 1 << 13, //8192
            SkipTemporaryFiles = 1 << 14,  // 16,384
            SkipHiddenSystemFiles =  1 << 15,  //32,768
            IsRestoreCopyAction = 1 << 16,     // 65,536
            UsesUNCConnection = 1 << 17,     // 131,072
            IsLongPathFileName = 1 << 18,
            ForceMaxPathToLongPathFileName = 1 << 19,
            Folder2 = 1 << 31, // -2.147.483.648
            VerifyMFTMediaProcessing = 32,
        }

        /// <summary>
        /// Holds two kinds of content in one int. Bits 0 to 15 and 24 to 31 are independent flags.
        /// Bits 16 to 23, selected by ScanReasonFlags (16711680 = 0xFF0000), hold a single scan
        /// reason code: a small number shifted left by 16.
        /// </summary>
        [Flags]
        public enum RequestFlags : int
        {
            None = 0,
            CompareOneCRC = 1,
            CompareBytes = 2,
            TransmitTaskIdHeader = 4,
            TransmitTaskIdRHeader = 8,
            IgnoreFileResumes = 16,
            FolderScan = 32,
            DoNotLogAction = 64,
            CopyReparseStream = 128,
            // indicates that a server component (resiliency agent) holds the file lock
            FileLockHeld = 256,
            MultiChanges = 512,
            RetryFileEvent = 1024,
            CopyWhileLocked = 2048,
            RequestWasSplit = 4096,
            PreserveRequestOrder = 8192,
            PathDroppedDuringProcessing = 16384,
            DeleteTempFilesOnClose = 32768,
            DoNotForceStateScan = 65536,
            /// <summary>
            /// To read the reason, mask with ScanReasonFlags and compare for equality. HasFlag or a
            /// bare &amp; test gives wrong answers because codes share bits: ScanReason_RenameFail
            /// is 6 &lt;&lt; 16 = 393216, which contains the bits of ScanReason_ArchiveThin (1
            /// &lt;&lt; 16) and ScanReason_NoJournal (2 &lt;&lt; 16).
            /// </summary>
            ScanReasonFlags = 16711680,
            ScanReason_ArchiveThin = 65536,
            ScanReason_NoJournal = 131072,
            ScanReason_RetryPathTooLong = 196608,
            ScanReason_AgentOptimize = 262144,
            ScanReason_RenameUnMon = 327680,
            ScanReason_RenameFail = 393216,
            ScanReason_Rules = 458752,
            ScanReason_Requested = 524288,
            ScanReason_FirstUse = 589824,
            ScanReason_JobChanged = 655360,
            ScanReason_NotEnoughHistory = 720896,
            ScanReason_FRNNotFound = 786432,
            ScanReason_VolChanged = 851968,
            ScanReason_Retry = 917504,
            ScanReason_AttemptFolderDelete = 983040,
            ScanReason_FileSizeRetry = 1048576,
            ScanReason_Requeue = 1114112,
            ScanReason_TruncateDelete = 1179648,
            ScanReason_OpenRetry = 1245184,
            ScanReason_Changed = 1310720,
            ScanReason_RetryPath = 1376256,
            ScanReason_AdvOpenFileRetry = 1441792,
            ScanReason_BackupRootThin = 1507328,
            /// <summary>
            /// These three codes sit in the upper part of the field: 13631488, 14680064 and
            /// 15728640 are 208, 224 and 240 shifted left by 16.
            /// </summary>
            ScanReason_LargeJrnl = 13631488,
            ScanReason_BadUSN = 14680064,
            ScanReason_NewJournalId = 15728640,
            /// <summary>
            /// Independent flags resume here at bit 24, above the scan reason field.
            /// </summary>
            AllowFolderDelete = 16777216,
            IsResponse = 33554432,
            DelayFileCopies = 67108864,
            HashSHA512Crypto = 134217728,
            HashSHA256Crypto = 268435456,
            ForBackupFile = 536870912,
            SymKeyForDecryt = 1 << 30,
            /// <summary>
            /// 1 &lt;&lt; 31 is the int sign bit, so a Flags value that includes ForArchiveThin is
            /// negative.
            /// </summary>
            ForArchiveThin = 1 << 31,
        }

        /// <summary>
        /// A second flag word. Each member is one bit, from bit 0 (PossibleDuplicate) to bit 19
        /// (OriginComServerName), so any mix can be tested with &amp;.
        /// </summary>
        [Flags]
        public enum RequestFlags2 : int
        {
            None = 0,
            PossibleDuplicate = 1,
            ReturnSubfolders = 2,
            UseLocalSystemForIO = 4,
            MELRADEXResend = 8,
            PreferComClient = 16,
            Asynchronous = 32,
            AsyncProcessedAndReturnToSource = 64,
            CloseWithDeleteSrc = 128,
            CopyServerMachine = 256,
            ForceQueueHeader = 512,
            Forwarded = 1024,
            IsAbort = 2048,
            LastBlock = 4096,
            ProcessReceivedResultFromRemoteHost = 8192,
            RobocopyServerMachine = 16384,
            HashProviderNative = 32768,
            HashProvider2008 = 65536,
            IsPullResponse = 131072,
            UseMD5ToHashFile = 262144,
            OriginComServerName = 524288,
        }


        // Message properties for serialization
        [DataMember(Order = 1)]
        public Guid RequestId { get; set; }

        /// <summary>
        /// Clone copies this forward unchanged, or sets it to the source's RequestId when the
        /// source has none. That way every clone in a chain points at the first request's id.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid ParentRequestId { get; set; }

        [DataMember(Order = 3)]
        public Guid JobId { get; set; }

        [DataMember(Order = 4)]
        public string JobDisplayId { get; set; }

        // origin task Id used for journalling purposes
        [DataMember(Order = 5)]
        public Guid OriginFileTaskId { get; set; }

        // destination task Id used for journalling purposes (may only be valid after the request has been transmitted to the destination PC)
        [DataMember(Order = 6)]
        public Guid DestinationFileTaskId { get; set; }

        // not valid until the request is about to be transmitted to the other server and processed there
        [DataMember(Order = 7, IsRequired = true)]
        public DateTime WhenToProcess
        {
            // Lazily stamped. When nothing later than SPIBase.DBDateZero has been stored, the
            // first read saves the current UTC time. Reading this property, as ToString and
            // RequestKeyValue do, can therefore change the request. Getter and setter force the
            // kind to Unspecified, so no zone marker is written with the value and no zone
            // conversion applies when it is read back.
            get
            {
                if (_WhenToProcess <= SPIBase.DBDateZero)
                    _WhenToProcess = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

                return _WhenToProcess;
            }
            set
            {
                _WhenToProcess = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _WhenToProcess;

        [DataMember(Order = 8)]
        public ActionRequests FileAction { get; set; }

        /// <summary>
        /// Only consulted when FileAction is ForwardRequest: IsCopyAction reads it then, and Clone
        /// resets it to None.
        /// </summary>
        [DataMember(Order = 9)]
        public ActionRequests ForwardedFileAction { get; set; }

        [DataMember(Order = 10)]
        public bool IsFolder { get; set; }

        [DataMember(Order = 11)]
        public string Subfolder { get; set; }

        /// <summary>
        /// Index into ActionPaths of the source path. Both constructors start it at -1. IsRequired
        /// makes deserialization fail when a message lacks it.
        /// </summary>
        [DataMember(Order = 12, IsRequired = true)]
        public int SourcePathIdx { get; set; }

        [DataMember(Order = 13)]
        public int FileRetriesAttempted { get; set; }

        [DataMember(Order = 14)]
        public int OpenRetriesAttempted { get; set; }

        /// <summary>
        /// Serialized exception details. ToString prints it only when ex is null, and Clone keeps
        /// or drops it together with ex.
        /// </summary>
        [DataMember(Order = 15)]
        public MELRADEXExceptionData exData { get; set; }

        /// <summary>
        /// The default constructor sets this to SPIBase.DBDateZero, while the NumPaths constructor
        /// leaves it at DateTime.MinValue. The setter strips the kind as WhenToProcess does.
        /// </summary>
        [DataMember(Order = 16, IsRequired = true)]
        public DateTime TaskQueueTime
        {
            get
            {
                return _TaskQueueTime;
            }
            set
            {
                _TaskQueueTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _TaskQueueTime;

        /// <summary>
        /// Also written by the PrimaryFileName setter, which changes only the FolderScan bit.
        /// </summary>
        [DataMember(Order = 17)]
        public RequestFlags Flags { get; set; }

        [DataMember(Order = 18)]
        public int AgentCompressLevel { get; set; }

        [DataMember(Order = 19)]
        public bool HasFtpActionPath { get; set; }

        [DataMember(Order = 20)]
        public System.Threading.ThreadPriority ThreadPriority { get; set; }

        [DataMember(Order = 21)]
        public int MaxNetLoad { get; set; }

        [DataMember(Order = 22)]
        public int PeakBandwidth { get; set; }

        [DataMember(Order = 23)]
        public int MaxDataBlocksize { get; set; }

        /// <summary>
        /// BlocksTransmitted, BytesTransmitted, BytesCopied and TransmissionTime are the transfer
        /// statistics that Clone zeroes unless KeepStats is true.
        /// </summary>
        [DataMember(Order = 24)]
        public int BlocksTransmitted { get; set; }

        [DataMember(Order = 25)]
        public long BytesTransmitted { get; set; }

        [DataMember(Order = 26)]
        public long BytesCopied { get; set; }

        [DataMember(Order = 27)]
        public double TransmissionTime { get; set; }

        [DataMember(Order = 28)]
        public string ComServiceAccessName { get; set; }

        [DataMember(Order = 29)]
        public string OriginServiceAccessName { get; set; }

        /// <summary>
        /// ToString shows only the first two characters of AgentReg1 and AgentReg2.
        /// </summary>
        [DataMember(Order = 30)]
        public string AgentReg1 { get; set; }

        [DataMember(Order = 31)]
        public string AgentReg2 { get; set; }

        [DataMember(Order = 32)]
        public SPIFileUtility FileUtility { get; set; }

        [DataMember(Order = 33)]
        public SPIFindData FindData { get; set; }

        [DataMember(Order = 34)]
        public ServerInfo ServerInfo { get; set; }

        [DataMember(Order = 35)]
        public MELRADEXPathRequest PathRequest { get; set; }

        [DataMember(Order = 36)]
        public MELRADEXVolumeInfoData VolumeInfo { get; set; }

        /// <summary>
        /// Single payload buffer. CloneExact and CloneReferences copy it with Clone followed by the
        /// buffer's own CloneReferences. Clone leaves the copy pointing at the same buffer object
        /// as the original.
        /// </summary>
        [DataMember(Order = 37)]
        public FileBuffer Buffer { get; set; }

        [DataMember(Order = 38)]
        public DeltaRequest DeltaRequest { get; set; }

        /// <summary>
        /// Backing field of PrimaryFileName, serialized as a field. The serializer reads and writes
        /// it directly, so the setter's FolderScan and ActionPaths updates do not run on
        /// deserialization. Flags and ActionPaths arrive exactly as they were sent.
        /// </summary>
        [DataMember(Order = 39)]
        private string _PrimaryFileName = "";

        [DataMember(Order = 40)]
        public FileActionsFlags FileActnFlags { get; set; }

        /// <summary>
        /// Creation time, taken at construction and carried in the message.
        /// MergeUnSerializedMembers also copies it from its source, and WhenCreated exposes it
        /// read-only.
        /// </summary>
        [DataMember(Order = 41)]
        private DateTime m_WhenCreated = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

        /// <summary>
        /// Required in each message. The default constructor makes it an empty array rather than
        /// null, which the PrimaryFileName setter relies on because it loops over the array without
        /// a null check. Entries may be null; Clone, CloneExact and ToString skip them, and
        /// FullPath reports them as an invalid index.
        /// </summary>
        [DataMember(Order = 42, IsRequired = true)]
        public ActionPath[] ActionPaths { get; set; }

        [DataMember(Order = 43)]
        public string ComServerName
        {
            // The setter keeps ComServerNameUpper in step and resets ServiceItem to null, so
            // ServiceItem must be set again after every name change. Because this is a property
            // data member, the setter also runs on deserialization, and the unserialized
            // upper-case copy is rebuilt there.
            get
            {
                return _ComServerName;
            }
            set
            {
                _ComServerName = value;

                if (_ComServerName != null)
                    ComServerNameUpper = _ComServerName.ToUpperInvariant();
                else
                    ComServerNameUpper = null;

                ServiceItem = null;
            }
        }
        private string _ComServerName;

        [DataMember(Order = 44)]
        public string OriginComServerName { get; set; }

        [DataMember(Order = 45)]
        public bool ViaServiceBus { get; set; }

        // Large number QueuedActionID
        [DataMember(Order = 48)]
        public long QueuedActionId { get; set; }

        /// <summary>
        /// Third sort field of BlockSequenceKey, compared after priority and process time and
        /// before JobId.
        /// </summary>
        [DataMember(Order = 49)]
        public long RequestOrder { get; set; }

        [DataMember(Order = 50)]
        public int OpenRetryDelay { get; set; }

        /// <summary>
        /// CloneExact and CloneReferences build a new list with each buffer cloned. Clone shares
        /// this list with the original.
        /// </summary>
        [DataMember(Order = 51)]
        public List<JalmeDor.FileBuffer> FileBuffers { get; set; }

        [DataMember(Order = 53)]
        public string HubServerName { get; set; }

        /// <summary>
        /// ToString never prints this value. When it is non-empty, ToString writes only "(Present)"
        /// and SymKeyType.
        /// </summary>
        [DataMember(Order = 54)]
        public string SymKey { get; set; }

        /// <summary>
        /// Defaults to Aes for instances built through a constructor; a received message supplies
        /// its own value.
        /// </summary>
        [DataMember(Order = 55)]
        public SPICryptoLib.SPICrypto.Symmetric.Provider SymKeyType { get; set; } = SPICryptoLib.SPICrypto.Symmetric.Provider.Aes;

        [DataMember(Order = 56)]
        public bool UseUdpTransport { get; set; }

        [DataMember(Order = 57)]
        public RequestFlags2 Flags2 { get; set; }

        /// <summary>
        /// No clone method here copies this list, so every clone shares the same list object with
        /// the original.
        /// </summary>
        [DataMember(Order = 58)]
        public List<SPIFindData> FindDataList { get; set; }

        // the upper-case version of the COM Server name.
        public string ComServerNameUpper { get; set; }

        /// <summary>
        /// TaskStartTime, TaskFinishTime and JrnlStartTime are local only and not serialized.
        /// MergeUnSerializedMembers copies them from another instance, and each setter forces the
        /// kind to Unspecified.
        /// </summary>
        public DateTime TaskStartTime
        {
            get
            {
                return _TaskStartTime;
            }
            set
            {
                _TaskStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _TaskStartTime;

        public DateTime TaskFinishTime
        {
            get
            {
                return _TaskFinishTime;
            }
            set
            {
                _TaskFinishTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _TaskFinishTime;

        public DateTime JrnlStartTime
        {
            get
            {
                return _JrnlStartTime;
            }
            set
            {
                _JrnlStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _JrnlStartTime;

        /// <summary>
        /// Local exception object, not serialized. CloneExact deep-copies it; Clone either keeps
        /// the same reference or sets it to null.
        /// </summary>
        public SPIException ex { get; set; }

        /// <summary>
        /// The retry limits and FileRetryDelay are local only, and MergeUnSerializedMembers copies
        /// all three. The attempt counters and OpenRetryDelay are data members and travel in the
        /// message.
        /// </summary>
        public int OpenRetriesAllowed { get; set; }

        public int FileRetriesAllowed { get; set; }

        public int FileRetryDelay { get; set; }

        /// <summary>
        /// True for Copy, Move, Compare and StartDeltaCopy. For ForwardRequest it checks
        /// ForwardedFileAction instead, where only Copy, Move and Compare count. So FileAction
        /// StartDeltaCopy gives true, but ForwardRequest with a forwarded StartDeltaCopy gives
        /// false.
        /// </summary>
        public bool IsCopyAction
        {
            get
            {
                switch (FileAction)
                {
                    case ActionRequests.Copy:
                    case ActionRequests.Move:
                    case ActionRequests.Compare:
                    case ActionRequests.StartDeltaCopy:
                        return true;
                    case ActionRequests.ForwardRequest:
                        switch (ForwardedFileAction)
                        {
                            case ActionRequests.Copy:
                            case ActionRequests.Move:
                            case ActionRequests.Compare:
                                return true;
                        }
                        return false;
                }
                return false;
            }
        }

        public DateTime EventTime
        {
            get
            {
                return _EventTime;
            }

            set
            {
                _EventTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
            }
        }
        private DateTime _EventTime;

        public int JrnlItemNumber { get; set; }

        // object for the jobstate
        public object JobState { get; set; }

        // object of the fileServiceRow
        public object ServiceItem { get; set; }

        public Guid SourceId { get; set; }

        /// <summary>
        /// The setter derives FolderScan from the name. "." or a name ending in "*" (for example
        /// "logs\*") sets the bit, and any other name clears it. It then writes the name into every
        /// ActionPath. The value must not be null, since EndsWith is called on it, and no
        /// ActionPaths entry may be null.
        /// </summary>
        public string PrimaryFileName
        {
            get
            {
                return _PrimaryFileName;
            }
            set
            {
                _PrimaryFileName = value;
                if (_PrimaryFileName == "." || _PrimaryFileName.EndsWith(@"*"))
                {
                    Flags |= RequestFlags.FolderScan;
                }
                else
                {
                    // The mask lists every RequestFlags member except FolderScan, and
                    // DoNotForceStateScan's bit lies inside ScanReasonFlags. ANDing with it
                    // therefore clears only bit 32 and keeps every other bit, including the scan
                    // reason.
                    Flags &= (RequestFlags.CompareOneCRC
                              | RequestFlags.CompareBytes
                              | RequestFlags.TransmitTaskIdHeader
                              | RequestFlags.TransmitTaskIdRHeader
                              | RequestFlags.IgnoreFileResumes
                              | RequestFlags.DoNotLogAction
                              | RequestFlags.CopyReparseStream
                              | RequestFlags.FileLockHeld
                              | RequestFlags.MultiChanges
                              | RequestFlags.RetryFileEvent
                              | RequestFlags.CopyWhileLocked
                              | RequestFlags.RequestWasSplit
                              | RequestFlags.PreserveRequestOrder
                              | RequestFlags.PathDroppedDuringProcessing
                              | RequestFlags.DeleteTempFilesOnClose
                              | RequestFlags.ScanReasonFlags
                              | RequestFlags.AllowFolderDelete
                              | RequestFlags.IsResponse
                              | RequestFlags.DelayFileCopies
                              | RequestFlags.HashSHA512Crypto
                              | RequestFlags.HashSHA256Crypto
                              | RequestFlags.ForBackupFile
                              | RequestFlags.SymKeyForDecryt
                              | RequestFlags.ForArchiveThin
                            );
                }

                // Keeps each path's FileName equal to the primary name. FullPath uses a path's own
                // FileName only with ForPath or an empty root, and PrimaryFileName otherwise.
                foreach (ActionPath a in ActionPaths)
                {
                    a.FileName = this._PrimaryFileName;
                }
            }
        }

        /// <summary>
        /// Reads the FolderScan bit. It is normally maintained through PrimaryFileName but can also
        /// be set directly in Flags.
        /// </summary>
        public bool IsFolderScan
        {
            get
            {
                return ((Flags & RequestFlags.FolderScan) != 0);
            }
        }

        public int IdxRel { get; set; }

        public string NodeItemId { get; set; }

        public int RuleNum { get; set; }

        public SPIEnums.MonitorChangeEvents ChangeEvent { get; set; }

        public SPIEnums.USN_ReasonCodes MonReason { get; set; }

        public SPIBase.EventCategory RetryReason { get; set; }

        /// <summary>
        /// Both constructors start this at -1.
        /// </summary>
        public int TriggerPathIdx { get; set; }

        public Guid QID { get; set; }

        /// <summary>
        /// ToString prints one line per entry. MergeUnSerializedMembers copies the list reference,
        /// not its contents, so both instances then share one list.
        /// </summary>
        public List<string> NodeInUseConflicts { get; set; }

        public bool FromQueuedScan { get; set; }

        // Fileservice's ROW
        public object FileActionsRow { get; set; }

        public DateTime WhenCreated
        {
            get { return this.m_WhenCreated; }
        }

        /// <summary>
        /// Lower values sort first, because RequestKey and BlockSequenceKey both compare priority
        /// ascending. This is not a data member, and the data contract serializer does not run
        /// field initializers, so a deserialized request holds 0 here until it is set.
        /// </summary>
        public short QueuePriority { get; set; } = 100;

        /// <summary>
        /// Distinct per constructed instance. MemberwiseClone copies the backing field and neither
        /// Clone nor CloneExact reassigns it, so a clone shares the original's InstanceId.
        /// </summary>
        public long InstanceId
        {
            get { return this._InstanceId; }
        }
        /// <summary>
        /// Stays 0 when the object is created by deserialization, because no constructor runs then.
        /// </summary>
        private long _InstanceId = 0L;


        // Static InstanceID used to make each instance unique
        private static long s_InstanceId = 0L;

        public static int SerializedOverheadSize = 2800;

        /// <summary>
        /// Queue sort key. CompareTo orders by QueuePriority ascending, then by WhenToProcess when
        /// both sides have a time later than SPIBase.DBDateZero, then by InstanceId. Equal
        /// priorities and times therefore fall back to construction order.
        /// </summary>
        public struct RequestKey : IComparable<RequestKey>
        {
            public short QueuePriority { get; set; }

            public DateTime WhenToProcess { get; set; }

            public long InstanceId { get; set; }

            public int CompareTo(RequestKey other)
            {
                int x = 0;
                x = QueuePriority.CompareTo(other.QueuePriority);
                if (x == 0)
                { 
                    // If either time is unset, the time step is skipped and x stays 0, so the pair
                    // is ordered by InstanceId alone. Example: priorities 100 and 100, one time
                    // unset, InstanceIds 7 and 9: the key with 7 sorts first whatever the other
                    // time is.
                    if (WhenToProcess > SPIBase.DBDateZero && other.WhenToProcess > SPIBase.DBDateZero)
                    // we need to leave normal sorted requests in their current order to ensure fairness
                    {
                        x = WhenToProcess.CompareTo(other.WhenToProcess);
                    }

                    if (x == 0)
                        x = InstanceId.CompareTo(other.InstanceId);
                }
                return x;
            }

            /// <summary>
            /// The four relational operators all delegate to CompareTo. No == operator is declared,
            /// so test two keys for equality with CompareTo(...) == 0.
            /// </summary>
            public static bool operator >(RequestKey operand1, RequestKey operand2)
            {
                var x = operand1.CompareTo(operand2);
                return (x > 0);
            }

            public static bool operator <(RequestKey operand1, RequestKey operand2)
            {
                var x = operand1.CompareTo(operand2);
                return (x < 0);
            }

            public static bool operator >=(RequestKey operand1, RequestKey operand2)
            {
                var x = operand1.CompareTo(operand2);
                return (x >= 0);
            }

            public static bool operator <=(RequestKey operand1, RequestKey operand2)
            {
                var x = operand1.CompareTo(operand2);
                return (x <= 0);
            }
        }

        /// <summary>
        /// Shares its first two steps with RequestKey, then compares RequestOrder and finally
        /// JobId, with no InstanceId step. Two requests of the same job with equal priority, time
        /// and RequestOrder compare as 0.
        /// </summary>
        public struct BlockSequenceKey : IComparable<BlockSequenceKey>
        {
            public short QueuePriority { get; set; }

            public DateTime WhenToProcess { get; set; }

            public long RequestOrder { get; set; }

            public Guid JobId { get; set; }

            public int CompareTo(BlockSequenceKey other)
            {
                int x = 0;
                x = QueuePriority.CompareTo(other.QueuePriority);
                if (x == 0)
                {
                    // we need to leave normal sorted requests in their current order to ensure fairness
                    if (WhenToProcess > SPIBase.DBDateZero && other.WhenToProcess > SPIBase.DBDateZero)
                    {
                        x = WhenToProcess.CompareTo(other.WhenToProcess);
                    }

                    if (x == 0)
                    {
                        x = RequestOrder.CompareTo(other.RequestOrder);
                        if (x == 0)
                            x = JobId.CompareTo(other.JobId);
                    }
                }
                return x;
            }
        }

        /// <summary>
        /// Sets the date members to SPIBase.DBDateZero and both index members to -1, gives
        /// ActionPaths an empty array, and takes the next InstanceId from the shared counter.
        /// </summary>
        public FileTaskRequest()
            : base()
        {
            TaskQueueTime = SPIBase.DBDateZero;
            SourcePathIdx = -1;
            ActionPaths = new ActionPath[0];
            OriginFileTaskId = Guid.Empty;
            DestinationFileTaskId = Guid.Empty;
            TriggerPathIdx = -1;
            EventTime = SPIBase.DBDateZero;
            JrnlStartTime = SPIBase.DBDateZero;
            TaskStartTime = SPIBase.DBDateZero;
            TaskFinishTime = SPIBase.DBDateZero;

            // Interlocked.Increment returns a distinct, increasing number even when constructors
            // run on several threads at once. The first instance gets 1.
            _InstanceId = System.Threading.Interlocked.Increment(ref s_InstanceId);
        }   // New


        /// <summary>
        /// Fills ActionPaths with NumPaths new ActionPath objects, so no entry is null. Unlike the
        /// default constructor, it leaves TaskQueueTime, EventTime, JrnlStartTime, TaskStartTime
        /// and TaskFinishTime at DateTime.MinValue. NumPaths 0 gives an empty array; a negative
        /// count makes the allocation throw OverflowException.
        /// </summary>
        public FileTaskRequest(int NumPaths)
            : base()
        {
            SourcePathIdx = -1;
            TriggerPathIdx = -1;
            ActionPaths = new ActionPath[NumPaths];
            OriginFileTaskId = Guid.Empty;
            DestinationFileTaskId = Guid.Empty;

            _InstanceId = System.Threading.Interlocked.Increment(ref s_InstanceId);

            // GetUpperBound(0) is Length - 1, so for 3 paths i runs 0 to 2, and for 0 paths the
            // bound is -1 and the loop does not run.
            for (int i = 0; i <= this.ActionPaths.GetUpperBound(0); i++)
            {
                ActionPaths[i] = new ActionPath();
            }
        }

        /// <summary>
        /// Uses the Essential detail level.
        /// </summary>
        public override string ToString()
        {
            return ToString(SPIStdEnumLib.SPIEnums.LogDetailLevels.Essential);
        }

        /// <summary>
        /// Builds a multi-line log text of the request. DetailLevel is only passed on to each
        /// ActionPath's ToString. Nested objects are appended after the scalar lines, each preceded
        /// by a blank line.
        /// </summary>
        public string ToString(SPIEnums.LogDetailLevels DetailLevel)
        {
            StringBuilder sb = new StringBuilder(4096);
            string WhoAmI = "FileTaskRequest ";

            sb.Append(WhoAmI);
            sb.Append("FileAction=");
            sb.Append(this.FileAction.ToString());
            sb.Append(", ForwardedFileAction=");
            sb.Append(this.ForwardedFileAction.ToString());
            sb.AppendFormat(", ViaServiceBus={0}", this.ViaServiceBus);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    IdxRel={0:n0}", this.IdxRel);
            sb.Append(", Subfolder=");
            sb.Append(this.Subfolder);
            sb.Append(", PrimaryFileName=");
            sb.Append(this.PrimaryFileName);
            sb.Append(Environment.NewLine);

            sb.Append("    IsFolder=");
            sb.Append(this.IsFolder.ToString());
            sb.Append(", NodeItemId=");
            sb.Append(this.NodeItemId);
            sb.Append(", AgentCompressLevel=");
            sb.Append(this.AgentCompressLevel.ToString());
            sb.Append(", HasFtpActionPath=");
            sb.Append(this.HasFtpActionPath.ToString());
            sb.AppendFormat(", JrnlItemNumber={0}", this.JrnlItemNumber);
            sb.Append(Environment.NewLine);

            sb.Append("    ChangeEvent=");
            sb.Append(this.ChangeEvent.ToString());
            sb.Append(", MonReason=");
            sb.Append(this.MonReason.ToString());
            sb.Append(", TriggerPathIdx=");
            sb.Append(TriggerPathIdx);
            sb.Append(", QID=");
            sb.Append(this.QID.ToString());
            sb.Append(", FromQueuedScan=");
            sb.Append(FromQueuedScan.ToString());
            if (this.NodeInUseConflicts != null)
            {
                foreach (string s in this.NodeInUseConflicts)
                {
                    sb.Append(Environment.NewLine);
                    sb.AppendFormat("    NodeInUseConflict={0}", s);
                }
            }
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    FileRetriesAllowed={0:n0}", this.FileRetriesAllowed);
            sb.AppendFormat(", FileRetriesAttempted={0:n0}", this.FileRetriesAttempted);
            sb.AppendFormat(", FileRetryDelay={0:n0}", this.FileRetryDelay);
            sb.AppendFormat(", OpenRetriesAllowed={0:n0}", this.OpenRetriesAllowed);
            sb.AppendFormat(", OpenRetriesAttempted={0:n0}", this.OpenRetriesAttempted);
            sb.AppendFormat(", OpenRetryDelay={0:n0}", this.OpenRetryDelay);
            sb.Append(Environment.NewLine);

           sb.AppendFormat("    RequestOrder={0:n0}", this.RequestOrder);
            sb.AppendFormat(", RetryReason={0}", this.RetryReason);
            sb.Append(", WhenToProcess=");
            // Reading WhenToProcess stamps it with the current time if it is unset, so logging a
            // request can change it.
            sb.Append(this.WhenToProcess.ToString());
            sb.AppendFormat(", EventTime={0:yyyy-MM-dd HH:mm:ss}", this.EventTime);
            sb.Append(", WhenCreated=");
            sb.Append(this.WhenCreated.ToString());
            sb.AppendFormat(", InstanceId={0:n0}", this.InstanceId);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    JrnlStartTime={0:yyyy-MM-dd HH:mm:ss}", this.JrnlStartTime);
            sb.AppendFormat(", TaskQueueTime={0:yyyy-MM-dd HH:mm:ss}", this.TaskQueueTime);
            sb.AppendFormat(", TaskStartTime={0:yyyy-MM-dd HH:mm:ss}", this.TaskStartTime);
            sb.AppendFormat(", TaskFinishTime={0:yyyy-MM-dd HH:mm:ss}", this.TaskFinishTime);
            sb.Append(Environment.NewLine);

            sb.Append("    RuleNum=");
            sb.Append(this.RuleNum.ToString());
            sb.Append(", SourcePathIdx=");
            sb.Append(this.SourcePathIdx.ToString());
            sb.Append(", FileActnFlags=");
            sb.Append(this.FileActnFlags.ToString());
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    Flags={0}", this.Flags);
            sb.AppendFormat(", Flags2={0}", this.Flags2);
            sb.Append(Environment.NewLine);

            sb.Append("    MaxNetLoad=");
            sb.Append(this.MaxNetLoad.ToString());
            sb.AppendFormat(", MaxDataBlocksize={0:n0}", this.MaxDataBlocksize);
            sb.AppendFormat(", PeakBandwidth={0:n0}", this.PeakBandwidth);
            sb.AppendFormat(", QueuePriority={0:n0}", this.QueuePriority);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    BlocksTransmitted={0:n0}", this.BlocksTransmitted);
            sb.AppendFormat(", BytesTransmitted={0:n0}", this.BytesTransmitted);
            sb.AppendFormat(", BytesCopied={0:n0}", this.BytesCopied);
            sb.AppendFormat(", TransmissionTime={0:n2}", this.TransmissionTime);
            sb.Append(Environment.NewLine);

            sb.Append("    ComServerName=");
            sb.Append(this.ComServerName);
            sb.Append(", ComServiceAccessName=");
            sb.Append(this.ComServiceAccessName);
            if ((this.SymKey ?? string.Empty).Length > 0)
                sb.AppendFormat(", SymKey=(Present), SymKeyType={0}", this.SymKeyType);
            sb.Append(Environment.NewLine);

            sb.Append("    OriginComServerName=");
            sb.Append(this.OriginComServerName);
            sb.Append(", OriginServiceAccessName=");
            sb.Append(this.OriginServiceAccessName);
            sb.AppendFormat(", HubServerName={0}", this.HubServerName);
            sb.AppendFormat(", UseUdpIfAvailable={0}", this.UseUdpTransport);
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    SourceId={0}", this.SourceId);
            sb.Append(", AgentReg1=");
            // Shows the first two characters followed by "..."; for example "abcdef" prints
            // "ab...". A null value, or one of two characters or fewer, prints nothing after the
            // equals sign.
            if ((this.AgentReg1 ?? string.Empty).Length > 2)
                sb.AppendFormat("{0}...", this.AgentReg1.Substring(0, 2));
            sb.Append(", AgentReg2=");
            if ((this.AgentReg2 ?? string.Empty).Length > 2)
                sb.AppendFormat("{0}...", this.AgentReg2.Substring(0, 2));
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    RequestId={0}", this.RequestId.ToString());
            sb.AppendFormat(", OriginFileTaskId={0}", this.OriginFileTaskId.ToString());
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    DestinationFileTaskId={0}", this.DestinationFileTaskId.ToString());
            sb.AppendFormat(", ParentRequestId={0}", this.ParentRequestId.ToString());
            sb.Append(Environment.NewLine);

            sb.AppendFormat("    JobDisplayId={0}, JobId={1}, QueuedActionId={2:n0}", this.JobDisplayId, this.JobId.ToString(), this.QueuedActionId);
            // FileActionsRow is an untyped row object, so only its presence is shown.
            if (this.FileActionsRow == null)
                sb.Append(", FileActionsRow=(Nothing)");
            else
                sb.Append(", FileActionsRow=(Present)");

            // ex takes precedence over exData: when both are set, only ex is printed.
            if (this.ex != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("ex=");
                sb.Append(this.ex.ToString());
            }
            else if (this.exData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("exdata=");
                sb.Append(this.exData.ToString());
            }

            if (this.FileUtility != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.FileUtility.ToString());
            }

            if (this.FindData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.FindData.ToString());
            }

            if (this.FindDataList != null)
            {
                foreach (SPIFindData d in this.FindDataList)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Environment.NewLine);
                    sb.Append(d.ToString());
                }
            }

            if (this.PathRequest != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.PathRequest.ToString());
            }

            if (this.ServerInfo != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.ServerInfo.ToString());
            }

            if (this.VolumeInfo != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.VolumeInfo.ToString());
            }

            if (this.Buffer != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.Buffer.ToString());
            }

            if (this.FileBuffers != null)
            {
                foreach (FileBuffer buf in this.FileBuffers)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append(Environment.NewLine);
                    sb.Append(buf.ToString());
                }
            }

            if (this.DeltaRequest != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append(this.DeltaRequest.ToString());
            }

            // The printed Length counts null entries, but the loop below skips them.
            if ((this.ActionPaths != null) && (this.ActionPaths.Length > 0))
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);

                sb.AppendFormat("ActionPaths.Length={0:n0}", this.ActionPaths.Length);

                foreach (ActionPath p in this.ActionPaths.Where(ap => ap != null))
                {
                    if (p != null)
                    {
                        sb.Append(Environment.NewLine);
                        sb.Append(p.ToString(0, DetailLevel));
                        sb.Append(Environment.NewLine);
                    }
                }
            }

            sb.Append(Environment.NewLine);
            return sb.ToString();
        }   // ToString

        /// <summary>
        /// Copy that keeps RequestId, ParentRequestId, action results and stats, with ActionPaths,
        /// exception data, payload objects and buffers deep-copied. FileActionsRow is cleared.
        /// ServiceItem, JobState, FindDataList, NodeInUseConflicts, FileTaskRequestNode and
        /// InstanceId stay the same as in the original.
        /// </summary>
        public FileTaskRequest CloneExact()
        {
            // for sending to COM Server
            FileTaskRequest Copy = null;
            // MemberwiseClone copies every field, value and reference alike. The steps below
            // replace the references that need their own objects.
            Copy = (FileTaskRequest)MemberwiseClone();

            Copy.ServiceItem = this.ServiceItem;
            Copy.FileActionsRow = null;

            if (ActionPaths != null)
            {
                // GetUpperBound(0) + 1 is the length, so the new array matches the original's
                // size, and null entries stay null.
                Copy.ActionPaths = new ActionPath[this.ActionPaths.GetUpperBound(0) + 1];
                for (int i = 0; i <= Copy.ActionPaths.GetUpperBound(0); i++)
                {
                    if (ActionPaths[i] != null)
                    {
                        Copy.ActionPaths[i] = ActionPaths[i].Clone();
                    }
                }
            }

            if (exData != null)
            {
                Copy.exData = exData.Clone();
            }

            if (this.ex != null)
            {
                Copy.ex = this.ex.Clone();
            }

            if (FileUtility != null)
            {
                Copy.FileUtility = FileUtility.Clone();
            }

            if (FindData != null)
            {
                Copy.FindData = FindData.Clone();
            }

            if (this.ServerInfo != null)
            {
                Copy.ServerInfo = this.ServerInfo.Clone();
            }

            if (PathRequest != null)
            {
                Copy.PathRequest = PathRequest.Clone();
            }

            if (VolumeInfo != null)
            {
                Copy.VolumeInfo = VolumeInfo.Clone();
            }

            if (Buffer != null)
            {
                Copy.Buffer = Buffer.Clone();
                // Clone followed by CloneReferences on the buffer is the pair this class uses for
                // every FileBuffer; CloneReferences below uses the same pair.
                Buffer.CloneReferences(Copy.Buffer);
            }

            if (this.DeltaRequest != null)
            {
                Copy.DeltaRequest = this.DeltaRequest.Clone();
            }

            if (FileBuffers != null)
            {
                Copy.FileBuffers = new List<FileBuffer>(FileBuffers.Count);

                foreach (FileBuffer buf in this.FileBuffers)
                {
                    FileBuffer BufCopy = buf.Clone();
                    buf.CloneReferences(BufCopy);
                    Copy.FileBuffers.Add(BufCopy);
                }
            }

            return Copy;
        }

        /// <summary>
        /// Makes a new request derived from this one: a fresh RequestId, ForwardedFileAction reset
        /// to None, FileActionsRow cleared and ActionPaths deep-copied. Payload objects such as
        /// Buffer, FileBuffers, DeltaRequest and FindData remain shared with the original;
        /// CloneReferences can give the copy its own.
        /// </summary>
        public FileTaskRequest Clone(bool ForRetry = false, bool KeepActionResults = false, bool KeepStats = false)
        {
            FileTaskRequest Copy = (FileTaskRequest)MemberwiseClone();

            Copy.ServiceItem = this.ServiceItem;
            Copy.FileActionsRow = null;
            Copy.RequestId = Guid.NewGuid();
            Copy.ForwardedFileAction = ActionRequests.None;

            Copy.ParentRequestId = this.ParentRequestId;

            // Chains to the first ancestor. If A has no parent, A.Clone() gets ParentRequestId =
            // A.RequestId, and a clone of that clone keeps A.RequestId rather than pointing at the
            // middle request.
            if (Copy.ParentRequestId == Guid.Empty)
            {
                Copy.ParentRequestId = this.RequestId;
            }

            if (this.ActionPaths != null)
            {
                Copy.ActionPaths = new ActionPath[this.ActionPaths.GetUpperBound(0) + 1];

                for (int i = 0; i <= Copy.ActionPaths.GetUpperBound(0); i++)
                {
                    if (ActionPaths[i] != null)
                    {
                        Copy.ActionPaths[i] = ActionPaths[i].Clone();
                    }
                }
            }

            // With KeepActionResults, the same ex and exData objects are shared, not cloned.
            if (KeepActionResults)
            {
                Copy.ex = this.ex;
                Copy.exData = this.exData;
            }
            else
            {
                Copy.ex = null;
                Copy.exData = null;
            }

            if ((KeepStats == false))
            {
                Copy.BlocksTransmitted = 0;
                Copy.BytesCopied = 0L;
                Copy.BytesTransmitted = 0L;
                Copy.TransmissionTime = 0.0d;
            }

            if (this.ActionPaths != null)
            {
                for (int i = 0; i <= Copy.ActionPaths.GetUpperBound(0); i++)
                {
                    if (Copy.ActionPaths[i] != null)
                    {
                        ActionPath ap = Copy.ActionPaths[i];

                        // For a retry, paths that need a retry or an open retry, and the source
                        // path, are set to Busy with ResultEx cleared. All other paths keep
                        // whatever ActionResult ActionPath.Clone gave them.
                        if (ForRetry)
                        {
                            // clone for retry is for dispatch, use "Busy" to cause the retried task to dispatch right away
                            if ((this.ActionPaths[i].ActionResult == ActionPath.ActionResults.NeedsRetry)
                                || (this.ActionPaths[i].ActionResult == ActionPath.ActionResults.NeedsOpenRetry)
                                || this.ActionPaths[i].IsSourcePath)
                            {
                                ap.ActionResult = ActionPath.ActionResults.Busy;
                                ap.ResultEx = null;
                            }
                        }
                        else
                        {
                            // Without ForRetry, KeepActionResults copies the original path's
                            // result and otherwise resets it to NoAction. ResultEx is cleared in
                            // both cases.
                            if (KeepActionResults)
                            {
                                ap.ActionResult = this.ActionPaths[i].ActionResult;
                                ap.ResultEx = null;
                            }
                            else
                            {
                                ap.ActionResult = ActionPath.ActionResults.NoAction;
                                ap.ResultEx = null;
                            }
                        }

                        if ((KeepStats == false))
                        {
                            ap.BytesDeleted = 0L;
                            ap.CopyStats = null;
                        }

                        if ((KeepActionResults == false))
                        {
                            ap.NewFileName = "";
                        }

                        // Starts from the original's value and is only ORed here, so it can become
                        // true when an FTP path ends up Busy but is never cleared. Example:
                        // original false, and path 0 is FTP and set to Busy by ForRetry: the copy
                        // gets true.
                        Copy.HasFtpActionPath = Copy.HasFtpActionPath 
                                || (ap.IsFTP && ap.ActionResult == ActionPath.ActionResults.Busy);
                    }
                }
            }

            return Copy;
        }   // Clone

        /// <summary>
        /// Gives Destination its own copies of Buffer, DeltaRequest, FileBuffers, FileUtility,
        /// FindData, PathRequest, ServerInfo, VolumeInfo and exData, and sets Destination.RequestId
        /// to this RequestId. Called after Clone, it overwrites the new RequestId that Clone
        /// created. Members that are null here are left as they are on Destination, not cleared.
        /// </summary>
        public void CloneReferences(FileTaskRequest Destination)
        {
            Destination.RequestId = this.RequestId;

            if (this.Buffer != null)
            {
                Destination.Buffer = this.Buffer.Clone();
                this.Buffer.CloneReferences(Destination.Buffer);
            }

            if (this.DeltaRequest != null)
            {
                Destination.DeltaRequest = this.DeltaRequest.Clone();
            }

            if (this.FileBuffers != null)
            {
                Destination.FileBuffers = new List<FileBuffer>(FileBuffers.Count);

                foreach (FileBuffer buf in this.FileBuffers)
                {
                    FileBuffer Copy = buf.Clone();
                    buf.CloneReferences(Copy);
                    Destination.FileBuffers.Add(Copy);
                }
            }

            if (this.FileUtility != null)
            {
                Destination.FileUtility = this.FileUtility.Clone();
            }

            if (this.FindData != null)
            {
                Destination.FindData = this.FindData.Clone();
            }

            if (this.PathRequest != null)
            {
                Destination.PathRequest = this.PathRequest.Clone();
            }

            if (this.ServerInfo != null)
            {
                Destination.ServerInfo = this.ServerInfo.Clone();
            }

            if (this.VolumeInfo != null)
            {
                Destination.VolumeInfo = this.VolumeInfo.Clone();
            }

            if (this.exData != null)
            {
                Destination.exData = this.exData.Clone();
            }
        }   // CloneReferences

        /// <summary>
        /// Joins a root, Subfolder and a file name with no separators added, so the parts must
        /// already carry their own slashes. Example: root "C:\Data\", Subfolder "Sub\" and
        /// PrimaryFileName "a.txt" give "C:\Data\Sub\a.txt". PathIndex is not range-checked: an
        /// index outside ActionPaths throws IndexOutOfRangeException, and only a null entry is
        /// reported as invalid.
        /// </summary>
        public string FullPath(int PathIndex, bool ForPath=false)
        {
            string RootPath = "[Unknown Root Idx " + PathIndex.ToString() + "]";

            bool InvalidIdx = true;

            if (this.ActionPaths[PathIndex] != null)
            {
                RootPath = this.ActionPaths[PathIndex].RootPath;
                InvalidIdx = false;
            }

            // return it even if empty, so caller can see that it is
            if (ForPath || string.IsNullOrEmpty(RootPath))
            {
                // When the path's root is used this way, the path's own FileName is used with it,
                // not PrimaryFileName.
                if (!InvalidIdx)
                {
                    return RootPath + this.Subfolder + this.ActionPaths[PathIndex].FileName;
                }
                else
                {
                    return RootPath + this.Subfolder + "[PathIndex Invalid]";
                }
            }
            else
            {
                // Reached when ForPath is false and the root is non-empty, which includes the
                // placeholder for a null entry. Example: if entry 3 is null, the result is
                // "[Unknown Root Idx 3]" + Subfolder + PrimaryFileName.
                return RootPath + this.Subfolder + this.PrimaryFileName;
            }
        }   // FullPath

        /// <summary>
        /// Copies local members from SourceFileTask: times, retry limits, journal, rule and trigger
        /// details, WhenCreated and the NodeInUseConflicts list reference. QueuePriority,
        /// InstanceId, ex, JobState, ServiceItem, SourceId and FileTaskRequestNode are left
        /// untouched. SourceFileTask must not be null.
        /// </summary>
        public void MergeUnSerializedMembers(FileTaskRequest SourceFileTask)
        {
            this.EventTime = SourceFileTask.EventTime;
            this.JrnlItemNumber = SourceFileTask.JrnlItemNumber;
            this.FileRetriesAllowed = SourceFileTask.FileRetriesAllowed;
            this.FileRetryDelay = SourceFileTask.FileRetryDelay;
            this.OpenRetriesAllowed = SourceFileTask.OpenRetriesAllowed;
            this.JrnlStartTime = SourceFileTask.JrnlStartTime;
            this.TaskStartTime = SourceFileTask.TaskStartTime;
            this.TaskFinishTime = SourceFileTask.TaskFinishTime;
            this.IdxRel = SourceFileTask.IdxRel;
            this.NodeItemId = SourceFileTask.NodeItemId;
            this.RuleNum = SourceFileTask.RuleNum;
            this.ChangeEvent = SourceFileTask.ChangeEvent;
            this.MonReason = SourceFileTask.MonReason;
            this.TriggerPathIdx = SourceFileTask.TriggerPathIdx;
            this.QID = SourceFileTask.QID;
            this.FromQueuedScan = SourceFileTask.FromQueuedScan;
            this.m_WhenCreated = SourceFileTask.WhenCreated;
            this.NodeInUseConflicts = SourceFileTask.NodeInUseConflicts;

            // Filled only when this instance has no row yet, so an existing row is kept.
            if (this.FileActionsRow == null)
                this.FileActionsRow = SourceFileTask.FileActionsRow;
        }   // MergeUnserializedMembers

        /// <summary>
        /// Builds a new key on every read from the current priority, process time and InstanceId.
        /// Reading WhenToProcess stamps an unset time first, so the key holds the same time the
        /// request keeps afterwards.
        /// </summary>
        public RequestKey RequestKeyValue
        {
            get
            {
                return new RequestKey()
                {
                    QueuePriority = this.QueuePriority,
                    WhenToProcess = WhenToProcess, 
                    InstanceId = this.InstanceId
                };
            }
        }


        /// <summary>
        /// Also built fresh on every read, so later changes to priority, time, RequestOrder or
        /// JobId do not update a key that was already stored.
        /// </summary>
        public BlockSequenceKey BlockSequenceKeyValue
        {
            get
            {
                return new BlockSequenceKey()
                {
                    QueuePriority = QueuePriority,
                    WhenToProcess = this.WhenToProcess,
                    RequestOrder = this.RequestOrder,
                    JobId = this.JobId
                };
            }
        }

        // LinkedList Node pointing back to the transmission "order element" of this request to enable sequential transmissions
        public LinkedListNode<FileTaskRequest> FileTaskRequestNode { get; set; }

    }   // FileTaskRequest
}   // JalmeDor
