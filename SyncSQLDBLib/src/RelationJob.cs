/*
 * Describes one sync relation: its name and description, the machine and ids that mark it busy,
 * statistics from its last run and last full scan, retry and delete limits, compression and
 * encryption settings, and flags. Six collections and a DesktopFolder reference link it to related
 * records. The constructor makes every collection non-null and empty. Clone copies the scalar
 * values but gives the copy fresh empty collections and no folder, so the copy shares no
 * navigation state with the source. ToString prints most scalars over several indented lines,
 * decoding encryption and flags through enums.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Text;
using SPIEnums = SPIStdEnumLib.SPIEnums;
using SureSyncEnums = SPIStdEnumLib.SureSyncEnums;
using MFTEnums = SPIStdEnumLib.MFTEnums;

namespace SyncSQLDBLib
{
    public class RelationJob
    {
        /// <summary>
        /// Starts all six collections as empty HashSets. This lets callers add to them directly
        /// without null checks.
        /// </summary>
        public RelationJob()
        {
            this.JobDefinitions = new HashSet<JobDefinition>();
            this.QueuedScans = new HashSet<QueuedScan>();
            this.RelationRules = new HashSet<RelationRule>();
            this.RootPaths = new HashSet<RootPath>();
            this.FileActions = new HashSet<FileAction>();
            this.RelationRulePaths = new HashSet<RelationRulePath>();
        }

        public int RelationId { get; set; }
        public int DesktopFolderId { get; set; }
        public string RelationName { get; set; }
        public string RelationDesc { get; set; }
        public System.DateTime LastExecuted { get; set; }
        public string BusyMachine { get; set; }
        public int LastScheduleId { get; set; }
        public int BusyScheduleId { get; set; }
        public int BusyExecId { get; set; }
        public int BusyProcessId { get; set; }
        public int BusyAgentId { get; set; }
        public System.Guid BusyJobId { get; set; }
        public string UserId { get; set; }
        public string SchedulerUsed { get; set; }
        /// <summary>
        /// Stored as seconds. ToString shows it through TimeSpan.FromSeconds, as it does
        /// LastFullScanDuration and RetryFileWait.
        /// </summary>
        public double LastDuration { get; set; }
        public int LastBlocksize { get; set; }
        public int LastNumFiles { get; set; }
        public int LastNumScanned { get; set; }
        /// <summary>
        /// Printed with "n0", which rounds the double to a whole number. For example, 1234.6 prints
        /// as "1,235".
        /// </summary>
        public double LastBytesPerSecond { get; set; }
        public short RetryFileCount { get; set; }
        public double RetryFileWait { get; set; }
        public int PriorityId { get; set; }
        public int Compression { get; set; }
        public int Encryption { get; set; }
        public int MaxDeletesWarning { get; set; }
        public int MaxDeletesCancel { get; set; }
        public System.DateTime ScanSecurDate { get; set; }
        public int NextSecurityId { get; set; }
        public System.DateTime LastCompleted { get; set; }
        public System.DateTime LastFullScanDate { get; set; }
        public int LastFullScanFiles { get; set; }
        public double LastFullScanDuration { get; set; }
        public bool IsEndpointJob { get; set; }
        public int Flags { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }

        /// <summary>
        /// The navigation members are declared virtual so a derived type can override them. Clone
        /// resets every one of them.
        /// </summary>
        public virtual DesktopFolder DesktopFolder { get; set; }
        public virtual ICollection<JobDefinition> JobDefinitions { get; set; }
        public virtual ICollection<QueuedScan> QueuedScans { get; set; }
        public virtual ICollection<RelationRule> RelationRules { get; set; }
        public virtual ICollection<RootPath> RootPaths { get; set; }
        public virtual ICollection<FileAction> FileActions { get; set; }
        public virtual ICollection<RelationRulePath> RelationRulePaths { get; set; }

        /// <summary>
        /// Returns a shallow copy of the scalar values with all links cut. Editing the copy's
        /// collections cannot change the source's collections.
        /// </summary>
        public RelationJob Clone()
        {
            // MemberwiseClone copies every field, including the collection references. The copy
            // would therefore still share the same collection instances until the lines below
            // replace them.
            RelationJob retval = (RelationJob)this.MemberwiseClone();
            // Clearing the folder reference stops the copy from pointing at the same DesktopFolder
            // object as the source.
            retval.DesktopFolder = null;
            // Each collection is replaced with a new empty set rather than copied, so the copy
            // starts with no related records at all.
            retval.FileActions = new HashSet<FileAction>();
            retval.JobDefinitions = new HashSet<JobDefinition>();
            retval.QueuedScans = new HashSet<QueuedScan>();
            retval.RelationRulePaths = new HashSet<RelationRulePath>();
            retval.RelationRules = new HashSet<RelationRule>();
            retval.RootPaths = new HashSet<RootPath>();
            return retval;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.AppendFormat("RelationJob RelationId={0:n0}", this.RelationId);
            sb.AppendFormat(", DesktopFolderId={0:n0}", this.DesktopFolderId);
            sb.AppendFormat(", RelationName={0}", this.RelationName);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("RelationDesc={0}", this.RelationDesc);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // These three dates go through ToLocalTime, which treats an Unspecified Kind as UTC.
            // ScanSecurDate and AlterDate below are printed as stored.
            sb.AppendFormat("LastExecuted.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastExecuted.ToLocalTime());
            sb.AppendFormat(", LastCompleted.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastCompleted.ToLocalTime());
            sb.AppendFormat(", LastFullScanDate.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.LastFullScanDate.ToLocalTime());
            sb.AppendFormat(", LastScheduleId={0:n0}", this.LastScheduleId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("LastDuration={0}", TimeSpan.FromSeconds(this.LastDuration));
            sb.AppendFormat(", LastBlocksize={0:n0}", this.LastBlocksize);
            sb.AppendFormat(", LastNumFiles={0:n0}", this.LastNumFiles);
            sb.AppendFormat(", LastNumScanned={0:n0}", this.LastNumScanned);
            // LastBytesPerSecond is a double, so "n0" rounds it here, for example 1234.6 becomes
            // "1,235".
            sb.AppendFormat(", LastBytesPerSecond={0:n0}", this.LastBytesPerSecond);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("LastFullScanFiles={0:n0}", this.LastFullScanFiles);
            sb.AppendFormat(", LastFullScanDuration={0}", TimeSpan.FromSeconds(this.LastFullScanDuration));
            sb.AppendFormat(", ScanSecurDate={0:yyyy-MM-dd HH:mm:ss}", this.ScanSecurDate);
            sb.AppendFormat(", SchedulerUsed={0}", this.SchedulerUsed);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("BusyScheduleId={0:n0}", this.BusyScheduleId);
            sb.AppendFormat(", BusyExecId={0:n0}", this.BusyExecId);
            sb.AppendFormat(", BusyMachine={0}", this.BusyMachine);
            sb.AppendFormat(", BusyProcessId={0:n0}", this.BusyProcessId);
            sb.AppendFormat(", BusyAgentId={0:n0}", this.BusyAgentId);
            sb.AppendFormat(", BusyJobId={0}", this.BusyJobId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("RetryFileCount={0:n0}", this.RetryFileCount);
            // A NaN or out-of-range seconds value makes TimeSpan.FromSeconds throw, which aborts
            // the whole ToString call.
            sb.AppendFormat(", RetryFileWait={0}", TimeSpan.FromSeconds(this.RetryFileWait));
            sb.AppendFormat(", PriorityId={0:n0}", this.PriorityId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("NextSecurityId={0:n0}", this.NextSecurityId);
            sb.AppendFormat(", Compression={0:n0}", this.Compression);
            // The int is cast to MFTEnums.EncryptionTypes, so a value with no matching member
            // prints as its number. Compression, on the line above, stays a plain number.
            sb.AppendFormat(", Encryption={0}",
                (MFTEnums.EncryptionTypes)this.Encryption);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("IsEndpointJob={0}", this.IsEndpointJob);
            sb.AppendFormat(", MaxDeletesWarning={0:n0}", this.MaxDeletesWarning);
            sb.AppendFormat(", MaxDeletesCancel={0:n0}", this.MaxDeletesCancel);
            sb.AppendFormat(", UserId={0}", this.UserId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // The int is cast to SureSyncEnums.RelationFlags, which controls how the set bits are
            // named.
            sb.AppendFormat("Flags={0}", (SureSyncEnums.RelationFlags)this.Flags);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }

}
