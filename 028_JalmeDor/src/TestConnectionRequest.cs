using LandaRia;
using VelvaTec;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// This message is used to request the status of a recipient connection.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class TestConnectionRequest
    {
        #region Properties
        [DataMember(Order = 1)]
        public MELRADEXMessageHeader MsgHeader { get; set; }
        [DataMember(Order = 2)]
        public string JobDisplayId { get; set; }
        [DataMember(Order = 3)]
        public Guid DestConfigId { get; set; }
        [DataMember(Order = 4)]
        public TestConnection_Options TestOptions { get; set; }
        #endregion Properties

        #region Flags
        [Flags]
        public enum TestConnection_Options
        {
            None = 0x0,
            CreateDefaultIfNeeded = 0x1
        }
        #endregion Flags

        #region ToString

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("{0} ", nameof(TestConnectionRequest));
            // MsgHeader has no default; this line throws if it was never set.
            sb.Append(MsgHeader.ToString());
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    JobDisplayId={0}", JobDisplayId);
            sb.AppendFormat(", DestConfigId={0}", DestConfigId);
            // Flags enum formatting lists set values by name, or prints a number for undefined
            // bits.
            sb.AppendFormat(", TestOptions={0}", TestOptions.ToString());
            return sb.ToString();
        } // ToString
        #endregion ToString
    } // class TestConnectionRequest
} // namespace JalmeDor
