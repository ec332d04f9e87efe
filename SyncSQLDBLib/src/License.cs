using System;

namespace SyncSQLDBLib
{
  /// <summary>
  /// Class to manage the software license, if required
  /// </summary>
  public class License
  {
    /// <summary>Gets or sets license serial number</summary>
    public string Serial { get; set; }

    /// <summary>Gets or sets license encrypted certificate</summary>
    public string License1 { get; set; }

    /// <summary>Gets or sets license flags</summary>
    public int Flags { get; set; }

    /// <summary>
    /// Audit fields recording when and by whom the licence row was last changed.
    /// </summary>
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

  }
}
