/*
 * Reports a service's version, clock and time-zone data, feature flags, OS and RDC version
 * numbers, an optional status message and per-connection latencies for data-contract transfer.
 * ToString lays these out as three fixed lines followed by optional latency and message lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class IOServiceStatus
	{
		/// <summary>Service Version String</summary>
		[DataMember(Order = 1)]
		public string ServiceVersionString { get; set; }

		/// <summary>MELRADEX System Version</summary>
		[DataMember(Order = 2)]
		public int ServiceVersion { get; set; }

		/// <summary>MELRADEX System Release</summary>
		[DataMember(Order = 3)]
		public int ServiceRelease { get; set; }

		[DataMember(Order = 4)]
		public DateTime DBDateZero { get { return _DBDateZero; } set { _DBDateZero = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		DateTime _DBDateZero;

		[DataMember(Order = 5)]
		public int TimeZoneUtcOffset { get; set; }

		[DataMember(Order = 6)]
		public DateTime CurrentUTCTime { get { return _CurrentUTCTime; } set { _CurrentUTCTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		DateTime _CurrentUTCTime;

		/// <summary>Local system time of process/service/core startup.</summary>
		[DataMember(Order = 7)]
		public DateTime ServiceStartTime { get { return _ServiceStartTime; } set { _ServiceStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); } }
		DateTime _ServiceStartTime;

		/// <summary>
		/// These are bit flags meant to be OR-ed; LockingInstalled | MFTService is 0x9, and
		/// ToString prints it as "LockingInstalled, MFTService".
		/// </summary>
		[Flags]
		public enum SystemFeatures
		{
			None = 0,
			LockingInstalled = 0x1,
			DelayFileCopies = 0x2,
			MaxActiveCopiesReached = 0x4,
			MFTService = 0x8,
		};

		[DataMember(Order = 8)]
		public SystemFeatures SystemFeatureFlags { get; set; }

		[DataMember(Order = 9)]
		public string OSVersionString { get; set; }

		/// <summary>Subscriber version number, Used to determine if the server is out of date and needs to use older API set.</summary>
		[DataMember(Order = 10)]
		public int RDCVersion { get; set; }

		[DataMember(Order = 11)]
		public int MinimumRDCVersion { get; set; }

		/// <summary>Should be used to send data regarding server component status during client alerts etc..</summary>
		[DataMember(Order = 12)]
		public string StatusMessage { get; set; }

		/// <summary>Latency to the Hub, PubSub, etc</summary>
		[DataMember(Order = 13)]
		public Dictionary<string, float> ConnectionsLatency { get; set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(1024);
			// These properties always hold the Unspecified kind, so ToLocalTime treats them as UTC
			// and shifts them by this machine's offset; CurrentUTCTime is printed both raw and
			// shifted.
			sb.Append(String.Format("IOServiceStatus ServiceVersionString={0}, ServiceVersion={1}, ServiceRelease={2}", ServiceVersionString, ServiceVersion, ServiceRelease) + Environment.NewLine
				+ "    ".ToString() + String.Format("ServiceStartTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}, SystemFeatureFlags={1}, OSVersionString={2}", ServiceStartTime.ToLocalTime(), SystemFeatureFlags.ToString(), OSVersionString) + Environment.NewLine
				+ "    ".ToString() + String.Format("CurrentUTCTime={0:yyyy-MM-dd HH:mm:ss}, .ToLocalTime={1:yyyy-MM-dd HH:mm:ss}, DBDateZero={2:yyyy-MM-dd HH:mm:ss}, TimeZoneUtcOffset={3}, RDCVersion={4}, MinimumRDCVersion={5}", CurrentUTCTime, CurrentUTCTime.ToLocalTime(), DBDateZero, TimeZoneUtcOffset, RDCVersion, MinimumRDCVersion));
			// A null latency map is skipped; otherwise each entry gets its own line, in the
			// dictionary's enumeration order, with the value to three decimals and a "ms" suffix.
			if (this.ConnectionsLatency != null) {
				foreach (KeyValuePair<string, float> cur in this.ConnectionsLatency) {
					sb.Append(Environment.NewLine);
					sb.AppendFormat("    Latency to {0} = {1:n3}ms", cur.Key, cur.Value);
				}
			}
			// A null or empty StatusMessage adds nothing.
			if ((this.StatusMessage ?? string.Empty).Length > 0) {
				sb.Append(Environment.NewLine);
				sb.Append("    StatusMessage=");
				sb.Append(this.StatusMessage);
			}

			return sb.ToString();
		}


		public IOServiceStatus()
		{
			// The dates start at DBDateZero through their setters, while ConnectionsLatency and
			// the strings stay null, which ToString tolerates.
			this.DBDateZero        = SPIBase.DBDateZero;
			this.CurrentUTCTime    = SPIBase.DBDateZero;
			this.ServiceStartTime  = SPIBase.DBDateZero;
		}
	}
}
