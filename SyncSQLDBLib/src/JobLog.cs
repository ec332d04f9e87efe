/*
 * Holds one job log event: execution and event numbers, time, severity and category, description,
 * agent and file, schedule and relation ids, bytes copied, duration and error details. ToString
 * formats the event over several indented lines for logging.
 */
using System;
using System.Linq;
using System.Text;

using LandaRia;
namespace SyncSQLDBLib
{
    /// <summary>
    /// Specification used for job status logging that the SureSync desktop software
    /// consumes. 
    /// </summary>
    public class JobLog
    {
        public int ExecId { get; set; }
        public int EventNum {get;set;}
        public System.DateTime EventTime { get; set; }
        public short EventSeverity  {get;set;}
        public short EventCategory { get; set; }
        public string EventDesc { get; set; }
        public string AgentName { get; set; }
        public string FileName { get; set; }
        public string EventSource { get; set; }
        public string UserId { get; set; }
        public int ErrNum { get; set; }
        public int ScheduleId { get; set; }
        public int RelationId { get; set; }
        public long BytesCopied { get; set; }
        /// <summary>
        /// Holds a count of seconds; ToString turns it into a TimeSpan.
        /// </summary>
        public double Duration { get; set; }
        public int Flags { get; set; }

        public override string ToString()
        {
            StringBuilder lsb = new StringBuilder(2048);

            lsb.AppendFormat("JobLog ExecId={0:n0}, EventNum={1:n0}", ExecId, EventNum);
            // ToLocalTime treats an EventTime whose Kind is Unspecified as UTC.
            lsb.AppendFormat(", EventTime.ToLocalTime={0:yyyy-MM-dd HH:mm:ss}", EventTime.ToLocalTime());
            lsb.Append(Environment.NewLine + "    ");

            // The severity and category shorts are cast to the SPIBase enums so the log shows
            // their text.
            lsb.AppendFormat("EventSeverity={0}", (SPIBase.EventSeverity) EventSeverity);
            lsb.AppendFormat(", EventCategory={0}", (SPIBase.EventCategory)EventCategory);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("EventDesc={0}", EventDesc);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("AgentName={0}", AgentName);
            lsb.AppendFormat(", FileName={0}", FileName);
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("ScheduleId={0:n0}", ScheduleId);
            lsb.AppendFormat(", RelationId={0:n0}", RelationId);
            lsb.AppendFormat(", BytesCopied={0:n0}", BytesCopied);
            // For example, a Duration of 90.5 prints as "00:01:30.5000000".
            lsb.AppendFormat(", Duration={0}", TimeSpan.FromSeconds(Duration));

            // The EventSource line is added only when the value is non-null and non-empty, so an
            // entry without a source has one line fewer.
            if ((EventSource ?? string.Empty).Length > 0)
            {
                lsb.Append(Environment.NewLine + "    ");
                lsb.AppendFormat("EventSource={0}", EventSource);
            }
            lsb.Append(Environment.NewLine + "    ");

            lsb.AppendFormat("Flags={0}", Flags);
            lsb.AppendFormat(", ErrNum={0:n0}", ErrNum);
            lsb.AppendFormat(", UserId={0}", UserId);
            return lsb.ToString();
        }

    }
}
