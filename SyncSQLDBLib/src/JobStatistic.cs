using System;
using System.Linq;
using System.Text;

using JalmeDor;

namespace SyncSQLDBLib
{
  /// <summary>
  /// One replication result record. Several records can share an ExecId and are told apart by
  /// EventNum; ToString gives a multi-line summary for logs.
  /// </summary>
  public class JobStatistic
  {
    /// <summary>Gets or sets unique replication execution identifier</summary>
    public int ExecId { get; set; }

    /// <summary>Gets or sets record sequence number, for multiple records per execution</summary>
    public int EventNum { get; set; }

    /// <summary>Gets or sets schedule identifier</summary>
    public int ScheduleId { get; set; }

    /// <summary>Gets or sets relation identifier</summary>
    public int RelationId { get; set; }

    /// <summary>Gets or sets root path identifier</summary>
    public Guid RootPathId { get; set; }

    /// <summary>Gets or sets replication start time</summary>
    public DateTime StartTime { get; set; }

    /// <summary>Gets or sets replication completion time</summary>
    public DateTime CompletionTime { get; set; }

    /// <summary>Gets or sets replication duration in seconds</summary>
    public double Duration { get; set; }

    /// <summary>Gets or sets number of file data bytes copied</summary>
    public long BytesCopied { get; set; }

    /// <summary>Gets or sets number of file data bytes deleted</summary>
    public long BytesDeleted { get; set; }

    /// <summary>Gets or sets number of data bytes transmitted</summary>
    public long BytesTransmitted { get; set; }

    /// <summary>Gets or sets number of source file bytes for received files</summary>
    public long SourceBytes { get; set; }

    /// <summary>Gets or sets number of source file bytes (delta local files only)</summary>
    public long SourceBytesForDelta { get; set; }

    /// <summary>Gets or sets number of bytes in local file delta</summary>
    public long LocalDeltaBytes { get; set; }

    /// <summary>Gets or sets delta efficiency percentage (delta file only)</summary>
    public float DeltaEfficiency { get; set; }

    /// <summary>Gets or sets number of folders logically added</summary>
    public int FoldersAdded { get; set; }

    /// <summary>Gets or sets number of folders logically updated</summary>
    public int FoldersAltered { get; set; }

    /// <summary>Gets or sets number of folders logically removed</summary>
    public int FoldersRemoved { get; set; }

    /// <summary>Gets or sets number of folders scanned during replication</summary>
    public int FoldersScanned { get; set; }

    /// <summary>Gets or sets number of files logically added</summary>
    public int FilesAdded { get; set; }

    /// <summary>Gets or sets number of files logically replaced</summary>
    public int FilesReplaced { get; set; }

    /// <summary>Gets or sets number of files logically updated</summary>
    public int FilesAltered { get; set; }

    /// <summary>Gets or sets number of files logically removed</summary>
    public int FilesRemoved { get; set; }

    /// <summary>Gets or sets number of files scanned during replication</summary>
    public int FilesScanned { get; set; }

    /// <summary>Gets or sets number of error events during execution</summary>
    public int NumErrors { get; set; }

    /// <summary>Gets or sets number of exceptions during execution</summary>
    public int NumExceptions { get; set; }

    /// <summary>Gets or sets server name or IP in URL</summary>
    public string Server { get; set; }

    /// <summary>Gets or sets login name included in URL</summary>
    public string UserId { get; set; }

    /// <summary>Gets or sets destination subfolder path</summary>
    public string Subfolder { get; set; }

    /// <summary>Gets or sets destination file name</summary>
    public string FileName { get; set; }

    /// <summary>Gets or sets <see cref="FileTaskRequest.ActionRequests"/> value</summary>
    public int FileAction { get; set; }

    /// <summary>Gets or sets source file record flag</summary>
    public bool IsSource { get; set; }

    /// <summary>Gets or sets flag indicating deltas were used</summary>
    public bool UsedDeltas { get; set; }

