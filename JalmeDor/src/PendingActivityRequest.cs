/*
 * Holds a serializable request for pending activity. It carries root path, rule set, volume,
 * folder and group identifiers, a record range, and optional sort fields and command text. Apart
 * from its properties, only `ToString` has logic, producing multi-line log text for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using LandaRia;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class PendingActivityRequest
    {

        #region Enums

        /// <summary>
        /// Only `None` is defined, so `Flags` prints as "None" unless raw numeric bits are
        /// assigned.
        /// </summary>
        [Flags]
        public enum ActivityFlags
        {
            None = 0x00,
        }
        #endregion Enums

        #region Properties

        [DataMember(Order = 2)]
        public Guid RootPathId { get; set; }
        [DataMember(Order = 3)]
        public Guid RuleSetId { get; set; }
        [DataMember(Order = 4)]
        public Int32 VolumeId { get; set; }
        [DataMember(Order = 5)]
        public Int64 ParentFolderId { get; set; }
        [DataMember(Order = 7)]
        public String SubfolderPath { get; set; }
        [DataMember(Order = 20)]
        public ActivityFlags Flags { get; set; }
        [DataMember(Order = 31)]
        public String CommandText { get; set; }
        [DataMember(Order = 34)]
        public Int32 RangeStart { get; set; }
        [DataMember(Order = 35)]
        public Int32 RangeNumRecords { get; set; }
        [DataMember(Order = 40)]
        public Int32 ServerId { get; set; }
        [DataMember(Order = 44)]
        public List<SortFieldEntry> SortFieldList { get; set; }
        [DataMember(Order = 45)]
        public Guid GroupId { get; set; }
        [DataMember(Order = 48)]
        public Int32 RootGroupId { get; set; }

        #endregion

        #region Methods


        /// <summary>
        /// `Flags` is printed both on the first line and again before the range values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder SB = new StringBuilder(4096);
            SB.AppendFormat("{0} ", "PendingActivityRequest");

            SB.AppendFormat("Flags={0}", Flags);
            SB.Append(Environment.NewLine);

            SB.AppendFormat("    ServerId={0:n0}", ServerId);
            SB.AppendFormat(", RootPathId={0}", RootPathId);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    VolumeId={0:n0}", VolumeId);
            SB.AppendFormat(", ParentFolderId={0:n0}", ParentFolderId);
            SB.AppendFormat(", RootGroupId={0:n0}", RootGroupId);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    GroupId={0}", GroupId);
            SB.AppendFormat(", SubfolderPath={0}", SubfolderPath);
            SB.AppendFormat(", RuleSetId={0}", RuleSetId);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    Flags={0}", Flags);

            SB.Append(Environment.NewLine);
            SB.AppendFormat("    RangeStart={0:n0}", RangeStart);
            SB.AppendFormat(", RangeNumRecords={0:n0}", RangeNumRecords);

            // Checking `Count` > 0 guarantees at least one trailing "; " exists for the length cut
            // below to remove. Example: fields A and B print as "A; B".
            if (SortFieldList != null && SortFieldList.Count > 0)
            {
                SB.Append(Environment.NewLine);
                SB.Append("   SortFieldList: ");
                foreach (var SortField in SortFieldList)
                {
                    SB.Append(SortField.ToString());
                    SB.Append("; ");
                }
                SB.Length = SB.Length - 2;
            }

            // The `?? String.Empty` fallback makes both null and empty `CommandText` skip this
            // line instead of printing an empty value.
            if ((CommandText ?? String.Empty).Length > 0)
            {
                SB.Append(Environment.NewLine);
                SB.AppendFormat("    CommandText={0}", CommandText);
            }

            return SB.ToString();
        }
        #endregion

    }

}
