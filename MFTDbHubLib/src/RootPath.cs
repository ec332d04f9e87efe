/*
 * Holds one root path record: a location given by Path, AltRootPath, volume and file id, tied to a
 * rule set and FTP profile, with source, destination and backup settings, statistics from the last
 * root scan and audit fields. Id maps onto RootPathId so the record can be used through
 * IIdentifier<Guid>. The constructor starts RulePaths as an empty set. ToString renders the record
 * as a ten-line text report that shows coded fields by enum name and hides the FTP register
 * contents.
 */
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class RootPath : IIdentifier<Guid>
    {
        /// <summary>
        /// RulePath does not override Equals, so this set compares by reference and can hold two
        /// RulePath objects with the same key.
        /// </summary>
        public RootPath()
        {
            
            this.RulePaths = new HashSet<RulePath>();
        }
    
        public Guid RootPathId { get; set; }
        public Guid RuleSetId { get; set; }
        public int VolumeId { get; set; }
        public long FileId { get; set; }
        public string Path { get; set; }
        public string AltRootPath { get; set; }
        public Guid FtpProfileId { get; set; }
        public string FtpRegister1 { get; set; }
        public string FtpRegister2 { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsSource { get; set; }
        public bool IsDestination { get; set; }
        public bool IsBackupRoot { get; set; }
        public short SchedHubId { get; set; }
        public short PriorityAdjust { get; set; }
        public short StorageType { get; set; }
        public Guid IntervalSetId { get; set; }
        public Guid ScheduleId { get; set; }
        public Guid BackupRootPathId { get; set; }
        public int BackupRetention { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime LastBackupPurgeDate { get; set; }
        public System.DateTime LastStopped { get; set; }
        public System.DateTime LastRootScanDate { get; set; }
        public float LastRootScanDuration { get; set; }
        public long LastRootScanNumFiles { get; set; }
        public long LastRootScanNumFolders { get; set; }
        public int Flags { get; set; }

        /// <summary>Flags bits this library sets: Deleting marks a root path whose delete is under way.</summary>
        public enum FlagValues { Deleting = (int)MFTEnums.RootPath_Flags.DeleteFromDB }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public int RootPathIdx { get; set; }
        public int RootGroupId { get; set; }
        public string OutboundServerList { get; set; }
        public string ForwardServerList { get; set; }
    
        public virtual RuleSet RuleSet { get; set; }
        public virtual Volume Volume { get; set; }
        public virtual ICollection<RulePath> RulePaths { get; set; }
        public virtual FtpProfile FtpProfile { get; set; }

        /// <summary>
        /// Id has no storage of its own, so setting it changes RootPathId.
        /// </summary>
        public Guid Id 
        { 
            get { return RootPathId; } 
            set { RootPathId = value; }
        }

        /// <summary>
        /// The header line is unindented, the nine lines after it are indented four spaces, and the
        /// text ends without a newline. 2048 is only a starting capacity, and the builder grows if
        /// the text is longer.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("RootPath RootPathId={0}", RootPathId);
            // n0 adds group separators and drops decimals in the current culture, e.g. 1234567
            // prints as 1,234,567 under en-US.
            sb.AppendFormat(", VolumeId={0:n0}", VolumeId);
            sb.AppendFormat(", RootGroupId={0:n0}", RootGroupId);
            // The cast makes StorageType print as an MFTEnums.StorageTypes member name when one
            // matches the value, and as its number otherwise.
            sb.AppendFormat(", StorageType={0}", (MFTEnums.StorageTypes)StorageType);
            sb.AppendFormat(", RootPathIdx={0:n0}", RootPathIdx);            
            sb.Append(Environment.NewLine);
            
            sb.Append("    ");
            sb.AppendFormat("FileId={0:n0}", FileId);
            sb.AppendFormat(", Path={0}", Path);
            sb.AppendFormat(", AltRootPath={0}", AltRootPath);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("BackupRootPathId={0}", BackupRootPathId);
            sb.AppendFormat(", IsBackupRoot={0}", IsBackupRoot);
            sb.AppendFormat(", BackupRetention={0:n0}", BackupRetention);
            // Only this date goes through ToLocalTime. A Utc or Unspecified Kind is shifted from
            // UTC to local time, and a Local one is left alone. The other dates print as stored.
            sb.AppendFormat(", LastBackupPurgeDate.ToLocalTime={0:s}", LastBackupPurgeDate.ToLocalTime());
            sb.Append(Environment.NewLine);
            
            sb.Append("    ");
            sb.AppendFormat("IsEnabled={0}", IsEnabled);
            sb.AppendFormat(", IsSource={0}", IsSource);
            sb.AppendFormat(", IsDestination={0}", IsDestination);
            sb.AppendFormat(", PriorityAdjust={0:n0}", PriorityAdjust);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("SchedHubId={0:n0}", SchedHubId);
            sb.AppendFormat(", ScheduleId={0}", ScheduleId);
            sb.AppendFormat(", LastStopped={0:yyyy-MM-dd HH:mm:ss}", LastStopped);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("IntervalSetId={0}", IntervalSetId);
            sb.AppendFormat(", RuleSetId={0}", RuleSetId);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("FtpProfileId={0}", FtpProfileId);
            // Null and empty both show as (omitted), and any other string shows as (present). The
            // register text itself is never written.
            sb.AppendFormat(", FtpRegister1={0}", (FtpRegister1 == null || FtpRegister1.Length== 0) ? "(omitted)" : "(present)");
            sb.AppendFormat(", FtpRegister2={0}", (FtpRegister2 == null || FtpRegister2.Length == 0) ? "(omitted)" : "(present)");
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("Flags={0}", (MFTEnums.RootPath_Flags)Flags);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("LastRootScanDate={0:yyyy-MM-dd}", LastRootScanDate);
            // The float is read as seconds, e.g. 90 prints as 00:01:30. A NaN or a value beyond
            // TimeSpan's range makes FromSeconds throw, and so ToString throws too.
            sb.AppendFormat(", LastRootScanDuration={0}", TimeSpan.FromSeconds((double)LastRootScanDuration));
            sb.AppendFormat(", LastRootScanNumFiles={0:n0}", LastRootScanNumFiles);
            sb.AppendFormat(", LastRootScanNumFolders={0:n0}", LastRootScanNumFolders);
            sb.Append(Environment.NewLine);
            
            sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:s}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
