/*
 * Groups the managed file transfer product's enumerations as nested types of one static partial
 * class, with no code beyond the declarations. Enums marked [Flags] give each member its own bit,
 * so one stored int can hold several members at once. The other enums hold one value each. Several
 * enums give one number many spellings: parsing any of them yields the same value, but ToString of
 * that value may return any one of its names. FlagsValues, Flags2Values, RootPathFlags,
 * VolumeFlags and RuleMethods also exist as enums in SPIEnums or the top-level namespace, and a
 * cast between two same-named enums keeps the number, not always the meaning.
 */
using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Enumerations of the managed file transfer product.
  /// </summary>
  public static partial class MFTEnums
  {
    /// <summary>Values of ActiveTasks.</summary>
    public enum ActiveTasks
    {
      /// <summary>
      /// DoFolderList is 0, the value that default(ActiveTasks) and any unset field of this type
      /// hold.
      /// </summary>
      DoFolderList = 0
    }

    /// <summary>Values of AgentConfig_EncryptionType.</summary>
    public enum AgentConfig_EncryptionType
    {
      /// <summary>
      /// No is 0, so a newly created or unset field reads as No.
      /// </summary>
      No = 0
    }

    /// <summary>Flag bits of AgentConfig_Flags.</summary>
    [Flags]
    public enum AgentConfig_Flags
    {
      /// <summary>
      /// None and NotSet share 0. HasFlag(None) returns true for every value because it tests no
      /// bits, so test for no flags with == 0.
      /// </summary>
      None = 0,
      NotSet = 0,
      /// <summary>
      /// The bits run without a gap from 0x1 to 0x2000000, 26 in all, so the next free bit is
      /// 0x4000000; for example IsLocalAgent | AcceptsConnections is 0x804.
      /// </summary>
      AC_Flag_LocalHub = 0x1,
      AC_SERVERS_FROM_XML = 0x2,
      AcceptsConnections = 0x4,
      AgentNotUsedInFilesTab = 0x8,
      Announced = 0x10,
      ByDnsName = 0x20,
      Config = 0x40,
      Default = 0x80,
      FTPService = 0x100,
      ForceDiskCounterRefresh = 0x200,
      IsEncryptionDefault = 0x400,
      IsLocalAgent = 0x800,
      IsRemoteServer = 0x1000,
      MFTFileInfo = 0x2000,
      NoCallbackserver = 0x4000,
      NoJrnlConnect = 0x8000,
      UserChanged = 0x10000,
      UsesMFTHubService = 0x20000,
      Version19 = 0x40000,
      WebServiceQueue = 0x80000,
      Workstation = 0x100000,
      afWorkingService = 0x200000,
      AnnounceToDiscovery = 0x400000,
      OmitAsDefaultConnection = 0x800000,
      UseForConfiguration = 0x1000000,
      SecureWCF = 0x2000000
    }

    /// <summary>Flag bits of AgentConnnection_Flags.</summary>
    [Flags]
    public enum AgentConnnection_Flags
    {
    }

    /// <summary>Flag bits of AlertDefn_Flags.</summary>
    [Flags]
    public enum AlertDefn_Flags
    {
      /// <summary>
      /// SuppressEMail and WriteToLog are independent bits; both set gives 0x3.
      /// </summary>
      None = 0,
      SuppressEMail = 0x1,
      WriteToLog = 0x2
    }

    /// <summary>Alert filter types, numbered from 1 without gaps (AlertDefnObj inserts at (int)Type - 1).</summary>
    public enum AlertFilter_FilterTypes
    {
      /// <summary>
      /// With index = value - 1, AgentLastName goes to slot 0 and eAlertOnComplete (5) to slot 4. A
      /// new member must take 23 to keep the numbering without gaps.
      /// </summary>
      AgentLastName = 1,
      JobDefn = 2,
      NumberOfMessages = 3,
      UserAccount = 4,
      eAlertOnComplete = 5,
      eAlertOnConflicts = 6,
      eAlertOnExceptions = 7,
      eAlertOnFailedJobs = 8,
      eAlertOnJobDisabled = 9,
      eAlertOnJobEnabled = 10,
      eAlertOnJobRootChange = 11,
      eAlertOnJobRootDelete = 12,
      eAlertOnLoginErrors = 13,
      eAlertOnMachineErrors = 14,
      eAlertOnOfflinePaths = 15,
      eAlertOnRestoreCompleted = 16,
      eAlertOnRootDisabled = 17,
      eAlertOnRootEnabled = 18,
      eAlertOnScheduleErrors = 19,
      eAlertOnScheduleStart = 20,
      eAlertOnUnlicensed = 21,
      /// <summary>
      /// eAlertOnWarnings (22) is the highest value, so a list indexed this way needs 22 slots.
      /// </summary>
      eAlertOnWarnings = 22
    }

    /// <summary>Flag bits of AlertFilter_Flags.</summary>
    [Flags]
    public enum AlertFilter_Flags
    {
    }

    /// <summary>Values of AlertFilter_States.</summary>
    public enum AlertFilter_States
    {
      /// <summary>
      /// This is not a [Flags] enum: eAlertNo (3) is a state of its own and does not mean Modified
      /// (1) combined with eAlertBlock (2).
      /// </summary>
      fsNone = 0,
      Modified = 1,
      eAlertBlock = 2,
      eAlertNo = 3,
      eAlertYes = 4
    }

    /// <summary>Flag bits of Alert_Flags.</summary>
    [Flags]
    public enum Alert_Flags
    {
    }

    /// <summary>Flag bits of ArchiveRuleInterval_Flags.</summary>
    [Flags]
    public enum ArchiveRuleInterval_Flags
    {
      /// <summary>
      /// No member is 0, so a value with no unit set prints as 0. The unit bits are separate, and
      /// nothing in the enum stops two of them being set together.
      /// </summary>
      ArchiveRuleInterval_Flags_UnitDays = 0x1,
      ArchiveRuleInterval_Flags_UnitMonths = 0x2,
      ArchiveRuleInterval_Flags_UnitWeeks = 0x4,
      ArchiveRuleInterval_Flags_UnitYears = 0x8
    }

    /// <summary>Binding (transport) of a connection; the spellings used by different callers share one value.</summary>
    public enum BindingTypes
    {
      /// <summary>
      /// This is not a [Flags] enum. Embedded is 0 and therefore the binding an unset field reads
      /// as.
      /// </summary>
      Embedded = 0,
      /// <summary>
      /// Seven names share 1, NetTcpBinding further down being the seventh. Enum.Parse of any of
      /// them gives the same value, and ToString of 1 may return any of them.
      /// </summary>
      BindBasicIPCBinding = 1,
      Bind_TCP = 1,
      TCP = 1,
      TCPBinding = 1,
      Tcp = 1,
      Use_Net_Tcp = 1,
      /// <summary>
      /// Five names share 2.
      /// </summary>
      BindBasicNamedPipeBinding = 2,
      Bind_NamedPipe = 2,
      NamedPipe = 2,
      NamedPipes = 2,
      Use_Named_Pipe = 2,
      /// <summary>
      /// HTTP, Http, BindBasicHttpBinding and HttpTcpBinding (listed lower) all share 3, so
      /// HttpTcpBinding compares equal to HTTP, not to TCP.
      /// </summary>
      BindBasicHttpBinding = 3,
      HTTP = 3,
      Http = 3,
      UDP = 4,
      Udp = 4,
      BindBasicGrpcBinding = 5,
      Grpc = 5,
      /// <summary>
      /// Values 6 to 10 have one name each. Bind_NamedPipeAndHTTPS (6) is a value of its own, not a
      /// combination of NamedPipe (2) and HTTP (3).
      /// </summary>
      Bind_NamedPipeAndHTTPS = 6,
      Bind_NamedPipeHttpsHubToClient = 7,
      Host = 8,
      InterProcess = 9,
      /// <summary>
      /// Listed after InterProcess but equal to 1, so the list is not in numeric order; the highest
      /// value in use is UtpListenerAgent (10).
      /// </summary>
      NetTcpBinding = 1,
      HttpTcpBinding = 3,
      UtpListenerAgent = 10
    }

    /// <summary>Flag bits of ChangeLog_Flags.</summary>
    [Flags]
    public enum ChangeLog_Flags
    {
    }

    /// <summary>Flag bits of CompletedActions_Flags.</summary>
    [Flags]
    public enum CompletedActions_Flags
    {
    }

    /// <summary>Flag bits of ConfigFlags.</summary>
    [Flags]
    public enum ConfigFlags
    {
      /// <summary>
      /// DefaultForConfigs and NotUsedAsDefaultForConfigs are separate bits, so the enum itself
      /// allows a value holding both.
      /// </summary>
      Announce = 0x1,
      DefaultForConfigs = 0x2,
      NotUsedAsDefaultForConfigs = 0x4
    }

    /// <summary>Flag bits of DesktopFolderFlags.</summary>
    [Flags]
    public enum DesktopFolderFlags
    {
      FolderIsCategory = 0x1,
      IsEndpoint = 0x2,
      PropagateRightsToSubFolders = 0x4,
      isSaveResetRelations = 0x8
    }

    /// <summary>Flag bits of DesktopFolder_Flags.</summary>
    [Flags]
    public enum DesktopFolder_Flags
    {
      /// <summary>
      /// Bit 0x1 is IsConfiguratorAdmin here, FolderIsCategory in DesktopFolderFlags and Active in
      /// DesktopFolders_Flags, so the three similarly named enums are not interchangeable.
      /// </summary>
      IsConfiguratorAdmin = 0x1,
      Disabled = 0x2,
      DontInheritSecurity = 0x4,
      EndpointGroup = 0x8,
      HoldSchedule = 0x10,
      PromptForDisableComment = 0x20,
      PromptForEnableComment = 0x40,
      UsesSchedule = 0x80
    }

    /// <summary>Flag bits of DesktopFolders_Flags.</summary>
    [Flags]
    public enum DesktopFolders_Flags
    {
      Active = 0x1,
      ExcludeFromSummary = 0x2,
      HasSchedule = 0x4,
      IsSchedule = 0x8,
      JobOnHold = 0x10,
      OneTimeTask = 0x20
    }

    /// <summary>Values of DesktopRootNodeTypes.</summary>
    public enum DesktopRootNodeTypes
    {
      /// <summary>
      /// Eight names share 0, the default. Parsing any of them gives 0, and ToString of 0 may
      /// return any of the eight, so compare values rather than names.
      /// </summary>
      NONE = 0,
      NoDesktopRoot = 0,
      None = 0,
      UnKnown = 0,
      Undefined = 0,
      Unknown = 0,
      eNotSpecified = 0,
      undefined = 0,
      Alerts = 1,
      AllServers = 2,
      ComputersAndStorage = 3,
      Desktop = 4,
      Endpoints = 5,
      /// <summary>
      /// Upper- and mixed-case pairs share a value here and at Jobs (8), Schedules (22) and Servers
      /// (23), so a case-sensitive Enum.Parse accepts either spelling.
      /// </summary>
      INTERVAL_SETS = 6,
      IntervalSets = 6,
      Interval = 7,
      JOBS = 8,
      Jobs = 8,
      JobOrNotSet = 9,
      MFTAlerts = 10,
      NoSpecialNode = 11,
      NormalJobFolder = 12,
      Options = 13,
      Pair = 14,
      ParentSubtree = 15,
      Personal = 16,
      RestoreJobs = 17,
      RestorePath = 18,
      Restores = 19,
      RuleSet = 20,
      RuleSets = 21,
      SCHEDULES = 22,
      Schedules = 22,
      SERVERS = 23,
      Servers = 23,
      /// <summary>
      /// SERVICES (24) has only the upper-case spelling, so a case-sensitive parse of Services
      /// fails.
      /// </summary>
      SERVICES = 24,
      SiteGlobalSchedule = 25,
      SrvrRootSecurity = 26,
      Trigger = 27,
      TriggerActions = 28,
      TriggerEventGroups = 29,
      Triggers = 30,
      WorkingSet = 31,
      /// <summary>
      /// eTrigger (32) is a value distinct from Trigger (27).
      /// </summary>
      eTrigger = 32
    }

    /// <summary>Values of EncryptionTypes.</summary>
    public enum EncryptionTypes
    {
      /// <summary>
      /// Five names share 0, the default, so an unset encryption type reads as none.
      /// </summary>
      ET_None = 0,
      None = 0,
      NotSet = 0,
      NotSpecified = 0,
      Unknown = 0,
      /// <summary>
      /// Values 1 to 17 each name one scheme. The enum is not [Flags], so AES256 (1) and
      /// AES256Signed (2) are alternatives, not parts of 3.
      /// </summary>
      AES256 = 1,
      AES256Signed = 2,
      AES256_Cert_Windows_SaltedCredentialsBasic = 3,
      AES256_Cert_Windows_SaltedWindows = 4,
      Certificate = 5,
      CertificateConstant = 6,
      DefaultLevel = 7,
      DefaultValue = 8,
      Kerberos = 9,
      MutualCertificate = 10,
      NTLM = 11,
      NamedPipesSecure = 12,
      SSL_WellKnown = 13,
      TCP = 14,
      TransportPKI = 15,
      TransportWindows = 16,
      TransportX509Certificate = 17
    }

    /// <summary>Flag bits of EndpointRootPath_Flags.</summary>
    [Flags]
    public enum EndpointRootPath_Flags
    {
      IsArchive = 0x1
    }

    /// <summary>Flag bits of FileIdDefinition_Flags.</summary>
    [Flags]
    public enum FileIdDefinition_Flags
    {
    }

    /// <summary>Flag bits of FileState_Flags.</summary>
    [Flags]
    public enum FileState_Flags
    {
    }

    /// <summary>Flag bits of Flags2Values.</summary>
    [Flags]
    public enum Flags2Values
    {
      /// <summary>
      /// Bit values differ from SPIStdEnumLib.Flags2Values: ExpandEnvVars is 0x4 here but 0x2
      /// there. Casting an older rule's Flags2 to this enum therefore turns its ExpandEnvVars bit
      /// into CopySkipModified; only a per-name mapping keeps the meaning.
      /// </summary>
      AttributesBackupStyle = 0x1,
      CopySkipModified = 0x2,
      ExpandEnvVars = 0x4,
      MoveSkipMissing = 0x8,
      MoveSkipNewer = 0x10,
      NoSlashItems = 0x20,
      PrefixLongNames = 0x40,
      SetWin32 = 0x80,
      SingleLine = 0x100,
      TreatAs8x3 = 0x200,
      UseDefaults = 0x400,
      UseWin32Names = 0x800
    }

    /// <summary>Flag bits of FlagsValues.</summary>
    [Flags]
    public enum FlagsValues
    {
      /// <summary>
      /// Every member has the same bit as in SPIStdEnumLib.FlagsValues, so a cast between the two
      /// keeps each name. The 29 bits run without a gap from 0x1 to 0x10000000.
      /// </summary>
      AttributesKeepMods = 0x1,
      AttributesOnlyModified = 0x2,
      CaseSensitiveCompares = 0x4,
      CommentCell = 0x8,
      DeleteCurrentFileIntoBackup = 0x10,
      DeleteFileIfNotFound = 0x20,
      DeleteKeepFolder = 0x40,
      DeleteOldBackupFiles = 0x80,
      DeleteToRecycleBin = 0x100,
      DeletionOptions = 0x200,
      DeletionRemovesNumberedDateFoldersUp = 0x400,
      ExactDate = 0x800,
      ExactDateKeepMods = 0x1000,
      FindFileFoldersOnly = 0x2000,
      FindFilesOnly = 0x4000,
      FindOnlyFamilyMatches = 0x8000,
      ForceOnIfMissing = 0x10000,
      IgnoreFileTimestampZeroSeconds = 0x20000,
      MirrorDeleteProtect = 0x40000,
      NoSupportForDestFileTimestampPreservation = 0x80000,
      OnlyCopyNewerDate = 0x100000,
      RemoveReadOnly = 0x200000,
      Signatures = 0x400000,
      SkipAlternateDataStreams = 0x800000,
      SkipExternalPermissionChk = 0x1000000,
      SkipFileAttributes = 0x2000000,
      SkipFileTimes = 0x4000000,
      UseSourceDateIfMissing = 0x8000000,
      VerifyFiles = 0x10000000
    }

    /// <summary>Flag bits of HistoryDatabase_Flags.</summary>
    [Flags]
    public enum HistoryDatabase_Flags
    {
    }

    /// <summary>Flag bits of HubControl_Flags.</summary>
    [Flags]
    public enum HubControl_Flags
    {
    }

    /// <summary>Flag bits of IntervalSizeFilter_Flags.</summary>
    [Flags]
    public enum IntervalSizeFilter_Flags
    {
      /// <summary>
      /// The four SFILTER comparison bits, the two filter-on bits and the two size bits are all
      /// separate; for example SetSizeMinimumFilterOn | SFILTER_GREATER_OR_EQUAL_TO_SIZE is 0x22.
      /// Nothing in the enum keeps the comparison bits exclusive.
      /// </summary>
      SFILTER_EQUAL_ZERO = 0x1,
      SFILTER_GREATER_OR_EQUAL_TO_SIZE = 0x2,
      SFILTER_GREATER_THAN_ZERO = 0x4,
      SFILTER_LESS_THAN_SIZE = 0x8,
      SetSizeMaximumFilterOn = 0x10,
      SetSizeMinimumFilterOn = 0x20,
      SizeLong = 0x40,
      SizeShort = 0x80
    }

    /// <summary>Flag bits of JobFlags.</summary>
    [Flags]
    public enum JobFlags
    {
      RunInDesktopFolder = 0x1
    }

    /// <summary>Flag bits of JobRootPathFlags.</summary>
    [Flags]
    public enum JobRootPathFlags
    {
      ResetTransferJob = 0x1
    }

    /// <summary>Flag bits of JobStatistics_Flags.</summary>
    [Flags]
    public enum JobStatistics_Flags
    {
    }

    /// <summary>Values of MFTHubId.</summary>
    public enum MFTHubId
    {
      /// <summary>
      /// MFT_HUBID_UNASSIGNED is 0, so an unset hub id reads as unassigned.
      /// </summary>
      MFT_HUBID_UNASSIGNED = 0
    }

    /// <summary>Flag bits of MFTTriggerEventGroupFlagBits.</summary>
    [Flags]
    public enum MFTTriggerEventGroupFlagBits
    {
      /// <summary>
      /// LogicANDRule_FG and LogicORRule_FG are separate bits, so the enum allows both or neither
      /// to be set.
      /// </summary>
      LogicANDRule_FG = 0x1,
      LogicORRule_FG = 0x2,
      SecurityIsInherited_FG = 0x4
    }

    /// <summary>Bits of Servers.ProductUse and LicensedUse.</summary>
    [Flags]
    public enum ProductFlags
    {
      /// <summary>
      /// Hub and MFTHub share 0x1, so either name tests the same bit; a value of 0x18 means
      /// MFTClient | MFTServer.
      /// </summary>
      Hub = 0x1,
      MFTHub = 0x1,
      HasCommunicationsAgent = 0x2,
      FileClient = 0x4,
      MFTClient = 0x8,
      MFTServer = 0x10,
      MFTEndpoint = 0x20,
      SupportsAgent = 0x40
    }

    /// <summary>Values of ProductUse.</summary>
    public enum ProductUse
    {
      /// <summary>
      /// StandardEditionRegular is 0 and so the default of an unset field.
      /// </summary>
      StandardEditionRegular = 0
    }

    /// <summary>Flag bits of RootGroup_Flags.</summary>
    [Flags]
    public enum RootGroup_Flags
    {
    }

    /// <summary>Flag bits of RootPathFlags.</summary>
    [Flags]
    public enum RootPathFlags
    {
      /// <summary>
      /// The 28 bits run without a gap from 0x1 to 0x8000000. SPIEnums.RootPathFlags uses 0x1 for
      /// MarkedForDELETE instead, so a cast between the two same-named enums changes the meaning.
      /// </summary>
      BackupChanged = 0x1,
      BackupDeleted = 0x2,
      Disabled = 0x4,
      InheritRuleSetSecurity = 0x8,
      ManageVolume = 0x10,
      RestrictAccess = 0x20,
      VerifyCopyforCreatedFiles = 0x40,
      Virtualized = 0x80,
      WarnOnChanged = 0x100,
      WarnOnDelLargeFile = 0x200,
      WarnOnDelOver = 0x400,
      WarnOnDelete = 0x800,
      WarnOnNewer = 0x1000,
      WarnOnOlder = 0x2000,
      WarnOnPermChg = 0x4000,
      WarnOnRenamed = 0x8000,
      /// <summary>
      /// checkOpenFiles (0x10000) and holdFiles (0x40000) carry different bits from the same names
      /// in RuleSetFlags (0x2 and 0x10).
      /// </summary>
      checkOpenFiles = 0x10000,
      filesAreIncluded = 0x20000,
      holdFiles = 0x40000,
      isDataReplicated = 0x80000,
      isEndpointUploadAccess = 0x100000,
      isLastRunOpInSourceScope = 0x200000,
      isLocked = 0x400000,
      isMissing = 0x800000,
      isPassive = 0x1000000,
      noSubDirRecursion = 0x2000000,
      subDirsAreIncluded = 0x4000000,
      useReplica = 0x8000000
    }

    /// <summary>Flag bits of RootPath_Flags.</summary>
    [Flags]
    public enum RootPath_Flags
    {
      /// <summary>
      /// This is a separate bit set from RootPathFlags: Disabled is 0x100000 here but 0x4 there,
      /// and CopyPermissions is 0x10 here but 0x200 in Rule_Flags.
      /// </summary>
      ArchivePath = 0x1,
      ArchiveRoot = 0x2,
      ClientMachineVariableSubstituted = 0x4,
      CopyCreationTime = 0x8,
      CopyPermissions = 0x10,
      CreateRootIfMissing = 0x20,
      DeleteFromDB = 0x40,
      DisableFolderMonitoring = 0x80,
      DontScanDuringStartingJob = 0x100,
      FirstUse = 0x200,
      FtpPathIsAbsolute = 0x400,
      HasErrors = 0x800,
      IgnoreCaseDifferences = 0x1000,
      InheritSecurity = 0x2000,
      IsArchiveRoot = 0x4000,
      IsBackupRoot = 0x8000,
      IsPartiallyDisabled = 0x10000,
      NeedsScan = 0x20000,
      RemoveDuplicateAttributes = 0x40000,
      ScheduleHold = 0x80000,
      Disabled = 0x100000,
      RootConnectionError = 0x200000
    }

    /// <summary>Values of RuleMethods.</summary>
    public enum RuleMethods
    {
      /// <summary>
      /// Numbered from 0, with Compare as the default. SPIEnums.RuleMethods starts at 1 and gives 3
      /// to METHOD_COPY where this enum has Transfer, so a cast between them keeps the number but
      /// not the method.
      /// </summary>
      Compare = 0,
      Delete = 1,
      SynchronizeDate = 2,
      Transfer = 3
    }

    /// <summary>Flag bits of RuleSetFlags.</summary>
    [Flags]
    public enum RuleSetFlags
    {
      /// <summary>
      /// Thirteen bits run from 0x1 to 0x1000, and RuleSet_Flags continues with 0x2000.
      /// </summary>
      UsesDesktopFolder = 0x1,
      checkOpenFiles = 0x2,
      compressFiles = 0x4,
      encryptFiles = 0x8,
      holdFiles = 0x10,
      isBackup = 0x20,
      isEnabled = 0x40,
      isHubUsed = 0x80,
      isProtectDisabled = 0x100,
      onlyRunOnSync = 0x200,
      saveRollRoForward = 0x400,
      skipOnFilterChange = 0x800,
      sourceFileRetention = 0x1000
    }

    /// <summary>Flag bits of RuleSet_Flags.</summary>
    [Flags]
    public enum RuleSet_Flags
    {
      /// <summary>
      /// ExportAsArchive has the same bit, 0x2000, as Rule_Flags.ExportAsArchive.
      /// </summary>
      ExportAsArchive = 0x2000
    }

    /// <summary>Flag bits of RuleSet_Flags2.</summary>
    [Flags]
    public enum RuleSet_Flags2
    {
    }

    /// <summary>Flag bits of Rule_Flags.</summary>
    [Flags]
    public enum Rule_Flags
    {
      /// <summary>
      /// The 24 bits run without a gap from 0x1 to 0x800000; ForceUseVSS (0x40000) and UseVSS
      /// (0x800000) are separate bits.
      /// </summary>
      ArchivingCopied = 0x1,
      ArchivingInherit = 0x2,
      ArchivingSecurity = 0x4,
      ClearSourceArchiveAttribute = 0x8,
      CopyAuditInfo = 0x10,
      CopyLargerFile = 0x20,
      CopyLatest = 0x40,
      CopyOpenFiles = 0x80,
      CopyOwnership = 0x100,
      CopyPermissions = 0x200,
      CopySmallerFile = 0x400,
      DoDeltas = 0x800,
      DoDeltasAuto = 0x1000,
      ExportAsArchive = 0x2000,
      FileShouldExist = 0x4000,
      FolderShouldExist = 0x8000,
      ForceAttrsOnlyIfCopied = 0x10000,
      ForceOpenDestinationFile = 0x20000,
      ForceUseVSS = 0x40000,
      KeepOriginalSecurity = 0x80000,
      NoFolderSecurity = 0x100000,
      RetryBusySource = 0x200000,
      SkipFileSecurity = 0x400000,
      UseVSS = 0x800000
    }

    /// <summary>Flag bits of Rule_Flags2.</summary>
    [Flags]
    public enum Rule_Flags2
    {
      /// <summary>
      /// The low four bits are independent options outside MethodMasksMask; Method_IndexSensitive
      /// (0x8) is one of them, not a method bit.
      /// </summary>
      NoMoveAttempts = 0x1,
      CopyIndexStateAttr = 0x2,
      SkipOldUnixStreams = 0x4,
      Method_IndexSensitive = 0x8,
      /// <summary>
      /// The six method bits, 0x10 to 0x200, are the ones MethodMasksMask selects.
      /// </summary>
      MethodMirror = 0x10,
      MethodMaster = 0x20,
      MethodFMaster = 0x40,
      MethodBMaster = 0x80,
      MethodXMirror = 0x100,
      MethodMWay = 0x200,
      /// <summary>
      /// Equals 0x3F0, and ANDing a flags value with it drops the option bits. For example, 0x23
      /// (NoMoveAttempts | CopyIndexStateAttr | MethodMaster) &amp; 0x3F0 gives 0x20, which is
      /// MethodMaster.
      /// </summary>
      MethodMasksMask = MethodMirror | MethodMaster | MethodFMaster | MethodBMaster | MethodXMirror | MethodMWay
    }

    /// <summary>Values of Rule_Methods.</summary>
    public enum Rule_Methods
    {
      /// <summary>
      /// Values 0 to 6, one method each; DifferingMasterMethod is 0 and thus the default.
      /// </summary>
      DifferingMasterMethod = 0,
      MirrorMethod = 1,
      RecentMasterMethod = 2,
      RestoreConsolidatedMethod = 3,
      RestoreFastestMethod = 4,
      RestoreSortedMethod = 5,
      SynchronizedMethod = 6
    }

    /// <summary>Flag bits of RulesAttribFlags.</summary>
    [Flags]
    public enum RulesAttribFlags
    {
      /// <summary>
      /// Thirteen bits run from 0x1 to 0x1000. Only BackupChanged and BackupDeleted match
      /// RootPathFlags. Each WarnOn bit here is one eighth of the same name's bit there, as with
      /// WarnOnChanged at 0x20 against 0x100, and RestrictAccess is 0x10 against 0x20.
      /// </summary>
      BackupChanged = 0x1,
      BackupDeleted = 0x2,
      DestOnly = 0x4,
      IsSqlServerJob = 0x8,
      RestrictAccess = 0x10,
      WarnOnChanged = 0x20,
      WarnOnDelLargeFile = 0x40,
      WarnOnDelOver = 0x80,
      WarnOnDelete = 0x100,
      WarnOnNewer = 0x200,
      WarnOnOlder = 0x400,
      WarnOnPermChg = 0x800,
      WarnOnRenamed = 0x1000
    }

    /// <summary>Flag bits of Schedule_Flags.</summary>
    [Flags]
    public enum Schedule_Flags
    {
    }

    /// <summary>Values of Schedule_RepeatValues.</summary>
    public enum Schedule_RepeatValues
    {
    }

    /// <summary>Flag bits of SecurityFlags.</summary>
    [Flags]
    public enum SecurityFlags
    {
      /// <summary>
      /// Only None (0) is defined, so every nonzero value prints as a number, and HasFlag(None) is
      /// true for any value.
      /// </summary>
      None = 0
    }

    /// <summary>Flag bits of ServerFlags.</summary>
    [Flags]
    public enum ServerFlags
    {
      HighCostChanges = 0x1,
      MagicFolder = 0x2,
      SourceServer = 0x4
    }

    /// <summary>Flag bits of ServerFolderFlags.</summary>
    [Flags]
    public enum ServerFolderFlags
    {
      CanDelete = 0x1,
      ServersFolder = 0x2
    }

    /// <summary>Values of ServerFolderTypes.</summary>
    public enum ServerFolderTypes
    {
      /// <summary>
      /// Numbered 0 to 9 in alphabetical order of name, so an unset field reads as AmazonAccounts
      /// (0).
      /// </summary>
      AmazonAccounts = 0,
      AzureAccounts = 1,
      FTPServers = 2,
      FileCatalystAccounts = 3,
      GoogleAccounts = 4,
      Hubs = 5,
      Servers = 6,
      StorageAccounts = 7,
      UserDefined = 8,
      Workstations = 9
    }

    /// <summary>Flag bits of ServerFolder_Flags.</summary>
    [Flags]
    public enum ServerFolder_Flags
    {
    }

    /// <summary>Values of ServerFolder_Types.</summary>
    public enum ServerFolder_Types
    {
      /// <summary>
      /// Numbered 0 to 21, with ClientGroup as the default. The numbering differs from
      /// ServerFolderTypes, where Servers is 6 rather than 15.
      /// </summary>
      ClientGroup = 0,
      ClientHub = 1,
      ClientMachine = 2,
      CloudFolder = 3,
      DataDomainVolume = 4,
      GenericFolder = 5,
      HitachiVolume = 6,
      Hub = 7,
      HubInTrash = 8,
      Hubs = 9,
      NetAppVolume = 10,
      Normal = 11,
      PowerStoreVolume = 12,
      SECURESTORAGENODE = 13,
      Server = 14,
      Servers = 15,
      StoragHosts = 16,
      StorageLocations = 17,
      Trash = 18,
      Volume = 19,
      WinVolume = 20,
      Workstations = 21
    }

    /// <summary>Values of ServerUse.</summary>
    public enum ServerUse
    {
      /// <summary>
      /// Agent is 0 and so the default.
      /// </summary>
      Agent = 0
    }

    /// <summary>Bits of Servers.Flags.</summary>
    [Flags]
    public enum Server_Flags
    {
      /// <summary>
      /// Workstation is written in decimal but is the bit 0x2. Bits 0x2000 and 0x8000 have no name,
      /// so a value carrying either prints as a number.
      /// </summary>
      HubCanInitiateConnection = 0x1,
      Workstation = 2,
      InheritSecurity = 0x4,
      IsRoutingServer = 0x8,
      MultipleHubTestConfigListedA = 0x10,
      TraceAllRuleSets = 0x20,
      TraceAllRuleSetsForIO = 0x40,
      TraceAllRuleSetsForJournal = 0x80,
      TraceAllRuleSetsWrap = 0x100,
      UseUDPToCopy = 0x200,
      copyConnectSecure = 0x400,
      enableAgentTasks = 0x800,
      enableShellNotify = 0x1000,
      MFTCompressTransmissions = 0x4000,
      PartialDisable = 0x10000,
      ConnectionBroken = 0x20000,
      IsAgentSoftwareInstalled = 0x40000,
      IsUnc = 0x80000
    }

    /// <summary>Bits of Servers.SV_Flags.</summary>
    [Flags]
    public enum Server_SV_Flags
    {
      Server = 0x1
    }

    /// <summary>Flag bits of Server_ServiceConfigFlags.</summary>
    [Flags]
    public enum Server_ServiceConfigFlags
    {
      /// <summary>
      /// Its one bit, 0x1, is TraceIOService in Server_ServiceConfigsFlags, whose name differs by a
      /// single letter, so the two enums are not interchangeable.
      /// </summary>
      MultipleHubTestConfig = 0x1
    }

    /// <summary>Bits of Servers.ServiceConfigFlags.</summary>
    [Flags]
    public enum Server_ServiceConfigsFlags
    {
      /// <summary>
      /// None and NotSet share 0, and HasFlag with either is true for every value.
      /// </summary>
      None = 0,
      NotSet = 0,
      /// <summary>
      /// Each traced service has a trace bit and, next above it, a wrap bit: IO 0x1/0x2, journal
      /// 0x4/0x8, status 0x10/0x20 and hub 0x4000/0x8000.
      /// </summary>
      TraceIOService = 0x1,
      TraceIOServiceWrap = 0x2,
      TraceJrnlService = 0x4,
      TraceJrnlServiceWrap = 0x8,
      TracetraceStatusService = 0x10,
      TracetraceStatusServiceWrap = 0x20,
      DiscoverOtherServices = 0x40,
      CommUserConnChanged = 0x80,
      MFTHub = 0x100,
      MFTTraceDriver = 0x200,
      RunningAsAgent = 0x400,
      RuntimeEntry = 0x800,
      ShowOnLauncher = 0x1000,
      StatusMonEntry = 0x2000,
      TraceHubService = 0x4000,
      TraceHubServiceWrap = 0x8000,
      TraceTransmissionHeaders = 0x10000,
      /// <summary>
      /// Bits 0x20000 to 0x80000 and 0x400000 to 0x800000 have no name, so a value carrying them
      /// prints as a number.
      /// </summary>
      TraceIOForAllRuleSets = 0x100000,
      TraceJournalForAllRuleSets = 0x200000,
      DirectivesOutbound = 0x1000000,
      OpenHandlesOnLockedReplicaFiles = 0x2000000
    }

    /// <summary>Bits of a service configuration's flags.</summary>
    [Flags]
    public enum ServiceConfigFlags
    {
      /// <summary>
      /// Shares only OpenHandlesOnLockedReplicaFiles (0x2000000) with Server_ServiceConfigsFlags.
      /// The low bits mean other things: 0x1 is TraceDetailMDY10 here and TraceIOService there.
      /// </summary>
      TraceDetailMDY10 = 0x1,
      TraceDetailMT4 = 0x2,
      WrapTrace = 0x4,
      OpenHandlesOnLockedReplicaFiles = 0x2000000
    }

    /// <summary>Flag bits of SmtpProfileFlags.</summary>
    [Flags]
    public enum SmtpProfileFlags
    {
      UseSsl = 0x1
    }

    /// <summary>Flag bits of SmtpProfile_Flags.</summary>
    [Flags]
    public enum SmtpProfile_Flags
    {
    }

    /// <summary>Kind of storage of a server or root path (Servers/RootPaths.StorageType): 0 Windows, 1 FTP, 2 Azure blob, 6 Amazon S3; the spellings used by different callers share one value.</summary>
    public enum StorageTypes
    {
      /// <summary>
      /// Unknown (-1) is not the default. default(StorageTypes) is 0, File, so an unset storage
      /// type reads as the Windows file system.
      /// </summary>
      Unknown = -1,
      UnknownStorageType = -1,
      File = 0,
      FileSystem = 0,
      Local = 0,
      WindowsSystem = 0,
      Windows_FileSystem = 0,
      local = 0,
      /// <summary>
      /// Seven names share 1. FTPS (12) is a separate value, and since the enum is not [Flags] it
      /// is not FTP combined with anything.
      /// </summary>
      FTP = 1,
      FTP_Server = 1,
      Ftp = 1,
      FtpServer = 1,
      ServerFTP = 1,
      VendorFTP = 1,
      ftp = 1,
      /// <summary>
      /// Four names share 2; AzureFiles (5) and AzureContainer (11) are distinct values.
      /// </summary>
      Azure = 2,
      AzureBlob = 2,
      AzureStorage = 2,
      Blob = 2,
      /// <summary>
      /// Three names share 3, the number SPIEnums.StorageTypes.Google also holds.
      /// </summary>
      Google = 3,
      GoogleServices = 3,
      GoogleStorage = 3,
      FileCatalyst = 4,
      AzureFiles = 5,
      /// <summary>
      /// Five names share 6, the value also held by PathStorageTypes.AmazonS3 and by
      /// SPIEnums.StorageTypes.AWS_S3 and S3.
      /// </summary>
      Amazon = 6,
      AmazonS3 = 6,
      AmazonStorage = 6,
      AwsServices = 6,
      S3 = 6,
      /// <summary>
      /// No member has 8 or 10, so casting SPIEnums.StorageTypes.MCSP (8) to this enum gives an
      /// unnamed value that ToString prints as 8.
      /// </summary>
      RemoteAgent = 7,
      NWaySync_Storage = 9,
      AzureContainer = 11,
      FTPS = 12,
      Ftps = 12
    }

    /// <summary>Values of Storage_Types.</summary>
    public enum Storage_Types
    {
      /// <summary>
      /// Standard is 0 and so the default.
      /// </summary>
      Standard = 0
    }

    /// <summary>Flag bits of SyncScheduleSettingFlags.</summary>
    [Flags]
    public enum SyncScheduleSettingFlags
    {
      SchedOptCancelCollectionAtScheduleEnd = 0x1,
      SchedOptDayTerm = 0x2,
      SchedOptScheduleHeld = 0x4,
      SchedOptSecurityInherited = 0x8
    }

    /// <summary>Flag bits of TestConnection_Options.</summary>
    [Flags]
    public enum TestConnection_Options
    {
      /// <summary>
      /// AllConfigs | EveryConnection is 0x3, and None (0) asks for neither.
      /// </summary>
      None = 0,
      AllConfigs = 0x1,
      EveryConnection = 0x2
    }

    /// <summary>Values of Tombstone_DeleteTypes.</summary>
    public enum Tombstone_DeleteTypes
    {
      /// <summary>
      /// No member is 0, so a default value prints as 0 and matches no delete type.
      /// </summary>
      RootGroup = 1
    }

    /// <summary>Flag bits of Tombstone_Flags.</summary>
    [Flags]
    public enum Tombstone_Flags
    {
    }

    /// <summary>Flag bits of TriggerAction_Flags.</summary>
    [Flags]
    public enum TriggerAction_Flags
    {
    }

    /// <summary>Flag bits of TriggerAction_Flags2.</summary>
    [Flags]
    public enum TriggerAction_Flags2
    {
    }

    /// <summary>Flag bits of TriggerEventGroup_Flags.</summary>
    [Flags]
    public enum TriggerEventGroup_Flags
    {
    }

    /// <summary>Flag bits of TriggerEvent_Flags.</summary>
    [Flags]
    public enum TriggerEvent_Flags
    {
    }

    /// <summary>Flag bits of Trigger_Flags.</summary>
    [Flags]
    public enum Trigger_Flags
    {
    }

    /// <summary>Values of User_AccessType.</summary>
    public enum User_AccessType
    {
    }

    /// <summary>Flag bits of VolumeFlags.</summary>
    [Flags]
    public enum VolumeFlags
    {
      /// <summary>
      /// Bit 0x1 is Excluded here, while SPIEnums.VolumeFlags uses it for Hidden.
      /// </summary>
      Excluded = 0x1,
      VolumeDisabled = 0x2
    }

    /// <summary>Flag bits of Volume_Flags.</summary>
    [Flags]
    public enum Volume_Flags
    {
      /// <summary>
      /// Volume_Flags is a third bit set, in which 0x1 is Deleted.
      /// </summary>
      Deleted = 0x1,
      IsArchiveVolume = 0x2
    }
  }
}
