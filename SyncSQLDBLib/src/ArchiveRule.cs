/*
 * An archive retention rule: how long archived versions are kept, how many recent versions stay,
 * and a set of ArchiveRuleInterval rows that reference it by ArchiveRuleId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyncSQLDBLib
{
  public class ArchiveRule
  {
    public ArchiveRule()
    {
      ArchiveRuleIntervals = new HashSet<ArchiveRuleInterval>();
    }
    public System.Guid ArchiveRuleId { get; set; }
    public string ArchiveRuleName { get; set; }
    /// <summary>
    /// Seconds as a double; ToString shows it through TimeSpan.FromSeconds, so 86400 prints as
    /// 1.00:00:00.
    /// </summary>
    public double ArchiveRetention { get; set; }
    public int RecentVersions { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    public virtual ICollection<ArchiveRuleInterval> ArchiveRuleIntervals { get; set; }
    /// <summary>
    /// Two navigation references of the rule's own type, beside the interval set.
    /// </summary>
    public virtual ArchiveRule ArchiveRules1 { get; set; }
    public virtual ArchiveRule ArchiveRule1 { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("ArchiveRule ArchiveRuleId={0}, ArchiveRuleName={1}", ArchiveRuleId, ArchiveRuleName);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("ArchiveRetention={0}", TimeSpan.FromSeconds(ArchiveRetention));
      sbReturn.AppendFormat(", RecentVersions={0:n0}", RecentVersions);
      // Unlike most ToString methods here, Flags is printed as a raw integer, not an enum name.
      sbReturn.AppendFormat(", Flags={0}", Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
