/*
 * Defines two property bags for the upgrade: one turns a flat file-state row into a `FileState`,
 * and the other describes a file or folder path and prints it for logs. `Clone` copies each scalar
 * and string field into a new `FileState`. It gives the copy its own security byte arrays, so
 * later edits to either object's arrays do not affect the other. `ToString` renders the path
 * definition as two lines. The two classes share no state and need no call order.
 */
using MFTDbHubLib;
using LandaRia;
using WelreRix;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Text;
using System.Timers;
using System.Windows.Threading;
using SPIStdEnumLib;

// This file contains classes that are specific to the upgrade.
namespace MFTDbUpgrade74
{
	class FileStateConvert
	{
		public long FileId { get; set; }
		public long FileInstanceId { get; set; }
		public long ParentFolderId { get; set; }
		public long NameChangeId { get; set; }
		public long? FRN1 { get; set; }
		public long? FRN2 { get; set; }
		public int VolumeId { get; set; }
		public string FileNameKey { get; set; }
		public string FileName { get; set; }
		public Guid RootPathId { get; set; }
		public DateTime ModificationDate { get; set; }
		public DateTime FileCreationDate { get; set; }
		public DateTime EventDate { get; set; }
		public int Attributes { get; set; }
		public int Flags { get; set; }
		public string FileHash { get; set; }
		public byte[] Security { get; set; }
		public byte[] ArchiveSecurity { get; set; }
		public long FileSize { get; set; }
		public int ArchiveNumber { get; set; }
		public int? EncryptionId { get; set; }
		public short AlterHubId { get; set; }
		public string AlterUser { get; set; }
		public int? RootGroupId { get; set; }

		// Make a deep copy
		public FileState Clone()
		{
			// Assigning the strings is enough because .NET strings are immutable.
			// `GetValueOrDefault` turns a null `RootGroupId` into 0.
			FileState FSC = new FileState()
			{
				AlterHubId = this.AlterHubId,
				AlterUser = this.AlterUser,
				ArchiveNumber = this.ArchiveNumber,
				Attributes = this.Attributes,
				EncryptionId = this.EncryptionId,
				EventDate = this.EventDate,
				FileCreationDate = this.FileCreationDate,
				FileHash = this.FileHash,
				FileId = this.FileId,
				FileInstanceId = this.FileInstanceId,
				FileName = this.FileName,
				FileNameKey = this.FileNameKey,
				FileSize = this.FileSize,
				Flags = this.Flags,
				FRN1 = this.FRN1,
				FRN2 = this.FRN2,
				ModificationDate = this.ModificationDate,
				NameChangeId = this.NameChangeId,
				ParentFolderId = this.ParentFolderId,
				RootGroupId = this.RootGroupId.GetValueOrDefault(),
				RootPathId = this.RootPathId,
				VolumeId = this.VolumeId,
			};
			// A null `Security` is left unassigned on the copy rather than replaced with an empty
			// array.
			if (this.Security != null)
			{
				FSC.Security = new byte[this.Security.Length];
				// A zero-length source still gets its own empty array; only the copy is skipped.
				if (Security.Length > 0) System.Array.Copy(this.Security, FSC.Security, Security.Length);
			}
			if (this.ArchiveSecurity != null)
			{
				FSC.ArchiveSecurity = new byte[this.ArchiveSecurity.Length];
				if (ArchiveSecurity.Length > 0) System.Array.Copy(this.ArchiveSecurity, FSC.ArchiveSecurity, ArchiveSecurity.Length);
			}
			return FSC;
		} // Clone()
	} // class FileStateConvert
	class FileIdDefinitionConvert
	{
		public long FileId { get; set; }
		public long? ParentFolderId { get; set; }
		public int VolumeId { get; set; }
		public bool IsFolder { get; set; }
		public string FullPathKey { get; set; }
		public string FullPath { get; set; }
		public string FullPathUpper { get; set; }
		public int Flags { get; set; }
		public int? RootGroupId { get; set; }
		public override string ToString()
		{
			// 4096 is only the starting capacity; longer paths make the builder grow.
			StringBuilder Bld = new StringBuilder(4096);
			Bld.AppendFormat("FileIdDefinitionConvert FileId={0:n0}", FileId);
			// A null parent prints as 0, so a root and a parent with id 0 look the same here.
			Bld.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId.GetValueOrDefault());
			Bld.AppendFormat(", VolumeId={0:n0}", VolumeId);
			// A null `RootGroupId` is formatted as empty text. For example, `RootGroupId=` prints
			// nothing after the equals sign.
			Bld.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			Bld.AppendFormat(", IsFolder={0}", IsFolder);
			Bld.AppendLine();
			Bld.AppendFormat("    FullPath={0}", FullPath);
			// The cast makes the output show flag names. A value with no matching name prints as
			// its number.
			Bld.AppendFormat(", Flags={0}", (SPIStdEnumLib.MFTEnums.FileIdDefinition_Flags)Flags);
			return Bld.ToString();
		} // ToString()


	} // FileIdDefinitionConvert()

} // namespace MFTDbUpgrade74
