using System;
using System.Linq;
using System.Text;

using LandaRia;

namespace SyncSQLDBLib
{
  /// <summary>
  /// One monitoring window for a schedule, limited by weekday, time of day, minimum priority and
  /// minimum file size.
  /// </summary>
  public class MonitorInterval
  {
    /// <summary>Gets or sets unique interval identifier</summary>
    public int IntervalId { get; set; }

    /// <summary>Gets or sets unique schedule identifier</summary>
    public int ScheduleId { get; set; }

    /// <summary>Gets or sets weekdays included in the filter</summary>
    public string Weekdays { get; set; }

    /// <summary>Gets or sets time of day to start of interval, in seconds</summary>
    public double StartTime { get; set; }

    /// <summary>Gets start time value as a string</summary>
    public string StartTimeText
    {
      // The seconds are added to a base date and only the time part is shown, using the culture's
      // long time pattern. A value of 86400 or more rolls into the next day, so for 90000 only the
      // time of day after the rollover is shown.
      get { return String.Format( "{0:T}", SPIBase.DBDateZero.AddSeconds( StartTime ) ); }
    }

    /// <summary>Gets or sets time of day to end of interval, in seconds</summary>
    public double EndTime { get; set; }

    /// <summary>Gets end time value as a string</summary>
    public string EndtimeText
    {
      // Uses the same conversion as StartTimeText, so both ends of the interval are shown in the
      // same form.
      get { return String.Format( "{0:T}", SPIBase.DBDateZero.AddSeconds( EndTime ) ); }
    }

    /// <summary>Gets or sets minimum priority to monitor during interval</summary>
    public int PriorityId { get; set; }

    /// <summary>Gets or sets minimum file size to include in the monitor results</summary>
    public long FilterFileSize { get; set; }

    /// <summary>Gets or sets monitor flags</summary>
    public int Flags { get; set; }

    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }

    /// <summary>
    /// Both navigation properties have the Schedule type and are loaded lazily by Entity Framework
    /// when first read.
    /// </summary>
    public virtual Schedule Schedule { get; set; }

    public virtual Schedule Schedule1 { get; set; }

    /// <summary>Print logical class contents</summary>
    /// <returns>Details as a string</returns>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder( 2048 );
      sb.AppendFormat( "MonitorInterval ScheduleId={0:n0}", ScheduleId );
      sb.AppendFormat( ", IntervalId={0:n0}", IntervalId );
      sb.AppendFormat( ", Weekdays={0}", Weekdays );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "StartTimeText={0}", StartTimeText );
      sb.AppendFormat( ", EndtimeText={0}", EndtimeText );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      // The raw seconds are printed here as well as the text form, which shows values that the
      // time-of-day text wraps.
      sb.AppendFormat( "StartTime={0:n0}", StartTime );
      sb.AppendFormat( ", EndTime={0:n0}", EndTime );
      sb.AppendFormat( ", PriorityId={0:n0}", PriorityId );
      sb.AppendFormat( ", Flags={0}", Flags );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "FilterFileSize={0:n0}", FilterFileSize );
      sb.AppendFormat( ", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate );
      sb.AppendFormat( ", AlterUser={0}", AlterUser );

      return sb.ToString();
    }
  }
}
