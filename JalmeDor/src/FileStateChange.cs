/*
 * Describes one change to a file or folder for transfer: its file, instance, volume and root group
 * ids, the alteration time and flags telling whether it was added, deleted or updated. ToString
 * writes it as a single log line with the date shown to the second in 24-hour form.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileStateChange
	{
		/// <summary>
		/// Flags combine bitwise, so a newly added folder is Added | IsFolder, value 9.
		/// </summary>
		[Flags]
		public enum FileStateChange_Flags : int
		{
			None = 0x00,
			Added = 0x01,
			Deleted = 0x02,
			Updated = 0x04,
			IsFolder = 0x08
		}

		[DataMember(Order = 1)]
		public long FileId { get; set; }
		[DataMember(Order = 2)]
		public long FileInstanceId { get; set; }
		[DataMember(Order = 3)]
		public DateTime AlterDate { get; set; }
		[DataMember(Order = 4)]
		public FileStateChange_Flags Flags { get; set; }
		[DataMember(Order = 5)]
		public int VolumeId { get; set; }
		[DataMember(Order = 6)]
		public int RootGroupId { get; set; }

		public override string ToString()
		{
			StringBuilder l = new StringBuilder(2048);
			l.Append("FileStateChange ");
			l.AppendFormat("VolumeId={0:n0}", VolumeId);
			l.AppendFormat(", FileId={0:n0}", FileId);
			l.AppendFormat(", FileInstanceId={0:n0}", FileInstanceId);
			l.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			l.AppendFormat(", Flags={0}", Flags);
			l.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
			return l.ToString();
		}
	}
}
