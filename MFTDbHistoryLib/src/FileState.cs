using LandaRia;
using SPIStdEnumLib;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib
{
	/// <summary>
	/// One recorded state of a file. Several rows can share a FileId, while FileInstanceId
	/// distinguishes each state.
	/// </summary>
	public class FileState : IIdentifier<long>
	{
		/// <summary> The file Identifier within the volume. NOT globally unique, ensure to include the volumeId in database searches to maintain ID Uniqueness within the database.</summary>
		public long FileId { get; set; }

		/// <summary> A globally unique ID uniquely identifying this state data in the SQLServer database.  Immutable after being recorded by ReflectLinks. </summary>
		public long FileInstanceId { get; set; }

		/// <summary> The parent folder State Identifier identifying this file in the volume.  </summary>
		public long ParentFolderId { get; set; }

		/// <summary> The StateChangeId of this state from the volume -- may be out of sync with current state in delayed reads observed on the host.</summary>
		public long NameChangeId { get; set; }

		/// <summary>The FileId of the file OR FRN1 from the NtfsXplorer FILERECORD if the appropriate 128-bit value stamping flags are set in the SPIList.  This shortcut enables

		/// lookup of Files given a parent ID and a file FRN without querying the database.  By default, NtfsLibrary is configured to lookup a file using an FRN when an item is renamed

		/// to enable proper tracking of rename operations. Only non-zero FRN_file_record_number values have use. Top 64 bits of 128 bit ID. FileId is bottom 64 bits. </summary>
		public long? FRN1 { get; set; }

		/// <summary> If FRN1 is zero, this is a rare corner case where the FRN file record number is 128-bit and this is the bottom 64 bit of the value.  In most cases (but not all - particularly for opaque network interfaces), file record numbers are  64 bit. </summary>
		public long? FRN2 { get; set; }

		/// <summary> The SQLServer Volume.VolumeId for the file.</summary>
		public int VolumeId { get; set; }

		/// <summary> Uppercase invariant Name of the file without the folder path. </summary>
		public string FileNameKey { get; set; }

		/// <summary> The full name and extension of the file without the folder path. </summary>
		public string FileName { get; set; }

		/// <summary> The databsae identifier for the RootPath item -- the root ofthe file``           </summary>
		public Guid RootPathId { get; set; }

		/// <summary> The file.LastWriteTimeUtc.ToUniversalTime.Ticks value that was used to determine if the file needs to be updated during a full refresh </summary>
		public DateTime ModificationDate { get; set; }

		/// <summary> The file.CreationTimeUtc.ToUniversalTime.Ticks value that was used to determine if the file needs to be updated during a full refresh </summary>
		public DateTime FileCreationDate { get; set; }

		/// <summary> The estimated date/time for this event as recorded by the computer clock when the observation occurred. This always should be within a few minutes (at most) of the local clock. </summary>
		public DateTime EventDate { get; set; }

		/// <summary> An IOFileAttributes value that describes the attriutes of the file, to determine if the file needs to be updated during a full refresh </summary>
		public int Attributes { get; set; }

		/// <summary> Binary mask of special parameters about the file. Not using "Premature optimization is the root of all evil" :) </summary>
		public int Flags { get; set; }

		/// <summary> When not NULL this contains a BASE64 encoded byte array of a Soft MD5 hash string computed on a file up to 256K in size and the current states length and last write date.  This is a quick test to determine if a file still needs work even though the state in the opposite Hourglass and Waypoint is the same. </summary>
		public string FileHash { get; set; }

		/// <summary> The AccessControlList of the file. Note that the length time stamp and any reparse point informaiton is bundled with the security info to make this state search faster and remove dependency on having an FRN (as in version 1 of MFTDb). - These values serialized into a byte array via using a bundled data structure and a struct.</summary>
		public byte[] Security { get; set; }

		/// <summary> The Archive SecurityDescriptor associated with the file if enabled by MFT. </summary>
		public byte[] ArchiveSecurity { get; set; }

		/// <summary>
		/// Length of the file in bytes at the time of this state.
		/// </summary>
		public long FileSize { get; set; }

		/// <summary> Just what the archive number indicates.  In SureSync v5 in a manft folder the value must be the same as the LibraryId.  In SureSync 6 it must be the same in manft and any connected archive folder. </summary>
		public int ArchiveNumber { get; set; }

		/// <summary> The SQLServer EncryptionId value for files being encrypted or recovered. Must be supplied by an encryption engine. </summary>
		public int? EncryptionId { get; set; }

		/// <summary> This value is a value determined by SPIBase.SPI_HubId which identifies the generator of information for the file. When an application runs on a host it sets a custom static value usually from 1 to 65536 for a hub and above that for spokes.  800 series service status objects are hubless and always set to a value of 0.  When tracing how a state change occured this is an important starting point to examine to know where to investigate. </summary>
		public short AlterHubId { get; set; }

		/// <summary> The alter user name of the user that went responsible for this action, if availabe. SMB, NFS and some other interfaces always send a user even a user of "" is returned to get to the RootGroup fpor example. </summary>
		public string AlterUser { get; set; }

		/// <summary> Duplicated info when needed for accelerated lookup </summary>
		public int RootGroupId { get; set; }

		/// <summary>
		/// Owning identity entry for this state.
		/// </summary>
		public virtual FileIdDefinition FileIdDefinition { get; set; }


		/// <summary>
		/// These bits are stored in Flags. Their values are persisted, so existing bits must not be
		/// renumbered.
		/// </summary>
		[Flags]
		public enum FileState_Flags
		{
			None = 0,
			MayNotExist = 0x1,
			SHA512Crypto = 0x2,
			SHA256Crypto = 0x4,
			ArchiveAttrsOnly = 0x8,
			ForBackupFile = 0x10,
			FromJournal = 0x20,
			FromMFTAction = 0x40,
			FromScan = 0x80,
			FromRenameNew = 0x100,
			FromRenameOld = 0x200,
			ArchiveFolder = 0x400,
			ArchiveDelete = 0x800,
			ArchiveFile = 0x1000,
			SkipChangeCompare = 0x2000,
			ArchiveDateStream = 0x4000,
			ParentIdInPath = 0x8000,
			CreateJournalEvent = 0x10000,
			IgnoreInStateLoads = 0x20000
		}


		/// <summary> For In memory processing only we dump these WaypointRow, HourglassRow entities into IIdentified types so queries work between local and server forms in terms of finding a state.  This member gets you back to the entity state based on an id.  Obviously not physical saved.</summary>
		long IIdentifier<long>.Id { get => FileId; set => FileId = value; }

		/// <summary>
		/// Typed view over the stored int Flags. Both accessors go through the same field.
		/// </summary>
		public FileState_Flags TypedFlags
		{
			get => (FileState_Flags)Flags;
			set => Flags = (int)value;
		}

		/// <summary>
		/// Field-by-field copy. The byte arrays are copied into new arrays, so editing the clone's
		/// Security data does not alter this instance.
		/// </summary>
		public FileState Clone()
		{
			// The FileIdDefinition navigation property is not copied, so the clone is detached
			// from the parent entity.
			var ret = new FileState();

			ret.AlterHubId = this.AlterHubId;
			ret.AlterUser = this.AlterUser;
			ret.ArchiveNumber = this.ArchiveNumber;
			ret.Attributes = this.Attributes;
			ret.EncryptionId = this.EncryptionId;
			ret.EventDate = this.EventDate;
			ret.FileCreationDate = this.FileCreationDate;
			ret.FileHash = this.FileHash;
			ret.FileId = this.FileId;
			ret.FileInstanceId = this.FileInstanceId;
			ret.FileName = this.FileName;
			ret.FileNameKey = this.FileNameKey;
			ret.FileSize = this.FileSize;
			ret.Flags = this.Flags;
			ret.FRN1 = this.FRN1;
			ret.FRN2 = this.FRN2;
			ret.ModificationDate = this.ModificationDate;
			ret.NameChangeId = this.NameChangeId;
			ret.ParentFolderId = this.ParentFolderId;
			ret.RootGroupId = this.RootGroupId;
			ret.RootPathId = this.RootPathId;
			ret.VolumeId = this.VolumeId;

			// A null array stays null and an empty array stays empty. The distinction is kept.
			if (this.Security != null)
			{
				ret.Security = new byte[this.Security.Length];
				if (this.Security.Length > 0)
				{
					Array.Copy(this.Security, ret.Security, this.Security.Length);
				}
			}
			if (this.ArchiveSecurity != null)
			{
				ret.ArchiveSecurity = new byte[this.ArchiveSecurity.Length];
				if (this.ArchiveSecurity.Length > 0)
				{
					Array.Copy(this.ArchiveSecurity, ret.ArchiveSecurity, this.ArchiveSecurity.Length);
				}
			}

			return ret;
		}


		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);

			sb.AppendFormat("FileState VolumeId={0:n0}", VolumeId);
			sb.AppendFormat(", FileId={0:n0}", FileId);
			sb.AppendFormat(", FileInstanceId={0:n0}", FileInstanceId);
			sb.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			sb.AppendFormat(", RootPathId={0}", RootPathId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ParentFolderId={0:n0}", ParentFolderId);
			sb.AppendFormat(", FileName={0}", FileName);
			sb.AppendFormat(", FileNameKey={0}", FileNameKey);
			if (FRN1 != null)
			{
				sb.Append(Environment.NewLine);
				sb.Append("    ");
				// A null FRN2 also takes the two-part branch, and the null argument then formats
				// as empty.
				if (FRN2 == 0)
				{
					// 64-bit FRN printed as 16 hex digits. For example, 0x1F prints as
					// FRN=0x000000000000001f.
					sb.AppendFormat("FRN=0x{0:x16}", FRN1);
				}
				else {
					// For a 128-bit FRN, the high part is unpadded and the low part is padded to
					// 16 digits.
					sb.AppendFormat("FRN=0x{0:x}{1:x16}", FRN1, FRN2);
				}
			}
			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ModificationDate={0:yyyy-MM-dd HH:mm:ss.FFF}", ModificationDate);
			sb.AppendFormat(", FileCreationDate={0:yyyy-MM-dd HH:mm:ss.FFF}", FileCreationDate);
			sb.AppendFormat(", EventDate={0:yyyy-MM-dd HH:mm:ss.FFF}", EventDate);
			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("Attributes={0}", (FileAttributes)Attributes);
			sb.AppendFormat(", Flags={0}", TypedFlags);
			sb.AppendFormat(", NameChangeId={0:n0}", NameChangeId);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ArchiveNumber={0:n0}", ArchiveNumber);
			sb.AppendFormat(", FileSize={0:n0}", FileSize);
			sb.AppendFormat(", FileHash={0}", FileHash);
			// Only lengths are printed, so security descriptors never reach the log text.
			int Sec = 0;
			if (Security != null) Sec = Security.Length;
			sb.AppendFormat(", Security.Length={0:n0}", Sec);
			int ArcSec = 0;
			if (ArchiveSecurity != null) ArcSec = ArchiveSecurity.Length;
			sb.AppendFormat(", ArchiveSecurity.Length={0:n0}", ArcSec);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("EncryptionId={0}", (EncryptionId == null) ? "(Nothing)" : EncryptionId.ToString());
			sb.AppendFormat(", AlterHubId={0}", AlterHubId);
			sb.AppendFormat(", AlterUser={0}", AlterUser);

			return sb.ToString();
		}

	}
}