    /// <summary>Gets or sets flags that define details of what was done, but not part of a running result summary</summary>
    public int Flags { get; set; }

    /// <summary>Print logical class contents</summary>
    /// <returns>Details as a string</returns>
    public override string ToString()
    {
      // 2048 is only the starting capacity; the builder grows if long paths or names need more
      // room.
      StringBuilder sb = new StringBuilder( 2048 );
      // The n0 format adds the current culture's group separators and no decimals, so 12345 prints
      // as "12,345" under an English culture.
      sb.AppendFormat( "JobStatistic ExecId={0:n0}", ExecId );
      sb.AppendFormat( ", EventNum={0:n0}", EventNum );
      sb.AppendFormat( ", ScheduleId={0:n0}", ScheduleId );
      sb.AppendFormat( ", RelationId={0:n0}", RelationId );
      sb.AppendFormat( ", RootPathId={0}", RootPathId );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      // The stored int is cast back to the enum so the log shows action names. A value with no
      // matching member prints as the plain number.
      sb.AppendFormat( "FileAction={0}", (FileTaskRequest.ActionRequests)FileAction );
      sb.AppendFormat( ", IsSource={0}", IsSource );
      // A null Server, Subfolder or FileName formats as an empty string, so the summary is still
      // produced.
      sb.AppendFormat( ", Server={0}", Server );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "Subfolder={0}", Subfolder );
      sb.AppendFormat( ", FileName={0}", FileName );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      // Times print to the whole second in 24-hour form; fractional seconds are dropped from the
      // log line.
      sb.AppendFormat( "StartTime={0:yyyy-MM-dd HH:mm:ss}", StartTime );
      sb.AppendFormat( ", CompletionTime={0:yyyy-MM-dd HH:mm:ss}", CompletionTime );
      // Seconds are turned into a TimeSpan to print as hh:mm:ss, e.g. 3725.5 prints as
      // 01:02:05.5000000. A NaN or out-of-range Duration makes FromSeconds throw, so ToString
      // would fail.
      sb.AppendFormat( ", Duration={0}", TimeSpan.FromSeconds( Duration ) );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "FilesAdded={0:n0}", FilesAdded );
      sb.AppendFormat( ", FilesReplaced={0:n0}", FilesReplaced );
      sb.AppendFormat( ", FilesRemoved={0:n0}", FilesRemoved );
      sb.AppendFormat( ", FilesAltered={0:n0}", FilesAltered );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "FoldersAdded={0:n0}", FoldersAdded );
      sb.AppendFormat( ", FoldersRemoved={0:n0}", FoldersRemoved );
      sb.AppendFormat( ", FoldersAltered={0:n0}", FoldersAltered );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "FilesScanned={0:n0}", FilesScanned );
      sb.AppendFormat( ", FoldersScanned={0:n0}", FoldersScanned );
      sb.AppendFormat( ", NumErrors={0:n0}", NumErrors );
      sb.AppendFormat( ", NumExceptions={0:n0}", NumExceptions );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "BytesCopied={0:n0}", BytesCopied );
      sb.AppendFormat( ", BytesDeleted={0:n0}", BytesDeleted );
      sb.AppendFormat( ", BytesTransmitted={0:n0}", BytesTransmitted );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      // Two decimals keep the percentage readable, e.g. 87.456 prints as "87.46".
      sb.AppendFormat( "DeltaEfficiency={0:n2}", DeltaEfficiency );
      sb.AppendFormat( ", LocalDeltaBytes={0:n0}", LocalDeltaBytes );
      sb.AppendFormat( ", SourceBytes={0:n0}", SourceBytes );
      sb.AppendFormat( ", SourceBytesForDelta={0:n0}", SourceBytesForDelta );
      sb.Append( Environment.NewLine );
      sb.Append( "    " );
      sb.AppendFormat( "UsedDeltas={0}", UsedDeltas );
      sb.AppendFormat( ", EventNum={0}", EventNum );
      sb.AppendFormat( ", Flags={0}", Flags );

      return sb.ToString();
    }
  }
}
