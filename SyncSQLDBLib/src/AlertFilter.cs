/*
 * One filter row belonging to an AlertDefn, narrowing its alerts by schedule, relation and a typed
 * filter value. ToString prints it over three lines, with enum names for the type and flags.
 */
using System;
using System.Linq;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class AlertFilter
  {
    public System.Guid AlertFilterId { get; set; }
    public System.Guid AlertDefnId { get; set; }
    public int ScheduleId { get; set; }
    public int RelationId { get; set; }
    /// <summary>
    /// Holds an MFTEnums.AlertFilter_FilterTypes code, the same set that Alert.AlertType uses.
    /// </summary>
    public short FilterType { get; set; }
    /// <summary>
    /// Printed with n0, so a value such as 1200 shows group separators, as 1,200 in en-US.
    /// </summary>
    public short FilterValue { get; set; }
    public int Flags { get; set; }
    public System.DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    /// <summary>
    /// Navigation to the owning definition, matched by AlertDefnId.
    /// </summary>
    public virtual AlertDefn AlertDefn { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("AlertFilter AlertFilterId={0}, AlertDefnId={1}", AlertFilterId, AlertDefnId);
      sbReturn.AppendFormat(", ScheduleId={0:n0}", ScheduleId);
      sbReturn.AppendFormat(", RelationId={0:n0}", RelationId);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("FilterType={0}", (MFTEnums.AlertFilter_FilterTypes)FilterType);
      sbReturn.AppendFormat(", FilterValue={0:n0}", FilterValue);
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.AlertFilter_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
      sbReturn.AppendFormat(", AlterUser={0}", AlterUser);
      return sbReturn.ToString();
    }
  }
}
