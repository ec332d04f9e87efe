/*
 * Holds one security entry (group name, SID, permission bits and flags) together with the folder,
 * schedule, relation and security ids it belongs to. It also has two links to other entries of the
 * same type and a folder link. Clone copies the entry and clears the two same-type links. ToString
 * prints the values on three lines and decodes Permissions through an enum.
 */
using System;
using System.Text;
using SPIStdEnumLib;

namespace SyncSQLDBLib
{
    public class SecurityDefn 
    {
        public SecurityDefn()
        {
        }

        public int DesktopFolderId { get; set; }

        public int ScheduleId
        {
            get;
            set;
        }

        public int RelationId
        {
            get;
            set;
        }

        public int SecurityId
        {
            get;
            set;
        }

        public string GroupName
        {
            get;
            set;
        }

        public string SID
        {
            get;
            set;
        }

        public int Permissions
        {
            get;
            set;
        }

        public int Flags
        {
            get;
            set;
        }

        public DateTime AlterDate
        {
            get;
            set;
        }

        public string AlterUser
        {
            get;
            set;
        }

        public virtual SecurityDefn SecurityDefns1
        {
            get;
            set;
        }

        public virtual SecurityDefn SecurityDefn1
        {
            get;
            set;
        }

        public virtual DesktopFolder DesktopFolder
        {
            get;
            set;
        }

        #region "Clone"

        /// <summary>
        /// MemberwiseClone copies every value and reference. Only the two SecurityDefn links are
        /// then cleared, so the copy still points to the same DesktopFolder object as the source.
        /// </summary>
        public SecurityDefn Clone()
        {
            SecurityDefn oRecord = (SecurityDefn)this.MemberwiseClone();

            oRecord.SecurityDefn1 = null;
            oRecord.SecurityDefns1 = null;
            return oRecord;
        }
        #endregion

        #region "ToString"

        public override string ToString()
        {
            StringBuilder oSB = new StringBuilder(2 * 1024);

            oSB.AppendFormat("SecurityDefn DesktopFolderId={0:n0}", this.DesktopFolderId);
            oSB.AppendFormat(", ScheduleId={0:n0}", this.ScheduleId);
            oSB.AppendFormat(", RelationId={0:n0}", this.RelationId);
            oSB.AppendFormat(", SecurityId={0:n0}", this.SecurityId);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");

            oSB.AppendFormat("GroupName={0}", this.GroupName);
            oSB.AppendFormat(", SID={0}", this.SID);
            // Permissions is cast to an enum for display; bits with no matching member leave the
            // value printed as a number.
            oSB.AppendFormat(", Permissions={0}", (SPIEnums.PermissionGrantedFlags)this.Permissions);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");

            // Unlike Permissions, Flags is printed as a plain integer with no enum decoding.
            oSB.AppendFormat("Flags={0}", this.Flags);
            oSB.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            oSB.AppendFormat(", AlterUser={0}", this.AlterUser);

            return oSB.ToString();
        }
        #endregion

    }
}
