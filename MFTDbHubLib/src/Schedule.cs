/*
 * Holds one schedule record: run and stop times, recurrence and repeat settings, local and remote
 * start and finish script settings, retry counts, a file size filter, bandwidth limits, flags and
 * audit fields. Id is implemented explicitly over ScheduleId, so it is visible only through an
 * IIdentifier<Guid> reference. ToString renders the record as an eight-line report. It shows
 * RunTime and TermTime as durations, and Repeat and Flags as enum names.
 */
using SPIStdEnumLib;
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace MFTDbHubLib
{
    public class Schedule : IIdentifier<Guid>
    {
        public Guid ScheduleId { get; set; }
        public string ScheduleName { get; set; }
        public string Description { get; set; }
        public int RunTime { get; set; }
        public int TermTime { get; set; }
        public byte SchedInterval { get; set; }
        public string Recurrence { get; set; }
        public byte Repeat { get; set; }
        public int RepeatInterval { get; set; }
        public int RepeatUntil { get; set; }
        public string LocalScriptOnStart { get; set; }
        public string LocalScriptOnFinish { get; set; }
        public short LocalScriptWait { get; set; }
        public short LocalScriptOnFinishMaxError { get; set; }
        public string RemoteScriptOnStart { get; set; }
        public string RemoteScriptOnFinish { get; set; }
        public short RemoteScriptWait { get; set; }
        public short RemoteScriptOnFinishMaxError { get; set; }
        public short RetryCount { get; set; }
        public int RetryWait { get; set; }
        public float FilterFileSize { get; set; }
        public int Flags { get; set; }
        public short AlterHubId { get; set; }
        public System.DateTime AlterDate { get; set; }
        public string AlterUser { get; set; }
        public float ScheduleLimitBytesPerMS { get; set; }
        public float ScheduleLimitPercentOfNet { get; set; }

        /// <summary>
        /// Unlike the public Id on RootPath and RuleSet, this one needs a cast, e.g.
        /// ((IIdentifier&lt;Guid&gt;)schedule).Id. It reads and writes ScheduleId directly.
        /// </summary>
        Guid IIdentifier<Guid>.Id 
        { 
            get { return ScheduleId; } 
            set { ScheduleId = value; } 
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);

            sb.AppendFormat("Schedule ScheduleId={0}, ScheduleName={1}", ScheduleId, ScheduleName);
            sb.AppendFormat(", Description={0}", Description);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("LocalScriptOnStart={0}", LocalScriptOnStart);
            sb.AppendFormat(", LocalScriptWait={0}", LocalScriptWait);
            sb.AppendFormat(", LocalScriptOnFinish={0}", LocalScriptOnFinish);
            sb.AppendFormat(", LocalScriptOnFinishMaxError={0}", LocalScriptOnFinishMaxError);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("RemoteScriptOnStart={0}", RemoteScriptOnStart);
            sb.AppendFormat(", RemoteScriptWait={0}", RemoteScriptWait);
            sb.AppendFormat(", RemoteScriptOnFinish={0}", RemoteScriptOnFinish);
            sb.AppendFormat(", RemoteScriptOnFinishMaxError={0}", RemoteScriptOnFinishMaxError);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("Recurrence={0}", Recurrence);
            sb.AppendFormat(", RetryCount={0}", RetryCount);
            sb.AppendFormat(", RetryWait={0}", RetryWait);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // RunTime and TermTime are treated as seconds and turned into a TimeSpan, e.g. 3600
            // prints as 01:00:00 and 90061 as 1.01:01:01. Any int fits TimeSpan's range, so these
            // calls do not throw.
            sb.AppendFormat("RunTime={0}", TimeSpan.FromSeconds((double)RunTime));
            sb.AppendFormat(", SchedInterval={0}", SchedInterval);
            sb.AppendFormat(", TermTime={0}", TimeSpan.FromSeconds((double)TermTime));
            // Repeat is a byte cast to MFTEnums.Schedule_RepeatValues, while SchedInterval,
            // RepeatInterval and RepeatUntil print as raw numbers.
            sb.AppendFormat(", Repeat={0}", (MFTEnums.Schedule_RepeatValues)Repeat);
            sb.AppendFormat(", RepeatInterval={0}", RepeatInterval);
            sb.AppendFormat(", RepeatUntil={0}", RepeatUntil);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // n0 rounds the float to a whole number with group separators, e.g. 1234.6 prints as
            // 1,235. n2 keeps two decimals, e.g. 12.5 prints as 12.50.
            sb.AppendFormat("ScheduleLimitBytesPerMS={0:n0}", ScheduleLimitBytesPerMS);
            sb.AppendFormat(", ScheduleLimitPercentOfNet={0:n2}", ScheduleLimitPercentOfNet);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            // FilterFileSize is a float, so n0 rounds away its fraction.
            sb.AppendFormat("FilterFileSize={0:n0}", FilterFileSize);
            sb.AppendFormat(", Flags={0}", (MFTEnums.Schedule_Flags)Flags);
            sb.Append(Environment.NewLine);

            sb.Append("    ");
            sb.AppendFormat("AlterHubId={0}", AlterHubId);
            sb.AppendFormat(", AlterDate={0:s}", AlterDate);
            sb.AppendFormat(", AlterUser={0}", AlterUser);

            return sb.ToString();
        }
    }
}
