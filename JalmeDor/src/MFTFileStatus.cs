/*
 * Describes the known state of one file or folder: its ids on the volume, size, dates, attributes,
 * current action, queue of pending actions keyed by priority, and where else its id is found. It
 * travels as a data contract, and every date property strips the DateTime Kind on the way in, so
 * stored times carry no UTC or local marker. ToString prints the state and each queued action.
 * ClassSize totals fixed allowances, string bytes and each queued action's own size, and Clone
 * gives a copy whose queued actions are separate objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.IO;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTFileStatus
	{
		/// <summary>
		/// FolderIsRoot is the only bit besides None.
		/// </summary>
		[Flags]
		public enum MFTFileStatus_Flags
		{
			None = 0,
			FolderIsRoot = 1,
		}
		[Flags]
		public enum FileState_Flags
		{
			/// <summary>
			/// Each member is its own power of two, so flags combine freely; FromScan plus
			/// ArchiveFile is 128 + 4096 = 4224.
			/// </summary>
			None = 0,
			MayNotExist = 1,
			SHA512Crypto = 2,
			SHA256Crypto = 4,
			ArchiveAttrsOnly = 8,
			ForBackupFile = 16,
			FromJournal = 32,
			FromMFTAction = 64,
			FromScan = 128,
			FromRenameNew = 256,
			FromRenameOld = 512,
			ArchiveFolder = 1024,
			ArchiveDelete = 2048,
			ArchiveFile = 4096,
			SkipChangeCompare = 8192,
			ArchiveDateStream = 16384,
			ParentIdInPath = 32768,
			CreateJournalEvent = 65536,
			IgnoreInStateLoads = 131072,
		}
		#region DataMembers
		/// <summary>
		/// These backing fields hold the values their setters pass through SpecifyKind, so they
		/// always have Kind Unspecified.
		/// </summary>
		private DateTime _ModificationDate;
		private DateTime _FileCreationDate;
		private DateTime _ActionReqTime;
		private DateTime _EventDate;
		private DateTime _TriggerEventDate;

		[DataMember(Order = 1)]
		public int VolumeId { get; set; }

		[DataMember(Order = 2)]
		public long ParentFolderId { get; set; }

		[DataMember(Order = 3)]
		public long FileId { get; set; }

		[DataMember(Order = 4)]
		public long FileInstanceId { get; set; }

		[DataMember(Order = 5)]
		public long FileSize { get; set; }

		[DataMember(Order = 6)]
		public string FileName { get; set; }

		[DataMember(Order = 7)]
		public DateTime ModificationDate
		{
			get { return _ModificationDate; }
			// Only the Kind marker changes; 08:30 local stays 08:30, and the default
			// DateTime.MinValue passes through unchanged.
			set { _ModificationDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 8)]
		public DateTime FileCreationDate
		{
			get { return _FileCreationDate; }
			set { _FileCreationDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 9)]
		public FileAttributes Attributes { get; set; }

		[DataMember(Order = 10)]
		public int ArchiveNumber { get; set; }

		/// <summary>
		/// Stored as a raw byte rather than an enum, so ToString prints the number.
		/// </summary>
		[DataMember(Order = 11)]
		public byte ActionCode { get; set; }

		[DataMember(Order = 12)]
		public byte Priority { get; set; }

		[DataMember(Order = 13)]
		public bool IsBusy { get; set; }

		[DataMember(Order = 14)]
		public bool IsSource { get; set; }

		[DataMember(Order = 15)]
		public DateTime ActionReqTime
		{
			get { return _ActionReqTime; }
			set { _ActionReqTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 16)]
		public MFTFileStatus_Flags Flags { get; set; }

		[DataMember(Order = 17)]
		public FileState_Flags FileStateFlags { get; set; }

		[DataMember(Order = 18)]
		public Guid RootPathId { get; set; }

		[DataMember(Order = 19)]
		public string SubfolderPath { get; set; }

		[DataMember(Order = 20)]
		public int RecordNumber { get; set; }

		/// <summary>
		/// The Dictionary Key is the Priority value.
		/// </summary>
		[DataMember(Order = 21)]
		public Dictionary<byte, MFTActionsQueued> ActionsQueued { get; set; }

		[DataMember(Order = 22)]
		public int UnresolvedAlerts { get; set; }

		[DataMember(Order = 23)]
		public DateTime EventDate
		{
			get { return _EventDate; }
			set { _EventDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 24)]
		public string AlterUser { get; set; }

		[DataMember(Order = 25)]
		public int RootGroupId { get; set; }

		/// <summary>
		/// Order 26 is not used; the serializer only needs the orders to ascend.
		/// </summary>
		[DataMember(Order = 27)]
		public List<FileIdLocation> FileIdLocationList { get; set; }

		[DataMember(Order = 28)]
		public Guid SourceRootPathId { get; set; }

		[DataMember(Order = 29)]
		public string DelayReason { get; set; }

		[DataMember(Order = 30)]
		public DateTime TriggerEventDate
		{
			get { return _TriggerEventDate; }
			set { _TriggerEventDate = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
		}

		[DataMember(Order = 31)]
		public int RetryCount { get; set; }
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("MFTFileStatus VolumeId={0:n0}", VolumeId);
			sb.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId);
			sb.AppendFormat(", FileId={0:n0}", FileId);
			sb.AppendFormat(", FileInstanceId={0:n0}", FileInstanceId);

			if (FileIdLocationList != null)
			{
				foreach (FileIdLocation aLoc in FileIdLocationList)
				{
					sb.Append(Environment.NewLine);
					// Each location goes on its own line, indented four spaces.
					sb.Append(@"    " + aLoc.ToString());
				}
			}
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    RootPathId={0}", RootPathId);
			sb.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			sb.AppendFormat(", SourceRootPathId={0}", SourceRootPathId);
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    FileName={0}", FileName);
			sb.AppendFormat(", FileSize={0:n0}", FileSize);
			sb.AppendFormat(", ModificationDate={0}", ModificationDate);
			sb.AppendFormat(", FileCreationDate={0}", FileCreationDate);
			sb.AppendFormat(", EventDate={0}", EventDate);
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    SubfolderPath={0}", SubfolderPath);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    Attributes={0}", Attributes);
			sb.AppendFormat(", AlterUser={0}", AlterUser);
			sb.AppendFormat(", ArchiveNumber={0:n0}", ArchiveNumber);
			sb.AppendFormat(", RecordNumber={0:n0}", RecordNumber);

			sb.Append(Environment.NewLine);
			sb.AppendFormat("    ActionCode={0}", ActionCode);
			sb.AppendFormat(", Priority={0}", Priority);
			sb.AppendFormat(", IsBusy={0}", IsBusy);
			sb.AppendFormat(", IsSource={0}", IsSource);
			sb.AppendFormat(", UnresolvedAlerts={0:n0}", UnresolvedAlerts);
			sb.AppendFormat(", RetryCount={0:n0}", RetryCount);
			// DelayReason gets its own line only when non-empty, so a null or empty reason leaves
			// no trace in the text.
			if (!string.IsNullOrEmpty(DelayReason))
			{
				sb.Append(Environment.NewLine);
				sb.AppendFormat("    DelayReason={0}", DelayReason);
			}

			sb.Append(Environment.NewLine);
			// This fixed pattern drops fractions of a second and, unlike the dates printed above,
			// does not follow the current culture's format.
			sb.AppendFormat("    ActionReqTime={0:yyyy-MM-dd HH:mm:ss}", ActionReqTime);
			sb.AppendFormat(", TriggerEventDate={0:yyyy-MM-dd HH:mm:ss}", TriggerEventDate);
			sb.AppendFormat(", FileStateFlags={0}", FileStateFlags);
			sb.AppendFormat(", Flags={0}", Flags);

			if (ActionsQueued != null)
			{
				// A blank line separates the queued actions from the fields above, since each
				// action also starts on a new line.
				sb.Append(Environment.NewLine);

				foreach (MFTActionsQueued aQueueItem in ActionsQueued.Values)
				{
					sb.Append(Environment.NewLine);
					sb.Append(aQueueItem.ToString(4));
				}
			}

			return sb.ToString();
		}
		#endregion

		#region ClassSize Property
		public int ClassSize
		{
			get
			{
				int _classSize = 0;

				// Fixed allowances reach 4 + 32 = 36, then 44, 92, 132, 164, and 196 after
				// AlterUser.
				_classSize = 4 + 8 + 8 + 8 + 8; // VolumeId, ParentFolderId, FileId, FileInstanceId, FileSize
				_classSize = _classSize + (4 + 1 + 1 + 1 + 1); // ArchiveNumber, ActionCode, Priority, IsBusy, IsSource
				_classSize = _classSize + 48;
				_classSize = _classSize + 40;
				_classSize = _classSize + 32;

				_classSize = _classSize + (1 * 32); // AlterUser

				UTF8Encoding encoder = new UTF8Encoding();
				// Null strings join as empty and UTF-8 counts bytes; FileName "a.txt",
				// SubfolderPath "docs" and no DelayReason give 196 + 4 + 9 = 209 before queued
				// actions.
				_classSize = _classSize + (4 + encoder.GetByteCount(FileName + SubfolderPath + DelayReason));

				if (ActionsQueued != null)
				{
					foreach (MFTActionsQueued aQueueItem in ActionsQueued.Values)
					{
						_classSize = _classSize + aQueueItem.ClassSize;
					}
				}

				return _classSize;
			}
		}
		#endregion

		#region Clone Method
		public MFTFileStatus Clone()
		{
			MFTFileStatus returnFileStatus = null;

			// The shallow copy shares reference-type members such as FileIdLocationList with the
			// original, so changing that list shows in both.
			returnFileStatus = (MFTFileStatus)this.MemberwiseClone();
			// A null dictionary is not rebuilt, so the copy's stays null
			// as well.
			if (ActionsQueued != null)
			{
				returnFileStatus.ActionsQueued = new Dictionary<byte, MFTActionsQueued>();
				foreach (MFTActionsQueued aAction in ActionsQueued.Values)
				{
					// Entries are keyed by their own Priority, not by the key they had, so two
					// entries with the same Priority make Add throw ArgumentException.
					returnFileStatus.ActionsQueued.Add(aAction.Priority, aAction.Clone());
				}
			}

			return returnFileStatus;
		}
		#endregion

		#region Constructors
		public MFTFileStatus()
		{
		}
		#endregion


	}
}
