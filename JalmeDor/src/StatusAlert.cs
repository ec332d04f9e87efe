using System;
using System.Runtime.Serialization;

namespace JalmeDor
{
    /// <summary>
    /// An alert returned in CommandRequest.StatusAlerts. Long alert lists are split into
    /// command segments by the ClassSize estimate.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class StatusAlert
    {
        /// <summary>
        /// Get an estimate of the number of bytes associated with this object content: the
        /// 64 bytes of fixed overhead the other messages count.
        /// </summary>
        public int ClassSize
        {
            get { return 64; }
        }

        /// <summary>
        /// No reference members, so a member-wise copy is a full copy.
        /// </summary>
        public StatusAlert Clone()
        {
            return (StatusAlert)this.MemberwiseClone();
        }
    }
}
