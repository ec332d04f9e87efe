/*
 * One filter of an alert definition, holding its parent id, a rule set id, a filter type and
 * value, flags and audit fields. ToString dumps them in three indented lines.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using LandaRia;
using SPIStdEnumLib;

namespace MFTDbHubLib

{
    public class AlertFilter : IIdentifier<Guid>
    {
        public Guid AlertFilterId { get; set; }
        public Guid AlertDefnId { get; set; }
        public Guid RuleSetId { get; set; }
        /// <summary>
        /// FilterType is read through AlertFilter_FilterTypes, the same enum Alert.ToString uses
        /// for AlertType.
        /// </summary>
        public Int16 FilterType { get; set; }
        public Int16 FilterValue { get; set; }
        public int Flags { get; set; }
        public Int16 AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual AlertDefn AlertDefn { get; set; }
        /// <summary>
        /// Id reads and writes AlertFilterId.
        /// </summary>
        Guid IIdentifier<Guid>.Id { get { return AlertFilterId; } set { AlertFilterId = value; } }

        public override string ToString()
        {
            var Lines = new StringBuilder(2048);

            Lines.AppendFormat("AlertFilter AlertFilterId={0}, AlertDefnId={1}", AlertFilterId, AlertDefnId);
            Lines.AppendFormat(", RuleSetId={0}", RuleSetId);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("FilterType={0}", (MFTEnums.AlertFilter_FilterTypes)FilterType);
            // FilterValue is an Int16, so n0 prints values up to 32,767 with group separators,
            // e.g. 1200 as 1,200.
            Lines.AppendFormat(", FilterValue={0:n0}", FilterValue);
            Lines.AppendFormat(", Flags={0}", (MFTEnums.AlertFilter_Flags)Flags);

            Lines.Append(Environment.NewLine); Lines.Append("    ");
            Lines.AppendFormat("AlterHubId={0}", AlterHubId);
            Lines.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            Lines.AppendFormat(", AlterUser={0}", AlterUser);

            return Lines.ToString();
        }
    }
}
