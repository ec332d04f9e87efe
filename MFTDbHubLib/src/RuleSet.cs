/*
 * Holds one rule set record: name, description, schedule, priority and sequence values, two flag
 * words and audit fields. It also has navigation to its desktop folder and to collections of
 * rules, security entries, root paths and alerts. Id maps onto RuleSetId for use through
 * IIdentifier<Guid>. The constructor starts the four collections as empty sets, and ToString
 * renders a four-line text report.
 */
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class RuleSet : IIdentifier<Guid>
    {
        /// <summary>
        /// The four sets start empty so items can be added right away. Security and RootPath do not
        /// override Equals, so the Securities and RootPaths sets compare those items by reference.
        /// </summary>
        public RuleSet()
        {
            this.Rules = new HashSet<Rule>();
            this.Securities = new HashSet<Security>();
            this.RootPaths = new HashSet<RootPath>();
            this.Alerts = new HashSet<Alert>();
        }
    
        public Guid RuleSetId { get; set; }
        public Guid DesktopFolderId { get; set; }
        public string RuleSetName { get; set; }
        public string RuleSetDesc { get; set; }
        public Guid ScheduleId { get; set; }
        public short PriorityAdjust { get; set; }
        public short RuleSetSeq { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Flags and Flags2 are separate bit words, printed through MFTEnums.RuleSet_Flags and
        /// MFTEnums.RuleSet_Flags2.
        /// </summary>
        public int Flags { get; set; }
        public int Flags2 { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public int PreferredHubId { get; set; }
        public int RelationId { get; set; }
        public int DbId { get; set; }
        public long LastExecId { get; set; }

        public virtual DesktopFolder DesktopFolder { get; set; }
        public virtual ICollection<Rule> Rules { get; set; }
        public virtual ICollection<Security> Securities { get; set; }
        public virtual ICollection<RootPath> RootPaths { get; set; }
        public virtual ICollection<Alert> Alerts { get; set; }

        /// <summary>
        /// Public Id shares storage with RuleSetId, so setting one changes the other.
        /// </summary>
        public Guid Id 
        { 
            get { return RuleSetId; } 
            set { RuleSetId = value; } 
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("RuleSet RuleSetId={0}, RuleSetName={1}", RuleSetId, RuleSetName);
            sb.AppendFormat(", RelationId={0:n0}", RelationId);
            sb.AppendFormat(", RuleSetDesc={0}", RuleSetDesc);
            sb.AppendFormat(", DbId={0:n0}", DbId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("IsEnabled={0}", IsEnabled);
            sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
            sb.AppendFormat(", DesktopFolderId={0}", DesktopFolderId);
            sb.AppendFormat(", PreferredHubId={0:n0}", PreferredHubId);
            // LastExecId has no n0 format, so it prints without group separators.
            sb.AppendFormat(", LastExecId={0}", LastExecId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("Flags={0}", (MFTEnums.RuleSet_Flags)Flags);
            sb.AppendFormat(", Flags2={0}", (MFTEnums.RuleSet_Flags2)Flags2);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("RuleSetSeq={0:n0}", RuleSetSeq);
            sb.AppendFormat(", ScheduleId={0}", ScheduleId);
            sb.AppendFormat(", AlterHubId={0}", AlterHubId);
            // AlterDate is printed as stored, with no time-zone conversion.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
