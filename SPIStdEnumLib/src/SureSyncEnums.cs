using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Enumerations of the older synchronisation product, still read from its databases.
  /// </summary>
  public static partial class SureSyncEnums
  {
    /// <summary>Flag bits of ArchiveRuleFlags.</summary>
    [Flags]
    public enum ArchiveRuleFlags
    {
      NormalDeletion = 0x1
    }

    /// <summary>Flag bits of ArchiveRuleIntervalFlags.</summary>
    [Flags]
    public enum ArchiveRuleIntervalFlags
    {
      IntervalIncludesActiveRecords = 0x1,
      IntervalIncludesAllRecords = 0x2,
      IntervalIncludesInactiveRecords = 0x4,
      IntervalIncludesMods = 0x8
    }

    /// <summary>Flag bits of DirLinkFlags.</summary>
    [Flags]
    public enum DirLinkFlags
    {
      BATCH_SCHEDULE_ONLY = 0x1,
      INTERNAL_FOLDER_ONLY = 0x2
    }

    /// <summary>Values of FtpAccessMethods.</summary>
    public enum FtpAccessMethods
    {
      FTP_ACCESS_DIRECT = 0,
      FTP_ACCESS_OPEN_HOST = 1,
      FTP_ACCESS_PRECONFIG = 2,
      FTP_ACCESS_PROXY = 3
    }

    /// <summary>Flag bits of ProductFlags.</summary>
    [Flags]
    public enum ProductFlags
    {
    }

    /// <summary>Flag bits of QueuedScan_Flags.</summary>
    [Flags]
    public enum QueuedScan_Flags
    {
    }

    /// <summary>Flag bits of RelationFlags.</summary>
    [Flags]
    public enum RelationFlags
    {
      DeletePending = 0x1,
      ProcessJobDeletion = 0x2
    }

    /// <summary>Values of RootActions.</summary>
    public enum RootActions
    {
      DestCreated = 0
    }

    /// <summary>Flag bits of RootPathFlags.</summary>
    [Flags]
    public enum RootPathFlags
    {
      ProcessJobDeletion = 0x1,
      ProcessRootDeletion = 0x2
    }

    /// <summary>Values of RuleMethods.</summary>
    public enum RuleMethods
    {
      Backup = 0,
      Compare = 1,
      CreateDuplicateRule = 2,
      DeleteFiles = 3,
      GetBackup = 4,
      GetRefreshOnly = 5,
      GetUpdate = 6,
      LookFor = 7,
      Mirror = 8,
      MirrorDelete = 9,
      MirrorStorageOnce = 10,
      Move = 11,
      OpenPGP_ONLY = 12,
      PutStorage = 13,
      PutUpdate = 14,
      Synchronize = 15,
      SynchronizeDate = 16
    }

    /// <summary>Flag bits of RulesFlags.</summary>
    [Flags]
    public enum RulesFlags
    {
    }

    /// <summary>Flag bits of RulesFlags2.</summary>
    [Flags]
    public enum RulesFlags2
    {
    }

    /// <summary>Values of ScanReasons.</summary>
    public enum ScanReasons
    {
    }

    /// <summary>Values of ScheduleTypes.</summary>
    public enum ScheduleTypes
    {
      CopyNow = 0,
      Monitor = 1,
      Schedule = 2,
      jobflow = 3,
      manual = 4,
      scheduler = 5
    }

    /// <summary>Flag bits of SchedulesFlags.</summary>
    [Flags]
    public enum SchedulesFlags
    {
      AlwaysEmail = 0x1,
      ApplySecuritySettingsAbove = 0x2,
      DeleteOnCompletion = 0x4,
      DeletedJob = 0x8,
      EmailOnFailure = 0x10,
      EmailOnSuccess = 0x20,
      EmailOnWarning = 0x40,
      IsRemoteFinishScript = 0x80,
      IsRemoteStartScript = 0x100,
      NO_DAILY_STATS_RESET = 0x200,
      RUN_SCRIPT_REMOTE = 0x400,
      SYSTEM_RESERVED = 0x800,
      ScheduleInActive = 0x1000,
      ScheduleOnHold = 0x2000,
      SparseFlag = 0x4000,
      UseReplicationMode = 0x8000,
      UseSharedOptions = 0x10000,
      UsesFilterBackups = 0x20000,
      Debug = 0x40000,
      LogActivity = 0x80000,
      LogFilteredItems = 0x100000,
      LogMissing = 0x200000,
      LogReadonlyItems = 0x400000,
      LogSummary = 0x800000,
      SaveReadonlyForward = 0x1000000,
      ShortLog = 0x2000000
    }

    /// <summary>Values of SchedulesRepeatValues.</summary>
    public enum SchedulesRepeatValues
    {
    }

    /// <summary>Values of SourceDestAction.</summary>
    public enum SourceDestAction
    {
      EndUser = 0
    }

    /// <summary>Values of SyncActions.</summary>
    public enum SyncActions
    {
    }
  }
}
