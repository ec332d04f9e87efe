/*
 * Links one rule to one root path, keyed by the pair RuleId and RootPathId, with flags and audit
 * fields. ToString gives a two-line text report.
 */
using SPIStdEnumLib;
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class RulePath : IIdentifier<(Guid RuleId, Guid RootPathId)>
    {
        public Guid RuleId { get; set; }
        public Guid RootPathId { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
                
        public virtual Rule Rule { get; set; }
        public virtual RootPath RootPath { get; set; }

        (Guid RuleId, Guid RootPathId) IIdentifier<(Guid RuleId, Guid RootPathId)>.Id 
        { 
            // The key is a tuple. This explicit implementation is reachable only through an
            // IIdentifier reference, and assigning it deconstructs the pair into RuleId and
            // RootPathId together.
            get { return (RuleId, RootPathId); } 
            set { (RuleId, RootPathId) = value; } 
        }

        /// <summary>
        /// Prints the key pair on the header line and the audit fields on one indented line. Flags
        /// is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("RulePath RuleId={0}, RootPathId={1}", RuleId, RootPathId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
