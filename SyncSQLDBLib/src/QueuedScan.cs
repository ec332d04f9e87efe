/*
 * Holds one queued scan request: the relation and folder it targets, a scan path, the scheduled
 * and originally scheduled times, a triggering root path id, retry counters, priority and flags. A
 * virtual navigation property links the request back to its RelationJob. ToString prints the
 * request with the reason and flags decoded through SureSyncEnums types, and with both times
 * converted to local time.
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
    public class QueuedScan
    {
        public System.Guid QueuedScanId { get; set; }
        public int RelationId { get; set; }
        public long FolderId { get; set; }
        /// <summary>
        /// Not included in ToString output; only RelativeScanPath is printed.
        /// </summary>
        public string RelativeScanPathKey { get; set; }
        public string RelativeScanPath { get; set; }
        public System.DateTime WhenToScan { get; set; }
        public System.DateTime OrigWhenToScan { get; set; }
        public System.Guid TriggerRootPathId { get; set; }
        public short ScanReason { get; set; }
        public short RetryCount { get; set; }
        public short OpenRetryCount { get; set; }
        public byte Priority { get; set; }
        public int Flags { get; set; }

        /// <summary>
        /// Virtual, so a derived type can override it. ToString does not touch it and prints only
        /// RelationId.
        /// </summary>
        public virtual RelationJob RelationJob { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.AppendFormat("QueuedScan QueuedScanId={0}", this.QueuedScanId);
            sb.AppendFormat(", RelationId={0:n0}", this.RelationId);
            // The short is cast to SureSyncEnums.ScanReasons, so a value with no matching member
            // prints as its number.
            sb.AppendFormat(", ScanReason={0}", (SureSyncEnums.ScanReasons)this.ScanReason);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("FolderId={0:n0}", this.FolderId);
            sb.AppendFormat(", RelativeScanPath={0}", this.RelativeScanPath);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Priority={0:n0}", this.Priority);
            sb.AppendFormat(", RetryCount={0:n0}", this.RetryCount);
            sb.AppendFormat(", OpenRetryCount={0:n0}", this.OpenRetryCount);
            sb.AppendFormat(", TriggerRootPathId={0}", this.TriggerRootPathId);
            sb.Append(Environment.NewLine); sb.Append("    ");
            // ToLocalTime treats a value whose Kind is Unspecified as UTC, so times read back
            // without a Kind are shifted by the machine's offset when printed.
            sb.AppendFormat("WhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.WhenToScan.ToLocalTime());
            sb.AppendFormat(", OrigWhenToScan.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", this.OrigWhenToScan.ToLocalTime());
            sb.AppendFormat(", Flags={0}", (SureSyncEnums.QueuedScan_Flags)this.Flags);
            return sb.ToString();
        }
    }

}
