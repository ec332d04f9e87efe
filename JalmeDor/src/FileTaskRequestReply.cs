/*
 * Data-contract reply that carries only a text message under the shared contract namespace.
 */
using System.Runtime.Serialization;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class FileTaskRequestReply
    {
        [DataMember(Order = 1)]
        public string Message { get; set; }
    }
}
