using System;
using SPIStdEnumLib;

namespace MFTUtil
{
    /// <summary>
    /// Bits of a version 9 source database's RelationJobs.Flags that ConvertV9RelationJobs reads.
    /// </summary>
    [Flags]
    internal enum JobDefinitionFlags
    {
        isBackup = 0x1,
        isSyncronizeRenamed = 0x2,
        checkOpenFiles = 0x4,
        holdFiles = 0x8,
        isSourceFileRetention = 0x10,
        isServerSync = 0x20,
        isEncrypted = 0x40,
        isCompressed = 0x80,
        isSQLProtection = 0x100,
        isSQLRestore = 0x200
    }

    /// <summary>
    /// Bits of a version 9 source database's RootPaths.Flags that ConvertV9RootPaths reads.
    /// </summary>
    internal static class BaseCamp
    {
        internal const int RootpathFlagsIncludeSubdirs = 0x1;
        internal const int RootpathFlagsIncludeFiles = 0x2;
        internal const int RootpathFlagsCheckForOpenFiles = 0x4;
        internal const int RootpathFlagsIsMissing = 0x8;
        internal const int RootpathFlagsPassive = 0x10;
        internal const int RootpathFlagsRootFilter = 0x20;
        internal const int RootpathFlagsUseReplica = 0x40;
        internal const int RootpathFlagsHoldFiles = 0x80;
        internal const int RootpathIsDataReplicated = 0x100;
        internal const int RootpathIsBackupDestination = 0x200;
    }

    /// <summary>
    /// The SQL Protection bit of a version 9 source database's RootPaths.Flags (beside the BaseCamp bits).
    /// </summary>
    [Flags]
    internal enum RootpathFlags
    {
        isSqlProtection = 0x400
    }

    /// <summary>
    /// RelationRules.Method of a version 9 source rule: a Compare rule's job is not converted.
    /// </summary>
    internal enum MethodChoices
    {
        never = (int)SureSyncEnums.RuleMethods.Compare
    }

    /// <summary>
    /// Logging bits ConvertV9RelationJobs sets in the MFT job's RuleSets.Flags2 from the source schedule's flags.
    /// </summary>
    [Flags]
    internal enum RuleSetFlags2
    {
        debugLogging = 0x1,
        logReadOnlyLastSeenOnly = 0x2,
        logDetailChanges = 0x4,
        logScanDetailChanges = 0x8,
        logFullFilteredItems = 0x10,
        logScansMinimal = 0x20,
        luaReadOnlyItemActivity = 0x40
    }

    /// <summary>
    /// Option bits of a version 9 source database's RelationRules.Flags and Flags2 that differ from the MFT rule's.
    /// </summary>
    internal static class OldRule
    {
        [Flags]
        internal enum OptionFlags
        {
            ALLOW_SHARE_DELETES = 0x1,
            ARCHIVE_DATED_DEST = 0x2,
            ARCHIVE_DATED_SUB_KILL = 0x4,
            ARCHIVE_OVERWRITE_OLDEST = 0x8,
            COPY_NEWER_SECURITY = 0x10,
            CREATE_EMPTY_FOLDERS = 0x20,
            DELETE_EMPTY_FOLDERS = 0x40,
            DO_SELECTIVE_BACKUP = 0x80,
            DROP_FIRST_BACKUP_LEVEL = 0x100,
            PRESERVE_TIMESTAMPS = 0x200,
            RESTORE_DATE = 0x400,
            RUN_JOB_ON_ALL_CHANGES = 0x800,
            RUN_JOB_ON_CHANGE = 0x1000,
            RUN_JOB_ON_CHANGE_ONLY = 0x2000,
            RUN_JOB_ON_DELETE = 0x4000,
            RUN_JOB_ON_FILE_TYPE = 0x8000,
            RUN_JOB_ON_INSERT = 0x10000,
            RUN_JOB_ON_START = 0x20000,
            RUN_JOB_ON_STOP = 0x40000,
            SCRIPT_HIDDEN = 0x80000,
            SCRIPT_IS_SHELL_EXEC = 0x100000,
            SCRIPT_SKIP_IF_CHANGE = 0x200000,
            SCRIPT_SKIP_IF_NO_CHANGE = 0x400000,
            SHADOW_COPY_ENABLE = 0x800000,
            SKIP_FILES_IF_BACKUP_NEWER = 0x1000000,
            SKIP_HIDDEN_FILES = 0x2000000,
            SKIP_SYSTEM_FILES = 0x4000000,
            USE_INTERVALS = 0x8000000,
            VERIFY_COPY = 0x10000000
        }

        [Flags]
        internal enum OptionFlags2
        {
            USE_LFN_CASING = 0x1
        }
    }
}
