#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
using System.Linq;
#endregion

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract describing the response from the monitoring service filled with monitor events from a scan of
    /// a portion of a drive's monitor log file.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ResponseMonitorEvents
    {
#pragma warning disable CS1591

        ///<summary>
        /// The unique identifier for the job. Once a client registers a job, the row is unalterable
        ///</summary>
        [DataMember(Order = 1)]
        public Guid JobId { get; set; }
#pragma warning restore CS1591

        ///<summary>
        /// Unique ID identifying the service instance handling the REST method call.
        ///</summary>
        [DataMember(Order = 2)]
        public Guid ComServiceId { get; set; }

        ///<summary>
        /// This value tells how many policy log record were read during the scan
        ///</summary>
        [DataMember(Order = 3)]
        public long NumRecsRead { get; set; }

        ///<summary>
        /// The number of log records actually returned in the Events array
        ///</summary>
        [DataMember(Order = 4)]
        public long NumRecsReturned { get; set; }

        ///<summary>
        /// Contains the number of monitor log entries read as a result of pursuing each log entry with the
        /// corresponding filename missing.  Zero if no file system monitoring requested or if no file system
        /// monitor entries were missing a Filename property after scanning the log.
        ///</summary>
        [DataMember(Order = 5)]
        public long NumFRNSearchRecords { get; set; }

        ///<summary>
        /// The audit data found during the log scan
        ///</summary>
        [DataMember(Order = 6)]
        public MonitorEvent[] Events { get; set; }

        ///<summary>
        /// Denotes the log block being sent next
        ///</summary>
        [DataMember(Order = 7)]
        public long BlockNumber { get; set; }

        ///<summary>
        /// Unique ID for request
        ///</summary>
        [DataMember(Order = 8)]
        public Guid RequestId { get; set; }

        ///<summary>
        /// Returns a string representation of an instance of the object
        ///</summary>
        public override string ToString()
        {
            // The default dump includes every event, so its length grows with Events.
            return (ToString(true));
        }

        ///<summary>
        /// Returns a string representation of an instance of the object
        ///</summary>
        public string ToString(bool IncludeEvents)
        {
            // Count stays 0 when Events is null, so the header can still be printed.
            StringBuilder sb = new StringBuilder(4096);
            int Count = 0;

            if (Events != null)
            {
                // Events is an array, so the LINQ Count() call returns the array length.
                Count = (int)Events.Count();
            }
            sb.Append(
                string.Format("{0} JobId={1}, Events.Count={2:n0}, NumRecsRead={3:n0}, NumRecsReturned={4:n0}" + Environment.NewLine +
                "    NumFRNSearchRecords={5:n0}, ComServiceId={6}", "ResponseMonitorEvents", JobId.ToString(),
                Count, NumRecsRead, NumRecsReturned, NumFRNSearchRecords, ComServiceId.ToString()));
            sb.AppendFormat(", BlockNumber={0:n0}", BlockNumber);
            // ClassSize walks every event to get its value, so calling ToString costs time in
            // proportion to Events.
            sb.AppendFormat(", ClassSize={0:n0}", ClassSize);
            sb.AppendFormat(", RequestId={0}", RequestId);

            // A non-short-circuit & is used here. Both operands are bools, so no member is touched
            // before the null check takes effect.
            if ((Events != null) & IncludeEvents)
            {
                foreach (MonitorEvent evnt in Events)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("--> " + evnt.ToString());
                }
            }

            return (sb.ToString());
        }

        ///<summary>
        /// For debugging purposes. Gives a human readable characterization of the memory size of the data packet.
        ///</summary>
        public int ClassSize
        {
            // This is a rough byte estimate: 32 bytes of members plus 48 of overhead, giving 80
            // for an empty response, plus the ClassSize of each event.
            get
            {
                int Size = 0;

                // Class header
                Size = 0;

                // Members
                Size += 8 + (3 * 8);

                // Misc
                Size += 48;

                if (Events != null)
                {
                    foreach (MonitorEvent evnt in Events)
                    {
                        Size += evnt.ClassSize;
                    }
                }

                return (Size);
            }
        }

        ///<summary>
        /// Returns a copy of the object with all properties duplicated.
        ///</summary>
        public ResponseMonitorEvents Clone()
        {
            // Events are deep-copied per element. RequestId is replaced with a new Guid, so the
            // clone does not match the request of the original.
            ResponseMonitorEvents Clone = null;

            Clone = (ResponseMonitorEvents)this.MemberwiseClone();
            // the Clone() implementation of ICloneable is apparently *supposed* to create a deep clone
            // sharing contained object references between the original and clone
            Clone.RequestId = Guid.NewGuid();
            if (this.Events != null)
            {
                // The copy has the same length as the original, and each element is cloned. A null
                // element would throw.
                Clone.Events = new MonitorEvent[this.Events.GetUpperBound(0) + 1];
                for (int i = 0; i <= this.Events.GetUpperBound(0); i++)
                {
                    Clone.Events[i] = this.Events[i].Clone();
                }
            }

            return (Clone);
        }
    }
}
#pragma warning restore
