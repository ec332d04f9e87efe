/*
 * Carries a job's counters for data-contract transfer: bytes transmitted and copied, journal
 * items, file and folder changes, scan kinds, exceptions, warnings, alerts, locks, and task and
 * queue sizes. Every member is a 32-bit or 64-bit integer, so Clone's memberwise copy shares
 * nothing with its source. ToString prints the counters on eight lines, and ClassSize is a
 * constant.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class JobStatistics
	{
		/// <summary>
		/// DataMember Order fixes the sequence of elements in the serialized form, so renumbering
		/// changes the layout the other side expects.
		/// </summary>
		[DataMember(Order = 1)]
		public Int64 BytesTransmitted { get; set; }

		[DataMember(Order = 2)]
		public Int64 BytesCopied { get; set; }

		[DataMember(Order = 3)]
		public Int64 JournalItemsProcessed { get; set; }

		[DataMember(Order = 4)]
		public Int64 JournalItemsSkipped { get; set; }

		[DataMember(Order = 5)]
		public Int32 FilesScanned { get; set; }

		[DataMember(Order = 6)]
		public Int32 FilesAdded { get; set; }

		[DataMember(Order = 7)]
		public Int32 FilesReplaced { get; set; }

		[DataMember(Order = 8)]
		public Int32 FilesDeleted { get; set; }

		[DataMember(Order = 9)]
		public Int32 FilesAltered { get; set; }

		[DataMember(Order = 10)]
		public Int32 FoldersScanned { get; set; }

		[DataMember(Order = 11)]
		public Int32 FoldersAdded { get; set; }

		[DataMember(Order = 12)]
		public Int32 FoldersDeleted { get; set; }

		[DataMember(Order = 13)]
		public Int32 FoldersAltered { get; set; }

		[DataMember(Order = 14)]
		public Int32 NumExceptions { get; set; }

		[DataMember(Order = 15)]
		public Int32 NumWarnings { get; set; }

		[DataMember(Order = 16)]
		public Int32 FolderRootScans { get; set; }

		[DataMember(Order = 17)]
		public Int32 FolderAndSubScans { get; set; }

		[DataMember(Order = 18)]
		public Int32 FolderSingleScans { get; set; }

		[DataMember(Order = 19)]
		public Int32 NumLocks { get; set; }

		[DataMember(Order = 20)]
		public Int32 NumActiveTasks { get; set; }

		[DataMember(Order = 21)]
		public Int32 NumQueuedTasks { get; set; }

		[DataMember(Order = 22)]
		public Int32 NumQueuedForRetry { get; set; }

		[DataMember(Order = 23)]
		public Int32 QueuedFolderScans { get; set; }

		[DataMember(Order = 24)]
		public Int32 QueuedJrnlEvents { get; set; }

		[DataMember(Order = 25)]
		public Int32 QueuedFolderItems { get; set; }

		[DataMember(Order = 26)]
		public Int32 NumAlerts { get; set; }

		[DataMember(Order = 27)]
		public Int32 NumResolvedAlerts { get; set; }

		[DataMember(Order = 28)]
		public Int32 TotalAlerts { get; set; }

		/// <summary>
		/// Order jumps from 28 to 33 here; serialized order follows the numbers, so these two
		/// members come last.
		/// </summary>
		[DataMember(Order = 33)]
		public Int64 ActiveBytesTransmitted { get; set; }

		[DataMember(Order = 34)]
		public Int64 ActiveBytesCopied { get; set; }

		/// <summary>
		/// Returns an independent snapshot, so later changes to either object do not show in the
		/// other.
		/// </summary>
		public JobStatistics Clone()
		{
			return (JobStatistics)MemberwiseClone();
		}

		public override string ToString()
		{
			// 1024 is only the initial capacity, and the builder grows if the text is longer.
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("JobStatistics ");
			// n0 adds culture-specific group separators and no decimals, so 1234567 prints as
			// 1,234,567 under en-US.
			sb.AppendFormat("BytesTransmitted={0:n0}, BytesCopied={1:n0}, JournalItemsProcessed={2:n0}, JournalItemsSkipped={3:n0}", BytesTransmitted, BytesCopied, JournalItemsProcessed, JournalItemsSkipped);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			// Each continuation line starts with a newline and four spaces of indent, the same
			// layout the other ToString methods here use.
			sb.AppendFormat("ActiveBytesTransmitted={0:n0}, ActiveBytesCopied={1:n0}", ActiveBytesTransmitted, ActiveBytesCopied);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("FilesScanned={0:n0}, FilesAdded={1:n0}, FilesReplaced={2:n0}, FilesDeleted={3:n0}, FilesAltered={4:n0}", FilesScanned, FilesAdded, FilesReplaced, FilesDeleted, FilesAltered);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("FoldersScanned={0:n0}, FoldersAdded={1:n0}, FoldersDeleted={2:n0}, FoldersAltered={3:n0}", FoldersScanned, FoldersAdded, FoldersDeleted, FoldersAltered);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("NumExceptions={0:n0}, NumWarnings={1:n0}", NumExceptions, NumWarnings);
			// The alert counts are appended to the exceptions line rather than starting a new one.
			sb.AppendFormat(", NumAlerts={0:n0}, NumResolvedAlerts={1:n0}, TotalAlerts={2:n0}", NumAlerts, NumResolvedAlerts, TotalAlerts);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("FolderRootScans={0:n0}, FolderAndSubScans={1:n0}, FolderSingleScans={2:n0}", FolderRootScans, FolderAndSubScans, FolderSingleScans);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("NumLocks={0:n0}, NumActiveTasks={1:n0}, NumQueuedTasks={2:n0}, NumQueuedForRetry={3:n0}", NumLocks, NumActiveTasks, NumQueuedTasks, NumQueuedForRetry);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("QueuedFolderScans={0:n0}, QueuedJrnlEvents={1:n0}, QueuedFolderItems={2:n0}", QueuedFolderScans, QueuedJrnlEvents, QueuedFolderItems);

			// ClassSize is appended to the last line with no line break.
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);

			return sb.ToString();
		}

		/// <summary>
		/// Always 8 * 12 + 4 * 8 = 128 bytes, whatever the counter values; no member is read.
		/// </summary>
		public int ClassSize { get { return 8 * 12 + 4 * 8; } }
	}
}
