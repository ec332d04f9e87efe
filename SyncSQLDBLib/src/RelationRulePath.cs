/*
 * Links one rule number of a relation to a root path, with an action byte and flags. It carries
 * navigation references to both the RelationJob and the RootPath. Clone cuts the RelationJob link,
 * and ToString prints the keys, the action and the flags as plain numbers.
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
    public class RelationRulePath
    {
        /// <summary>
        /// Names bit 0x1 of a flag word. Being an int-backed enum, it converts to and from the int
        /// values held in Flags.
        /// </summary>
        [Flags]
        public enum RelationRulePathFlags { DestinationOption = 0x1 }
        public int RelationId { get; set; }
        public System.Guid RootPathId { get; set; }
        public short RuleNumber { get; set; }
        public byte Action { get; set; }
        public int Flags { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual RelationJob RelationJob { get; set; }
        public virtual RootPath RootPath { get; set; }

        /// <summary>
        /// Only RelationJob is cleared on the copy; RootPath still refers to the same object as the
        /// source.
        /// </summary>
        public RelationRulePath Clone()
        {
            RelationRulePath retval = (RelationRulePath)this.MemberwiseClone();
            retval.RelationJob = null;
            return retval;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.AppendFormat("RelationRulePath RelationId={0:n0}", this.RelationId);
            sb.AppendFormat(", RuleNumber={0:n0}", this.RuleNumber);
            sb.AppendFormat(", RootPathId={0}", this.RootPathId);
            // The action byte prints as a bare number, since no enum cast is applied.
            sb.AppendFormat(", Action={0}", this.Action);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // Flags prints as a plain decimal int; RelationRulePathFlags is not used to name the
            // bits here.
            sb.AppendFormat("Flags={0}", this.Flags);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }

}
