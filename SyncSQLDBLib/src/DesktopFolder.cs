/*
 * Holds one desktop folder row: its key, an optional parent key, descriptive text, counters and
 * audit fields. It also holds collections of child folders, schedules, relation jobs and security
 * definitions. ToString renders the scalar values over three indented lines for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using static SPIStdEnumLib.MFTEnums;

namespace SyncSQLDBLib
{
    /// <summary>
    /// Folder used to arrange security and schedules for SureSync on a desktop
    /// All desktop have a root desktop folder.
    /// </summary>
    public class DesktopFolder
    {
        /// <summary>
        /// Starts every collection as an empty HashSet, so a new folder can be filled or enumerated
        /// without null checks.
        /// </summary>
        public DesktopFolder() {

            this.DesktopFolders1 = new HashSet<DesktopFolder>();
            this.Schedules = new HashSet<Schedule>();
            this.RelationJobs = new HashSet<RelationJob>();
            this.SecurityDefns = new HashSet<SecurityDefn>();

        }
        public int DesktopFolderId { get; set; }
        /// <summary>
        /// ToString prints a missing value as "(Nothing)".
        /// </summary>
        public Nullable<int> ParentDesktopFolderId { get; set; }
        public string FolderName { get; set; }
        public string FolderDescription { get; set; }
        public int NextSecurityId { get; set; }
        public int Flags { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        public virtual ICollection<DesktopFolder> DesktopFolders1 { get; set; }
        public virtual DesktopFolder DesktopFolder1 { get; set; }
        public virtual ICollection<Schedule> Schedules { get; set; }
        public virtual ICollection<RelationJob> RelationJobs { get; set; }
        public virtual ICollection<SecurityDefn> SecurityDefns { get; set; }



        public override string ToString()
        {
            StringBuilder lsb = new StringBuilder(2048);

            // n0 adds culture group separators, so 12345 prints as "12,345" in en-US.
            lsb.AppendFormat("DesktopFolder DesktopFolderId={0:n0}", DesktopFolderId);

            if (!ParentDesktopFolderId.HasValue)
                lsb.Append(", ParentDesktopFolderId=(Nothing)");
            else
                lsb.AppendFormat(", ParentDesktopFolderId={0:n0}", ParentDesktopFolderId);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("FolderName={0}", FolderName);
            lsb.AppendFormat(", FolderDescription={0}", FolderDescription);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("NextSecurityId={0:n0}", NextSecurityId);
            // The raw int is cast to DesktopFolders_Flags so the log shows the enum's text instead
            // of the number.
            lsb.AppendFormat(", Flags={0}", (DesktopFolders_Flags)Flags);



            // AlterDate is printed as stored, with no time-zone conversion.
            lsb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            lsb.AppendFormat(", AlterUser={0}", AlterUser);
            return lsb.ToString();
        }

    }
}
