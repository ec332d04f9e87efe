/*
 * Holds the timing and counters of one job execution for one rule set, and renders them as a
 * five-line text summary. Its identity is the pair of ExecId and RuleSetId, reached only through
 * the explicit IIdentifier implementation, which reads and writes those two properties directly.
 */
namespace MFTDbHistoryLib;

using SPIStdEnumLib;

using System;
using System.Text;

public class JobStatistic : IIdentifier<(long ExecId, Guid RuleSetId)> {
    public long ExecId { get; set; }

    /// <summary>
    /// GroupId is not part of the identity, so two records differing only in GroupId have the same
    /// Id.
    /// </summary>
    public Guid GroupId { get; set; }

    public Guid RuleSetId { get; set; }

    public DateTime JobStart { get; set; }

    public DateTime JobEnd { get; set; }

    public long ItemsAdded { get; set; }

    public long ItemsReplaced { get; set; }

    public long ItemsDeleted { get; set; }

    public long ItemsAltered { get; set; }

    public long DataBytesCopied { get; set; }

    public long LogicalBytesCopied { get; set; }

    public long DeltaLocalBytes { get; set; }

    public long BytesTransmitted { get; set; }

    public long ItemsScanned { get; set; }

    public long FileStateCompares { get; set; }

    public long FoldersScanned { get; set; }

    public int NumErrors { get; set; }

    public int NumExceptions { get; set; }

    /// <summary>
    /// Kept as a raw int, and ToString casts it to MFTEnums.JobStatistics_Flags so it prints by
    /// enum name where one matches.
    /// </summary>
    public int Flags { get; set; }

 #region IIdentifier

    (long ExecId, Guid RuleSetId) IIdentifier<(long ExecId, Guid RuleSetId)>.Id

    {
      get => (ExecId, RuleSetId);
      // Tuple deconstruction, so assigning Id overwrites both ExecId and RuleSetId.
      set => (ExecId, RuleSetId) = value;
    }

    #endregion IIdentifier

    // ---------------------------------------- ToString

    public override string ToString() {
      // 2048 is only the initial capacity; the builder grows if the text is longer.
      var sb = new StringBuilder(2048);
      // The n0 format uses the current culture's group separator and no decimals, so 1234567
      // prints as "1,234,567" under en-US.
      sb.AppendFormat("JobStatistic ExecId={0:n0}",  ExecId);
      sb.AppendFormat(", GroupId={0}",               GroupId);
      sb.AppendFormat(", RuleSetId={0}",             RuleSetId);
      sb.Append(Environment.NewLine);

      sb.Append("    ");
      // HH is a 24-hour clock, and no time zone or DateTimeKind is printed.
      sb.AppendFormat("JobStart={0:yyyy-MM-dd HH:mm:ss}", JobStart);
      sb.AppendFormat(", JobEnd={0:yyyy-MM-dd HH:mm:ss}", JobEnd);
      sb.AppendFormat(", Flags={0}",                     (MFTEnums.JobStatistics_Flags) Flags);
      sb.Append(Environment.NewLine);

      sb.Append("    ");
      sb.AppendFormat("ItemsAdded={0:n0}",    ItemsAdded);
      sb.AppendFormat(", ItemsReplaced={0:n0}", ItemsReplaced);
      sb.AppendFormat(", ItemsDeleted={0:n0}",  ItemsDeleted);
      sb.AppendFormat(", ItemsAltered={0:n0}",  ItemsAltered);
      sb.Append(Environment.NewLine);

      sb.Append("    ");
      sb.AppendFormat("ItemsScanned={0:n0}",    ItemsScanned);
      sb.AppendFormat(", FoldersScanned={0:n0}", FoldersScanned);
      sb.AppendFormat(", FileStateCompares={0:n0}", FileStateCompares);
      sb.AppendFormat(", NumErrors={0:n0}",     NumErrors);
      sb.AppendFormat(", NumExceptions={0:n0}", NumExceptions);
      sb.Append(Environment.NewLine);

      sb.Append("    ");
      sb.AppendFormat("BytesTransmitted={0:n0}", BytesTransmitted);
      sb.AppendFormat(", LogicalBytesCopied={0:n0}", LogicalBytesCopied);
      sb.AppendFormat(", DataBytesCopied={0:n0}", DataBytesCopied);
      // The last line gets no trailing newline, unlike the four before it.
      sb.AppendFormat(", DeltaLocalBytes={0:n0}", DeltaLocalBytes);

      return sb.ToString();
    }
}
