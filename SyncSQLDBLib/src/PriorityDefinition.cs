/*
 * Holds one named set of throughput and scheduling settings: thread count, network load, event
 * delay, task priority, bandwidth and block size, plus who altered it and when. ToString renders
 * these as a header line and three indented lines, converting the delay from seconds into a
 * TimeSpan.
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
    public class PriorityDefinition
    {
        public int PriorityId { get; set; }
        public string PriorityName { get; set; }
        public byte MaxNetLoad { get; set; }
        /// <summary>
        /// Kept as a number of seconds; ToString is where it becomes a TimeSpan.
        /// </summary>
        public double EventDelay { get; set; }
        public int TaskPriority { get; set; }
        public int NumThreads { get; set; }
        public int Flags { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public int PeakBandwidth { get; set; }
        public int MaxBlockSize { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.AppendFormat("PriorityDefinition PriorityId={0:n0}", this.PriorityId);
            sb.AppendFormat(", PriorityName={0}", this.PriorityName);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("NumThreads={0:n0}", this.NumThreads);
            // A byte, so the value is limited to 0 to 255.
            sb.AppendFormat(", MaxNetLoad={0:n0}", this.MaxNetLoad);
            // TimeSpan.FromSeconds turns 1.5 into "00:00:01.5000000". A NaN value throws
            // ArgumentException, and one too large for TimeSpan throws OverflowException, so
            // ToString can fail on such data.
            sb.AppendFormat(", EventDelay={0}", TimeSpan.FromSeconds(this.EventDelay));
            sb.AppendFormat(", TaskPriority={0:n0}", this.TaskPriority);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("PeakBandwidth={0:n0}", this.PeakBandwidth);
            sb.AppendFormat(", MaxBlockSize={0:n0}", this.MaxBlockSize);
            sb.Append(Environment.NewLine); sb.Append("    ");
            sb.AppendFormat("Flags={0:n0}", this.Flags);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", this.AlterDate);
            sb.AppendFormat(", AlterUser={0}", this.AlterUser);
            return sb.ToString();
        }
    }

}
