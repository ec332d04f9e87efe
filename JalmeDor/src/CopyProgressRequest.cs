using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
/// <summary>
/// The CopyProgressRequest object is sent to ask the communications service if it has the
/// ability to provide copy progress data associated with the specified job.  If so, that data
/// will be returned.
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class CopyProgressRequest
{
    [DataMember(Order = 1)]
    public Guid JobId { get; set; }
    [DataMember(Order = 2)]
    public Guid ComServiceId { get; set; }
    [DataMember(Order = 3)]
    public bool ViaServiceBus { get; set; }
    [DataMember(Order = 4)]
    public Guid RequestId { get; set; }

    /// <summary>
    /// Return string suitable for debugging
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Single-line diagnostic text of all four fields.
        StringBuilder s = new StringBuilder(512);
        s.Append("CopyProgressRequest ");
        s.AppendFormat("JobId={0}, ComServiceId={1}, ViaServiceBus={2}", JobId.ToString(), ComServiceId.ToString(), ViaServiceBus);
        s.AppendFormat(", RequestId={0}", RequestId);
        return s.ToString();
    }
}

}
