using System;

namespace SPIStdEnumLib
{
  /// <summary>
  /// Schedule status values stored as text in the older product's databases.
  /// </summary>
  public static partial class SureSyncEnums
  {
    public const string ScheduleStatus_Hold = "H";
    public const string ScheduleStatus_Done = "D";
  }
}
