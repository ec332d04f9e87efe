/*
 * Carries the status of one rule-set group across a WCF data contract: identity, name, flags,
 * permissions, status, three schedule times and an embedded MFTRootStats with the group's totals.
 * The time setters strip the DateTimeKind, and ToString later converts those times as if they were
 * UTC. ClassSize adds fixed byte counts to the UTF-8 length of GroupName and to the nested
 * statistics' own estimate. Clone pairs a shallow copy with MFTRootStats.Clone so the copy does
 * not share the statistics object.
 */
using System;
using SPIStdEnumLib;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Text;
using System.ServiceModel.Channels;

namespace JalmeDor
{
    /// <summary>
    /// Class to represent instance of MFTRuleSetGroup.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTRuleSetGroupStatus
    {
        private DateTime _LastStartTime;
        private DateTime _LastStopTime;
        private DateTime _NextScheduledRunTime;

        /// <summary>
        /// Order only sets member sequence in the serialized contract; the jump from 7 to 20 below
        /// is allowed because the serializer sorts by value and does not need contiguous numbers.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid GroupId { get; set; }

        [DataMember(Order = 2)]
        public Guid ParentGroupId { get; set; }

        [DataMember(Order = 3)]
        public string GroupName { get; set; }
        [DataMember(Order = 4)]
        public MFTEnums.DesktopFolders_Flags GroupFlags { get; set; }
        [DataMember(Order = 5)]
        public MFTRootStats GroupStatistics { get; set; }
        [DataMember(Order = 6)]
        public SPIEnums.PermissionGrantedFlags PermissionsGranted { get; set; }
        [DataMember(Order = 7)]
        public SPIEnums.JobObjectStatus GroupStatus { get; set; }

        [DataMember(Order = 20)]
        public DateTime LastStartTime
        {
            get { return _LastStartTime; }
            // SpecifyKind keeps the ticks and relabels only the Kind, so a local or UTC value is
            // stored with the same clock reading and no zone marker.
            set { _LastStartTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 21)]
        public DateTime LastStopTime
        {
            get { return _LastStopTime; }
            set { _LastStopTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        [DataMember(Order = 22)]
        public DateTime NextScheduledRunTime
        {
            get { return _NextScheduledRunTime; }
            set { _NextScheduledRunTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }

        public int ClassSize
        {
            get
            {
                int ClassSize = 0;

                // Fixed part of the estimate: 4 + 8, then 16 for GroupId, 24 for the object header
                // and 32 more, giving 84 before any strings.
                ClassSize = 4 + 8;
                ClassSize += 16; // GroupId is 16
                ClassSize += 24; // Std Class Size
                ClassSize += 32;

                UTF8Encoding UTF8Enc = new UTF8Encoding();

                // A null GroupName counts as empty; a name such as "Sales" adds 4 + 5 = 9, giving
                // 93 before the nested statistics.
                ClassSize += 4 + UTF8Enc.GetByteCount(this.GroupName ?? "");

                if (this.GroupStatistics != null)
                {
                    ClassSize += this.GroupStatistics.ClassSize;
                }

                return ClassSize;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("MFTRuleSetGroupStatus GroupName={0}", this.GroupName);
            sb.AppendFormat(", GroupId={0}", this.GroupId);
            sb.AppendFormat(", ParentGroupId={0}", this.ParentGroupId);

            sb.Append(Environment.NewLine);
            sb.AppendFormat("GroupStatus={0}", this.GroupStatus);
            sb.AppendFormat(", GroupFlags={0}", this.GroupFlags);
            sb.AppendFormat(", PermissionsGranted={0}", this.PermissionsGranted);
            sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);

            sb.Append(Environment.NewLine);
            // ToLocalTime treats an Unspecified value as UTC, so the printed times assume the
            // stored values were UTC.
            sb.AppendFormat("LastStartTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastStartTime.ToLocalTime());
            sb.AppendFormat(", LastStopTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastStopTime.ToLocalTime());
            sb.AppendFormat(", NextScheduledRunTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.NextScheduledRunTime.ToLocalTime());

            if (this.GroupStatistics != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append("RuleSetStatistics: ");
                // Called with no indent, so the statistics' header follows the label directly and
                // its later lines are indented four spaces.
                sb.Append(this.GroupStatistics.ToString());
            }

            return sb.ToString();
        }
        /// <summary>
        /// Clones this thing...
        /// Copies primitive fields first then specific - must update when changed
        /// </summary>
        /// <returns></returns>
        public MFTRuleSetGroupStatus Clone()
        {
            MFTRuleSetGroupStatus clone = null;
            clone = this.MemberwiseClone() as MFTRuleSetGroupStatus;

            if (this.GroupStatistics != null)
            {
                // MemberwiseClone leaves both objects pointing at one MFTRootStats, so the copy
                // gets its own clone; MFTRootStats.Clone sets ActiveFolderScans to null in that
                // clone.
                clone.GroupStatistics = this.GroupStatistics.Clone();
            }

            return clone;
        }
    }
}
