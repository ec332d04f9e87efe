using System;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Text;
using System.ServiceModel.Channels;

namespace JalmeDor
{
    /// <summary>
    /// Used to pass service status request information.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MFTServiceStatusRequest
    {
        /// <summary>
        /// This is the only data member, at Order 2. Keep the order value stable for wire
        /// compatibility.
        /// </summary>
        [DataMember(Order = 2)]
        public string ClientVersionString { get; set; }

        /// <summary>
        /// Override toString so that each status bit can be enumerated.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);

            // nameof keeps the label correct if the class is renamed.
            sb.AppendFormat("{0} ", nameof(MFTServiceStatusRequest));
            sb.Append(Environment.NewLine);

            sb.Append(@"    ");
            sb.AppendFormat("ClientVersionString={0}", this.ClientVersionString);

            return sb.ToString();
        }
    }
}
