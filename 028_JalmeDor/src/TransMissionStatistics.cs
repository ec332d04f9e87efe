using LandaRia;
using VelvaTec;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace JalmeDor
{
    /// <summary>
    /// Dto class used to send status info from the Service as TransmissionStatistics.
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
        public Int64 ReadCount { get; set; }
        [DataMember(Order = 5)]
        public Int64 ReadEncodedBytes { get; set; }
        [DataMember(Order = 6)]
        public Int64 ReadDataBytes { get; set; }
        [DataMember(Order = 7)]
        public Int64 WriteCount { get; set; }
        [DataMember(Order = 8)]
        public Int64 WriteEncodedBytes { get; set; }
        [DataMember(Order = 9)]
        public Int64 WriteDataBytes { get; set; }
        /// <summary>
        /// Has no DataMember, so it is never serialized and is empty on the receiving side even
        /// though ToString prints it.
        /// </summary>
        public string JobJournalLogTaskId { get; set; }

        public override string ToString()
        {
            // Counts and byte totals use n0 grouping, so 1234567 prints as 1,234,567 under an
            // English culture.
            string sRet = string.Format("TransmissionStatistics JobId={0}, JobDisplayId={1}, URIPath={2}" + Environment.NewLine +
                "    ReadCount={3:n0}, ReadEncodedBytes={4:n0}, ReadDataBytes={5:n0}" + Environment.NewLine +
                "    WriteCount={6:n0}, WriteEncodedBytes={7:n0}, WriteDataBytes={8:n0}, JobJournalLogTaskId={9}",
                                JobId.ToString(), JobDisplayId, URIPath,
                                ReadCount, ReadEncodedBytes, ReadDataBytes, WriteCount, WriteEncodedBytes, WriteDataBytes, JobJournalLogTaskId);
            return sRet;
        } // ToString
    }
} // namespace JalmeDor
