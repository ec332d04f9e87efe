/*
 * Reports the connection state between a client and a destination machine, optionally via a third
 * machine, together with any exception data, and can print and copy itself.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class MFTConnectionStatus
	{
		#region Flags Enum
		/// <summary>
		/// Bits combine, so Connected plus RecoveredConnection is 3 and prints as "Connected,
		/// RecoveredConnection"; NotConnected is the value with no bits set.
		/// </summary>
		[Flags]
		public enum ConnectionStatuses
		{
			NotConnected = 0,
			Connected = 1,
			RecoveredConnection = 2,
			SourceIsService = 4,
			SendingToSource = 8,
			DelayFileCopies = 16,
			TestConnectionResponse = 32,
		}
		#endregion

		#region DataMembers
		[DataMember(Order = 1)]
		public string ClientMachineName { get; set; }

		[DataMember(Order = 2)]
		public string DestMachineName { get; set; }

		[DataMember(Order = 3)]
		public ConnectionStatuses MFTConnStatus { get; set; }

		[DataMember(Order = 4)]
		public SPIException exData { get; set; } = null;

		[DataMember(Order = 5)]
		public string ViaMachineName { get; set; } = "";

		[DataMember(Order = 6)]
		public Guid RequestId { get; set; }
		#endregion

		#region ToString Override
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.AppendFormat("MFTConnectionStatus ClientMachineName={0}", ClientMachineName);
			sb.AppendFormat(", DestMachineName={0}", DestMachineName);

			sb.Append(Environment.NewLine);
			sb.Append("    ");
			sb.AppendFormat("ViaMachineName={0}", ViaMachineName);
			sb.AppendFormat(", MFTConnectionStatus={0}", MFTConnStatus.ToString());
			sb.AppendFormat(", RequestId={0}", RequestId);

			if (exData != null)
			{
				sb.Append(Environment.NewLine);
				sb.Append(exData.ToString(4));
			}
			return sb.ToString();
		}
		#endregion

		#region Clone Method
		public MFTConnectionStatus Clone()
		{
			MFTConnectionStatus returnStatus = null;

			returnStatus = (MFTConnectionStatus)this.MemberwiseClone();
			// MemberwiseClone leaves both objects pointing at one exData, so the copy's reference
			// is replaced with the result of exData.Clone().
			if (exData != null) returnStatus.exData = exData.Clone();

			return returnStatus;
		}
		#endregion
	}
}
