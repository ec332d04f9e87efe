/*
 * Holds the settings of one root path as plain get/set values, along with links to a checkpoint,
 * two servers, a relation job and a set of rule paths. The constructor gives each new instance an
 * empty rule-path set. Clone copies the scalar values and cuts every link, so a copy can be edited
 * or re-attached without bringing related objects along. ToString renders the scalar values as an
 * indented multi-line block for logs and shows only whether the two FtpRegister strings are set,
 * never their contents.
 */
using System;
using System.Collections.Generic;
using SPIStdEnumLib;
using System.Text;

namespace SyncSQLDBLib

{
    public class RootPath
    {
        /// <summary>
        /// RelationRulePaths starts as an empty HashSet so callers can add to it at once without a
        /// null check; the single-object links start out null.
        /// </summary>
        public RootPath()
        {
            RelationRulePaths = new HashSet<RelationRulePath>();
        }

        public Guid RootPathId
        {
            get;
            set;
        }

        public int RelationId
        {
            get;
            set;
        }

        public string Path
        {
            get;
            set;
        }

        public string SQLInstance
        {
            get;
            set;
        }

        public string SQLDatabase
        {
            get;
            set;
        }

        public string FtpRegister1
        {
            get;
            set;
        }

        public string FtpRegister2
        {
            get;
            set;
        }

        public int LastVolumeSerial
        {
            get;
            set;
        }

        public string LastVolumeName
        {
            get;
            set;
        }

        public bool EnableMonitoring
        {
            get;
            set;
        }

        public int FtpProfileID
        {
            get;
            set;
        }

        public int AgentId
        {
            get;
            set;
        }

        public int ServerId
        {
            get;
            set;
        }

        public DateTime DateChecked
        {
            get;
            set;
        }

        public int Security
        {
            get;
            set;
        }

        public short ZoneAdj
        {
            get;
            set;
        }

        public bool IsSource
        {
            get;
            set;
        }

        public bool IsBackupRoot
        {
            get;
            set;
        }

        public short PriorityAdjust
        {
            get;
            set;
        }

        public Guid BackupRootPathId
        {
            get;
            set;
        }

        public Guid AlertDefnId
        {
            get;
            set;
        }

        public int AlertFilter
        {
            get;
            set;
        }

        public int BackupRetention
        {
            get;
            set;
        }

        public DateTime LastBackupPurgeDate
        {
            get;
            set;
        }

        public short StorageType
        {
            get;
            set;
        }

        public string AltRootPath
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

        public virtual RootCheckpoint RootCheckpoint
        {
            get;
            set;
        }

        /// <summary>
        /// Server and Server1 are separate references of the same type; nothing in this class ties
        /// either of them to the ServerId value.
        /// </summary>
        public virtual Server Server
        {
            get;
            set;
        }

        public virtual Server Server1
        {
            get;
            set;
        }

        public virtual RelationJob RelationJob
        {
            get;
            set;
        }

        public virtual ICollection<RelationRulePath> RelationRulePaths
        {
            get;
            set;
        }

        public RootPath Clone()
        {
            // MemberwiseClone is shallow: strings and Guids are shared with the source; the copy
            // gets its own empty RelationRulePaths collection so editing it leaves the original alone.
            RootPath R = ( RootPath )MemberwiseClone();
            R.RelationRulePaths = new HashSet<RelationRulePath>();
            // Clearing the single-object links means the copy refers to no checkpoint, server or
            // job. Scalar values such as RootPathId, ServerId and AgentId are kept, so the copy
            // carries the same key values as the source.
            R.RootCheckpoint = null;
            R.Server = null;
            R.Server1 = null;
            R.RelationJob = null;
            return R;
        }

        public override string ToString()
        {
            // 2048 characters is only the starting capacity; the builder grows if the text runs
            // longer.
            StringBuilder oSB = new StringBuilder(2 * 1024);
            // The n0 format adds group separators and no decimals, so RelationId 1234567 prints as
            // "1,234,567" under an en-US culture; the separator follows the current culture.
            oSB.AppendFormat("RootPath RelationId={0:n0}", RelationId);
            oSB.AppendFormat(", RootPathId={0}", this.RootPathId);
            // Casting the short to the enum prints a member name; a value with no matching member
            // prints as its number.
            oSB.AppendFormat(", StorageType={0}", (MFTEnums.StorageTypes)this.StorageType);
            // Each group of fields ends with a newline and a four-space indent, so the
            // continuation lines sit indented under the header line.
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            oSB.AppendFormat("Path={0}", this.Path);
            oSB.AppendFormat(", AgentId={0:n0}", this.AgentId);
            oSB.AppendFormat(", ServerId={0:n0}", this.ServerId);
            oSB.AppendFormat(", AltRootPath={0}", this.AltRootPath);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            oSB.AppendFormat("BackupRootPathId={0}", this.BackupRootPathId);
            oSB.AppendFormat(", IsBackupRoot={0}", this.IsBackupRoot);
            oSB.AppendFormat(", BackupRetention={0:n0}", this.BackupRetention);
            // ToLocalTime reads a value whose Kind is Unspecified as UTC and converts it.
            // DateChecked and AlterDate below are printed as stored, without conversion.
            oSB.AppendFormat(", LastBackupPurgeDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastBackupPurgeDate.ToLocalTime());
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            oSB.AppendFormat("IsSource={0}", this.IsSource);
            oSB.AppendFormat(", EnableMonitoring={0}", this.EnableMonitoring);
            oSB.AppendFormat(", PriorityAdjust={0:n0}", this.PriorityAdjust);
            oSB.AppendFormat(", LastVolumeSerial={0}", this.LastVolumeSerial);
            oSB.AppendFormat(", LastVolumeName={0}", this.LastVolumeName);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            oSB.AppendFormat("FtpProfileId={0}", this.FtpProfileID);
            // Null and empty both yield "(omitted)" and any non-empty text yields "(present)", so
            // the register value itself never reaches the output.
            oSB.AppendFormat(", FtpRegister1={0}", ( ( this.FtpRegister1 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
            oSB.AppendFormat(", FtpRegister2={0}", ( ( this.FtpRegister2 ?? string.Empty ).Length > 0 ? "(present)" : "(omitted)" ));
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            // Flags goes through an enum cast, so bits that match members print as names; a value
            // with no match prints as its number.
            oSB.AppendFormat("Flags={0}", (SureSyncEnums.RootPathFlags)this.Flags);
            oSB.AppendFormat(", SQLInstance={0}", this.SQLInstance);
            oSB.AppendFormat(", SQLDatabase={0}", this.SQLDatabase);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            // The fixed yyyy-MM-dd HH:mm:ss pattern gives culture-independent timestamps; for
            // example, 5 March at 14:07:09 prints as 03-05 with 14:07:09 after the year.
            oSB.AppendFormat("DateChecked={0:yyyy-MM-dd HH:mm:ss}", this.DateChecked);
            oSB.AppendFormat(", Security={0:n0}", this.Security);
            oSB.AppendFormat(", ZoneAdj={0:n0}", this.ZoneAdj);
            oSB.AppendFormat(", AlertDefnId={0}", this.AlertDefnId);
            oSB.AppendFormat(", AlertFilter={0:n0}", this.AlertFilter);
            oSB.Append(Environment.NewLine);
            oSB.Append("    ");
            oSB.AppendFormat("AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            oSB.AppendFormat(", AlterUser={0}", this.AlterUser);
            return oSB.ToString();
            }
        // End: ToString

        }
    }
