using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
	/// <summary>Identifies a file in a file system by its file id</summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileIdLocation
	{
		/// <summary>
		/// Orders start at 2. Since Order drives serialization, keep these numbers so existing
		/// peers still match.
		/// </summary>
		[DataMember(Order = 2)]
		public long ParentFolderId { get; set; }
		[DataMember(Order = 3)]
		public long FileId { get; set; }
		/// <summary>
		/// This is set by the service from the node group, so a value sent by a client may be
		/// replaced.
		/// </summary>
		[DataMember(Order = 4)]
		public int RootGroupId { get; set; } // the FileIO service will set some things based on the node group, not necessarily available from the client.

		public override string ToString()
		{
			StringBuilder l = new StringBuilder();
			l.AppendFormat("{0} FileId={1:n0}", "FileIdLocation", FileId);
			l.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId);
			l.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
			return l.ToString();
		}
	}
}
