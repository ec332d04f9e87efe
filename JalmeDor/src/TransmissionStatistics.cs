/*
 * Holds one job's transmission counters for a URI path as a data contract for serialization: read
 * and write operation counts plus encoded and data byte totals; ToString lays them out over three
 * lines for logging.
 */
using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// Read and write counts of a job's data transmission
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class TransmissionStatistics
    {
        [DataMember(Order = 1)]
        public Guid JobId { get; set; }

        [DataMember(Order = 2)]
        public string JobDisplayId { get; set; }

        [DataMember(Order = 3)]
        public string URIPath { get; set; }

        [DataMember(Order = 4)]
        public long ReadCount { get; set; }

        [DataMember(Order = 5)]
        public long ReadEncodedBytes { get; set; }

        [DataMember(Order = 6)]
        public long ReadDataBytes { get; set; }

        [DataMember(Order = 7)]
        public long WriteCount { get; set; }

        [DataMember(Order = 8)]
        public long WriteEncodedBytes { get; set; }

        [DataMember(Order = 9)]
        public long WriteDataBytes { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so the data contract serializer skips it and it stays local
        /// to this instance; it still appears in ToString.
        /// </summary>
        public string JobJournalLogTaskId { get; set; }

        public override string ToString()
        {
            // The n0 format adds group separators and no decimals using the current culture, so a
            // ReadCount of 1234567 prints as 1,234,567 under an en-US culture.
            return string.Format("TransmissionStatistics JobId={0}, JobDisplayId={1}, URIPath={2}" +
                    Environment.NewLine +
                    "    ReadCount={3:n0}, ReadEncodedBytes={4:n0}, ReadDataBytes={5:n0}" +
                    Environment.NewLine +
                    "    WriteCount={6:n0}, WriteEncodedBytes={7:n0}, WriteDataBytes={8:n0}, JobJournalLogTaskId={9}"
                    , this.JobId.ToString()
                    , this.JobDisplayId
                    , this.URIPath
                    , this.ReadCount
                    , this.ReadEncodedBytes
                    , this.ReadDataBytes
                    , this.WriteCount
                    , this.WriteEncodedBytes
                    , this.WriteDataBytes
                    , this.JobJournalLogTaskId);
        }
    }
}
