namespace TallaRen.SPIStatusProxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface ISPIStatusCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChanged")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackObjectChanged(JalmeDor.ObjectChange ObjectChange, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChanged")]
        System.IAsyncResult BeginCallbackObjectChanged(JalmeDor.ObjectChange ObjectChange, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackObjectChanged(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChangedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChangedWithReplyResponse" +
            "")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackObjectChangedWithReply(JalmeDor.ObjectChange ObjectChange, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChangedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackObjectChangedWithReplyResponse" +
            "")]
        System.IAsyncResult BeginCallbackObjectChangedWithReply(JalmeDor.ObjectChange ObjectChange, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackObjectChangedWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequest")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackStatusPublisherRequest(JalmeDor.PublisherRequest StatusNeedChangeInfo);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequest")]
        System.IAsyncResult BeginCallbackStatusPublisherRequest(JalmeDor.PublisherRequest StatusNeedChangeInfo, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackStatusPublisherRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequestWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequestWithReplyRespo" +
            "nse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackStatusPublisherRequestWithReply(JalmeDor.PublisherRequest StatusNeedChangeInfo);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequestWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPublisherRequestWithReplyRespo" +
            "nse")]
        System.IAsyncResult BeginCallbackStatusPublisherRequestWithReply(JalmeDor.PublisherRequest StatusNeedChangeInfo, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackStatusPublisherRequestWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackages")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackStatusPackages(JalmeDor.StatusPackage[] StatusPackages, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackages")]
        System.IAsyncResult BeginCallbackStatusPackages(JalmeDor.StatusPackage[] StatusPackages, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackStatusPackages(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackagesWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackagesWithReplyResponse" +
            "")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackStatusPackagesWithReply(JalmeDor.StatusPackage[] StatusPackages, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackagesWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackStatusPackagesWithReplyResponse" +
            "")]
        System.IAsyncResult BeginCallbackStatusPackagesWithReply(JalmeDor.StatusPackage[] StatusPackages, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackStatusPackagesWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommand")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackCommand(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommand")]
        System.IAsyncResult BeginCallbackCommand(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackCommand(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandWithReplyResponse" +
            "")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackCommandWithReply(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandWithReplyResponse" +
            "")]
        System.IAsyncResult BeginCallbackCommandWithReply(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackCommandWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompleted")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackCommandCompleted(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompleted")]
        System.IAsyncResult BeginCallbackCommandCompleted(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackCommandCompleted(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompletedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompletedWithReplyResp" +
            "onse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackCommandCompletedWithReply(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompletedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackCommandCompletedWithReplyResp" +
            "onse")]
        System.IAsyncResult BeginCallbackCommandCompletedWithReply(JalmeDor.CommandRequest CommandRequest, System.Guid ComServiceId, System.AsyncCallback callback, object asyncState);
        
        string EndCallbackCommandCompletedWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackLicenseUpdate", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackLicenseUpdateResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.LicenseUpdate CallbackLicenseUpdate(JalmeDor.LicenseUpdate ServiceLicenses);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackLicenseUpdate", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackLicenseUpdateResponse")]
        System.IAsyncResult BeginCallbackLicenseUpdate(JalmeDor.LicenseUpdate ServiceLicenses, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.LicenseUpdate EndCallbackLicenseUpdate(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigCallback", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigCallbackResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData MergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigCallback", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigCallbackResponse")]
        System.IAsyncResult BeginMergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndMergeConfigCallback(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerialized")]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerialized")]
        System.IAsyncResult BeginCallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerializedWithReplyRespo" +
            "nse")]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackMELRADEXSerializedWithReplyRespo" +
            "nse")]
        System.IAsyncResult BeginCallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackTraceRequest", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackTraceRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData CallbackTraceRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackTraceRequest", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackTraceRequestResponse")]
        System.IAsyncResult BeginCallbackTraceRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndCallbackTraceRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackGetServiceStatus", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackGetServiceStatusResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.StatusServiceStatus CallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackGetServiceStatus", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackGetServiceStatusResponse")]
        System.IAsyncResult BeginCallbackGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.StatusServiceStatus EndCallbackGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackRestartService", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackRestartServiceResponse")]
        void CallbackRestartService(string AuthKey);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackRestartService", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/CallbackRestartServiceResponse")]
        System.IAsyncResult BeginCallbackRestartService(string AuthKey, System.AsyncCallback callback, object asyncState);
        
        void EndCallbackRestartService(System.IAsyncResult result);
    }
}
