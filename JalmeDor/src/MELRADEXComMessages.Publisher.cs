#region Using Directives
using System;
using System.Text;
using LandaRia;
using System.Runtime.Serialization;
#endregion Using Directives

// Disable XML comment warnings like Warning CS1591: Missing XML comment for publicly visible type  
#pragma warning disable CS0234
#pragma warning disable CS1591
#pragma warning disable CS3008
namespace JalmeDor
{
    ///<summary>
    /// Encapsulates a request to monitor file system operations and return specified details
    ///</summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class PublisherRequest
    {
        ///<summary>
        /// The service contract instance ID
        ///</summary>
        [DataMember(Order = 1)]
        public Guid ComServiceId { get; set; }

        ///<summary>
        /// List of optional details to return. Most details are included automatically such as the log Usn, action code,and Usn Reason flags.
        ///</summary>
        [DataMember(Order = 2)]
        public SubscribeRequest.StatusDetailFlags DetailsNeeded { get; set; }

        ///<summary>
        /// Represents a unique instance the collection of monitor rules that, when processed together, determines
        /// which USN log records will be published as monitor events to this subscriber.  All RuleSetIds received
        /// by a client from the publisher method must match the RuleSetId that is registered by the client via the
        /// subscription method.
        ///</summary>
        [DataMember(Order = 3)]
        public Guid RuleSetId { get; set; }

        ///<summary>
        /// Unique identifier assigned by client on request and maintained with messages using this request.
        ///</summary>
        [DataMember(Order = 4)]
        public Guid RequestId { get; set; }

        ///<summary>
        /// Returns a string representation of an instance of the object.
        ///</summary>
        public override string ToString()
        {
            // The dump is one line with no trailing newline, so callers can append it to a log
            // entry without extra formatting.
            StringBuilder sb = new StringBuilder(512);
            sb.Append("PublisherRequest ");
            sb.AppendFormat("DetailsNeeded={0}, ComServiceId={1}, RuleSetId={2}", DetailsNeeded.ToString(), ComServiceId.ToString(), RuleSetId);
            sb.AppendFormat(", RequestId={0}", RequestId);
            return sb.ToString();
        }

        /// <summary>
        /// Shallow copy with a fresh RequestId, so a resent or derived request can be told apart
        /// from the one it was cloned from. Every other field, including RuleSetId, carries over
        /// unchanged.
        /// </summary>
        public PublisherRequest Clone()
        {
            // MemberwiseClone is enough here because every member is a Guid or an enum value, so
            // nothing is shared between the original and the copy.
            PublisherRequest ret = (PublisherRequest)this.MemberwiseClone();
            ret.RequestId = Guid.NewGuid();
            return (ret);
        }
    }
}
#pragma warning restore
