/*
 * Defines the duplex WCF contract pair for the journal service. ISPIFileJrnl holds the operations
 * a client calls on the service, and ISPIFileJrnlCallback, named as its CallbackContract, holds
 * the operations the service calls back on that client. Every callback mirrors a service operation
 * under a Callback prefix with the same parameter types, so either side can send the same message
 * kind. Many message kinds come as a one-way void form and a WithReply form, whose return value
 * makes the caller wait for the other side to finish.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using ProtoBuf.ServiceModel;
namespace ZalveDor
{
    // ProtoBuf callbacks also expect replies otherwise endpoint is dropped.   Too bad
    [ServiceContract(Namespace = "http://BravaDor.com/MELRADEXFileJrnl", CallbackContract = typeof(ISPIFileJrnlCallback), SessionMode = System.ServiceModel.SessionMode.Allowed)]
    public interface ISPIFileJrnl
    {
        // Internally created & serialized message
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData QueueRequest(JalmeDor.RequestMonitor Request);

        /// <summary>
        /// One-way partner of ExchangeLockListsWithReply; IsOneWay requires a void return, and the
        /// caller gets no confirmation that the lock list arrived.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void ExchangeLockLists(JalmeDor.LockList LockList);

        /// <summary>
        /// Two-way form: the caller blocks until the service returns the string.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        string ExchangeLockListsWithReply(JalmeDor.LockList LockList);

        /// <summary>
        /// Takes the same RequestTrace type that IFileIOService.ExecuteRequest and
        /// ISPIStatus.TraceRequest accept, and returns exception data rather than raising a fault.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData ExecuteRequest(JalmeDor.RequestTrace Request);

        /// <summary>
        /// Takes two more arguments than IFileIOService.GetServiceStatus, the client version string
        /// and client flags, and returns the journal-specific status type.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.JrnlServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine,
          string ClientVersionString, int ClientFlags);

        // Call presumes client monitor is polling service for events
        [OperationContract(IsOneWay = false)]
        [ProtoBehavior]
        bool MonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon);

        // Info
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void QueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery);

        /// <summary>
        /// Waiting variant of QueryJournal; the same ResponseQueryJournal goes out, and the call
        /// returns only once the service has produced the string.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        string QueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void Response(JalmeDor.ResponseToRequest ResponseReq);

        [OperationContract]
        [ProtoBehavior]
        string ResponseWithReply(JalmeDor.ResponseToRequest ResponseReq);

        /// <summary>
        /// Same LockList payload as ExchangeLockLists, but a separate operation, so the service can
        /// handle the two differently.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void LockList(JalmeDor.LockList LockList);

        [OperationContract]
        [ProtoBehavior]
        string LockListWithReply(JalmeDor.LockList LockList);

        /// <summary>
        /// No ProtoBehavior, so MELRADEXSerialized goes through the default data contract
        /// serializer, as in the WithReply form below.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        /// <summary>
        /// Default-serialized like SendMELRADEXSerialized, but returns exception data so the caller
        /// waits for the outcome.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXExceptionData SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
    }

    /// <summary>
    /// Has no ServiceContract attribute of its own; WCF reaches it through the CallbackContract
    /// setting on ISPIFileJrnl.
    /// </summary>
    public interface ISPIFileJrnlCallback
    {
        /// <summary>
        /// Only a two-way form exists, as with MonitorEvents on the service; the service waits for
        /// the bool from the client.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        [ProtoBehavior]
        bool CallbackMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery);

        [OperationContract]
        [ProtoBehavior]
        string CallbackQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackResponse(JalmeDor.ResponseToRequest ResponseReq);

        [OperationContract]
        [ProtoBehavior]
        string CallbackResponseWithReply(JalmeDor.ResponseToRequest ResponseReq);

        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackLockList(JalmeDor.LockList LockList);

        [OperationContract]
        [ProtoBehavior]
        string CallbackLockListWithReply(JalmeDor.LockList LockList);

        // Internally created and serialized message(s)
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData CallbackQueueRequest(JalmeDor.RequestMonitor Request);

        /// <summary>
        /// One-way mirror of ExchangeLockLists, letting the service push a lock list to the client
        /// without waiting.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        [ProtoBehavior]
        void CallbackExchangeLockLists(JalmeDor.LockList LockList);

        [OperationContract]
        [ProtoBehavior]
        string CallbackExchangeLockListsWithReply(JalmeDor.LockList LockList);

        /// <summary>
        /// Mirror of ExecuteRequest, returning exception data to the service instead of a fault.
        /// </summary>
        [OperationContract]
        [ProtoBehavior]
        JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(JalmeDor.RequestTrace Request);

        // Note: shared request type/event/status enumerations to avoid co-dependencies

        [OperationContract]
        [ProtoBehavior]
        JalmeDor.JrnlServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine,
          string ClientVersionString, int ClientFlags);

        /// <summary>
        /// Default serializer, like its service-side counterpart SendMELRADEXSerialized.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);

        /// <summary>
        /// Unlike the service-side SendMELRADEXSerializedWithReply, this callback returns a
        /// serialized message and not exception data.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
    }
}
