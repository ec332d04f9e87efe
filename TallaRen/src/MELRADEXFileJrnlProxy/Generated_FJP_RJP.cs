namespace TallaRen.SPIFileJrnlProxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://BravaDor.com/MELRADEXFileJrnl", ConfigurationName="MELRADEXFileJrnl.ISPIFileJrnl", CallbackContract=typeof(ISPIFileJrnlCallback))]
    internal interface ISPIFileJrnl {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueueRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueueRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData QueueRequest(JalmeDor.RequestMonitor Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueueRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueueRequestResponse")]
        System.IAsyncResult BeginQueueRequest(JalmeDor.RequestMonitor Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndQueueRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockLists")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void ExchangeLockLists(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockLists")]
        System.IAsyncResult BeginExchangeLockLists(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        void EndExchangeLockLists(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockListsWithRepl" +
            "y", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockListsWithReplyResp" +
            "onse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string ExchangeLockListsWithReply(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockListsWithRepl" +
            "y", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExchangeLockListsWithReplyResp" +
            "onse")]
        System.IAsyncResult BeginExchangeLockListsWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        string EndExchangeLockListsWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExecuteRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExecuteRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData ExecuteRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExecuteRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ExecuteRequestResponse")]
        System.IAsyncResult BeginExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndExecuteRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/GetServiceStatus", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/GetServiceStatusResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.JrnlServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/GetServiceStatus", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/GetServiceStatusResponse")]
        System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.JrnlServiceStatus EndGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/MonitorEvents", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/MonitorEventsResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        bool MonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/MonitorEvents", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/MonitorEventsResponse")]
        System.IAsyncResult BeginMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon, System.AsyncCallback callback, object asyncState);
        
        bool EndMonitorEvents(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournal")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void QueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournal")]
        System.IAsyncResult BeginQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState);
        
        void EndQueryJournal(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournalWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournalWithReplyResp" +
            "onse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string QueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournalWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/QueryJournalWithReplyResp" +
            "onse")]
        System.IAsyncResult BeginQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState);
        
        string EndQueryJournalWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/Response")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void Response(JalmeDor.ResponseToRequest ResponseReq);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/Response")]
        System.IAsyncResult BeginResponse(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState);
        
        void EndResponse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ResponseWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ResponseWithReplyRespons" +
            "e")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string ResponseWithReply(JalmeDor.ResponseToRequest ResponseReq);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ResponseWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/ResponseWithReplyRespons" +
            "e")]
        System.IAsyncResult BeginResponseWithReply(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState);
        
        string EndResponseWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockList")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void LockList([System.ServiceModel.MessageParameterAttribute(Name="LockList")] JalmeDor.LockList LockList1);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockList")]
        System.IAsyncResult BeginLockList(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        void EndLockList(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockListWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockListWithReplyRespo" +
            "nse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string LockListWithReply(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockListWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/LockListWithReplyRespo" +
            "nse")]
        System.IAsyncResult BeginLockListWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        string EndLockListWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerialized")]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerialized")]
        System.IAsyncResult BeginSendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndSendMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerializedWithRe" +
            "ply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerializedWithReplyRe" +
            "sponse")]
        JalmeDor.MELRADEXExceptionData SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerializedWithRe" +
            "ply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/SendMELRADEXSerializedWithReplyRe" +
            "sponse")]
        System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSendMELRADEXSerializedWithReply(System.IAsyncResult result);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface ISPIFileJrnlCallback {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMonitorEvents", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMonitorEventsResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        bool CallbackMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMonitorEvents", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMonitorEventsResponse")]
        System.IAsyncResult BeginCallbackMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon, System.AsyncCallback callback, object asyncState);
        
        bool EndCallbackMonitorEvents(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournal")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournal")]
        System.IAsyncResult BeginCallbackQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackQueryJournal(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournalWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournalWithReplyR" +
            "esponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournalWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueryJournalWithReplyR" +
            "esponse")]
        System.IAsyncResult BeginCallbackQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackQueryJournalWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackResponse(JalmeDor.ResponseToRequest ResponseReq);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponse")]
        System.IAsyncResult BeginCallbackResponse(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackResponse(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponseWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponseWithReplyRe" +
            "sponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackResponseWithReply(JalmeDor.ResponseToRequest ResponseReq);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponseWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackResponseWithReplyRe" +
            "sponse")]
        System.IAsyncResult BeginCallbackResponseWithReply(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackResponseWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockList")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackLockList(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockList")]
        System.IAsyncResult BeginCallbackLockList(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackLockList(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockListWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockListWithReplyR" +
            "esponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackLockListWithReply(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockListWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackLockListWithReplyR" +
            "esponse")]
        System.IAsyncResult BeginCallbackLockListWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackLockListWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueueRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueueRequestRespo" +
            "nse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData CallbackQueueRequest(JalmeDor.RequestMonitor Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueueRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackQueueRequestRespo" +
            "nse")]
        System.IAsyncResult BeginCallbackQueueRequest(JalmeDor.RequestMonitor Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndCallbackQueueRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockLists")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackExchangeLockLists(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockLists")]
        System.IAsyncResult BeginCallbackExchangeLockLists(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackExchangeLockLists(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockList" +
            "sWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockLis" +
            "tsWithReplyResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackExchangeLockListsWithReply(JalmeDor.LockList LockList);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockList" +
            "sWithReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExchangeLockLis" +
            "tsWithReplyResponse")]
        System.IAsyncResult BeginCallbackExchangeLockListsWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackExchangeLockListsWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExecuteRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExecuteRequestRes" +
            "ponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExecuteRequest", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackExecuteRequestRes" +
            "ponse")]
        System.IAsyncResult BeginCallbackExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndCallbackExecuteRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackGetServiceStatus", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackGetServiceStatusR" +
            "esponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.JrnlServiceStatus CallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackGetServiceStatus", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackGetServiceStatusR" +
            "esponse")]
        System.IAsyncResult BeginCallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.JrnlServiceStatus EndCallbackGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerialized")]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerialized")]
        System.IAsyncResult BeginCallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerializedWit" +
            "hReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerializedWith" +
            "ReplyResponse")]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerializedWit" +
            "hReply", ReplyAction="http://BravaDor.com/MELRADEXFileJrnl/ISPIFileJrnl/CallbackMELRADEXSerializedWith" +
            "ReplyResponse")]
        System.IAsyncResult BeginCallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(System.IAsyncResult result);
    }
}
