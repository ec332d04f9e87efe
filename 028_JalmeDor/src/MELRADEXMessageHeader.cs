using System;
using System.Text;
using System.Runtime.Serialization;

using LandaRia;

namespace JalmeDor
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MELRADEXFileIOShared")]
    public class MELRADEXMessageHeader
    {

        #region Serializable Properties

        /// <summary>
        /// No member is IsRequired, so a message that lacks one still deserializes with that
        /// member's default value.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid JobId { set; get; }

        [DataMember(Order = 2)]
        public string TargetMachineUpper { set; get; }

        [DataMember(Order = 3)]
        public string RequestMachineUpper { set; get; }

        [DataMember(Order = 4)]
        public Guid SourceId { set; get; }

        [DataMember(Order = 5)]
        public Guid RequestId { set; get; }

        [DataMember(Order = 6)]
        public Guid OriginalRequestId { set; get; }

        [DataMember(Order = 7)]
        public bool IsReply { set; get; }

        [DataMember(Order = 8)]
        public SPIBase.SPIProgramIds RequesterProgramType { set; get; }

        [DataMember(Order = 9)]
        public string SenderIPAddress { set; get; }

        [DataMember(Order = 10)]
        public HeaderFlags Flags { set; get; }

        /// <summary>
        /// Segments of one message are marked by the StartOfMessage and EndOfMessage flags.
        /// </summary>
        [DataMember(Order = 11)]
        public Int64 MessageSegment { set; get; }

        #endregion

        #region Enums

        [Flags]
        public enum HeaderFlags
        {
            None = 0,
            StartOfMessage = 1,
            EndOfMessage = 2,
            LicensesUpdated = 4
        };

        #endregion

        #region Static Variables and Constants

        /// <summary>
        /// Process-wide shared counter with no synchronisation here. It is not a data member, so it
        /// is never serialized.
        /// </summary>
        public static Int64 s_MessageSegment = 0;

        #endregion

        #region Clone

        /// <summary>
        /// Shallow copy; all members are values or strings, so the clone is independent of the
        /// original.
        /// </summary>
        public MELRADEXMessageHeader Clone()
        {
            return( ( MELRADEXMessageHeader ) ( MemberwiseClone() ) );
        }

        #endregion
        
        #region Overridden ToString

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder( 4096 );

            sb.AppendFormat( "{0} ", "MELRADEXMessageHeader" );
            sb.AppendFormat( " IsReply={0}", IsReply );
            sb.AppendFormat( ", RequestId={0}", RequestId );
            sb.AppendFormat( ", OriginalRequestId={0}", OriginalRequestId );

            sb.Append( Environment.NewLine );
            sb.AppendFormat( "    RequesterProgramType={0}", RequesterProgramType );
            sb.AppendFormat( ", RequestMachineUpper={0}", RequestMachineUpper );
            sb.AppendFormat( ", TargetMachineUpper={0}", TargetMachineUpper );
            sb.AppendFormat( ", MessageSegment={0:n0}", MessageSegment );

            sb.Append( Environment.NewLine );
            sb.AppendFormat( "    JobId={0}", JobId );
            sb.AppendFormat( ", SourceId={0}", SourceId );
            sb.AppendFormat( ", Flags={0}", Flags );
            sb.AppendFormat( ", SenderIPAddress={0}", SenderIPAddress );

            return( sb.ToString() );
        }

        #endregion
    }
}
