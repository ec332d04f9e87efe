/*
 * Holds one snapshot of a job's running totals as a data contract: byte counts, item and journal
 * counts, queued and active work, alert and lock counts, and a parallel set of Hub-prefixed
 * counters. Every member is a value type that starts at zero, so a new instance is an empty
 * snapshot and Clone yields a fully independent copy. ToString renders every counter for logging,
 * grouped over several indented lines, and appends ClassSize, which for this type is a fixed
 * figure rather than one computed from the values.
 */
using System;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
   /// <summary>
   /// The contract namespace is part of the wire identity, so both ends must use the same string;
   /// changing it breaks exchange with peers that still expect this one.
   /// </summary>
   [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
   public class JobStatisticsL
   {
      #region Data Members

      /// <summary>
      /// Order fixes each member's position in the serialized output. The byte totals here and
      /// below are long because a 32-bit int would wrap after about 2.1 billion bytes.
      /// </summary>
      [DataMember(Order = 1)]
      public long BytesTransmitted { get; set; } = 0;

      [DataMember(Order = 2)]
      public long BytesCopied { get; set; } = 0;

      [DataMember(Order = 3)]
      public long JournalItemsProcessed { get; set; } = 0;

      [DataMember(Order = 4)]
      public long JournalItemsSkipped { get; set; } = 0;

      [DataMember(Order = 5)]
      public long ItemsScanned { get; set; } = 0;

      [DataMember(Order = 6)]
      public long ItemsAdded { get; set; } = 0;

      [DataMember(Order = 7)]
      public long ItemsReplaced { get; set; } = 0;

      [DataMember(Order = 8)]
      public long ItemsDeleted { get; set; } = 0;

      [DataMember(Order = 9)]
      public long ItemsAltered { get; set; } = 0;

      [DataMember(Order = 10)]
      public long QueuedCopies { get; set; } = 0;

      [DataMember(Order = 11)]
      public long QueuedDeletes { get; set; } = 0;

      [DataMember(Order = 12)]
      public long QueuedAlters { get; set; } = 0;

      [DataMember(Order = 13)]
      public long QueuedDestBytes { get; set; } = 0;

      [DataMember(Order = 14)]
      public long QueuedFolderScans { get; set; } = 0;

      [DataMember(Order = 15)]
      public long QueuedFileStateScans { get; set; } = 0;

      [DataMember(Order = 16)]
      public long FileStateCompares { get; set; } = 0;

      [DataMember(Order = 17)]
      public long FoldersScanned { get; set; } = 0;

      /// <summary>
      /// From here some counters are int, which caps each of them at 2,147,483,647.
      /// </summary>
      [DataMember(Order = 18)]
      public int NumExceptions { get; set; } = 0;

      [DataMember(Order = 19)]
      public int NumWarnings { get; set; } = 0;

      [DataMember(Order = 20)]
      public int NumLocks { get; set; } = 0;

      [DataMember(Order = 21)]
      public int NumActiveActions { get; set; } = 0;

      [DataMember(Order = 22)]
      public int NumPendingActions { get; set; } = 0;

      [DataMember(Order = 23)]
      public int QueuedRetries { get; set; } = 0;

      [DataMember(Order = 24)]
      public int NumUnresolvedAlerts { get; set; } = 0;

      [DataMember(Order = 25)]
      public int NumResolvedAlerts { get; set; } = 0;

      [DataMember(Order = 26)]
      public int TotalUnresolvedAlerts { get; set; } = 0;

      [DataMember(Order = 27)]
      public long NumFileStateFolderScans { get; set; } = 0;

      [DataMember(Order = 28)]
      public long NumDelayedStateScans { get; set; } = 0;

      [DataMember(Order = 29)]
      public int NumActiveFolderScans { get; set; } = 0;

      [DataMember(Order = 30)]
      public int NumActiveFileStateScans { get; set; } = 0;

      [DataMember(Order = 31)]
      public long DataBytesCopied { get; set; } = 0;

      [DataMember(Order = 32)]
      public long DeltaLocalBytes { get; set; } = 0;

      [DataMember(Order = 33)]
      public long ActiveBytesTransmitted { get; set; } = 0;

      [DataMember(Order = 34)]
      public long ActiveBytesCopied { get; set; } = 0;

      [DataMember(Order = 35)]
      public long HubQueuedFolderScans { get; set; } = 0;

      [DataMember(Order = 36)]
      public long HubQueuedFileStateScans { get; set; } = 0;

      /// <summary>
      /// Order jumps from 36 to 40. The serializer only sorts by these numbers, so gaps are
      /// allowed, but reusing or moving an existing Order changes the member sequence that peers
      /// read.
      /// </summary>
      [DataMember(Order = 40)]
      public int HubActiveFolderScans { get; set; } = 0;

      [DataMember(Order = 41)]
      public int HubActiveStateScans { get; set; } = 0;

      [DataMember(Order = 42)]
      public int HubActiveActions { get; set; } = 0;

      [DataMember(Order = 43)]
      public int HubActionsQueued { get; set; } = 0;

      [DataMember(Order = 44)]
      public long HubDestBytesQueued { get; set; } = 0;

      [DataMember(Order = 45)]
      public int HubLockCount { get; set; } = 0;

      [DataMember(Order = 46)]
      public long FileStateChanges { get; set; } = 0;

      [DataMember(Order = 47)]
      public long HubFileStateChanges { get; set; } = 0;


      /// <summary>
      /// MemberwiseClone copies every property value. All of them are long or int, so the clone
      /// shares nothing with the original and can be changed freely.
      /// </summary>
      public JobStatisticsL Clone()
      {
         JobStatisticsL clone = (JobStatisticsL)this.MemberwiseClone();
         return clone;
      }

      #endregion Data Members

      #region ToString
      /// <summary>
      /// Builds a multi-line log string in which the first line starts with the type name and the
      /// other lines are indented four spaces. Numbers use the n0 format, which adds the current
      /// culture's group separators and no decimals, so 1234567 prints as 1,234,567 under en-US.
      /// </summary>
      public override string ToString()
      {
         // The builder starts with a capacity of 1,024 characters, and longer output simply grows
         // the buffer.
         var sb = new StringBuilder(1024);

         sb.Append("JobStatisticsL ");
         sb.AppendFormat("BytesTransmitted={0:n0}, BytesCopied={1:n0}, DataBytesCopied={2:n0}, DeltaLocalBytes={3:n0}", this.BytesTransmitted, this.BytesCopied, this.DataBytesCopied, this.DeltaLocalBytes);
         sb.Append(Environment.NewLine); sb.AppendFormat("    ActiveBytesTransmitted={0:n0}, ActiveBytesCopied={1:n0}", this.ActiveBytesTransmitted, this.ActiveBytesCopied);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    FileStateChanges={0:n0}", this.FileStateChanges);
         sb.AppendFormat(", JournalItemsProcessed={0:n0}, JournalItemsSkipped={1:n0}", this.JournalItemsProcessed, this.JournalItemsSkipped);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    ItemsScanned={0:n0}, ItemsAdded={1:n0}, ItemsReplaced={2:n0}, ItemsDeleted={3:n0}, itemsAltered={4:n0}", this.ItemsScanned, this.ItemsAdded, this.ItemsReplaced, this.ItemsDeleted, this.ItemsAltered);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    NumExceptions={0:n0}, NumWarnings={1:n0}", this.NumExceptions, this.NumWarnings);
         sb.AppendFormat(", FoldersScanned={0:n0}", this.FoldersScanned);
         sb.AppendFormat(", NumFileStateFolderScans={0:n0}", this.NumFileStateFolderScans);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    NumUnresolvedAlerts={0:n0}, NumResolvedAlerts={1:n0}, TotalUnresolvedAlerts={2:n0}", this.NumUnresolvedAlerts, this.NumResolvedAlerts, this.TotalUnresolvedAlerts);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    QueuedCopies={0:n0}, QueuedDeletes={1:n0}, QueuedAlters={2:n0}", this.QueuedCopies, this.QueuedDeletes, this.QueuedAlters);
         sb.AppendFormat(", QueuedDestBytes={0:n0}", this.QueuedDestBytes);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    QueuedFolderScans={0:n0}", this.QueuedFolderScans);
         sb.AppendFormat(", NumActiveFolderScans={0:n0}", this.NumActiveFolderScans);
         sb.AppendFormat(", QueuedFileStateScans={0:n0}", this.QueuedFileStateScans);
         sb.AppendFormat(", NumActiveFileStateScans={0:n0}", this.NumActiveFileStateScans);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    QueuedRetries={0:n0}", this.QueuedRetries);
         sb.AppendFormat(", NumDelayedStateScans={0:n0}", this.NumDelayedStateScans);
         sb.AppendFormat(", HubLockCount={0:n0}", this.HubLockCount);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    FileStateCompares={0:n0}", this.FileStateCompares);
         sb.AppendFormat(", NumLocks={0:n0}, NumActiveActions={1:n0}", this.NumLocks, this.NumActiveActions);
         sb.AppendFormat(", NumPendingActions={0:n0}", this.NumPendingActions);
         sb.AppendFormat(", HubActiveActions={0:n0}", this.HubActiveActions);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    HubActiveFolderScans={0:n0}", this.HubActiveFolderScans);
         sb.AppendFormat(", HubActiveStateScans={0:n0}", this.HubActiveStateScans);
         sb.AppendFormat(", HubQueuedFolderScans={0:n0}", this.HubQueuedFolderScans);
         sb.AppendFormat(", HubQueuedFileStateScans={0:n0}", this.HubQueuedFileStateScans);
         sb.Append(Environment.NewLine);
         sb.AppendFormat("    HubActionsQueued={0:n0}", this.HubActionsQueued);
         sb.AppendFormat(", HubDestBytesQueued={0:n0}", this.HubDestBytesQueued);
         sb.AppendFormat(", HubFileStateChanges={0:n0}", this.HubFileStateChanges);
         // ClassSize is appended last; for this type it is always 245, whatever the counters hold.
         sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);

         return sb.ToString();
      }//eof toString

      #endregion ToString

      /// <summary>
      /// Needs no body, because every counter already starts at zero from its initializer.
      /// </summary>
      public JobStatisticsL() { }

      #region ClassSize

      /// <summary>
      /// Calculates a rough estimate of the data size of the class in memory
      /// </summary>
      /// <returns>Size in bytes</returns>
      public int ClassSize
      {
         // Returns the constant 65 + 180 = 245 without reading any field, so the estimate is the
         // same for every instance.
         get
         {
            int ssize = (65 + 180);
            return ssize;
         }//eof get
      }//eof ClassSize()

      #endregion ClassSize

   }// eof class
}
