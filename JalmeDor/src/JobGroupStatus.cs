/*
 * Describes a job group for data-contract transfer, with GUID and integer ids for the group and
 * its parent, an object status, flag bits and three names. ToString shows the GUID pair only when
 * GroupId is zero, and Clone makes a shallow copy.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using LandaRia;
using SPIStdEnumLib;
using System.Xml.Serialization;

namespace JalmeDor
{
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
	public class JobGroupStatus
	{
		[DataMember(Order = 1)]
		public Guid DBGuid { get; set; }

		[DataMember(Order = 2)]
		public Guid GroupIdGuid { get; set; }

		[DataMember(Order = 3)]
		public Guid ParentGroupIdGuid { get; set; }

		[DataMember(Order = 4)]
		public int GroupId { get; set; }

		[DataMember(Order = 5)]
		public int ParentGroupId { get; set; }

		[DataMember(Order = 10)]
		public SPIEnums.JobObjectStatus ObjectStatus { get; set; }

		/// <summary>
		/// These are bit flags; Deleted | Scheduled is 3 and prints as "Deleted, Scheduled".
		/// </summary>
		[Flags]
		public enum JobGroupStatus_Flags
		{
			None = 0,
			Deleted = 0x1,
			Scheduled = 0x2
		}

		[DataMember(Order = 11)]
		public JobGroupStatus_Flags Flags { get; set; }

		[DataMember(Order = 20)]
		public string GroupName { get; set; }

		[DataMember(Order = 21)]
		public string GroupDescription { get; set; }

		[DataMember(Order = 22)]
		public string SchedulerName { get; set; }

		public JobGroupStatus Clone()
		{
			return (JobGroupStatus)MemberwiseClone();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("JobGroupStatus ");
			// A zero GroupId selects the GUID pair for display; any other value shows the integer
			// pair instead, and never both.
			if (this.GroupId == 0) {
				sb.AppendFormat("GroupIdGuid={0}", this.GroupIdGuid);
				sb.AppendFormat(", ParentGroupIdGuid={0}", this.ParentGroupIdGuid);
			} else {
				sb.AppendFormat("GroupId={0:n0}", this.GroupId);
				sb.AppendFormat(", ParentGroupId={0:n0}", this.ParentGroupId);
			}
			sb.AppendFormat(", DBGuid={0}", this.DBGuid);
			sb.Append(Environment.NewLine);                   sb.Append("    ");
			sb.AppendFormat("ObjectStatus={0}", ObjectStatus);
			sb.AppendFormat(", Flags={0}", Flags);
			sb.AppendFormat(", ClassSize={0:n0}", ClassSize);
			sb.Append(Environment.NewLine);                  sb.Append("    ");
			sb.AppendFormat("GroupName={0}", this.GroupName);
			sb.AppendFormat(", GroupDescription={0}", GroupDescription);
			sb.AppendFormat(", SchedulerName={0}", this.SchedulerName);

			return sb.ToString();
		}

		public int ClassSize {
			get {
				// The fixed part is 96 bytes; the three strings are joined, with a null one adding
				// nothing to the concatenation, and then 6 plus the UTF-8 byte count is added, so
				// GroupName "G1", a null description and SchedulerName "S" give 96 + 6 + 3 = 105.
				int s = 16 + 32 + 32 + 4 + 4 + 4 + 4;
				UTF8Encoding enc = new UTF8Encoding();
				s += 6 + enc.GetByteCount(this.GroupName + this.GroupDescription + this.SchedulerName);
				return s;
			}
		}
	}
}
