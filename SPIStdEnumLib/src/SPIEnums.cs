/*
 * Declares enumerations shared across products, with no code beyond the declarations; the helpers
 * JobObjectStatusIsBusy, JobObjectCanStart and StatusIconInfo read JobObjectStatus,
 * SyncObjectTypes and LicenseStatuses. Several enums carry Windows constants for CreateFile,
 * NETRESOURCE and change journal reasons, so their numbers are those of the Windows headers. Many
 * values have several names, and ToString of such a value may return any of them. This matters
 * where StatusIconInfo builds resource names from ToString. LogDetailLevels is backed by long
 * because its bits run past 32.
 */
using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Enumerations shared by every SPI product.
  /// </summary>
  public static partial class SPIEnums
  {
    /// <summary>Win32 access rights of CreateFile.</summary>
    [Flags]
    public enum AccessFlags : int
    {
      /// <summary>
      /// The values are the Windows access rights FILE_READ_ATTRIBUTES, FILE_WRITE_ATTRIBUTES,
      /// GENERIC_WRITE and GENERIC_READ, with a second spelling for each generic right.
      /// </summary>
      READ_ATTRIBUTES = 0x80,
      FILE_WRITE_ATTRIBUTES = 0x100,
      GENERIC_WRITE = 0x40000000,
      GenericWrite = 0x40000000,
      /// <summary>
      /// 0x80000000 is above int.MaxValue, so unchecked stores it as int.MinValue. GenericRead |
      /// GenericWrite is then 0xC0000000, the negative int -1073741824.
      /// </summary>
      GENERIC_READ = unchecked((int)0x80000000),
      GenericRead = unchecked((int)0x80000000)
    }

    /// <summary>Values of ArchInternalTypes.</summary>
    public enum ArchInternalTypes
    {
      /// <summary>
      /// Values 0 to 12, one kind each; the enum is not [Flags].
      /// </summary>
      Arch_FileTransfer = 0,
      Arch_MediaAttributes = 1,
      Arch_MediaAttributesCreate = 2,
      Arch_MediaDelete = 3,
      Arch_MediaDirAdd = 4,
      Arch_MediaDirAddCreate = 5,
      Arch_MediaDirDel = 6,
      Arch_MediaFileCreate = 7,
      MetaData = 8,
      RAXOL = 9,
      Record = 10,
      ZIP = 11,
      ZIP64 = 12
    }

    /// <summary>Win32 file flags of CreateFile.</summary>
    [Flags]
    public enum AttributeFlags : uint
    {
      /// <summary>
      /// This is FILE_FLAG_BACKUP_SEMANTICS, the same bit as FileFlags.BackupSemantics, which
      /// CreateFile needs to open a handle to a directory.
      /// </summary>
      BACKUP_SEMANTICS = 0x02000000
    }

    /// <summary>Values of AzureStorageAcctTypes.</summary>
    public enum AzureStorageAcctTypes
    {
      Storage = 0
    }

    /// <summary>Win32 creation dispositions of CreateFile.</summary>
    public enum CreationFlags : uint
    {
      /// <summary>
      /// Not [Flags]: these are the CreateFile dispositions CREATE_ALWAYS, OPEN_EXISTING and
      /// OPEN_ALWAYS, and one of them is passed at a time. CreateAlways | OpenAlways would be 6,
      /// which is no disposition.
      /// </summary>
      CreateAlways = 2,
      OPEN_EXISTING = 3,
      OpenAlways = 4
    }

    /// <summary>Flag bits of DesktopFolderFlagsKeys.</summary>
    [Flags]
    public enum DesktopFolderFlagsKeys
    {
      IsRoot = 0x1,
      Scheduled = 0x2
    }

    /// <summary>Values of DriveTypes.</summary>
    public enum DriveTypes
    {
    }

    /// <summary>Win32 file flags and attributes of CreateFile.</summary>
    [Flags]
    public enum FileFlags : uint
    {
      /// <summary>
      /// ReadOnly is FILE_ATTRIBUTE_READONLY and BackupSemantics is FILE_FLAG_BACKUP_SEMANTICS, so
      /// attributes and flags combine into one value as CreateFile takes them.
      /// </summary>
      ReadOnly = 0x1,
      BackupSemantics = 0x02000000
    }

    /// <summary>Flag bits of HandlerDetailLevel.</summary>
    [Flags]
    public enum HandlerDetailLevel
    {
      ldTraceHandlerModerate = 0x1
    }

    /// <summary>Flag bits of IODetailLevel.</summary>
    [Flags]
    public enum IODetailLevel
    {
      ldIOModerate = 0x1
    }

    /// <summary>Status of a job object, as shown by its icon; the icon names (Green, Grey, Clock, Hand, Idle, Off, Paused) share the values of the states they show.</summary>
    public enum JobObjectStatus
    {
      /// <summary>
      /// Undefined and JOBSTATUS_UNKNOWN share 0, the default, and JobObjectCanStart returns false
      /// for it.
      /// </summary>
      JOBSTATUS_UNKNOWN = 0,
      Undefined = 0,
      NotRun = 1,
      Waiting = 2,
      /// <summary>
      /// Scheduled and its icon name Clock share 3. JobObjectCanStart returns true for it because
      /// it is neither excluded nor busy.
      /// </summary>
      Clock = 3,
      Scheduled = 3,
      /// <summary>
      /// Starting (4) and Holding (5) are two of the three states JobObjectStatusIsBusy counts as
      /// busy, so JobObjectCanStart returns false for them.
      /// </summary>
      Starting = 4,
      Holding = 5,
      ActionsAreBlocked = 6,
      /// <summary>
      /// Paused and ActionsAreBlocked (6) are not busy, so JobObjectCanStart returns true for them.
      /// </summary>
      Paused = 6,
      /// <summary>
      /// Four names share 7. StatusIconInfo builds the icon name from Status.ToString(), and which
      /// of the four .NET returns is not specified, so adding or removing a name for 7 can change
      /// the resource name looked up.
      /// </summary>
      Enabled = 7,
      Green = 7,
      Idle = 7,
      JOBSTATUS_ENABLED = 7,
      /// <summary>
      /// Four names share 8. JobObjectCanStart returns false for all of them because they are one
      /// value.
      /// </summary>
      Disabled = 8,
      Grey = 8,
      JOBSTATUS_DISABLED = 8,
      Off = 8,
      /// <summary>
      /// Hand and Held share 9, which neither helper lists, so JobObjectCanStart returns true for a
      /// held job.
      /// </summary>
      Hand = 9,
      Held = 9,
      Ready = 10,
      /// <summary>
      /// Waitwarning (11) is the third busy state, while ErrorWaiting (12) is not busy and can
      /// start.
      /// </summary>
      Waitwarning = 11,
      ErrorWaiting = 12,
      Stopped = 13,
      /// <summary>
      /// The three Unrunnable states, 14 to 16, are excluded by JobObjectCanStart.
      /// </summary>
      UnrunnableNoRootpath = 14,
      UnrunnableOptionsError = 15,
      UnrunnableTimingError = 16,
      General = 17
    }

    /// <summary>Values of LicenseStatuses.</summary>
    public enum LicenseStatuses
    {
      /// <summary>
      /// Licensed is 0 and the default. The StatusIconInfo overload that takes a LicenseStatuses
      /// treats every value other than Licensed as unlicensed and adds Unlicensed to the icon name.
      /// </summary>
      Licensed = 0,
      Unlicensed = 1
    }

    /// <summary>Values of LicensedProductTypes.</summary>
    public enum LicensedProductTypes
    {
      Undefined = 0
    }

    /// <summary>Trace detail bits of the log and of trace requests; the bits callers cast to int or uint are the low ones.</summary>
    [Flags]
    public enum LogDetailLevels : long
    {
      /// <summary>
      /// Backed by long because the bits go up to 0x10000000000, which is bit 40.
      /// </summary>
      NoDetail = 0,
      None = 0,
      DebugFlow = 0x1,
      DumpHeaders = 0x2,
      TraceThrottle = 0x4,
      ldlDetailModerate = 0x8,
      ldlArchiveAllLogs = 0x10,
      ldlStampArchiveFilename = 0x20,
      Basic = 0x40,
      BlockTransferIndividual = 0x80,
      ChangeFilesUsingReplicaHandle = 0x100,
      Essential = 0x200,
      FilesDetailed = 0x400,
      HubService = 0x800,
      IO = 0x1000,
      IOHelper = 0x2000,
      IOService = 0x4000,
      Job = 0x8000,
      Journal = 0x10000,
      JournalDriver = 0x20000,
      JournalHelper = 0x40000,
      JournalService = 0x80000,
      LogDBCmds = 0x100000,
      LogHubSvr = 0x200000,
      LogJrnlCntrlSvr = 0x400000,
      LogMemBeg = 0x800000,
      LogS3Ops = 0x1000000,
      LogStatusSvr = 0x2000000,
      LogTraceJsonAll = 0x4000000,
      LogTraceJsonIO = 0x8000000,
      Memory = 0x10000000,
      MemoryStats = 0x20000000,
      MemoryUsage = 0x40000000,
      /// <summary>
      /// Metadata is bit 31: cast to uint it stays 0x80000000, and cast to int it becomes negative.
      /// </summary>
      Metadata = 0x80000000L,
      /// <summary>
      /// From here up the bits lie above 32, so an unchecked cast to int or uint drops them;
      /// (int)(Memory | MetadataIdx) is 0x10000000.
      /// </summary>
      MetadataIdx = 0x100000000L,
      MetadataUpdateV6 = 0x200000000L,
      Serializing = 0x400000000L,
      ServiceStart = 0x800000000L,
      StatusService = 0x1000000000L,
      TraceDriver = 0x2000000000L,
      TraceLock = 0x4000000000L,
      TraceMemory = 0x8000000000L,
      ldlInfoModerate = 0x10000000000L
    }

    /// <summary>Flag bits of MFTTreeNode.</summary>
    [Flags]
    public enum MFTTreeNode
    {
      MFTNodePermissions = 0x1,
      MFTNodeType = 0x2
    }

    /// <summary>Values of MonitorChangeEvents.</summary>
    public enum MonitorChangeEvents
    {
    }

    /// <summary>Rights on an object: granted bits, denied bits (granted bit shifted by 16) and mask bits; stored in Security.Permissions (int). Aliases share the bit of the right they name.</summary>
    [Flags]
    public enum PermissionGrantedFlags : int
    {
      /// <summary>
      /// Three names share 0, meaning no rights. HasFlag(None) is true for any value, so test for
      /// no rights with == 0.
      /// </summary>
      NONE = 0,
      None = 0,
      NotSet = 0,
      /// <summary>
      /// Granted rights take bits 0x1 to 0x400, with several names per bit; CanView, Read and
      /// ReadOnly, for example, are all 0x1.
      /// </summary>
      CanView = 0x1,
      PermissionRead = 0x1,
      Read = 0x1,
      ReadGranted = 0x1,
      ReadOnly = 0x1,
      CanChange = 0x2,
      PermissionWrite = 0x2,
      Write = 0x2,
      Execute = 0x4,
      PermissionExecute = 0x4,
      Run = 0x4,
      /// <summary>
      /// A combination: Read (0x1) | Execute (0x4) is 0x5, so HasFlag(ReadAndExecuteGranted) needs
      /// both bits.
      /// </summary>
      ReadAndExecuteGranted = 0x5,
      Edit = 0x8,
      Modify = 0x8,
      ModifyGranted = 0x8,
      Update = 0x8,
      Move = 0x10,
      GrantedSecurityWrite = 0x20,
      WriteACL = 0x20,
      GrantedTakeOwner = 0x40,
      WriteOwner = 0x40,
      CanReadJobStatus = 0x80,
      ViewStatus = 0x80,
      ViewStatusGranted = 0x80,
      ProcessAlerts = 0x100,
      ProcessAlertsGranted = 0x100,
      AllowRestores = 0x200,
      AllowRestoresGranted = 0x200,
      ImportExport = 0x400,
      /// <summary>
      /// 0x472 is CanChange | Move | GrantedSecurityWrite | GrantedTakeOwner | ImportExport, that
      /// is 0x2 + 0x10 + 0x20 + 0x40 + 0x400.
      /// </summary>
      NextGen_All = 0x472,
      /// <summary>
      /// 0x7FF sets all eleven granted bits from 0x1 to 0x400, so HasFlag(FullControl) is true only
      /// when every one of them is present.
      /// </summary>
      FullControl = 0x7FF,
      FullControlGranted = 0x7FF,
      DeleteOwn = 0x800,
      CanStartSchedule = 0x1000,
      StopJobGranted = 0x2000,
      /// <summary>
      /// 0x3FFF adds DeleteOwn (0x800), CanStartSchedule (0x1000) and StopJobGranted (0x2000) to
      /// FullControl.
      /// </summary>
      MFTFullAccess = 0x3FFF,
      ApplyToSelected = 0x4000,
      ChangeSelectedSelf = 0x8000,
      /// <summary>
      /// Denied rights take bits 0x10000 to 0x400000. For Read and Execute, the denied bit is the
      /// granted bit moved 16 places left: 0x1 becomes 0x10000 and 0x4 becomes 0x40000.
      /// </summary>
      DeniedRead = 0x10000,
      ReadDenied = 0x10000,
      DeniedEdit = 0x20000,
      DeniedModify = 0x20000,
      ModifyDenied = 0x20000,
      DeniedExecute = 0x40000,
      DeniedRun = 0x40000,
      /// <summary>
      /// 0x50000 is ReadAndExecuteGranted (0x5) moved 16 places left, that is ReadDenied |
      /// DeniedExecute.
      /// </summary>
      ReadAndExecuteDenied = 0x50000,
      DeniedProcessAlerts = 0x80000,
      ProcessAlertsDenied = 0x80000,
      DeniedViewStatus = 0x100000,
      ViewStatusDenied = 0x100000,
      AllowRestoresDenied = 0x200000,
      DeniedAllowRestores = 0x200000,
      StopJobDenied = 0x400000,
      /// <summary>
      /// 0x7F0000 is the union of the seven denied bits from 0x10000 to 0x400000.
      /// </summary>
      FullControlDenied = 0x7F0000,
      /// <summary>
      /// Deleted (0x800000) lies between the denied bits and the mask bits and is in neither
      /// FullControlDenied nor any mask.
      /// </summary>
      Deleted = 0x800000,
      /// <summary>
      /// Mask bits run from 0x1000000 to 0x80000000, above every granted and denied bit, so no
      /// composite above includes them.
      /// </summary>
      MaskAll = 0x1000000,
      MaskNextGen_All = 0x2000000,
      MaskCreateTransfer = 0x4000000,
      MaskSchedule = 0x8000000,
      MaskCreateNextGen = 0x10000000,
      MaskRunNextGen = 0x20000000,
      MaskSendReceive = 0x40000000,
      /// <summary>
      /// Bit 31 only fits an int through unchecked, so MaskImportExport is int.MinValue and any
      /// Permissions value holding it is negative.
      /// </summary>
      MaskImportExport = unchecked((int)0x80000000)
    }

    /// <summary>Flag bits of ProductUseStates.</summary>
    [Flags]
    public enum ProductUseStates
    {
      OverRunAll = 0x1
    }

    /// <summary>Values of PropertyPageTypes.</summary>
    public enum PropertyPageTypes
    {
      /// <summary>
      /// DesktopFolderGroup is 0 and thus the default page type.
      /// </summary>
      DesktopFolderGroup = 0,
      Job = 1,
      JobGroupSchedule = 2,
      RootPathSettings = 3,
      RuleSet = 4,
      RuleSetIntelligence = 5,
      RuleSetProperties = 6,
      RuleSetSchedule = 7,
      StorageAccount = 8
    }

    /// <summary>NETRESOURCE display types.</summary>
    public enum ResourceDisplayType
    {
      /// <summary>
      /// This value, 1 in ResourceUsage and Type, and 2 in Scope are the Windows NETRESOURCE
      /// constants of the same names.
      /// </summary>
      RESOURCEDISPLAYTYPE_SHARE = 3
    }

    /// <summary>NETRESOURCE usage bits.</summary>
    [Flags]
    public enum ResourceUsage
    {
      RESOURCEUSAGE_CONNECTABLE = 1
    }

    /// <summary>Flag bits of RootPathFlags.</summary>
    [Flags]
    public enum RootPathFlags
    {
      /// <summary>
      /// Here 0x1 is MarkedForDELETE, while MFTEnums.RootPathFlags uses it for BackupChanged, so a
      /// cast between the two same-named enums changes the meaning.
      /// </summary>
      MarkedForDELETE = 0x1
    }

    /// <summary>Flag bits of RootPathFlagsKeys.</summary>
    [Flags]
    public enum RootPathFlagsKeys
    {
      CachingPath = 0x1,
      DeletedOnFileSystem = 0x2,
      HubActionsNeeded = 0x4,
      IsArchivePath = 0x8,
      IsDeterminedCaching = 0x10
    }

    /// <summary>Methods of MFT rules (Rules.Method).</summary>
    public enum RuleMethods
    {
      /// <summary>
      /// Starts at 1, so default(RuleMethods), which is 0, has no name and ToString prints 0.
      /// MFTEnums.RuleMethods numbers its methods differently.
      /// </summary>
      GRANT_COPY = 1,
      METHOD_BACKUP = 2,
      METHOD_COPY = 3,
      METHOD_ENCRYPT_PGP = 4,
      METHOD_MOVE = 5
    }

    /// <summary>Flag bits of RuleSetFlags2Keys.</summary>
    [Flags]
    public enum RuleSetFlags2Keys
    {
      TraceFileIo = 0x1,
      TraceHubActions = 0x2,
      TraceHubScanning = 0x4,
      TraceJournal = 0x8,
      TraceOPTION_DISCOVER = 0x10,
      TraceOPTION_HISTORY = 0x20,
      TraceOPTION_KILL = 0x40,
      TraceOPTION_MULTIWAY = 0x80,
      TraceWrap = 0x100
    }

    /// <summary>Bits of RuleSets.Flags.</summary>
    [Flags]
    public enum RuleSetFlagsKeys
    {
      AllowDeltaDrivenLan = 0x1,
      AllowStoreAndForward = 0x2,
      CompressTransmissions = 0x4,
      CopyEvenIfStreams = 0x8,
      DisableFolderTruncate = 0x10,
      InheritSecurity = 0x20,
      /// <summary>
      /// 64, written in decimal, is the bit 0x40 and fits the run from 0x1 to 0x8000.
      /// </summary>
      IsPartiallyDisabled = 64,
      IsRestore = 0x80,
      KeepFoldersAtFirstLevel = 0x100,
      OmitHiddenSystemFiles = 0x200,
      OmitTemporaryFiles = 0x400,
      RestoreRulesAdded = 0x800,
      ScheduleIsHeld = 0x1000,
      Scheduled = 0x2000,
      UseFileLock = 0x4000,
      UseJournaling = 0x8000
    }

    /// <summary>NETRESOURCE scopes.</summary>
    public enum Scope
    {
      RESOURCE_GLOBALNET = 2
    }

    /// <summary>Win32 share modes of CreateFile.</summary>
    [Flags]
    public enum ShareFlags : uint
    {
      /// <summary>
      /// FILE_SHARE_NONE and ShareNone (0) ask for exclusive access, and read and write sharing
      /// combine to 0x3.
      /// </summary>
      FILE_SHARE_NONE = 0,
      ShareNone = 0,
      FILE_SHARE_READ = 0x1,
      FileShareRead = 0x1,
      FILE_SHARE_WRITE = 0x2
    }

    /// <summary>Values of SslMode.</summary>
    public enum SslMode
    {
      None = 0
    }

    /// <summary>Values of SyncObjectTypes.</summary>
    public enum SyncObjectTypes
    {
      /// <summary>
      /// StatusIconInfo appends ObjectType.ToString(), and each value here has one name. Job with
      /// Starting, unlicensed and as an endpoint therefore yields
      /// EndpointJobUnlicensedStartingIcon, and renaming a member renames the resource asked for.
      /// </summary>
      AlertSchedule = 0,
      Backup = 1,
      Database = 2,
      DesktopFolderGroup = 3,
      Folder = 4,
      Job = 5,
      JobGroup = 6,
      JobRootPath = 7,
      Mailbox = 8,
      MajorJobGroup = 9,
      MajorJobGroupJob = 10,
      RTScheduler = 11,
      Restore = 12,
      RootPath = 13,
      RuleSetFolder = 14,
      Schedule = 15,
      Scheduled = 16
    }

    /// <summary>Values of ThrottleDetailLevel.</summary>
    public enum ThrottleDetailLevel
    {
      ldThrottleTightLoops = 0
    }

    /// <summary>Values of TlsCipherSuite.</summary>
    public enum TlsCipherSuite
    {
    }

    /// <summary>Values of TlsVersion.</summary>
    public enum TlsVersion
    {
    }

    /// <summary>Flag bits of TokenPrivileges.</summary>
    [Flags]
    public enum TokenPrivileges
    {
      None = 0,
      /// <summary>
      /// One bit per privilege name, from 0x1 to 0x400000 in the order listed, with SeNoPrivilege
      /// at 0x800000.
      /// </summary>
      SE_ASSIGNPRIMARYTOKEN_PRIVILEGE = 0x1,
      SE_AUDIT_PRIVILEGE = 0x2,
      SE_BACKUP_PRIVILEGE = 0x4,
      SE_CHANGE_NOTIFY_PRIVILEGE = 0x8,
      SE_CREATE_PAGEFILE_PRIVILEGE = 0x10,
      SE_CREATE_PERMANENT_PRIVILEGE = 0x20,
      SE_CREATE_TOKEN_PRIVILEGE = 0x40,
      SE_DEBUG_PRIVILEGE = 0x80,
      SE_INCREASE_QUOTA_PRIVILEGE = 0x100,
      SE_INC_BASE_PRIORITY_PRIVILEGE = 0x200,
      SE_LOAD_DRIVER_PRIVILEGE = 0x400,
      SE_LOCK_MEMORY_PRIVILEGE = 0x800,
      SE_MACHINE_ACCOUNT_PRIVILEGE = 0x1000,
      SE_PROF_SINGLE_PROCESS_PRIVILEGE = 0x2000,
      SE_REMOTE_SHUTDOWN_PRIVILEGE = 0x4000,
      SE_RESTORE_PRIVILEGE = 0x8000,
      SE_SECURITY_PRIVILEGE = 0x10000,
      SE_SHUTDOWN_PRIVILEGE = 0x20000,
      SE_SYSTEMTIME_PRIVILEGE = 0x40000,
      SE_SYSTEM_ENVIRONMENT_PRIVILEGE = 0x80000,
      SE_SYSTEM_PROFILE_PRIVILEGE = 0x100000,
      SE_TAKE_OWNERSHIP_PRIVILEGE = 0x200000,
      SE_UNSOLICITED_INPUT_PRIVILEGE = 0x400000,
      SeNoPrivilege = 0x800000
    }

    /// <summary>NETRESOURCE resource types.</summary>
    public enum Type
    {
      /// <summary>
      /// Because this enum is named Type, it hides System.Type inside SPIEnums, so code there that
      /// needs System.Type has to qualify it.
      /// </summary>
      RESOURCETYPE_DISK = 1
    }

    /// <summary>Change journal reason bits (winioctl.h USN_REASON_*). Monitor events carry them
    /// over WCF, where a value the enum does not define cannot be serialized.</summary>
    [Flags]
    public enum USN_ReasonCodes
    {
      /// <summary>
      /// The values are the winioctl.h USN_REASON bits. 0x8, 0x80 and 0x1000000 to 0x40000000 have
      /// no member, so a reason value carrying them falls under the serialization limit the summary
      /// describes.
      /// </summary>
      USN_REASON_DATA_OVERWRITE = 0x1,
      USN_REASON_DATA_EXTEND = 0x2,
      USN_REASON_DATA_TRUNCATION = 0x4,
      USN_REASON_NAMED_DATA_OVERWRITE = 0x10,
      USN_REASON_NAMED_DATA_EXTEND = 0x20,
      USN_REASON_NAMED_DATA_TRUNCATION = 0x40,
      USN_REASON_FILE_CREATE = 0x100,
      USN_REASON_FILE_DELETE = 0x200,
      USN_REASON_EA_CHANGE = 0x400,
      USN_REASON_SECURITY_CHANGE = 0x800,
      USN_REASON_RENAME_OLD_NAME = 0x1000,
      USN_REASON_RENAME_NEW_NAME = 0x2000,
      USN_REASON_INDEXABLE_CHANGE = 0x4000,
      USN_REASON_BASIC_INFO_CHANGE = 0x8000,
      USN_REASON_HARD_LINK_CHANGE = 0x10000,
      USN_REASON_COMPRESSION_CHANGE = 0x20000,
      USN_REASON_ENCRYPTION_CHANGE = 0x40000,
      USN_REASON_OBJECT_ID_CHANGE = 0x80000,
      USN_REASON_REPARSE_POINT_CHANGE = 0x100000,
      USN_REASON_STREAM_CHANGE = 0x200000,
      USN_REASON_TRANSACTED_CHANGE = 0x400000,
      USN_REASON_INTEGRITY_CHANGE = 0x800000,
      /// <summary>
      /// USN_REASON_CLOSE is bit 31 and needs unchecked to fit an int, so any reason value with the
      /// close bit set is negative.
      /// </summary>
      USN_REASON_CLOSE = unchecked((int)0x80000000)
    }

    /// <summary>Flag bits of VolumeFlags.</summary>
    [Flags]
    public enum VolumeFlags
    {
      /// <summary>
      /// Hidden is 0x1, the bit MFTEnums.VolumeFlags uses for Excluded.
      /// </summary>
      Hidden = 0x1
    }
  }
}
