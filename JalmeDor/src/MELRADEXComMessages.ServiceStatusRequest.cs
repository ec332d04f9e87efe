#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
#endregion

#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to ask for status about the service.
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ServiceStatusRequest
    {
        ///<summary>
        /// Bit flags for ServiceStatusRequest.Flags.
        ///</summary>
        [Flags]
        public enum RequestFlags
        {
            /// <summary>
            /// Flags can be combined to ask for several status sections at once, for example
            /// JournalStatus | FileIOStatus = 5.
            /// </summary>
            None = 0,
            JournalStatus = 1,
            StatusServiceStatus = 2,
            FileIOStatus = 4,
            HubStatus = 8,
            ExtendedJournalStatus = 0x10
        }

        ///<summary>
        /// The client's version. Coupled with the protocol version below, This permits the service to alter the behavior
        /// and service to clients with varying client protocols.
        ///</summary>
        [DataMember(Order = 2)]
        public string ClientVersionString { get; set; }

        ///<summary>
        /// Bit flags for the class.
        ///</summary>
        [DataMember(Order = 3)]
        public RequestFlags Flags { get; set; }

        /// <summary>
        /// The dump is a single line showing the client version and the flags that were asked for.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);

            sb.AppendFormat("{0} ", "ServiceStatusRequest");
            sb.AppendFormat("ClientVersionString={0}", ClientVersionString);
            sb.AppendFormat(", Flags={0}", Flags);

            return (sb.ToString());
        }
    }
}
#pragma warning restore
