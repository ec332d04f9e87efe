using LandaRia;
using VelvaTec;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class SystemLoadStats
    {
        [DataMember(Order = 1)]
        public float CPULoad { get; set; }
        [DataMember(Order = 2)]
        public float SampleInterval { get; set; }
        [DataMember(Order = 10)]
        public int NumBusyJobs { get; set; }
        [DataMember(Order = 11)]
        public int NumBusyFolderScans { get; set; }
        [DataMember(Order = 12)]
        public int NumBusyStateScans { get; set; }
        [DataMember(Order = 13)]
        public SystemStateStats_Flags Flags { get; set; }

        [Flags]
        public enum SystemStateStats_Flags
        {
            /// <summary>
            /// Only None is defined, so ToString prints either None or a raw number.
            /// </summary>
            None     = 0x00
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.Append("SystemLoadStats ");
            // CPULoad is logged as a percentage, so 0.375 prints as 37.5.
            sb.AppendFormat("CPULoad={0:n1}", CPULoad * 100);
            sb.AppendFormat(", SampleInterval={0:n1}", SampleInterval);
            sb.AppendFormat(", NumBusyJobs={0:n0}", NumBusyJobs);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    NumBusyFolderScans={0:n0}", NumBusyFolderScans);
            sb.AppendFormat(", NumBusyStateScans={0:n0}", NumBusyStateScans);
            sb.AppendFormat(", Flags={0}", Flags);
            return sb.ToString();
        } // ToString
    } // class 
} // namespace JalmeDor
