namespace TallaRen.MELRADEXHubProxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://vendor.example/MELRADEXHub", ConfigurationName="MELRADEXHub.ISPIHub", CallbackContract=typeof(TallaRen.MELRADEXHubProxy.ISPIHubCallback))]
    internal interface ISPIHub {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/TraceRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/TraceRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData TraceRequest(JalmeDor.MFTTraceRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/TraceRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/TraceRequestResponse")]
        System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> TraceRequestAsync(JalmeDor.MFTTraceRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData FileStatusRequest(JalmeDor.MFTFileStatusRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequestResponse")]
        System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> FileStatusRequestAsync(JalmeDor.MFTFileStatusRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/UIUpdates", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/UIUpdatesResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData UIUpdates(JalmeDor.MFTDBUpdates MFTDBUpdates);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/UIUpdates", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/UIUpdatesResponse")]
        System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> UIUpdatesAsync(JalmeDor.MFTDBUpdates MFTDBUpdates);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatus", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatusResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MFTServiceStatus GetServiceStatus(System.Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatus", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatusResponse")]
        System.Threading.Tasks.Task<JalmeDor.MFTServiceStatus> GetServiceStatusAsync(System.Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/HubRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/HubRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData HubRequest(JalmeDor.MFTHubRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/HubRequest", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/HubRequestResponse")]
        System.Threading.Tasks.Task<JalmeDor.MELRADEXExceptionData> HubRequestAsync(JalmeDor.MFTHubRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerialized")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerialized")]
        void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerializedWithReply", ReplyAction="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerializedWithReplyResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerializedWithReply", ReplyAction="http://vendor.example/ISPIHub/ISPIHub/SendMELRADEXSerializedWithReplyResponse")]
        System.Threading.Tasks.Task<JalmeDor.MELRADEXSerialized> SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface ISPIHubCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://vendor.example/MELRADEXHub/ISPIHub/CallbackStatuses")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackStatuses(JalmeDor.MFTFileStatusPkg FileStatusPkg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/CallbackStatusesWithReply" +
            "", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/CallbackStatusesWithReplyResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackStatusesWithReply(JalmeDor.MFTFileStatusPkg FileStatusPkg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/CallbackDBUpdates", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/CallbackDBUpdatesResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackDBUpdates(JalmeDor.MFTDBUpdates MFTDBUpdates);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/MELRADEXHub/ISPIHub/CallbackHubResponse", ReplyAction="http://vendor.example/MELRADEXHub/ISPIHub/CallbackHubResponseResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        string CallbackHubResponse(JalmeDor.MFTHubResponse Response);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://vendor.example/ISPIHub/ISPIHub/CallbackMELRADEXSerialized")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ISPIHub/ISPIHub/CallbackMELRADEXSerializedWithReply", ReplyAction="http://vendor.example/ISPIHub/ISPIHub/CallbackMELRADEXSerializedWithReplyResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
    }
}

namespace TallaRen.SPIStatusProxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://BravaDor.com/SPIStatus", ConfigurationName="MELRADEXStatus.ISPIStatus", CallbackContract=typeof(TallaRen.SPIStatusProxy.ISPIStatusCallback))]
    internal interface ISPIStatus {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/Publish", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/PublishResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData Publish(JalmeDor.PublisherInfo PublisherInfo);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/Publish", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/PublishResponse")]
        System.IAsyncResult BeginPublish(JalmeDor.PublisherInfo PublisherInfo, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndPublish(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/Subscribe", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SubscribeResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData Subscribe(JalmeDor.SubscribeRequest Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/Subscribe", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SubscribeResponse")]
        System.IAsyncResult BeginSubscribe(JalmeDor.SubscribeRequest Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSubscribe(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommand", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData SendCommand(JalmeDor.CommandRequest CommandRequest);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommand", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandResponse")]
        System.IAsyncResult BeginSendCommand(JalmeDor.CommandRequest CommandRequest, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSendCommand(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandCompletion", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandCompletionResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData SendCommandCompletion(JalmeDor.CommandRequest CommandResponse);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandCompletion", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendCommandCompletionResponse")]
        System.IAsyncResult BeginSendCommandCompletion(JalmeDor.CommandRequest CommandResponse, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSendCommandCompletion(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/TraceRequest", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/TraceRequestResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData TraceRequest(JalmeDor.RequestTrace Request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/TraceRequest", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/TraceRequestResponse")]
        System.IAsyncResult BeginTraceRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndTraceRequest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/GetServiceStatus", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/GetServiceStatusResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.StatusServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/GetServiceStatus", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/GetServiceStatusResponse")]
        System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.StatusServiceStatus EndGetServiceStatus(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendConfiguration", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendConfigurationResponse")]
        JalmeDor.MELRADEXExceptionData SendConfiguration(string Config);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendConfiguration", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendConfigurationResponse")]
        System.IAsyncResult BeginSendConfiguration(string Config, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndSendConfiguration(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/GetConfiguration", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/GetConfigurationResponse")]
        string GetConfiguration(int Options);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/GetConfiguration", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/GetConfigurationResponse")]
        System.IAsyncResult BeginGetConfiguration(int Options, System.AsyncCallback callback, object asyncState);
        
        string EndGetConfiguration(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/RestartService", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/RestartServiceResponse")]
        void RestartService(string AuthKey);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/RestartService", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/RestartServiceResponse")]
        System.IAsyncResult BeginRestartService(string AuthKey, System.AsyncCallback callback, object asyncState);
        
        void EndRestartService(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfig", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigResponse")]
        [ProtoBuf.ServiceModel.ProtoBehaviorAttribute()]
        JalmeDor.MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId, int Options);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfig", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/MergeConfigResponse")]
        System.IAsyncResult BeginMergeConfig(string ConnectionDB, string JobDisplayId, int Options, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXExceptionData EndMergeConfig(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerialized")]
        void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerialized")]
        System.IAsyncResult BeginSendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        void EndSendMELRADEXSerialized(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerializedWithReplyResponse")]
        JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerializedWithReply", ReplyAction="http://BravaDor.com/SPIStatus/ISPIStatus/SendMELRADEXSerializedWithReplyResponse")]
        System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState);
        
        JalmeDor.MELRADEXSerialized EndSendMELRADEXSerializedWithReply(System.IAsyncResult result);
    }
}
