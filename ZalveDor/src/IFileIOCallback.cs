/*
 * Declares the WCF callback contract that IFileIOService names as its CallbackContract, so the
 * service can call these operations back on a client connected over a duplex channel. Many
 * operations come in pairs: a one-way form returning void, where the caller does not wait, and a
 * WithReply form that holds the caller until the client returns a result. Operations marked
 * ProtoBehavior are serialized with protobuf-net, and the rest use the default data contract
 * serializer.
 */
namespace ZalveDor
{      
    using System;
    using System.ServiceModel;
    using ProtoBuf.ServiceModel;
    using JalmeDor;

    /// <summary>
    /// Carries no ServiceContract attribute of its own; WCF reaches it through the CallbackContract
    /// setting on IFileIOService, and each method still needs OperationContract to be exposed.
    /// </summary>
    public interface IFileIOCallback
    {
        /// <summary>
        /// One-way, so WCF sends no response message and an exception thrown on the client does not
        /// come back to the service; use FileIOResponseWithReply when the outcome matters.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void FileIOResponse(FileTaskRequest Request);

        [OperationContract]
        [ProtoBehavior]
        FileTaskRequestReply FileIOResponseWithReply(FileTaskRequest Request);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void FileIORequestViaCallback(FileTaskRequest Request);

        [OperationContract]
        [ProtoBehavior]
        FileTaskRequestReply FileIORequestViaCallbackWithReply(FileTaskRequest Request);

        [OperationContract(IsOneWay = true)]
        void BrowseResponse(BrowseRequest BrowseRequest);

        [OperationContract]
        FileTaskRequestReply BrowseResponseWithReply(BrowseRequest BrowseRequest);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackConnectionStatus(ConnectionStatus ConnectionStatus);

        [OperationContract]
        [ProtoBehavior]
        ConnectionStatus CallbackConnectionStatusWithReply(ConnectionStatus ConnectionStatus);

        [OperationContract(IsOneWay = true)]
        void CallbackPingCopyBlockTask(Guid TaskId);

        [OperationContract]
        string CallbackPingCopyBlockTaskWithReply(Guid TaskId);

        [OperationContract(IsOneWay = true)]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        /// <summary>
        /// Has the same parameters and return type as IFileIOService.ConnectToService, so the
        /// connect data exchange can also run in the callback direction.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        FileIOConnectData CallbackConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId,
          FileIOConnectData ClientData);

        [OperationContract]
        [ProtoBehavior]
        FileActionStatus[]  CallbackGetCopyProgress(CopyProgressRequest CopyProgressRequest);

        /// <summary>
        /// No one-way form exists here, unlike BrowseResponse, so the service always waits for the
        /// client's reply.
        /// </summary>
        [OperationContract]
        FileTaskRequestReply CallbackBrowse(BrowseRequest BrowseRequest);

        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(RequestTrace Request);

        // Note: shared request type/event/status enumerations to avoid co-dependencies

        [OperationContract]
        [ProtoBehavior]
        IOServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine);

        // Not supported by current design: typically, no one to run proxy after setting credentials
        //   And never need to call more than once.  Kludge is using Program global to prevent multiple calls.
        [OperationContract]
        JalmeDor.MELRADEXExceptionData CallbackSetCredentials(MELRADEXCredentials Credentials);

    }
}
