/*
 * Carries one logged event as a data contract and provides a multi-line text dump, a size estimate
 * and a copy. Each property is a plain value or a string, with the exception of EventTime, whose
 * setter normalizes the DateTime kind. ClassSize is printed inside ToString, so the dump shows the
 * estimate alongside the fields.
 */
using System;
using System.Text;
using LandaRia;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// Each LogRecord object is a logging record of an MELRADEX event.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class LogRecord
    {
        /// <summary>
        /// The agent's local time when the event occurred
        /// </summary>        
        private DateTime _EventTime;
        /// <summary>
        /// The setter forces DateTimeKind.Unspecified whatever Kind the caller passed, so a Utc or
        /// Local value keeps its clock reading but is stored and serialized without a time zone
        /// marker.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=1)]
        public DateTime EventTime 
        {
            get { return _EventTime; }
            set { _EventTime = DateTime.SpecifyKind(value, DateTimeKind.Unspecified); }
        }


        [System.Runtime.Serialization.DataMember(Order=2)]
        public int EventNum { get; set; }
        [System.Runtime.Serialization.DataMember(Order=3)]
        public SPIBase.EventSeverity EventSeverity { get; set; }
        [System.Runtime.Serialization.DataMember(Order=4)]
        public SPIBase.EventCategory EventCategory { get; set; }
        [System.Runtime.Serialization.DataMember(Order=5)]
        public int MsgNum { get; set; }
        [System.Runtime.Serialization.DataMember(Order=6)]
        public string EventDesc { get; set; }
        [System.Runtime.Serialization.DataMember(Order=7)]
        public string AgentName { get; set; }
        [System.Runtime.Serialization.DataMember(Order=8)]
        public string FileName { get; set; }
        [System.Runtime.Serialization.DataMember(Order=9)]
        public int ErrNum { get; set; }

        
        /// <summary>
        /// Tells LogDBWriter what Log.ScheduleId to 'log' this event to.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=10)]
        public int ScheduleId { get; set; }


        /// <summary>
        /// Tells LogDBWriter what Log.RelationId to 'log' this event to.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=11)]
        public int RelationId { get; set; }


        /// <summary>
        /// The distinct name of the source of this log record.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=12)]
        public string EventSource { get; set; }


        /// <summary>
        /// Added to support having BytesCopied to warnings which are still 
        /// copy operations.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=13)]
        public long BytesCopied { get; set; }


        /// <summary>
        /// The time, in seconds, the job the agent was doing took to complete.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=14)]
        public double Duration { get; set; }
        

        /// <summary>
        /// A plain int rather than a flags enum, so ToString prints it as a decimal number, not as
        /// flag names.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=15)]
        public int Flags { get; set; }


        public override string ToString()
        {
            StringBuilder sb = new StringBuilder( 1024 * 2 );


            // EventTime is formatted to whole seconds, so fractional seconds are dropped from the
            // text.
            sb.AppendFormat("LogRecord EventTime={0:yyyy-MM-dd HH:mm:ss}", EventTime);
            sb.AppendFormat(", EventNum={0:n0}", EventNum);
            sb.AppendFormat(", EventSeverity={0}", EventSeverity.ToString());
            sb.AppendFormat(", EventCategory={0}", EventCategory.ToString());
            sb.AppendFormat(", MsgNum={0}", MsgNum);
            sb.AppendFormat(", ErrNum={0}", ErrNum);


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("EventDesc={0}", EventDesc);
            sb.AppendFormat(", ClassSize={0:n0}", ClassSize);


            // A null name counts as empty, and this line is written only when at least one of
            // AgentName and FileName has text.
            if ((FileName ?? String.Empty ).Length > 0 || (AgentName ?? String.Empty ).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    ");
                sb.AppendFormat("AgentName={0}", AgentName);
                sb.AppendFormat(", FileName={0}", FileName);
            }


            sb.Append(Environment.NewLine);
            sb.Append("    ");
            sb.AppendFormat("ScheduleId={0}", ScheduleId);
            sb.AppendFormat(", RelationId={0}", RelationId);
            sb.AppendFormat(", BytesCopied={0:n0}", BytesCopied);
            // Duration holds seconds, and converting it shows it as hours, minutes and seconds,
            // for example 90.5 prints as 00:01:30.5000000.
            sb.AppendFormat(", Duration={0}", TimeSpan.FromSeconds( Duration ));
            sb.AppendFormat(", Flags={0}", Flags.ToString());
            

            // The EventSource line appears only when it is non-empty; null counts as empty.
            if ((EventSource ?? string.Empty).Length > 0)
            {
                sb.Append(Environment.NewLine);
                sb.Append("    ");
                sb.AppendFormat("EventSource={0}", EventSource);
            }


            return sb.ToString();
        }


        public LogRecord Clone()
        {
            // Every member is a value type or an immutable string, so this shallow copy shares
            // nothing that can change under the other object.
            return (LogRecord)MemberwiseClone();
        }


        public int ClassSize
        {
            get
            {
                // A fixed 88 bytes is counted for the non-string members.
                int num = 32 + 32 + 24;


                System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                // Null strings join as empty, and 8 more bytes are added for the strings, so with
                // EventDesc "Copy ok" and the rest null the result is 88 + 8 + 7 = 103.
                num += 8 + utf8.GetByteCount(EventDesc + AgentName + FileName + EventSource);


                return num;
            }
        }
    }
}
