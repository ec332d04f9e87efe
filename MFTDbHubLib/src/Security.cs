/*
 * Holds one security entry: a permission mask granted to a group name and SID, tied by ids to a
 * desktop folder, rule set, root path, server folder, schedule and server, with flags and audit
 * fields. Only DesktopFolder and RuleSet have navigation properties, and the other links are held
 * as ids alone. Id is implemented explicitly over SecurityId, and ToString renders a five-line
 * report.
 */
using SPIStdEnumLib;
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class Security : IIdentifier<Guid>
    {
        public Guid SecurityId { get; set; }
        public Guid DesktopFolderId { get; set; }
        public Guid RuleSetId { get; set; }
        /// <summary>
        /// Permissions is a bit mask printed through SPIEnums.PermissionGrantedFlags.
        /// </summary>
        public int Permissions { get; set; }
        public string GroupName { get; set; }
        public string SID { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public Guid RootPathId { get; set; }
        public Guid ServerFolderId { get; set; }
        public Guid ScheduleId { get; set; }
        public int ServerId { get; set; }
        public int DesktopRootNodeType { get; set; }

        public virtual DesktopFolder DesktopFolder { get; set; }
        public virtual RuleSet RuleSet { get; set; }

        Guid IIdentifier<Guid>.Id 
        { 
            get { return SecurityId; } 
            set { SecurityId = value; } 
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("Security SecurityId={0}, DesktopFolderId={1}", SecurityId, DesktopFolderId);
            // The int DesktopRootNodeType is cast to MFTEnums.DesktopRootNodeTypes so the report
            // shows the member name when one matches, and the number otherwise.
            sb.AppendFormat(", DesktopRootNodeType={0}", (MFTEnums.DesktopRootNodeTypes)DesktopRootNodeType);
            sb.AppendFormat(", RuleSetId={0}", RuleSetId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("GroupName={0}", GroupName);
            sb.AppendFormat(", ScheduleId={0}", ScheduleId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("ServerId={0:n0}", ServerId);
            sb.AppendFormat(", ServerFolderId={0}", ServerFolderId);
            sb.AppendFormat(", RootPathId={0}", RootPathId);
            sb.AppendFormat(", SID={0}", SID);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("Permissions={0}", (SPIEnums.PermissionGrantedFlags)Permissions);
            // Unlike Permissions, Flags is printed as a plain int with no enum cast.
            sb.AppendFormat(", Flags={0}", Flags);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
