using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using System.Text;
using SPIStdEnumLib;

namespace MFTDbHistoryLib
{
	/// <summary>
	/// One row per completed replication action, keyed by CompletionId through
	/// IIdentifier&lt;long&gt;.
	/// </summary>
	public class CompletedAction : IIdentifier<long>
	{

		/// <summary> Internal primary key.  Pads queueing logic when we ask SQLServer for 10,000 numbers at once that we parcel out the keys in memory. </summary>
		public long CompletionId { get; set; }

		/// <summary> The SQLServer volumeId number / GUID of the source volume of the replication action.</summary>
		public int SourceVolumeId { get; set; }

		/// <summary> The SQLServer volumeId number / GUID of the destination volume of the replication action.</summary>
		public int DestVolumeId { get; set; }

		/// <summary> The source parent folder ID </summary>
		public long SourceParentFolderId { get; set; }

		/// <summary> The source item fileId </summary>
		public long SourceFileId { get; set; }

		/// <summary> The source FileOrFolder instanceId </summary>
		public long SourceInstanceId { get; set; }

		/// <summary> The destination parent Folder ID </summary>
		public long DestParentFolderId { get; set; }

		/// <summary> The destination item fileId </summary>
		public long DestFileId { get; set; }

		/// <summary> The destination FileOrFolder instanceId </summary>
		public long DestInstanceId { get; set; }

		/// <summary> The estimated total number of bytes xmitted by the action </summary>
		public long BytesTransmitted { get; set; }

		/// <summary> The estimated total number of LOGICAL bytes that should be transmitted if the data were fully uncompressed. </summary>
		public long LogicalBytesCopied { get; set; }

		/// <summary> The estimated total number of DATA bytes that were copied as data -- not references. </summary>
		public long DataBytesCopied { get; set; }

		/// <summary> Actual size of the log operation in bytes, typically about 1k. </summary>
		public long DeltaLocalBytes { get; set; }

		/// <summary> Datetime of when the action occurred -- always in GMT. </summary>
		public DateTime CompletionTime { get; set; }

		/// <summary> 0 = C:CopyAndCrush, 1 = R:Rename, 2 = T:CopyTimeStampAttributes, 3 = D:Delete</summary>
		public byte LastAction { get; set; }

		/// <summary> The username of the user of the service running the action</summary>
		public string LastUser { get; set; }

		/// <summary> The duration in seconds (including any queue wait).</summary>
		public double Duration { get; set; }

		/// <summary> 0 = Success, 1 = Information, 2 = Warning, 3 = Error</summary>
		public byte EventSeverity { get; set; }

		/// <summary> The category of the event action</summary>
		public short EventCategory { get; set; }

		/// <summary> The resulting information, error or success message. </summary>
		public string Message { get; set; }

		/// <summary> The full path of the source item at the time of the operation. If an "RC" file, the root path.</summary>
		public string SourcePath { get; set; }

		/// <summary> The full path of the dest item at the time of the operation. If an "RCT" file, the root path. </summary>
		public string DestPath { get; set; }

		/// <summary> Optional for formings and other associations only within MFTServices. </summary>
		public Guid GroupId { get; set; }

		/// <summary> Optional for formings and other associations only within MFTServices.</summary>
		public Guid RuleSetId { get; set; }

		/// <summary> The AlertId optional parameter (empty GUID by default) of an alert. This can be an alert to deliver via email or SMS or to indicate that an SMB lock was assigned to a file.</summary>
		public Guid AlertId { get; set; }

		/// <summary>
		/// Printed by ToString in the same line as Duration and CompletionTime.
		/// </summary>
		public long ExecId { get; set; }

		/// <summary>Binary mask of CompletedActions_Flags values.</summary>
		public int Flags { get; set; }

		long IIdentifier<long>.Id { get => CompletionId; set => CompletionId = value; }

		/// <summary>
		/// Shallow copy. The string and Guid fields are immutable, so the clone shares no mutable
		/// state.
		/// </summary>
		public CompletedAction Clone()
		{
			return (CompletedAction)this.MemberwiseClone();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			
			// LastAction is printed through QueuedAction's action code enum, so the byte values
			// must match its codes.
			sb.AppendFormat("CompletedAction LastAction={0}", (QueuedAction.QueuedAction_ActionCodes)LastAction);
			sb.AppendFormat(", SourceVolumeId={0:n0}", SourceVolumeId);
			sb.AppendFormat(", SourceParentFolderId={0:n0}", SourceParentFolderId);
			sb.AppendFormat(", SourceFileId={0:n0}", SourceFileId);
			sb.AppendFormat(", SourceInstanceId={0:n0}", SourceInstanceId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("DestVolumeId={0:n0}", DestVolumeId);
			sb.AppendFormat(", DestParentFolderId={0:n0}", DestParentFolderId);
			sb.AppendFormat(", DestFileId={0:n0}", DestFileId);
			sb.AppendFormat(", DestInstanceId={0:n0}", DestInstanceId);

			if ((SourcePath ?? "").Length > 0)
			{
				sb.Append(Environment.NewLine);
				sb.Append("    ");
				sb.AppendFormat("SourcePath={0}", SourcePath);
			}
			if ((DestPath ?? "").Length > 0)
			{
				sb.Append(Environment.NewLine);
				sb.Append("    ");
				sb.AppendFormat("DestPath={0}", DestPath);
			}

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("BytesTransmitted={0:n0}", BytesTransmitted);
			sb.AppendFormat(", LogicalBytesCopied={0:n0}", LogicalBytesCopied);
			sb.AppendFormat(", DataBytesCopied={0:n0}", DataBytesCopied);
			sb.AppendFormat(", DeltaLocalBytes={0:n0}", DeltaLocalBytes);


			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ExecId={0:n0}", ExecId);
			// Duration is stored in seconds. For example, 90.5 prints as 00:01:30.5000000.
			sb.AppendFormat(", Duration={0}", TimeSpan.FromSeconds(Duration));
			// CompletionTime is stored in GMT and converted here for display. This assumes its
			// Kind is Utc or Unspecified, because a Local value is not shifted.
			sb.AppendFormat(", CompletionTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", CompletionTime.ToLocalTime());

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("CompletionId={0:n0}", CompletionId);
			sb.AppendFormat(", LastUser={0}",LastUser);
			// Flags is shown as CompletedActions_Flags names, and undefined bits print as a
			// number.
			sb.AppendFormat(", Flags={0}", (MFTEnums.CompletedActions_Flags)Flags);
			sb.AppendFormat(", RuleSetId={0}", RuleSetId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("EventSeverity={0}", (LandaRia.SPIBase.EventSeverity)EventSeverity);
			sb.AppendFormat(", EventCategory={0}", (LandaRia.SPIBase.EventCategory)EventCategory);
			// AlertId is printed only when set. Guid.Empty means no alert.
			if (AlertId != Guid.Empty) sb.AppendFormat(", AlertId={0}", AlertId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Message={0}",Message);

			return sb.ToString();

		}

	}
}
