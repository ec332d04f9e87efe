using System;
using System.Text;
using System.Runtime.Serialization;

namespace JalmeDor
{
	/// <summary>
	/// Request sent from a peer to the server or vice versa to end a connection.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class DisconnectRequest
	{
		/// <summary>
		/// None is the only value defined, so Flags is always zero unless a peer sends bits this
		/// type does not name.
		/// </summary>
		[Flags]
		public enum DisconnectFlags : int
		{
			None = 0x0,
		}

		/// <summary>
		/// This is the only member, and its Order starts at 2. The Order is what the wire format
		/// uses, so leave it as is.
		/// </summary>
		[DataMember(Order = 2)]
		public DisconnectFlags Flags { get; set; }

		public override string ToString()
		{
			StringBuilder l = new StringBuilder(4096);
			l.AppendFormat("{0} ", "DisconnectRequest");
			l.AppendFormat("Flags={0}", Flags);
			return l.ToString();
		}
	}
}
