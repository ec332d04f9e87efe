/*
 * Records one alert event: the schedule, relation, roots, folder and file it concerns, its timing,
 * resolution state, error code, severity, category and type. ToString lays these out over six
 * lines, turning the numeric codes into enum names from LandaRia.SPIBase and MFTEnums and showing
 * event and report times in local time.
 */
using System;
using System.Linq;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
  public class Alert
  {
    public int AlertId { get; set; }
    public int ScheduleId { get; set; }
    public int RelationId { get; set; }
    public System.Guid SourceRootId { get; set; }
    public System.Guid DestRootId { get; set; }
    public long FolderId { get; set; }
    public string FileName { get; set; }
    public string DisplayPath { get; set; }
    public System.DateTime EventTime { get; set; }
    public System.DateTime ReportTime { get; set; }
    public bool IsResolved { get; set; }
    public string ResolvedByUser { get; set; }
    public int LastError { get; set; }

    /// <summary>
    /// Kept as a byte and shown by casting to LandaRia.SPIBase.EventSeverity; a value with no
    /// matching member prints as its number.
    /// </summary>
    public byte EventSeverity { get; set; }

    // Identifies the event category. (Archive, Schedule, Relations, etc)
    public short EventCategory { get; set; }
    /// <summary>
    /// Uses the same MFTEnums.AlertFilter_FilterTypes codes as AlertFilter.FilterType, since both
    /// ToString methods cast to that enum.
    /// </summary>
    public short AlertType { get; set; }
    public string Message { get; set; }
    public int Flags { get; set; }

    public override string ToString()
    {
      StringBuilder sbReturn = new StringBuilder(2048);
      sbReturn.AppendFormat("Alert AlertId={0}", AlertId);
      sbReturn.AppendFormat(", ScheduleId={0:n0}", ScheduleId);
      sbReturn.AppendFormat(", RelationId={0:n0}", RelationId);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("SourceRootId={0}", SourceRootId);
      sbReturn.AppendFormat(", DestRootId={0}", DestRootId);
      sbReturn.AppendFormat(", FolderId={0:n0}", FolderId);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("FileName={0}", FileName);
      sbReturn.AppendFormat(", DisplayPath={0}", DisplayPath);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      // Both times go through ToLocalTime, so a value stored as UTC or with Unspecified Kind shows
      // in the machine's time zone.
      sbReturn.AppendFormat("EventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", EventTime.ToLocalTime());
      sbReturn.AppendFormat(", ReportTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", ReportTime.ToLocalTime());
      // The one argument is printed twice, in decimal and in hex: LastError 255 gives "255 0xff",
      // and a negative value prints its two's-complement hex.
      sbReturn.AppendFormat(", LastError={0} 0x{0:x}", LastError);
      sbReturn.AppendFormat(", Flags={0}", (MFTEnums.Alert_Flags)Flags);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("IsResolved={0}", IsResolved);
      sbReturn.AppendFormat(", ResolvedByUser={0}", ResolvedByUser);
      sbReturn.AppendFormat(", EventSeverity={0}", (LandaRia.SPIBase.EventSeverity)EventSeverity);
      sbReturn.AppendFormat(", EventCategory={0}", (LandaRia.SPIBase.EventCategory)EventCategory);
      sbReturn.AppendFormat(", AlertType={0}", (MFTEnums.AlertFilter_FilterTypes)AlertType);
      sbReturn.Append(Environment.NewLine);
      sbReturn.Append("    ");
      sbReturn.AppendFormat("Message={0}", Message);
      return sbReturn.ToString();
    }
  }
}
