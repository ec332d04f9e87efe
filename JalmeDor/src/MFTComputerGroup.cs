/*
 * Carries one computer group folder, with its id, parent id, type, name, description and flags, as
 * a serializable data contract, and offers a text dump, a size figure and a copy.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using static SPIStdEnumLib.MFTEnums;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTComputerGroup
	{
		#region DataMembers
		/// <summary>
		/// V5.0.4 Introduced. Agents don't need many of the other properties,
		/// They're really only needed by the GUI program.
		/// </summary>
		[DataMember(Order = 1)]
		public Guid ServerFolderId { get; set; }

		[DataMember(Order = 2)]
		public Guid ParentFolderId { get; set; }

		[DataMember(Order = 3)]
		public ServerFolder_Types ServerFolderType { get; set; }
		// Putting in even for agent because of Exclude unknown with servers being deleted.

		[DataMember(Order = 4)]
		public string FolderName { get; set; }

		[DataMember(Order = 5)]
		public string FolderDescription { get; set; }

		[DataMember(Order = 6)]
		public ServerFolder_Flags Flags { get; set; }
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(2048);
			sb.AppendFormat("MFTComputerGroup ServerFolderType={0}", ServerFolderType);
			sb.AppendFormat(", FolderName={0}", FolderName);
			sb.AppendFormat(", Flags={0}", Flags);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("FolderDescription={0}", FolderDescription);
			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ServerFolderId={0}", ServerFolderId);
			sb.AppendFormat(", ParentFolderId={0}", ParentFolderId);

			return sb.ToString();
		}
		#endregion

		#region WCFClassSize Property
		public int ClassSize
		{
			get
			{
				// The fixed part is 56; adding four plus the UTF-8 byte count of FolderName and
				// FolderDescription joined, with null read as empty, gives for example 56 + 4 + 3
				// = 63 for name "Web" and no description.
				int classSize =
					16 + 16 + // ServerFolderId, ParentFolderId
					(8 + 16); // ServerFolderType, Flags
				UTF8Encoding encoder = new UTF8Encoding();
				classSize = classSize + (4 + encoder.GetByteCount(FolderName + FolderDescription));

				return classSize;
			}
		}
		#endregion

		#region Clone Method
		public MFTComputerGroup Clone()
		{
			// MemberwiseClone copies fields one for one; all members are Guids, enums or immutable
			// strings, so the copy can be changed without touching the original.
			return (MFTComputerGroup)this.MemberwiseClone();
		}
		#endregion

		#region Constructors
		public MFTComputerGroup()
		{
		}
		#endregion
	}
}
