#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
using LandaRia;
using System.Linq;
#endregion

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to return state information about a file system's journal. Herby, it is possible to determine if and when the 
    /// client has fallen behind in processing audit entries, and subsequent recovery action can be taken.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ResponseQueryJournal
    {
        ///<summary>
        /// The ID of the query journal request
        ///</summary>
        [DataMember(Order = 1)]
        public Guid RequestId { get; set; }

        ///<summary>
        /// The ID of the job associated with this quesry
        ///</summary>
        [DataMember(Order = 2)]
        public Guid JobId { get; set; }

        ///<summary>
        /// The ID of the service that handled the request.
        ///</summary>
        [DataMember(Order = 3)]
        public Guid ComServiceId { get; set; }

        ///<summary>
        /// The ID of the drive relation to which this monitoring job applies.
        ///</summary>
        [DataMember(Order = 4)]
        public int RelationId { get; set; }

        ///<summary>
        /// The index of the monitoring rule that is used to monitor the indicated drive
        ///</summary>
        [DataMember(Order = 5)]
        public int RootIndex { get; set; }

        ///<summary>
        /// Information about the exception, if any
        ///</summary>
        [DataMember(Order = 6)]
        public MELRADEXExceptionData ExData { get; set; }

        ///<summary>
        /// The ID of the current log file. If this number changes, then the drive is unmonitored and remonitored.
        ///</summary>
        [DataMember(Order = 7)]
        public long JournalId { get; set; }

        ///<summary>
        /// The current end usn
        ///</summary>
        [DataMember(Order = 8)]
        public long USNCurrentEnd { get; set; }

        ///<summary>
        /// The current size of the journal
        ///</summary>
        [DataMember(Order = 9)]
        public long JournalSize { get; set; }

        ///<summary>
        /// The maximum allowable size of the journal
        ///</summary>
        [DataMember(Order = 10)]
        public long MaximumSize { get; set; }

        ///<summary>
        /// The amount of space allocated on each incremental expansion of the journal (bytes).
        ///</summary>
        [DataMember(Order = 11)]
        public long AllocationDelta { get; set; }

        ///<summary>
        /// The log block containing the most recent log records
        ///</summary>
        [DataMember(Order = 12)]
        public long FirstUSN { get; set; }

        ///<summary>
        /// This USN represents an instantaneous snapshot taken about when the client scans the log. For those volumes
        /// that are frequently modifed or for long log line collections this USN nay not be the head of the log.
        ///</summary>
        [DataMember(Order = 13)]
        public long MinValidUSN { get; set; }

        /// <summary>
        /// MaxValidUSN bounds the USN range together with MinValidUSN. The dump prints both in hex.
        /// </summary>
        [DataMember(Order = 14)]
        public long MaxValidUSN { get; set; }

        ///<summary>
        /// Describes the age of the oldest log record in the journal relative to now.
        ///</summary>
        [DataMember(Order = 15)]
        public System.TimeSpan AgeOldest { get; set; }

        ///<summary>
        /// The volume's unique ID
        ///</summary>
        [DataMember(Order = 16)]
        public long VolumeId { get; set; }

        /// <summary>
        /// Shallow copy. ExData is shared with the original, unlike ResponseToRequest.Clone, which
        /// copies it.
        /// </summary>
        public ResponseQueryJournal Clone()
        {
            return ((ResponseQueryJournal)this.MemberwiseClone());
        }

        /// <summary>
        /// Overrides System.Object.ToString to return a human-readable string representation of this object's instance state.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);


            // JournalId is printed in hex so it can be compared with StartJournalId in a
            // RequestMonitor dump.
            sb.Append(string.Format("{0} JobId={1}, RelationId={2}, RootIndex={3}, JournalId=0x{4:x}", "ResponseQueryJournal", this.JobId, this.RelationId, this.RootIndex, this.JournalId));
            sb.Append(Environment.NewLine);
            // Byte counts go through FormatByteCount for readable sizes. The USNs are printed in
            // hex.
            sb.Append(string.Format("    USNCurrentEnd=0x{0:x}, JournalSize={1}, AgeOldest={2}, MaximumSize={3}, AllocationDelta={4}, FirstUSN=0x{5:x}",
                this.USNCurrentEnd, SPIBase.FormatByteCount(this.JournalSize), this.AgeOldest, SPIBase.FormatByteCount(this.MaximumSize), SPIBase.FormatByteCount(this.AllocationDelta), this.FirstUSN));
            sb.Append(Environment.NewLine);
            sb.Append(string.Format("    MinValidUSN=0x{0:x}, MaxValidUSN=0x{1:x}, RequestId={2}, ComServiceId={3}, VolumeId={4:n0}",
                MinValidUSN, MaxValidUSN, RequestId.ToString(), ComServiceId.ToString(), VolumeId));



            // A null ExData means the query succeeded, so ", Result=Success" is written in place
            // of any exception text.
            if (ExData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(ExData.ToString());
            }
            else
            {
                sb.Append(", Result=Success");
            }
            return (sb.ToString());
        }
    }
}
#pragma warning restore
