using System;
using System.Runtime.Serialization;
using System.Text;
using System.Linq;

using LandaRia;

namespace JalmeDor
{
/// <summary>
/// The response back to the clinet when a server is contacted, via the ConnectionRequest with Connect
/// or with RefreshConfig command, and that server is either accepting direct callbacks or it's running
/// as a Windows Service accepting callbacks from another server (via forwarding of a request generated
/// with CommandRequest.Connect)
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class ConnectionResponse
{
    [Flags]
    public enum ConnectFlags
    {
        None = 0,
        /// <summary>
        /// The client should attempt to upgrade if possible.
        /// </summary>
        ClientMustUpgrade = 1,
        /// <summary>
        /// The client should attempt to upgrade if possible, if convenient.
        /// </summary>
        ClientUpgradeRecommended = 2
    }

    /// <summary>
    /// Public field without DataMember, so it is not transmitted; only MELRADEXExData crosses the
    /// wire.
    /// </summary>
    public SPIException MELRADEXEx;
    [DataMember(Order = 2)]
    public MELRADEXExceptionData MELRADEXExData { get; set; }
    [DataMember(Order = 3)]
    public string PublicCert { get; set; }
    [DataMember(Order = 4)]
    public string VersionString { get; set; }
    [DataMember(Order = 5)]
    public int VersionInt { get; set; }
    /// <summary>
    /// Shares Order 5 with VersionInt; members with equal Order are then sorted by name.
    /// </summary>
    [DataMember(Order = 5)]
    public ConnectFlags Flags { get; set; }


    /// <summary>
    /// Return string encapsulation suitable for diagnostic debugging
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder s = new StringBuilder(4096);
        s.AppendFormat("ConnectionResponse Flags={0}", Flags.ToString());
        s.AppendFormat(", VersionString={0}", VersionString);
        s.Append(Environment.NewLine);
        // Prints the integer one byte per part, most significant first on a little-endian machine;
        // 0x01020304 prints as 1.2.3.4.
        byte[] VersionBytes = BitConverter.GetBytes(VersionInt);
        var Reversed = VersionBytes.Reverse();
        s.Append("    VersionInt=");
        foreach (var B in Reversed)
        {
            s.Append(B.ToString());
            s.Append(".");
        }
        // Drops the trailing dot left by the loop; GetBytes always returns four bytes, so there is
        // always one to remove.
        s.Remove(s.Length - 1, 1);
        s.AppendFormat(", PublicCert={0}", PublicCert);

        if (MELRADEXExData != null)
        {
            s.Append(Environment.NewLine);
            // Indents the nested exception text by 4 spaces to line up under this object.
            s.Append(MELRADEXExData.ToString(4));
        }
        return s.ToString();
    }
}

}
