/*
 * Carries the record of one finished file action between processes as a data contract: the source
 * and destination locations, the byte counts, the result flags, the last action code and the event
 * details. Callers fill the properties, and a DataContractSerializer writes them in DataMember
 * Order sequence. Gaps in that sequence, such as 23 to 40, are allowed and only fix where members
 * sit in the stream. ToString renders the whole record for logging and reads ClassSize, which
 * sizes the record from fixed allowances plus its three string fields.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
using static SPIStdEnumLib.MFTEnums;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTCompletedAction
	{
		#region DataMembers
		/// <summary>
		/// Backing field for CompletionTime; it only ever holds values whose Kind the setter has
		/// cleared to Unspecified.
		/// </summary>
		private DateTime _CompletionTime;

		[DataMember(Order = 1)]
		public Guid SourceRootPathId { get; set; }

		[DataMember(Order = 2)]
		public Guid DestRootPathId { get; set; }

		[DataMember(Order = 3)]
		public int SourceVolumeId { get; set; }

		[DataMember(Order = 4)]
		public int DestVolumeId { get; set; }

		[DataMember(Order = 5)]
		public long SourceFileId { get; set; }

		[DataMember(Order = 6)]
		public long DestFileId { get; set; }

		[DataMember(Order = 7)]
		public string DestPath { get; set; }

		[DataMember(Order = 8)]
		public CompletedActions_Flags CompletedActionFlags { get; set; }

		[DataMember(Order = 9)]
		public long BytesTransmitted { get; set; }

		[DataMember(Order = 10)]
		public long LogicalBytesCopied { get; set; }

		[DataMember(Order = 11)]
		public long DataBytesCopied { get; set; }

		[DataMember(Order = 12)]
		public DateTime CompletionTime
		{
			get { return _CompletionTime; }
			set
			{
				// SpecifyKind keeps the ticks and only drops the Utc or Local marker, so 10:00 UTC
				// is stored as plain 10:00; a later ToLocalTime treats such an Unspecified value
				// as UTC.
				_CompletionTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
			}
		}

		/// <summary>
		/// The nested QueuedAction_ActionCodes enum is found in class scope before anything brought
		/// in by the using static directive, so this property uses the enum declared below.
		/// </summary>
		[DataMember(Order = 13)]
		public QueuedAction_ActionCodes LastAction { get; set; }

		[DataMember(Order = 14)]
		public SPIBase.EventSeverity EventSeverity { get; set; }

		[DataMember(Order = 15)]
		public SPIBase.EventCategory EventCategory { get; set; }

		[DataMember(Order = 16)]
		public double Duration { get; set; }

		[DataMember(Order = 17)]
		public string Message { get; set; }

		[DataMember(Order = 18)]
		public Guid AlertId { get; set; }

		[DataMember(Order = 19)]
		public int RecordNumber { get; set; }

		[DataMember(Order = 20)]
		public Guid RuleSetId { get; set; }

		[DataMember(Order = 21)]
		public long SourceParentFolderId { get; set; }

		[DataMember(Order = 22)]
		public long DestParentFolderId { get; set; }

		[DataMember(Order = 23)]
		public string SourcePath { get; set; }

		// V1.4.7+ Start ////////////////////////////////////////////
		[DataMember(Order = 40)]
		public Guid GroupId { get; set; }

		[DataMember(Order = 41)]
		public long ExecId { get; set; }

		[DataMember(Order = 42)]
		public long DeltaLocalBytes { get; set; }
		// V1.4.7+ End ////////////////////////////////////////////////////
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);

			sb.AppendFormat("MFTCompletedAction SourceRootPathId={0}", SourceRootPathId);
			sb.AppendFormat(", SourceVolumeId={0:n0}", SourceVolumeId);
			sb.AppendFormat(", SourceParentFolderId={0:n0}", SourceParentFolderId);
			sb.AppendFormat(", SourceFileId={0:n0}", SourceFileId);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    RecordNumber={0:n0}", RecordNumber);
			sb.AppendFormat(", AlertId={0}", AlertId);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    DestRootPathId={0}", DestRootPathId);
			sb.AppendFormat(", DestVolumeId={0:n0}", DestVolumeId);
			sb.AppendFormat(", DestParentFolderId={0:n0}", DestParentFolderId);
			sb.AppendFormat(", DestFileId={0:n0}", DestFileId);
			// The x format on an enum writes its underlying value in hex, so combined flag bits 1
			// and 4 show as 0x5.
			sb.AppendFormat(", CompletedActionFlags=0x{0:x}", CompletedActionFlags);

			// V1.4.7+ Start ////////////////////////////////////////////
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    GroupId={0}", GroupId);
			sb.AppendFormat(", ExecId={0:n0}", ExecId);
			sb.AppendFormat(", DeltaLocalBytes={0:n0}", DeltaLocalBytes);
			// V1.4.7+ End ////////////////////////////////////////////////////

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    DestPath={0}", DestPath);
			sb.AppendFormat(", RuleSetId={0}", RuleSetId);
			// Reading ClassSize here re-encodes DestPath, SourcePath and Message to count their
			// bytes each time the record is printed.
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);
			if ((SourcePath ?? string.Empty).Length > 0)
			{
				sb.AppendFormat("SourcePath={0}", SourcePath);
			}

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    BytesTransmitted={0:n0}", BytesTransmitted);
			sb.AppendFormat(", LogicalBytesCopied={0:n0}", LogicalBytesCopied);
			sb.AppendFormat(", DataBytesCopied={0:n0}", DataBytesCopied);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    LastAction={0}", LastAction);
			sb.AppendFormat(", EventSeverity={0}", EventSeverity);
			sb.AppendFormat(", EventCategory={0}", EventCategory);
			// Duration holds seconds, so 90.5 prints as 00:01:30.5000000.
			sb.AppendFormat(", Duration={0}", TimeSpan.FromSeconds(Duration));
			// Because the stored time is Unspecified, ToLocalTime converts it as if it were UTC to
			// the machine's time zone.
			sb.AppendFormat(", CompletionTime.ToLocalTime={0}", CompletionTime.ToLocalTime());

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    Message={0}", Message);

			return sb.ToString();
		}
		#endregion

		#region WCFClassSize Property
		public int ClassSize
		{
			get
			{
				// The fixed allowances add up to 212 no matter which properties are set.
				int classSize = 8 + 16 + 64 + // RecordNumber, AlertId, RuleSetId
					   16 + 16 + (32) + // SourceRootPathId, DestRootPathId
					   12 + // SourceVolumeId, 
					   8 + // DestVolumeId
					   16 + // SourceParentFolderId, DestParentFolderId
					   16 + (2 * 4); // LastAction, EventSeverity, EventCategory
				UTF8Encoding encoder = new UTF8Encoding();
				// String concatenation turns null into empty, so null fields add nothing, and
				// UTF-8 counts bytes, so a non-ASCII character adds more than one; DestPath "C:\a"
				// (4 bytes), SourcePath null and Message "ok" (2 bytes) give 212 + 6 + 6 = 224.
				classSize = classSize + (6 + encoder.GetByteCount(DestPath + SourcePath + Message));

				return classSize;
			}
		}
		#endregion

		#region Constructor
		public MFTCompletedAction()
		{
		}
		#endregion

		#region QueuedAction_ActionCodes Enum
		// V1.4.8 Copy of SQLRestoreDb added 44
		// V1.4.8 ArchiveDeleteDir added 51
		// V1.4.8 ArchiveAlterDir added 52
		public enum QueuedAction_ActionCodes : byte
		{
			/// <summary>
			/// Every value is pinned explicitly and backed by a byte, so codes stay within 0 to 255
			/// and renumbering any member changes what the other side reads; the numbers 23 to 29,
			/// 48 and 50 are simply skipped.
			/// </summary>
			None = 0,
			Copy = 1,
			Move = 2,
			Delete = 3,
			Alter = 4,
			Rename = 5, // No longer used.

			ArchiveAdd = 6,
			ArchiveDelete = 7,
			ArchiveAlter = 8,
			Compare = 9, // No longer used.
			Create = 10,
			FileExists = 11,
			FolderExists = 12,
			OpenFile = 13,
			CloseFile = 14,
			CloseFileSuccess = 15,
			ReadFileBlock = 16,
			WriteFileBlock = 17,

			StartDeltaCopy = 18,
			DeltaRequest = 19,
			ReturningDeltas = 20,

			JournalEvent = 21,
			JournalEventBusy = 22,

			FindData = 30,
			ServerInfo = 31,
			PathInfo = 32,
			VolumeInfo = 33,

			PrepareForCopy = 34, // more successful if file is closed
			ConnectToPath = 35,
			FileUtility = 36,
			PauseCopyBlockSends = 37,
			ResumeCopyBlockSends = 38,
			CopyBlockError = 39,
			CancelFileActions = 40,

			SQLBackupDb = 41, // V1.4.8 Now supports multiple databases with the ; separator.
			ForwardRequest = 42, // V1.4.8 Now supports an immediate option,
			RefreshConfig = 43,
			SQLRestoreDb = 44,
			CancelJobTasks = 45,
			ExecuteStartScript = 46,
			ExecuteEndScript = 47,
			DeleteTempFiles = 49,
			ArchiveDeleteDir = 51,
			ArchiveAlterDir = 52,
		}
		#endregion
	}
}
