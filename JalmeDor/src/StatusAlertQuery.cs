using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// The alert query of a CommandRequest; it goes out with the first command segment only.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusAlertQuery
    {
        /// <summary>
        /// No reference members, so a member-wise copy is a full copy.
        /// </summary>
        public StatusAlertQuery Clone()
        {
            return (StatusAlertQuery)this.MemberwiseClone();
        }
    }
}
