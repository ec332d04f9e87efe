/*
 * Writes a usage record as three or four lines: machine, date and byte totals; then item counts;
 * then scan, retry and journal counts with flags. A fourth line for compares and state scans
 * appears only when their sum is positive.
 */
using System;
using System.Text;
using System.Transactions;

using LandaRia;
using SPIStdEnumLib;
using MFTDbHubLib;

namespace MFTDbHubLib {
  /// <summary>
  /// ServerUsage database record.
  /// </summary>
  public partial class ServerUsage : IIdentifier<(DateTime, string)> {

    public override string ToString() {
      StringBuilder outVal = new StringBuilder(2048);
      outVal.AppendFormat("ServerUsage MachineName={0}", this.MachineName);
      // Only the date part is shown, so any time of day in UsageDate is dropped from the output.
      outVal.AppendFormat(", UsageDate={0:yyyy-MM-dd}", this.UsageDate);
      outVal.AppendFormat(", SourceBytes={0:n0}", this.SourceBytes);
      outVal.AppendFormat(", DestinitionBytes={0:n0}", this.DestinitionBytes);
      outVal.AppendFormat(", BytesTransmitted={0:n0}", this.BytesTransmitted);
      outVal.Append(Environment.NewLine);
      outVal.AppendFormat("    ItemsAdded={0:n0}", this.ItemsAdded);
      outVal.AppendFormat(", ItemsReplaced={0:n0}", this.ItemsReplaced);
      outVal.AppendFormat(", ItemsDeleted={0:n0}", this.ItemsDeleted);
      outVal.AppendFormat(", ItemsAltered={0:n0}", this.ItemsAltered);
      outVal.AppendFormat(", ItemsScanned={0:n0}", this.ItemsScanned);
      outVal.Append(Environment.NewLine);
      outVal.AppendFormat("    NumFolderScans={0:n0}", this.NumFolderScans);
      outVal.AppendFormat(", NumRetries={0:n0}", this.NumRetries);
      outVal.AppendFormat(", JournalItemsRead={0:n0}", this.JournalItemsRead);
      // Flags print in lowercase hex, so 255 prints as 0xff.
      outVal.AppendFormat(", Flags=0x{0:x}", this.Flags);
      // checked makes the sum throw OverflowException instead of wrapping past long.MaxValue. With
      // both counters at 0, the fourth line is left out.
      if (checked(this.Compares + this.StateScans) > 0) {
        outVal.Append(Environment.NewLine);
        outVal.AppendFormat("    Compares={0:n0}", this.Compares);
        outVal.AppendFormat(", StateScans={0:n0}", this.StateScans);
      }
      return outVal.ToString();
    } //ToString

  } //class ServerUsage

} //MFTDbHubLib
