using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Job status helpers, storage type numbers and file masks shared with the enumerations.
  /// </summary>
  public static partial class SPIEnums
  {
    /// <summary>File name masks of temporary files.</summary>
    public static readonly string[] TemporaryFileMasks = { "~*.*", "*.tmp", "*.temp", "~$*" };

    /// <summary>True while a job runs (starting, being held or waiting with a warning).</summary>
    public static bool JobObjectStatusIsBusy(JobObjectStatus Status)
    {
      return Status == JobObjectStatus.Starting || Status == JobObjectStatus.Holding || Status == JobObjectStatus.Waitwarning;
    }

    /// <summary>True when a job in this status may be started: not busy, not disabled and runnable.</summary>
    public static bool JobObjectCanStart(JobObjectStatus Status)
    {
      switch (Status)
      {
        case JobObjectStatus.Undefined:
        case JobObjectStatus.Disabled:
        case JobObjectStatus.UnrunnableNoRootpath:
        case JobObjectStatus.UnrunnableOptionsError:
        case JobObjectStatus.UnrunnableTimingError:
          return false;
      }
      return !JobObjectStatusIsBusy(Status);
    }

    /// <summary>Returns the icon resource name for an object type in a status, and its description.</summary>
    public static string StatusIconInfo(SyncObjectTypes ObjectType, JobObjectStatus Status, bool Licensed, bool IsSQLProtect, bool IsEndpoint, ref string Description)
    {
      Description = Status.ToString();
      return (IsEndpoint ? "Endpoint" : "") + (IsSQLProtect ? "SQL" : "") + ObjectType.ToString() + (Licensed ? "" : "Unlicensed") + Status.ToString() + "Icon";
    }

    /// <summary>Returns the icon resource name for an object type in a status, and its description (out form).</summary>
    public static string StatusIconInfo(SyncObjectTypes ObjectType, JobObjectStatus Status, bool Licensed, bool IsSQLProtect, bool IsEndpoint, out string Description, bool OutForm = true)
    {
      Description = null;
      return StatusIconInfo(ObjectType, Status, Licensed, IsSQLProtect, IsEndpoint, ref Description);
    }

    /// <summary>Returns the icon resource name for an object type in a status under a licence status, and its description.</summary>
    public static string StatusIconInfo(SyncObjectTypes ObjectType, JobObjectStatus Status, LicenseStatuses LicenseStatus, bool UsesLocking, bool IsSQLProtect, bool IsEndpoint, ref string Description)
    {
      return StatusIconInfo(ObjectType, Status, LicenseStatus == LicenseStatuses.Licensed, IsSQLProtect, IsEndpoint, ref Description);
    }

    /// <summary>Storage type numbers of an action path (ActionPath.StorageType is an int), as in MFTEnums.StorageTypes.</summary>
    public static class StorageTypes
    {
      public const int UnknownStorageType = -1;
      public const int FileSystem = 0;
      public const int FTP = 1;
      public const int Azure = 2;
      public const int Google = 3;
      public const int FileCatalyst = 4;
      public const int AWS_S3 = 6;
      public const int S3 = 6;
      public const int MCSP = 8;
    }
  }
}
