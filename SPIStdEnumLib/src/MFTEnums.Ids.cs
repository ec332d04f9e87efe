using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Fixed ids of the rows every hub database holds, archive file type suffixes and enum texts.
  /// </summary>
  public static partial class MFTEnums
  {
    /// <summary>Interval set that is always on.</summary>
    public static readonly Guid AlwaysOnIntervalId = new Guid("00000000-0000-0000-0000-000000000001");
    /// <summary>Schedule of jobs that start only by hand.</summary>
    public static readonly Guid ManualStartScheduleId = new Guid("00000000-0000-0000-0000-000000000002");

    public static readonly Guid ServerFolderId_Servers = new Guid("00000000-0000-0000-0001-000000000001");
    public static readonly Guid ServerFolderId_Workstations = new Guid("00000000-0000-0000-0001-000000000002");
    public static readonly Guid ServerFolderId_Hubs = new Guid("00000000-0000-0000-0001-000000000003");
    public static readonly Guid ServerFolderId_StorageAccounts = new Guid("00000000-0000-0000-0001-000000000004");
    public static readonly Guid ServerFolderId_AmazonAccounts = new Guid("00000000-0000-0000-0001-000000000005");
    public static readonly Guid ServerFolderId_AzureAccounts = new Guid("00000000-0000-0000-0001-000000000006");
    public static readonly Guid ServerFolderId_GoogleAccounts = new Guid("00000000-0000-0000-0001-000000000007");
    public static readonly Guid ServerFolderId_FTPServers = new Guid("00000000-0000-0000-0001-000000000008");
    public static readonly Guid ServerFolderId_FileCatalystServers = new Guid("00000000-0000-0000-0001-000000000009");

    // Type suffixes of archive file names (name~NNNN<suffix>.~~A).
    public const string ArchFT_File = "F";
    public const string ArchFT_Attr = "A";
    public const string ArchFT_Delete = "X";
    public const string ArchFT_DirAdd = "D";
    public const string ArchFT_DirDel = "R";
    public const string ArchFT_AttrCr = "AC";
    public const string ArchFT_DirAddCr = "DC";
    public const string ArchFT_FileCr = "FC";

    /// <summary>Returns the name of an alert filter type.</summary>
    public static string AlertFilter_FilterTypeName(AlertFilter_FilterTypes FilterType)
    {
      return FilterType.ToString();
    }

    /// <summary>Right that allows administering an object's security.</summary>
    public static class PermBits
    {
      public const SPIEnums.PermissionGrantedFlags Administer = SPIEnums.PermissionGrantedFlags.WriteACL;
    }

    /// <summary>Right that allows changing whether an object inherits security.</summary>
    public static class UserPermissionFlags
    {
      public const SPIEnums.PermissionGrantedFlags AllowSecurityInherit = SPIEnums.PermissionGrantedFlags.WriteACL;
    }

    /// <summary>Right that allows editing an object's security.</summary>
    public static class SecurityPermissionTypes
    {
      public const SPIEnums.PermissionGrantedFlags Edit = SPIEnums.PermissionGrantedFlags.WriteACL;
    }

    /// <summary>Tree node types passed as the int node type of the security calls.</summary>
    public static class DesktopTreeNodeType
    {
      public const int DT_NONE = 0;
    }
  }
}
