#region Using Directives
using System;
using System.Text;
using System.Net.Security;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using VelvaTec;
using LandaRia;
#endregion

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// DataContract to return status about a client initaited request.  This obejct is used only to respond to StartMonitor, PAUSE, RESUME, or StopMonitor
    /// requests, REST method calls).
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class ResponseToRequest
    {
        ///<summary>
        /// Unique ID for request
        ///</summary>
        [DataMember(Order = 1)]
        public Guid RequestId { get; set; }

        ///<summary>
        /// The tracking database's unique ID for the job
        ///</summary>
        [DataMember(Order = 2)]
        public Guid JobId { get; set; }

        ///<summary>
        /// The ID of the instance of the monitoring service actually handling the request.
        ///</summary>
        [DataMember(Order = 3)]
        public Guid ComServiceId { get; set; }

        ///<summary>
        /// The type of request being responded to.
        ///</summary>
        [DataMember(Order = 4)]
        public RequestMonitor.RequestTypes RequestType { get; set; }

        ///<summary>
        /// The drive relation corresponding to the file system monitoring request.
        ///</summary>
        [DataMember(Order = 5)]
        public int RelationId { get; set; }

        ///<summary>
        /// The rule that triggered the request.
        ///</summary>
        [DataMember(Order = 6)]
        public int RootIndex { get; set; }

        ///<summary>
        /// Information about any exception that occurred while the service was processing the request.
        ///</summary>
        [DataMember(Order = 7)]
        public MELRADEXExceptionData ExData { get; set; }

        ///<summary>
        /// The volume's unique ID 
        ///</summary>
        [DataMember(Order = 8)]
        public long VolumeId { get; set; }


        ///<summary>
        /// Returns a string representation of an instance of the object.
        ///</summary>
        public override string ToString()
        {
            // ReadJournalCount is a public field rather than a property, but its DataMember
            // attribute still gets it serialized at Order 9.
            StringBuilder sb = new StringBuilder(4096);


            sb.AppendFormat("{0} JobId={1}, RequestType={2}, RelationId={3}, RootIndex={4}",
                    "ResponseToRequest", this.JobId.ToString(), this.RequestType.ToString(), this.RelationId, this.RootIndex);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    RequestId={0}, ComServiceId={1}, VolumeId={2:n0}",
                    this.RequestId.ToString(), this.ComServiceId.ToString(), this.VolumeId);
            sb.AppendFormat(", ReadJournalCount={0:n0}", ReadJournalCount);

            // A null ExData is what marks success in the dump.
            if (ExData != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(ExData.ToString());
            }
            else
            {
                sb.Append(", Result=Success");
            }
            return (sb.ToString());
        }

        /// <summary>
        /// ExData is cloned so the copy's exception data is independent. RequestId is kept, so the
        /// copy still answers the same request.
        /// </summary>
        public ResponseToRequest Clone()
        {
            ResponseToRequest clone = null;

            clone = (ResponseToRequest)this.MemberwiseClone();
            if (this.ExData != null)
                clone.ExData = this.ExData.Clone();

            return (clone);
        }

        /// <summary>
        /// Order 9 comes after VolumeId. Being declared last in the file does not change its place
        /// on the wire.
        /// </summary>
        [DataMember(Order = 9)]
        public int ReadJournalCount;


    }
}
#pragma warning restore
