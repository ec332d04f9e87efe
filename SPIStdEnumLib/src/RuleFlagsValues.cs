using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Flag bits of the older synchronisation product's RelationRules.Flags, read when its rules are
  /// converted (MFTEnums.FlagsValues holds the MFT rule's own bits).
  /// </summary>
  [Flags]
  public enum FlagsValues
  {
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

  /// <summary>
  /// Flag bits of the older synchronisation product's RelationRules.Flags2 (from database version 55).
  /// </summary>
  [Flags]
  public enum Flags2Values
  {
    AttributesBackupStyle = 0x1,
    ExpandEnvVars = 0x2,
    IncludeFolders = 0x4,
    PrefixLongNames = 0x8,
    SingleLine = 0x10,
    TreatAs8x3 = 0x20,
    UseDefaults = 0x40,
    Win32LongNames = 0x80
  }
}
