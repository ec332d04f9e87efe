using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;

namespace MFTDbHistoryLib
{
	/// <summary>
	/// One row per file or folder identity in a volume. FileId alone is not unique across volumes.
	/// </summary>
	public class FileIdDefinition : IIdentifier<long>
	{

		/// <summary>
		/// The collections are created up front so that navigation properties are never null on new
		/// entities before they are attached.
		/// </summary>
		public FileIdDefinition()
		{
			this.FileIdDefinitions1 = new HashSet<FileIdDefinition>();
			this.FileStates = new HashSet<FileState>();
		}

		/// <summary> The file Identifier within the volume. A System.Int64 which is the nTFS ID of the file -- maintained by NtfsXplorer.  NOT globally unique, ensure to include the volumeId in database searches to maintain ID Uniqueness within the database. </summary>
		public long FileId { get; set; }

		/// <summary>The parent folder ID within the volume.  A System.Int64 which is the nTFS Parent Folder ID of the folder containing this file -- maintained by NtfsXplorer. NULL block required for self-contained root folders.</summary>
		public long? ParentFolderId { get; set; }

		/// <summary>The Volume ID of the Volume; determined from the full path </summary>
		public int VolumeId { get; set; }

		/// <summary> Indicates that the entry is a folder and not a file.  </summary>
		public bool IsFolder { get; set; }

		/// <summary>Normalized key, in the volume’s case, of the full path of the file or folder. System.String </summary>
		public string FullPathKey { get; set; }

		/// <summary>The full path of the file relative to the root -- perfect match with symlink correction. System.String</summary>
		public string FullPath { get; set; }

		/// <summary>Uppercase invariant invariant Name.ToUpperInvariant() of the file without the folder path. System.String</summary>
		public string FullPathUpper { get; set; }

		/// <summary> Binary mask of special parameters about the file. Not using "Premature optimization is the root of all evil" :) </summary>
		public int Flags { get; set; }

		/// <summary> When FileId = RootGroupId, This is the RootGroupId of the RootGroup. Otherwise not used in this table -- accessed via the RootGroup property on FileIdDefinitions.FileIdDefinitions1.RootGroupId; </summary>
		public int RootGroupId { get; set; }

		/// <summary>
		/// Children whose FileIdDefinition1 points at this entry.
		/// </summary>
		public virtual ICollection<FileIdDefinition> FileIdDefinitions1 { get; set; }

		/// <summary>
		/// Parent entry. ParentFolderId may be null for a self-contained root folder.
		/// </summary>
		public virtual FileIdDefinition FileIdDefinition1 { get; set; }

		public virtual ICollection<FileState> FileStates { get; set; }

		[Flags]
		public enum FileIdDefinition_Flags
		{
			/// <summary>
			/// No flag bits are defined yet, so TypedFlags prints any nonzero Flags as a number.
			/// </summary>
			None = 0
		}

		/// <summary>
		/// The identifier is FileId only. Entries on different volumes can collide when they are
		/// compared by Id.
		/// </summary>
		long IIdentifier<long>.Id { get => FileId; set => FileId = value; }

		public FileIdDefinition_Flags TypedFlags
		{
			get => (FileIdDefinition_Flags)Flags;
			set => Flags = (int) value;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("FileIdDefinition VolumeId={0:n0}", VolumeId);
			sb.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			// A null parent prints as 0.
			sb.AppendFormat(", ParentFolderId={0:n0}", (ParentFolderId ?? 0));
			sb.AppendFormat(", FileId={0:n0}", FileId);
			sb.AppendFormat(", IsFolder={0}", IsFolder);
			sb.AppendFormat(", Flags={0}", TypedFlags);
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    FullPath={0}", FullPath);
			sb.Append(Environment.NewLine);
			sb.AppendFormat("    FullPathUpper={0}", FullPathUpper);
			sb.AppendFormat(", FullPathKey={0}", FullPathKey);
			return sb.ToString();
		}

	}
}
