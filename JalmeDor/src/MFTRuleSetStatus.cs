/*
 * Carries one rule set's identity, enabled state, flags, alert and state-scan counts, three times
 * and an optional nested MFTRootStats block for clients. The time setters keep the ticks but force
 * Unspecified kind, and ToString then prints each time through ToLocalTime. ClassSize adds a fixed
 * guess, the UTF-8 length of the two names and the nested statistics' own estimate. Clone makes a
 * shallow copy and then swaps in a clone of the statistics, which in turn copies any queued
 * actions.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SPIStdEnumLib;

namespace JalmeDor
{
    /// <summary>
    /// Class for storing statistics available to clients from getting operations.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTRuleSetStatus
    {
        /// <summary>
        /// These backing fields are written only by the property setters below, so each holds
        /// DateTimeKind.Unspecified, including after deserialization through the data members.
        /// </summary>
        private DateTime _LastStartTime;
        private DateTime _LastStopTime;
        private DateTime _NextScheduledRunTime;

        [DataMember(Order = 1)]
        public Guid RuleSetId { get; set; }
        [DataMember(Order = 2)]
        public string RuleSetName { get; set; }
        [DataMember(Order = 3)]
        public MFTEnums.RuleSet_Flags RuleSetFlags { get; set; }
        [DataMember(Order = 4)]
        public MFTRootStats RuleSetStatistics { get; set; }
        [DataMember(Order = 5)]
        public bool IsEnabled { get; set; }
        [DataMember(Order = 6)]
        public SPIEnums.PermissionGrantedFlags PermissionsGranted { get; set; }
        /// <summary>
        /// Order 7 is not used. Member order decides wire order, so changing these numbers breaks
        /// compatibility with existing peers.
        /// </summary>
        [DataMember(Order = 8)]
        public int ResolvedAlerts { get; set; }
        [DataMember(Order = 9)]
        public int NumQueuedStateScans { get; set; }
        [DataMember(Order = 10)]
        public int NumDelayedStateScans { get; set; }
        [DataMember(Order = 11)]
        public SPIEnums.JobObjectStatus RuleSetStatus { get; set; }
        [DataMember(Order = 12)]
        public string DesktopFolderName { get; set; }
        [DataMember(Order = 13)]
        public Guid DesktopFolderId { get; set; }

        /// <summary>
        /// Times jump to Order 20 and beyond, leaving room for more data members before them.
        /// </summary>
        [DataMember(Order = 20)]
        public DateTime LastStartTime
        {
            get { return _LastStartTime; }
            // SpecifyKind changes only the kind: a UTC value of 10:00 is stored as 10:00
            // Unspecified, with no conversion to local time.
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

        /// <summary>
        /// JobType sits at Order 23, after the times, so the Order numbers do not follow the order
        /// the members are declared in.
        /// </summary>
        [DataMember(Order = 23)]
        public SPIEnums.SyncObjectTypes JobType { get; set; }

        public int ClassSize
        {
            get
            {
                int ClassSize = 0;

                // Fixed guesses add up to 24 + 4 + 32 + 24 + 32 = 116 bytes before any names or
                // statistics are counted.
                ClassSize = 4 * 6;
                ClassSize += 4;
                ClassSize += 32;
                ClassSize += 24;
                ClassSize += 32;

                // For example, a RuleSetName "Sales" and DesktopFolderName "Docs" give 9 UTF-8
                // bytes plus the 4-byte allowance, so the total is 129 before statistics.
                UTF8Encoding UTF8Enc = new UTF8Encoding();

                // A null RuleSetName or DesktopFolderName counts as empty.
                ClassSize += 4 + UTF8Enc.GetByteCount(this.RuleSetName + this.DesktopFolderName);

                // With no statistics the estimate stops at the fixed part and the names; otherwise
                // the nested estimate, including its folder scans and queued actions, is added.
                if (this.RuleSetStatistics != null)
                {
                    ClassSize += this.RuleSetStatistics.ClassSize;
                }

                return ClassSize;
            }
        }

        /// <summary>
        /// Builds one unindented header line followed by 4-space continuation lines; the statistics
        /// block is appended only when RuleSetStatistics is set.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("MFTRuleSetStatus RuleSetName={0}", this.RuleSetName);
            sb.AppendFormat(", JobType={0}", this.JobType);
            sb.AppendFormat(", RuleSetStatus={0}", this.RuleSetStatus);
            sb.AppendFormat(", RuleSetId={0}", this.RuleSetId);

            sb.Append(Environment.NewLine);
            sb.Append(@"    ");
            sb.AppendFormat("DesktopFolderName={0}", this.DesktopFolderName);
            sb.AppendFormat(", DesktopFolderId={0}", this.DesktopFolderId);
            // Reading ClassSize here runs the whole estimate, including the nested statistics,
            // each time the string is built.
            sb.AppendFormat(", ClassSize={0:n0}", this.ClassSize);

            sb.Append(Environment.NewLine);
            sb.Append(@"    ");
            sb.AppendFormat("IsEnabled={0}", this.IsEnabled);
            sb.AppendFormat(", RuleSetFlags={0}", this.RuleSetFlags);
            sb.AppendFormat(", ResolvedAlerts={0:n0}", this.ResolvedAlerts);
            sb.AppendFormat(", PermissionsGranted={0}", this.PermissionsGranted);

            sb.Append(Environment.NewLine);
            sb.Append(@"    ");
            // ToLocalTime treats these Unspecified values as UTC when it converts them.
            sb.AppendFormat("LastStartTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastStartTime.ToLocalTime());
            sb.AppendFormat(", LastStopTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastStopTime.ToLocalTime());
            // A default time is year 0001 with Unspecified kind, so converting it from UTC can
            // shift it by the local offset.
            sb.AppendFormat(", NextScheduledRunTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.NextScheduledRunTime.ToLocalTime());

            sb.Append(Environment.NewLine);
            sb.Append(@"    ");
            sb.AppendFormat("NumQueuedStateScans={0:n0}", this.NumQueuedStateScans);
            sb.AppendFormat(", NumDelayedStateScans={0:n0}", this.NumDelayedStateScans);

            if (this.RuleSetStatistics != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(@"    ");
                sb.Append("RuleSetStatistics: ");
                // Indent 4 lines up the first statistics line's padding with the other
                // continuation lines.
                sb.Append(this.RuleSetStatistics.ToString(4));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Clones this thing...
        /// Copies primitive fields first then specific - must update when changed
        /// </summary>
        /// <returns></returns>
        public MFTRuleSetStatus Clone()
        {
            MFTRuleSetStatus clone = null;
            // MemberwiseClone copies the value fields and shares the string references; strings
            // cannot be changed in place, so sharing them is harmless.
            clone = this.MemberwiseClone() as MFTRuleSetStatus;

            if (this.RuleSetStatistics != null)
            {
                // Deep-copies the statistics, so changing the clone's counters does not change
                // this instance.
                clone.RuleSetStatistics = this.RuleSetStatistics.Clone();
            }

            // When RuleSetStatistics is null the clone also has null statistics.
            return clone;
        }
    }
}
