/*
 * Describes a serializable request to test the connection to one destination computer, named by a
 * config id with an optional computer-name override, and carrying a message header and option
 * flags; ToString builds a one-line log summary of every field except the header.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

using LandaRia;
using SPIStdEnumLib;
using VelvaTec;

namespace JalmeDor
{
    /// <summary>
    /// Requests a connection test to a destination computer
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class TestConnectionRequest
    {
        /// <summary>
        /// Bit flags, so options can be combined with |; None (0) means no option is set.
        /// </summary>
        [Flags]
        public enum TestConnection_Options
        {
            None = 0,
            CreateDefaultIfNeeded = 0x0001
        }

        [DataMember(Order = 1)]
        public MELRADEXMessageHeader MsgHeader { get; set; }

        [DataMember(Order = 2)]
        public string JobDisplayId { get; set; } // job's display Id

        [DataMember(Order = 3)]
        public Guid DestConfigId { get; set; }  // Config Id of the computer to check

        /// Options
        [DataMember(Order = 4)]
        public TestConnection_Options TestOptions { get; set; }

        /// Optional override destination computer name
        [DataMember(Order = 5)]
        public string DestComputerName { get; set; } 

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(2048);

            // Writes the class name, then the four fields on a single line; MsgHeader is left out
            // of the text.
            s.AppendFormat("{0} ", nameof(TestConnectionRequest));
            s.AppendFormat("    DestComputerName={0}", this.DestComputerName);
            s.AppendFormat(", JobDisplayId={0}", this.JobDisplayId);
            s.AppendFormat(", DestConfigId={0}", this.DestConfigId);
            s.AppendFormat(", TestOptions={0}", this.TestOptions);

            return s.ToString();
        }
    }
}
