/*
 * Holds one numbered rule of a relation: the sub-directory and file mask it covers, its method,
 * and file and folder attribute filters and forced attributes. It also holds date and size limits,
 * retry settings, an archive rule id, restore date and account-related names, plus flag words.
 * Clone returns a shallow copy cut loose from its RelationJob. ToString prints the rule over
 * several indented lines, decoding attributes, method and both flag words through enums.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Text;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;

namespace SyncSQLDBLib
{
    public class RelationRule
    {
        public int RelationId { get; set; }
        /// <summary>
        /// Together with RelationId, this is the pair that ToString prints on its header line.
        /// </summary>
        public short RuleNumber { get; set; }
        public string SubDir { get; set; }
        public string FileMask { get; set; }
        public short Method { get; set; }
        public bool SaveHistory { get; set; }
        public bool DoSubs { get; set; }
        public int IncludeAttr { get; set; }
        public int ExcludeAttr { get; set; }
        public int ForceAttrOn { get; set; }
        public int ForceAttrOff { get; set; }
        public System.DateTime DateLow { get; set; }
        public System.DateTime DateHigh { get; set; }
        public bool DateRelative { get; set; }
        public short RetryBusyCount { get; set; }
        /// <summary>
        /// Stored as seconds and shown by ToString as a TimeSpan, so 2.5 prints as
        /// "00:00:02.5000000".
        /// </summary>
        public double RetryBusyWait { get; set; }
        public long FilterFileSize { get; set; }
        public long DeleteFileSize { get; set; }
        public System.Guid ArchiveRuleId { get; set; }
        public System.DateTime RestoreDate { get; set; }
        /// <summary>
        /// This and the three New*Name properties are left out of the ToString text.
        /// </summary>
        public string MigratedUserPassword { get; set; }
        public string NewUserName { get; set; }
        public string NewGroupName { get; set; }
        public string NewShareName { get; set; }
        public int FolderIncludeAttr { get; set; }
        public int FolderExcludeAttr { get; set; }
        public int FolderForceAttrOn { get; set; }
        public int FolderForceAttrOff { get; set; }
        public short PriorityAdjust { get; set; }
        public int Flags { get; set; }
        public int Flags2 { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual RelationJob RelationJob { get; set; }

        /// <summary>
        /// MemberwiseClone copies all values, including strings by reference. Only the RelationJob
        /// link is cleared, so the copy is not tied to the source's parent object.
        /// </summary>
        public RelationRule Clone()
        {
            RelationRule retval = (RelationRule)this.MemberwiseClone();
            retval.RelationJob = null;
            return retval;
        }

        public override string ToString()
        {
            // The initial capacity is 2048 here instead of 4096. The builder still grows as
            // needed.
            StringBuilder sb = new StringBuilder(2048);
            // A single format call fills both placeholders. {0} takes RelationId and {1} takes
            // RuleNumber.
            sb.AppendFormat("RelationRule RelationId={0:n0}, RuleNumber={1:n0}", this.RelationId, this.RuleNumber);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("DoSubs={0}", this.DoSubs);
            sb.AppendFormat(", SubDir={0}", this.SubDir);
            sb.AppendFormat(", FileMask={0}", this.FileMask);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // The short is cast to SureSyncEnums.RuleMethods, so an unmatched value prints as its
            // number.
            sb.AppendFormat("Method={0}", (SureSyncEnums.RuleMethods)this.Method);
            sb.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
            sb.AppendFormat(", ArchiveRuleId={0}", this.ArchiveRuleId);
            sb.AppendFormat(", DeleteFileSize={0:n0}", this.DeleteFileSize);
            // Printed without "n0", so 1048576 shows as "1048576", while DeleteFileSize on the
            // line above gets group separators.
            sb.AppendFormat(", FilterFileSize={0}", this.FilterFileSize);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // Each of the four attribute ints prints as FileAttributes names. For example, 0x2
            // prints as "Hidden" and 0 prints as "0".
            sb.AppendFormat("IncludeAttr={0}", (System.IO.FileAttributes)this.IncludeAttr);
            sb.AppendFormat(", ExcludeAttr={0}", (System.IO.FileAttributes)this.ExcludeAttr);
            sb.AppendFormat(", ForceAttrOn={0}", (System.IO.FileAttributes)this.ForceAttrOn);
            sb.AppendFormat(", ForceAttrOff={0}", (System.IO.FileAttributes)this.ForceAttrOff);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FolderIncludeAttr={0}", (System.IO.FileAttributes)this.FolderIncludeAttr);
            sb.AppendFormat(", FolderExcludeAttr={0}", (System.IO.FileAttributes)this.FolderExcludeAttr);
            sb.AppendFormat(", FolderForceAttrOn={0}", (System.IO.FileAttributes)this.FolderForceAttrOn);
            sb.AppendFormat(", FolderForceAttrOff={0}", (System.IO.FileAttributes)this.FolderForceAttrOff);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // Flags and Flags2 are decoded through two different enums, RulesFlags and
            // RulesFlags2.
            sb.AppendFormat("Flags={0}", (SureSyncEnums.RulesFlags)this.Flags);
            sb.AppendFormat(", Flags2={0}", (SureSyncEnums.RulesFlags2)this.Flags2);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("SaveHistory={0}", this.SaveHistory);
            // Only RestoreDate is converted with ToLocalTime, which treats an Unspecified Kind as
            // UTC. DateLow, DateHigh and AlterDate print as stored.
            sb.AppendFormat(", RestoreDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.RestoreDate.ToLocalTime());
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("DateLow={0:yyyy-MM-dd HH:mm:ss}", this.DateLow);
            sb.AppendFormat(", DateHigh={0:yyyy-MM-dd HH:mm:ss}", this.DateHigh);
            sb.AppendFormat(", DateRelative={0}", this.DateRelative);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("RetryBusyCount={0:n0}", this.RetryBusyCount);
            sb.AppendFormat(", RetryBusyWait={0}", TimeSpan.FromSeconds(this.RetryBusyWait));
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }

}
