using System;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
/// <summary>
/// The ConnectionStatus is used to provide information about connections.
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class ConnectionStatus
{
    /// <summary>
    /// The ConnectionStatus Enum
    /// </summary>
    [Flags]
    public enum ConnectionStatuses
    {
        /// <summary>
        /// Not Connected
        /// </summary>
        NotConnected = 0,
        /// <summary>
        /// Waiting for events...
        /// </summary>
        Connected = 0x1,
        /// <summary>
        /// We thought that we've lost connection, but now we are back;
        /// can only and should be set in ConnectionStatuses object that's transmitted.
        /// </summary>
        RecoveredConnection = 0x2,
        /// <summary>
        /// The source of this connection is a service, and should be treated as such.
        /// </summary>
        SourceIsService = 0x4,
        /// <summary>
        /// Sending data to another location
        /// </summary>
        SendingToSource = 0x8,
        /// <summary>
        /// There is no response to commands due to straight filecopy in progress
        /// </summary>
        DelayFileCopies = 0x10,
        /// <summary>
        /// A test response, meaning the remote has received everything
        /// </summary>
        TestConnectionResponse = 0x20,
        InProcess = 0x40,
    }

    /// <summary>
    /// Order here is 1, 2, 5, 3, 4, 6 in source, but the wire order follows the numbers, not the
    /// declaration order.
    /// </summary>
    [DataMember(Order = 1)]
    public string ClientMachineName { get; set; }
    [DataMember(Order = 2)]
    public string DestMachineName { get; set; }
    /// <summary>
    /// Initialized to empty so ToString prints an empty value rather than null when the sender
    /// omits it.
    /// </summary>
    [DataMember(Order = 5)]
    public string ViaMachineName { get; set; } = "";
    [DataMember(Order = 3)]
    public ConnectionStatuses ConnStatus { get; set; }
    [DataMember(Order = 4)]
    public MELRADEXExceptionData exData { get; set; }

    /// <summary>
    /// Lets a status be matched to the request that produced it.
    /// </summary>
    [DataMember(Order = 6)]
    public Guid RequestId { get; set; }

    /// <summary>
    /// Return string suitable for use in debugging.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder s = new StringBuilder(1024);
        s.AppendFormat("ConnectionStatus ClientMachineName={0}", ClientMachineName);
        s.AppendFormat(", DestMachineName={0}", DestMachineName);
        s.Append(Environment.NewLine);
        s.Append("    ");
        s.AppendFormat("ViaMachineName={0}", ViaMachineName);
        s.AppendFormat(", ConnStatus={0}", ConnStatus.ToString());
        s.AppendFormat(", RequestId={0}", RequestId);
        if (exData != null)
        {
            s.Append(Environment.NewLine);
            s.Append(exData.ToString(4));
        }
        return s.ToString();
    }
    /// <summary>
    /// Return a carbon copy of this object
    /// </summary>
    /// <returns></returns>
    public ConnectionStatus Clone()
    {
        ConnectionStatus Result = null;

        // The shallow copy already covers the strings, enum and Guid; only exData needs a separate
        // copy.
        Result = (ConnectionStatus)this.MemberwiseClone();
        if (exData != null)
            Result.exData = exData.Clone();
        return Result;
    }
}

}
