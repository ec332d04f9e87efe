using System;
using System.Text;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// Delivers information about CPU load, the no of jobs
    /// and busy jobs and a few other system busy state attributes
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class SystemLoadStats
    {
        /// <summary>
        /// No state bits are defined yet, so Flags can only hold None unless other numeric values
        /// arrive over the wire.
        /// </summary>
        [Flags]
        public enum SystemStateStats_Flags
        {
            None = 0,
        }

        /// <summary>
        /// Fraction of CPU. ToString multiplies it by 100 to show a percentage.
        /// </summary>
        [DataMember(Order = 1)]
        public float CPULoad { get; set; }

        [DataMember(Order = 2)]
        public float SampleInterval { get; set; } // float seconds

        /// <summary>
        /// Orders 10 to 13 leave gaps after 2. That is allowed, because only relative order matters
        /// to DataContract.
        /// </summary>
        [DataMember(Order = 10)]
        public int NumBusyJobs { get; set; } // int, count of jobs busy moving files

        [DataMember(Order = 11)]
        public int NumBusyFolderScans { get; set; } // int, count of folders scanning

        [DataMember(Order = 12)]
        public int NumBusyStateScans { get; set; } // int, count of jobs folder asking about file state and locks etc.

        [DataMember(Order = 13)]
        public SystemStateStats_Flags Flags { get; set; } // a set of state and other flags

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);

            s.Append("SystemLoadStats ");

            // For example, 0.456 logs as "45.6". The n1 format keeps one decimal and uses culture
            // grouping.
            s.AppendFormat("CPULoad={0:n1}", CPULoad * 100f);
            s.AppendFormat(", SampleInterval={0:n1}", SampleInterval);
            s.AppendFormat(", NumBusyJobs={0:n0}", NumBusyJobs);
            s.Append(Environment.NewLine);

            s.AppendFormat("    NumBusyFolderScans={0:n0}", NumBusyFolderScans);
            s.AppendFormat(", NumBusyStateScans={0:n0}", NumBusyStateScans);
            s.AppendFormat(", Flags={0}", Flags);

            return s.ToString();
        }
    }
}
