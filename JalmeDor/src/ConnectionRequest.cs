using System;
using System.Runtime.Serialization;
using System.Text;

using System.Collections.Generic;
using System.Linq;

namespace JalmeDor
{
/// <summary>
/// The ConnectionRequest encapsulates the data when we need to request recovery of
/// communications that were shut down - when we need to reopen a backwards channel
/// communications state.
/// </summary>
[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
public partial class ConnectionRequest
{
    /// <summary>
    /// Valid "Flags" for ConnectionRequest
    /// </summary>
    [Flags]
    public enum ConnectionFlags 
    {
        /// <summary>
        /// Flag values are powers of two so several connection roles can be requested together.
        /// </summary>
        None = 0,
        /// <summary>
        /// If set, then we are interested in knowing the current status of things
        /// </summary>
        StatusQuery = 1,
        /// <summary>
        /// If set, then we are interested in submitting commands through CommandRequest objects
        /// </summary>
        PerformCommands = 2,
        /// <summary>
        /// If set, then we will process LogRecords and perform the specified actions on the local
        /// implementing server.
        /// </summary>
        ProcessJobs = 4,
        /// <summary>
        /// If set, then we should use the Windows Credential mechanism and ignore any value provided in MELRADEXCredentials
        /// field.
        /// </summary>
        UseWindowsCredential = 8,
        /// <summary>
        /// only used in native mode - so product doesn't mistakenly open multiple listeners - the most recent connection trumps
        /// previous connections and will cso the old connections out.
        /// </summary>
        DropOldCallbacks=16
    };

    /// <summary>
    /// The connection flags in differrent circumstances.
    /// </summary>
    [DataMember(Order = 2)]
    public ConnectionFlags Flags { get; set; }

    /// <summary>
    /// credentials - acces this with AuthCredentials.
    /// </summary>
    [DataMember(Order = 3)]
    public MELRADEXCredentials MELRADEXCredentials { get; set; }

    /// <summary>
    /// For queries
    /// </summary>
    [DataMember(Order = 4)]
    public List<RequestMonitor> JournalRequestList { get; set; }

    /// <summary>
    /// Order 1, 8 and 9 are not used; Order only sets relative position, so gaps are allowed.
    /// </summary>
    [DataMember(Order = 5)]
    public SubscribeRequest SubscribeRequest { get; set; }

    [DataMember(Order = 6)]
    public Guid JobKey { get; set; }

    [DataMember(Order = 7)]
    public string ConnectionConfig { get; set; }

    /// <summary>
    /// Has no DataMember attribute, so it is never sent with the request and arrives null on the
    /// receiver.
    /// </summary>
    [DataMember(Order = 10)]
    public int VersionInt { get; set; }

    /// <summary>
    /// Diagnostic interest - return information about how routes are performing
    /// </summary>
    public List<TraceRequest> TraceRequestList { get; set; }


    /// <summary>
    /// Return string encapsulation suitable for diagnostic debugging
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Diagnostic text; ConnectionConfig content is reduced to "Nothing" or "Present" rather
        // than written out.
        StringBuilder s = new StringBuilder(4096);
        s.AppendFormat("{0} ", "ConnectionRequest");
        s.AppendFormat("Flags={0}", Flags);
        s.AppendFormat(", JobKey={0}", JobKey.ToString());
        s.AppendFormat(", ConnectionConfig={0}", (ConnectionConfig ?? "").Length == 0 ? "Nothing" : "Present");
        // The credentials block is appended twice, so it appears twice in the output.
        if (this.MELRADEXCredentials != null)
        {
            s.Append(Environment.NewLine);
            s.Append(this.MELRADEXCredentials.ToString());
        }
        if (this.MELRADEXCredentials != null)
        {
            s.Append(Environment.NewLine);
            s.Append(this.MELRADEXCredentials.ToString());
        }
        // Empty lists are skipped the same way as null ones.
        if ((this.JournalRequestList != null) && this.JournalRequestList.Count > 0)
        {
            s.Append(Environment.NewLine);
            s.AppendFormat("JournalRequests: ({0:n0} items)", JournalRequestList.Count);
            foreach (RequestMonitor E in JournalRequestList)
            {
                s.Append(Environment.NewLine);
                s.Append(E.ToString());
            }
        }
        if ((this.TraceRequestList != null) && this.TraceRequestList.Count > 0)
        {
            s.Append(Environment.NewLine);
            s.AppendFormat("TraceRequestList: ({0:n0} items)", TraceRequestList.Count);
            foreach (TraceRequest E in TraceRequestList)
            {
                s.Append(Environment.NewLine);
                s.Append(E.ToString());
            }
        }
        if (this.SubscribeRequest != null)
        {
            s.Append(Environment.NewLine);
            s.Append(this.SubscribeRequest.ToString());
        }

        return s.ToString();
    }

}

}
