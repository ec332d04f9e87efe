namespace TallaRen.MELRADEXHubProxy
{
    using JalmeDor;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.ServiceModel;
    using System;
    using System.Threading.Tasks;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    internal class MELRADEXHubClient : DuplexClientBase<ISPIHub>, ISPIHub
    {
        public MELRADEXHubClient(InstanceContext callbackInstance) : 
                base(callbackInstance)
        {
        }
        
        public MELRADEXHubClient(InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName)
        {
        }
        
        public MELRADEXHubClient(InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        
        public MELRADEXHubClient(InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        
        public MELRADEXHubClient(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress)
        {
        }
        
        public MELRADEXExceptionData TraceRequest(MFTTraceRequest Request)
        {
            return base.Channel.TraceRequest(Request);
        }
        
        public Task<MELRADEXExceptionData> TraceRequestAsync(MFTTraceRequest Request)
        {
            return base.Channel.TraceRequestAsync(Request);
        }
        
        public MELRADEXExceptionData FileStatusRequest(MFTFileStatusRequest Request)
        {
            return base.Channel.FileStatusRequest(Request);
        }
        
        public Task<MELRADEXExceptionData> FileStatusRequestAsync(MFTFileStatusRequest Request)
        {
            return base.Channel.FileStatusRequestAsync(Request);
        }
        
        public MELRADEXExceptionData UIUpdates(MFTDBUpdates MFTDBUpdates)
        {
            return base.Channel.UIUpdates(MFTDBUpdates);
        }
        
        public Task<MELRADEXExceptionData> UIUpdatesAsync(MFTDBUpdates MFTDBUpdates)
        {
            return base.Channel.UIUpdatesAsync(MFTDBUpdates);
        }
        
        public MFTServiceStatus GetServiceStatus(Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags)
        {
            return base.Channel.GetServiceStatus(JobId, RequesterProgramType, RequesterMachine, ClientVersionString, ClientFlags);
        }
        
        public Task<MFTServiceStatus> GetServiceStatusAsync(Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags)
        {
            return base.Channel.GetServiceStatusAsync(JobId, RequesterProgramType, RequesterMachine, ClientVersionString, ClientFlags);
        }
        
        public MELRADEXExceptionData HubRequest(MFTHubRequest Request)
        {
            return base.Channel.HubRequest(Request);
        }
        
        public Task<MELRADEXExceptionData> HubRequestAsync(MFTHubRequest Request)
        {
            return base.Channel.HubRequestAsync(Request);
        }
        
        public void SendMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            base.Channel.SendMELRADEXSerialized(MELRADEXSerialized);
        }
        
        public void SendMELRADEXSerializedAsync(MELRADEXSerialized MELRADEXSerialized)
        {
            base.Channel.SendMELRADEXSerializedAsync(MELRADEXSerialized);
        }
        
        public MELRADEXSerialized SendMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            return base.Channel.SendMELRADEXSerializedWithReply(MELRADEXSerialized);
        }
        
        public Task<MELRADEXSerialized> SendMELRADEXSerializedWithReplyAsync(MELRADEXSerialized MELRADEXSerialized)
        {
            return base.Channel.SendMELRADEXSerializedWithReplyAsync(MELRADEXSerialized);
        }
    }
}
