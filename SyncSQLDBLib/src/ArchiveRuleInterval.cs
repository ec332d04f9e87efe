/*
 * One interval of an ArchiveRule, giving where the interval ends and the most versions kept within
 * it. ToString prints it over three lines.
 */
using System;
using System.Linq;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class ArchiveRuleInterval
  {
    public System.Guid ArchiveRuleIntervalId { get; set; }
    public System.Guid ArchiveRuleId { get; set; }
    /// <summary>
    /// Seconds as a double, shown through TimeSpan.FromSeconds, so 3600 prints as 01:00:00 and 5400
    /// as 01:30:00.
    /// </summary>
    public double IntervalEnd { get; set; }
    public int MaxVersions { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    /// <summary>
    /// Navigation to the owning rule, matched by ArchiveRuleId.
    /// </summary>
    public virtual ArchiveRule ArchiveRule { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("ArchiveRuleInterval ArchiveRuleIntervalId={0}, ArchiveRuleId={1}", ArchiveRuleIntervalId, ArchiveRuleId);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("IntervalEnd={0}", TimeSpan.FromSeconds(IntervalEnd));
      sbReturn.AppendFormat(", MaxVersions={0:n0}", MaxVersions);
      // Flags print by MFTEnums.ArchiveRuleInterval_Flags member name.
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.ArchiveRuleInterval_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
