using System;
using System.Text;
using System.Runtime.Serialization;
using LandaRia;
using System.Collections.Generic;
using System.Linq;

namespace JalmeDor
{
	/// <summary>
	/// Requests offered during a connection request from a peer to the server or vice versa.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class FileIOConnectData
	{
		[Flags]
		public enum ConnectFlags : int
		{
			None = 0x0,
			/// <summary>If the version of connecting program cannot be supported by the server, the server will reject the connection and and set this flag</summary>
			ClientMustUpgrade = 0x1,
			/// <summary>If the version of connecting program is supported, but a newere version than the server is expecting, the server will set this flag instead of refusing the connection.</summary>
			ClientUpgradeRecommended = 0x2,
			/// <summary>Indicates if the connecting client wants to use an encrypted communicated with the service</summary>
			UseWindowsCredential = 0x4,
			/// <summary>
			/// This flag is sent by the client when it wants to get rid of all connected callbacks that are already associated with it.  The service will
			/// drop call out to flush all existing connections so that the next query for callbacks will have all its need callbacks
			/// </summary>
			DropOldCallbacks = 0x8,
			GoodCertificate = 0x10,
			NotAnMFTService = 0x20,
			SendPublicCert = 0x40,
		}
        /// <summary>
        /// ExData carries error details back to the connecting side. It is printed only when
        /// present.
        /// </summary>
        [DataMember(Order = 1)]
        public MELRADEXExceptionData ExData { get; set; }

        [DataMember(Order = 2)]
		public string PublicCert { get; set;}

		[DataMember(Order = 3)]
		public string VersionString { get; set; }
        [DataMember(Order = 4)]
        public ConnectFlags Flags { get; set; }

        [DataMember(Order = 5)]
        public string ComputerName { get; set; }

        // This key is a foreign key for any vendors to key their own unique job Id.
        [DataMember(Order = 6)]
		public Guid JobKey { get; set;}

        [DataMember(Order = 7)]
        public bool ViaServiceBus { get; set; }

        [DataMember(Order = 8)]
        public string ConnectionConfig { get; set; }

        [DataMember(Order = 9)]
        public SPIBase.ProductIds ProductId { get; set; }

        [DataMember(Order = 10)]
        public int VersionInt { get; set; }

        [DataMember(Order = 11)]
        public SPIBase.SPIProgramIds ProgramId { get; set; }

        public override string ToString()
        {
            StringBuilder l = new StringBuilder(4096);

            l.AppendFormat("FileIOConnectData Flags={0}", Flags.ToString());
            l.AppendFormat(", VersionString={0}", VersionString);
            l.AppendFormat(", ComputerName={0}", ComputerName);
            l.AppendFormat(", JobKey={0}", JobKey.ToString());
            l.AppendFormat(", ViaServiceBus={0}", ViaServiceBus);
            // Only the presence of ConnectionConfig is logged, never its contents.
            l.AppendFormat(", ConnectionConfig={0}", ((ConnectionConfig ?? string.Empty).Length == 0) ? "Nothing" : "Present");
            l.Append(Environment.NewLine);
            l.Append("    ");
            l.AppendFormat("ProductId={0}", ProductId);
            l.AppendFormat(", ProgramId={0}", ProgramId);

            System.Collections.Generic.IEnumerable<byte> verBts = System.BitConverter.GetBytes(VersionInt).Reverse();
            l.Append(", VersionInt=");
            foreach (byte b in verBts)
            {
                l.Append(b.ToString());
                l.Append(".");
            }
            // This removes the trailing dot left by the loop. GetBytes on an int always yields
            // four bytes, so there is always one to remove.
            l.Remove(l.Length - 1, 1);
            l.AppendFormat(", PublicCert={0}", PublicCert);

            if (ExData != null)
            {
                l.Append(Environment.NewLine);
                l.Append(ExData.ToString(4));
            }

            return l.ToString();
        }
    }
}
