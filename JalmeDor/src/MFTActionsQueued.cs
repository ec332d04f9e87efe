using System;
using System.Text;


namespace JalmeDor
{
    /// <summary>
    /// Class to identify the size of actions (bytes) and counts of
    /// actions (files) remaining to be done for a given priority
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTActionsQueued
    {
        /// <summary>
        /// How much is queued.  Strictly for external use (iomonhelper <--> sharedclient)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=1)]
        public Int64 QueuedDestCopies { get; set; }


        /// <summary>
        /// How many bytes is queued.  Strictly for external use (iomonhelper <--> sharedclient)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=2)]
        public Int64 QueuedDestBytes { get; set; }


        [System.Runtime.Serialization.DataMember(Order=3)]
        public Int64 QueuedDeletes { get; set; }


        /// <summary>
        /// Number of alters queued.  Strictly for external use (iomonhelper <--> sharedclient)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=4)]
        public Int64 QueuedAlters { get; set; }


        [System.Runtime.Serialization.DataMember(Order=5)]
        public Int64 QueuedSourceCopies { get; set; }


        [System.Runtime.Serialization.DataMember(Order=6)]
        public Int64 QueuedSourceBytes { get; set; }


        /// <summary>
        /// Retrieve or change the above values for this priority.  For
        /// local memory use (iomonhelper <--> iomonhelper)
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order=7)]
        public byte Priority { get; set; }


        [System.Runtime.Serialization.DataMember(Order=8)]
        public Int64 QueuedRetries { get; set; }


        public override string ToString()
        {
            return ToString(0);
        }


        public string ToString(Int32 Indent)
        {
            string spaces = "";


            if (Indent > 0) spaces = new string(' ', Indent);


            StringBuilder sb = new StringBuilder(2048);


            sb.Append(spaces);
            // The byte priority prints as a plain number, for example 3.
            sb.AppendFormat("MFTActionsQueued Priority={0:n0}", Priority);
            sb.AppendFormat(", QueuedDestCopies={0:n0}", QueuedDestCopies);
            sb.AppendFormat(", QueuedDestBytes={0:n0}", QueuedDestBytes);


            sb.Append(Environment.NewLine);
            sb.Append(spaces + "    ");
            sb.AppendFormat("QueuedSourceCopies={0:n0}", QueuedSourceCopies);
            sb.AppendFormat(", QueuedSourceBytes={0:n0}", QueuedSourceBytes);
            sb.AppendFormat(", QueuedDeletes={0:n0}", QueuedDeletes);
            sb.AppendFormat(", QueuedAlters={0:n0}", QueuedAlters);
            sb.AppendFormat(", QueuedRetries={0:n0}", QueuedRetries);


            return sb.ToString();
        }


        public int ClassSize
        {
            // The size counts the seven Int64 counters plus one more 8-byte slot for Priority: 8 ×
            // 8 = 64, whatever values they hold.
            get { return (8 * 8); }
        }


        public MFTActionsQueued Clone()
        {
            // A shallow copy is enough because every member is a value type.
            return (MFTActionsQueued)MemberwiseClone();
        }
    }
}
