using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Storage type numbers of a path (ActionPath.StorageType is an int), as in MFTEnums.StorageTypes.
  /// </summary>
  public static class PathStorageTypes
  {
    public const int AzureBlobStorage = 2;
    public const int AmazonS3 = 6;
  }
}
