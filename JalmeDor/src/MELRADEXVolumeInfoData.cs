using System;
using System.Runtime.Serialization;
using System.Text;

namespace JalmeDor
{
    /// <summary>
    /// Volume to validate for a FileTaskRequest (FileTaskRequest.VolumeInfo). When AgentReg1 is
    /// set the service first connects to Path with AgentReg1/AgentReg2 as the user and password,
    /// and a failed connect returns the request with ErrorCode set.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXVolumeInfoData
    {
        [DataMember(Order = 1)]
        public string Path { get; set; }

        [DataMember(Order = 2)]
        public string AgentReg1 { get; set; }

        [DataMember(Order = 3)]
        public string AgentReg2 { get; set; }

        [DataMember(Order = 4)]
        public int ErrorCode { get; set; }

        public MELRADEXVolumeInfoData Clone()
        {
            return (MELRADEXVolumeInfoData)this.MemberwiseClone();
        }

        /// <summary>
        /// AgentReg2 is a password and is never printed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(512);
            s.AppendFormat("MELRADEXVolumeInfoData Path={0}, AgentReg1={1}, ErrorCode={2}", Path, AgentReg1, ErrorCode);
            return s.ToString();
        }
    }
}
