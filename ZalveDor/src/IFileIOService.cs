namespace ZalveDor
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using ProtoBuf.ServiceModel;

    using JalmeDor;

    /// <summary>
    /// Duplex and sessions allowed. Callbacks need a binding that supports a callback channel.
    /// </summary>
    [ServiceContract(Namespace = "http://BravaDor.com/FileIOService",
      CallbackContract = typeof(IFileIOCallback), SessionMode = System.ServiceModel.SessionMode.Allowed)]

    [ServiceKnownType(typeof(JalmeDor.ShellObject))]       // Need to explicitly declare types so client proxy gets info
    [ServiceKnownType(typeof(JalmeDor.SPISQLServer))]
    [ServiceKnownType(typeof(JalmeDor.MELRADEXSqlBackupFile))]
    [ServiceKnownType(typeof(JalmeDor.MELRADEXSqlDatabase))]
    [ServiceKnownType(typeof(JalmeDor.SqlFileItem))]
    [ServiceKnownType(typeof(JalmeDor.CloudObject))]

    public interface IFileIOService
    {
        // Remember when transferring exception as return value - only the Message (or created exception message) are transferred - so pass explicitly
        [OperationContract]
        FileIOConnectData ConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId,
          FileIOConnectData ClientData);

        /// <summary>
        /// Takes only the job id, so the id must match the one passed to ConnectToService.
        /// </summary>
        [OperationContract]
        void DisconnectFromService(Guid JobId);

        /// <summary>
        /// One-way. Failures are not returned to the caller.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void FileIOResponseViaService(FileTaskRequest Request);

        [OperationContract]
        [ProtoBehavior]
        FileTaskRequestReply FileIOResponseViaServiceWithReply(FileTaskRequest Request);

        /// <summary>
        /// One-way request. Use FileIORequestWithReply when the caller needs acknowledgement.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void FileIORequest(FileTaskRequest Request);

        [OperationContract]
        [ProtoBehavior]
        FileTaskRequestReply FileIORequestWithReply(FileTaskRequest Request);

        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData ExecuteRequest(RequestTrace Request);

        // Note: shared request type/event/status enumerations to avoid co-dependencies

        [OperationContract]
        [ProtoBehavior]
        IOServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine);

        /// <summary>
        /// Returns one FileActionStatus per tracked action; the array may be empty.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        FileActionStatus [] GetCopyProgress(CopyProgressRequest CopyProgressRequest);

        /// <summary>
        /// One-way. Results come back later through IFileIOCallback.BrowseResponse.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Browse(BrowseRequest BrowseRequest);

        [OperationContract]
        FileTaskRequestReply BrowseWithReply(BrowseRequest BrowseRequest);

        // Simple callback or polling connectivity from callback endpoint that might instead be firewalled
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void SendConnectionStatus(ConnectionStatus ConnectionStatus);

        /// <summary>
        /// Two-way probe. A returned status shows the round trip completed.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        ConnectionStatus SendConnectionStatusWithReply(ConnectionStatus ConnectionStatus);

        // Convenient only, because this is an active copy operation - more useful as producer cancel operation (see CancelWaitTask)
        [OperationContract]
        void PingCopyBlockTask(Guid TaskId);

        // Not supported by current design: typically, no one to run proxy after setting credentials
        //   And never need to call more than once.  Kludge is using Program class global to block multiple calls.
        [OperationContract]
        JalmeDor.MELRADEXExceptionData SetCredentials(MELRADEXCredentials Credentials);

        /// <summary>
        /// Returns exception data so connection failures reach the caller as data and not as
        /// faults.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData TestOutboundConnection(Guid RequestId, string JobDisplayId,
          string DestComputerName, Guid DestConfigId, int Options);

        // Note: for not child works, for child works - better would be direct without service
        [OperationContract(IsOneWay = true)]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        /// <summary>
        /// The caller blocks for a serialized reply.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        /// <summary>
        /// Returns browse results in the reply itself and not through the BrowseResponse callback.
        /// </summary>
        [OperationContract]
        FileTaskRequestReply BrowseResponseDirect(BrowseRequest BrowseRequest);
    }

    /// <summary>
    /// Shares the FileIOService namespace but has no callback contract. Its only operation is
    /// one-way, so it suits a connectionless transport.
    /// </summary>
    [ServiceContract(Namespace = "http://BravaDor.com/FileIOService")]
    [ServiceKnownType(typeof(JalmeDor.ShellObject))]       // Need to explicitly declare types so client proxy gets info
    [ServiceKnownType(typeof(JalmeDor.SPISQLServer))]
    [ServiceKnownType(typeof(JalmeDor.MELRADEXSqlBackupFile))]
    [ServiceKnownType(typeof(JalmeDor.MELRADEXSqlDatabase))]
    [ServiceKnownType(typeof(JalmeDor.SqlFileItem))]
    [ServiceKnownType(typeof(JalmeDor.CloudObject))]
    public interface IUdpFileIOService
    {
        // Don't need an arg - can specify directly - but allows alternative structures later
        // Always used in unauthenticated send circumstance - so need to use different interface AND will anyway likely use raw sockets

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void UdpFileIORequest(FileTaskRequest Request);
    }

    /// <summary>
    /// Data contract order fixes the wire layout. FRN1 must stay member 1 and FRN2 member 2, or
    /// stored and exchanged identifiers will no longer match.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public struct FRN : System.IComparable<FRN>              // In Win2008 and up, this an unsigned 128 bit ID for an object
    {
        [System.Runtime.Serialization.DataMemberAttribute(Order = 1)]
        public Int64 FRN1 { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public Int64 FRN2 { get; set; }

        #region IComparable<FRN> Members

        /// <summary>
        /// Orders by FRN1 first and falls back to FRN2 only on a tie. Both are compared as signed
        /// Int64 values, so a value with its top bit set sorts before a positive one.
        /// </summary>
        public int CompareTo(FRN other)
        {
            int Result = 0;

            Result = FRN1.CompareTo(other.FRN1);
            if (Result == 0)
                Result = FRN2.CompareTo(other.FRN2);

            return (Result);
        }

        /// <summary>
        /// When FRN2 is 0, prints FRN1 padded to 16 hex digits: FRN1=1 gives
        /// "FRN=0x0000000000000001". Otherwise FRN1 is printed unpadded and FRN2 padded: FRN1=1 and
        /// FRN2=2 give "FRN=0x10000000000000002". A negative Int64 prints as its 16-digit
        /// two's-complement hex.
        /// </summary>
        public override string ToString()
        {
            if (this.FRN2 == 0)
            {
                return (String.Format("FRN=0x{0:x16}", this.FRN1));
            }
            else
            {
                return (String.Format("FRN=0x{0:x}{1:x16}", this.FRN1, this.FRN2));
            }
        }
        #endregion
    }
}
