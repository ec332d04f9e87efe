namespace TallaRen.SPIStatusProxy {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class MELRADEXStatusClient : System.ServiceModel.DuplexClientBase<ISPIStatus>, ISPIStatus {
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginPublishDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndPublishDelegate;
        
        private System.Threading.SendOrPostCallback onPublishCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSubscribeDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSubscribeDelegate;
        
        private System.Threading.SendOrPostCallback onSubscribeCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSendCommandDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSendCommandDelegate;
        
        private System.Threading.SendOrPostCallback onSendCommandCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSendCommandCompletionDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSendCommandCompletionDelegate;
        
        private System.Threading.SendOrPostCallback onSendCommandCompletionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginTraceRequestDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndTraceRequestDelegate;
        
        private System.Threading.SendOrPostCallback onTraceRequestCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginGetServiceStatusDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndGetServiceStatusDelegate;
        
        private System.Threading.SendOrPostCallback onGetServiceStatusCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSendConfigurationDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSendConfigurationDelegate;
        
        private System.Threading.SendOrPostCallback onSendConfigurationCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginGetConfigurationDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndGetConfigurationDelegate;
        
        private System.Threading.SendOrPostCallback onGetConfigurationCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginRestartServiceDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndRestartServiceDelegate;
        
        private System.Threading.SendOrPostCallback onRestartServiceCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginMergeConfigDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndMergeConfigDelegate;
        
        private System.Threading.SendOrPostCallback onMergeConfigCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSendMELRADEXSerializedDelegate;
        
        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSendMELRADEXSerializedDelegate;
        
        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedCompletedDelegate;

        private System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate onBeginSendMELRADEXSerializedWithReplyDelegate;

        private System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate onEndSendMELRADEXSerializedWithReplyDelegate;

        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedWithReplyCompletedDelegate;
        
        public MELRADEXStatusClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public MELRADEXStatusClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public MELRADEXStatusClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public MELRADEXStatusClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public MELRADEXStatusClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public event System.EventHandler<PublishCompletedEventArgs> PublishCompleted;
        
        public event System.EventHandler<SubscribeCompletedEventArgs> SubscribeCompleted;
        
        public event System.EventHandler<SendCommandCompletedEventArgs> SendCommandCompleted;
        
        public event System.EventHandler<SendCommandCompletionCompletedEventArgs> SendCommandCompletionCompleted;
        
        public event System.EventHandler<TraceRequestCompletedEventArgs> TraceRequestCompleted;
        
        public event System.EventHandler<GetServiceStatusCompletedEventArgs> GetServiceStatusCompleted;
        
        public event System.EventHandler<SendConfigurationCompletedEventArgs> SendConfigurationCompleted;
        
        public event System.EventHandler<GetConfigurationCompletedEventArgs> GetConfigurationCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RestartServiceCompleted;
        
        public event System.EventHandler<MergeConfigCompletedEventArgs> MergeConfigCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendMELRADEXSerializedCompleted;
        
        public event System.EventHandler<SendMELRADEXSerializedWithReplyCompletedEventArgs> SendMELRADEXSerializedWithReplyCompleted;

        public JalmeDor.MELRADEXExceptionData Publish(JalmeDor.PublisherInfo PublisherInfo) {
            return base.Channel.Publish(PublisherInfo);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginPublish(JalmeDor.PublisherInfo PublisherInfo, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginPublish(PublisherInfo, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndPublish(System.IAsyncResult result) {
            return base.Channel.EndPublish(result);
        }
        
        private System.IAsyncResult OnBeginPublish(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.PublisherInfo PublisherInfo0 = ((JalmeDor.PublisherInfo)(inValues[0]));
            return ((ISPIStatus)(this)).BeginPublish(PublisherInfo0, callback, asyncState);
        }
        
        private object[] OnEndPublish(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndPublish(result);
            return new object[] {
                    retVal};
        }
        
        private void OnPublishCompleted(object state) {
            if ((this.PublishCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.PublishCompleted(this, new PublishCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void PublishAsync(JalmeDor.PublisherInfo PublisherInfo) {
            this.PublishAsync(PublisherInfo, null);
        }
        
        public void PublishAsync(JalmeDor.PublisherInfo PublisherInfo, object userState) {
            if ((this.onBeginPublishDelegate == null)) {
                this.onBeginPublishDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginPublish);
            }
            if ((this.onEndPublishDelegate == null)) {
                this.onEndPublishDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndPublish);
            }
            if ((this.onPublishCompletedDelegate == null)) {
                this.onPublishCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnPublishCompleted);
            }
            base.InvokeAsync(this.onBeginPublishDelegate, new object[] {
                        PublisherInfo}, this.onEndPublishDelegate, this.onPublishCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData Subscribe(JalmeDor.SubscribeRequest Request) {
            return base.Channel.Subscribe(Request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSubscribe(JalmeDor.SubscribeRequest Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSubscribe(Request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSubscribe(System.IAsyncResult result) {
            return base.Channel.EndSubscribe(result);
        }
        
        private System.IAsyncResult OnBeginSubscribe(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.SubscribeRequest Request0 = ((JalmeDor.SubscribeRequest)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSubscribe(Request0, callback, asyncState);
        }
        
        private object[] OnEndSubscribe(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndSubscribe(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSubscribeCompleted(object state) {
            if ((this.SubscribeCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SubscribeCompleted(this, new SubscribeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SubscribeAsync(JalmeDor.SubscribeRequest Request) {
            this.SubscribeAsync(Request, null);
        }
        
        public void SubscribeAsync(JalmeDor.SubscribeRequest Request, object userState) {
            if ((this.onBeginSubscribeDelegate == null)) {
                this.onBeginSubscribeDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSubscribe);
            }
            if ((this.onEndSubscribeDelegate == null)) {
                this.onEndSubscribeDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSubscribe);
            }
            if ((this.onSubscribeCompletedDelegate == null)) {
                this.onSubscribeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSubscribeCompleted);
            }
            base.InvokeAsync(this.onBeginSubscribeDelegate, new object[] {
                        Request}, this.onEndSubscribeDelegate, this.onSubscribeCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData SendCommand(JalmeDor.CommandRequest CommandRequest) {
            return base.Channel.SendCommand(CommandRequest);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendCommand(JalmeDor.CommandRequest CommandRequest, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendCommand(CommandRequest, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSendCommand(System.IAsyncResult result) {
            return base.Channel.EndSendCommand(result);
        }
        
        private System.IAsyncResult OnBeginSendCommand(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.CommandRequest CommandRequest0 = ((JalmeDor.CommandRequest)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSendCommand(CommandRequest0, callback, asyncState);
        }
        
        private object[] OnEndSendCommand(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndSendCommand(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendCommandCompleted(object state) {
            if ((this.SendCommandCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SendCommandCompleted(this, new SendCommandCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendCommandAsync(JalmeDor.CommandRequest CommandRequest) {
            this.SendCommandAsync(CommandRequest, null);
        }
        
        public void SendCommandAsync(JalmeDor.CommandRequest CommandRequest, object userState) {
            if ((this.onBeginSendCommandDelegate == null)) {
                this.onBeginSendCommandDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSendCommand);
            }
            if ((this.onEndSendCommandDelegate == null)) {
                this.onEndSendCommandDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSendCommand);
            }
            if ((this.onSendCommandCompletedDelegate == null)) {
                this.onSendCommandCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendCommandCompleted);
            }
            base.InvokeAsync(this.onBeginSendCommandDelegate, new object[] {
                        CommandRequest}, this.onEndSendCommandDelegate, this.onSendCommandCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData SendCommandCompletion(JalmeDor.CommandRequest CommandResponse) {
            return base.Channel.SendCommandCompletion(CommandResponse);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendCommandCompletion(JalmeDor.CommandRequest CommandResponse, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendCommandCompletion(CommandResponse, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSendCommandCompletion(System.IAsyncResult result) {
            return base.Channel.EndSendCommandCompletion(result);
        }
        
        private System.IAsyncResult OnBeginSendCommandCompletion(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.CommandRequest CommandResponse0 = ((JalmeDor.CommandRequest)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSendCommandCompletion(CommandResponse0, callback, asyncState);
        }
        
        private object[] OnEndSendCommandCompletion(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndSendCommandCompletion(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendCommandCompletionCompleted(object state) {
            if ((this.SendCommandCompletionCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SendCommandCompletionCompleted(this, new SendCommandCompletionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendCommandCompletionAsync(JalmeDor.CommandRequest CommandResponse) {
            this.SendCommandCompletionAsync(CommandResponse, null);
        }
        
        public void SendCommandCompletionAsync(JalmeDor.CommandRequest CommandResponse, object userState) {
            if ((this.onBeginSendCommandCompletionDelegate == null)) {
                this.onBeginSendCommandCompletionDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSendCommandCompletion);
            }
            if ((this.onEndSendCommandCompletionDelegate == null)) {
                this.onEndSendCommandCompletionDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSendCommandCompletion);
            }
            if ((this.onSendCommandCompletionCompletedDelegate == null)) {
                this.onSendCommandCompletionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendCommandCompletionCompleted);
            }
            base.InvokeAsync(this.onBeginSendCommandCompletionDelegate, new object[] {
                        CommandResponse}, this.onEndSendCommandCompletionDelegate, this.onSendCommandCompletionCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData TraceRequest(JalmeDor.RequestTrace Request) {
            return base.Channel.TraceRequest(Request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginTraceRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginTraceRequest(Request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndTraceRequest(System.IAsyncResult result) {
            return base.Channel.EndTraceRequest(result);
        }
        
        private System.IAsyncResult OnBeginTraceRequest(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.RequestTrace Request0 = ((JalmeDor.RequestTrace)(inValues[0]));
            return ((ISPIStatus)(this)).BeginTraceRequest(Request0, callback, asyncState);
        }
        
        private object[] OnEndTraceRequest(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndTraceRequest(result);
            return new object[] {
                    retVal};
        }
        
        private void OnTraceRequestCompleted(object state) {
            if ((this.TraceRequestCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.TraceRequestCompleted(this, new TraceRequestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void TraceRequestAsync(JalmeDor.RequestTrace Request) {
            this.TraceRequestAsync(Request, null);
        }
        
        public void TraceRequestAsync(JalmeDor.RequestTrace Request, object userState) {
            if ((this.onBeginTraceRequestDelegate == null)) {
                this.onBeginTraceRequestDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginTraceRequest);
            }
            if ((this.onEndTraceRequestDelegate == null)) {
                this.onEndTraceRequestDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndTraceRequest);
            }
            if ((this.onTraceRequestCompletedDelegate == null)) {
                this.onTraceRequestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnTraceRequestCompleted);
            }
            base.InvokeAsync(this.onBeginTraceRequestDelegate, new object[] {
                        Request}, this.onEndTraceRequestDelegate, this.onTraceRequestCompletedDelegate, userState);
        }
        
        public JalmeDor.StatusServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags) {
            return base.Channel.GetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.StatusServiceStatus EndGetServiceStatus(System.IAsyncResult result) {
            return base.Channel.EndGetServiceStatus(result);
        }
        
        private System.IAsyncResult OnBeginGetServiceStatus(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid JobId0 = ((System.Guid)(inValues[0]));
            int ProgramType0 = ((int)(inValues[1]));
            string RequestorMachine0 = ((string)(inValues[2]));
            string ClientVersionString0 = ((string)(inValues[3]));
            int ClientFlags0 = ((int)(inValues[4]));
            return ((ISPIStatus)(this)).BeginGetServiceStatus(JobId0, ProgramType0, RequestorMachine0, ClientVersionString0, ClientFlags0, callback, asyncState);
        }
        
        private object[] OnEndGetServiceStatus(System.IAsyncResult result) {
            JalmeDor.StatusServiceStatus retVal = ((ISPIStatus)(this)).EndGetServiceStatus(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetServiceStatusCompleted(object state) {
            if ((this.GetServiceStatusCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.GetServiceStatusCompleted(this, new GetServiceStatusCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags) {
            this.GetServiceStatusAsync(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, null);
        }
        
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, object userState) {
            if ((this.onBeginGetServiceStatusDelegate == null)) {
                this.onBeginGetServiceStatusDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginGetServiceStatus);
            }
            if ((this.onEndGetServiceStatusDelegate == null)) {
                this.onEndGetServiceStatusDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndGetServiceStatus);
            }
            if ((this.onGetServiceStatusCompletedDelegate == null)) {
                this.onGetServiceStatusCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetServiceStatusCompleted);
            }
            base.InvokeAsync(this.onBeginGetServiceStatusDelegate, new object[] {
                        JobId, 
                        ProgramType, 
                        RequestorMachine, 
                        ClientVersionString, 
                        ClientFlags}, this.onEndGetServiceStatusDelegate, this.onGetServiceStatusCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData SendConfiguration(string Config) {
            return base.Channel.SendConfiguration(Config);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendConfiguration(string Config, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendConfiguration(Config, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSendConfiguration(System.IAsyncResult result) {
            return base.Channel.EndSendConfiguration(result);
        }
        
        private System.IAsyncResult OnBeginSendConfiguration(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string Config0 = ((string)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSendConfiguration(Config0, callback, asyncState);
        }
        
        private object[] OnEndSendConfiguration(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndSendConfiguration(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendConfigurationCompleted(object state) {
            if ((this.SendConfigurationCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SendConfigurationCompleted(this, new SendConfigurationCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendConfigurationAsync(string Config) {
            this.SendConfigurationAsync(Config, null);
        }
        
        public void SendConfigurationAsync(string Config, object userState) {
            if ((this.onBeginSendConfigurationDelegate == null)) {
                this.onBeginSendConfigurationDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSendConfiguration);
            }
            if ((this.onEndSendConfigurationDelegate == null)) {
                this.onEndSendConfigurationDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSendConfiguration);
            }
            if ((this.onSendConfigurationCompletedDelegate == null)) {
                this.onSendConfigurationCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendConfigurationCompleted);
            }
            base.InvokeAsync(this.onBeginSendConfigurationDelegate, new object[] {
                        Config}, this.onEndSendConfigurationDelegate, this.onSendConfigurationCompletedDelegate, userState);
        }
        
        public string GetConfiguration(int Options) {
            return base.Channel.GetConfiguration(Options);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetConfiguration(int Options, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetConfiguration(Options, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetConfiguration(System.IAsyncResult result) {
            return base.Channel.EndGetConfiguration(result);
        }
        
        private System.IAsyncResult OnBeginGetConfiguration(object[] inValues, System.AsyncCallback callback, object asyncState) {
            int Options0 = ((int)(inValues[0]));
            return ((ISPIStatus)(this)).BeginGetConfiguration(Options0, callback, asyncState);
        }
        
        private object[] OnEndGetConfiguration(System.IAsyncResult result) {
            string retVal = ((ISPIStatus)(this)).EndGetConfiguration(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetConfigurationCompleted(object state) {
            if ((this.GetConfigurationCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.GetConfigurationCompleted(this, new GetConfigurationCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetConfigurationAsync(int Options) {
            this.GetConfigurationAsync(Options, null);
        }
        
        public void GetConfigurationAsync(int Options, object userState) {
            if ((this.onBeginGetConfigurationDelegate == null)) {
                this.onBeginGetConfigurationDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginGetConfiguration);
            }
            if ((this.onEndGetConfigurationDelegate == null)) {
                this.onEndGetConfigurationDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndGetConfiguration);
            }
            if ((this.onGetConfigurationCompletedDelegate == null)) {
                this.onGetConfigurationCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetConfigurationCompleted);
            }
            base.InvokeAsync(this.onBeginGetConfigurationDelegate, new object[] {
                        Options}, this.onEndGetConfigurationDelegate, this.onGetConfigurationCompletedDelegate, userState);
        }
        
        public void RestartService(string AuthKey) {
            base.Channel.RestartService(AuthKey);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginRestartService(string AuthKey, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRestartService(AuthKey, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndRestartService(System.IAsyncResult result) {
            base.Channel.EndRestartService(result);
        }
        
        private System.IAsyncResult OnBeginRestartService(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string AuthKey0 = ((string)(inValues[0]));
            return ((ISPIStatus)(this)).BeginRestartService(AuthKey0, callback, asyncState);
        }
        
        private object[] OnEndRestartService(System.IAsyncResult result) {
            ((ISPIStatus)(this)).EndRestartService(result);
            return null;
        }
        
        private void OnRestartServiceCompleted(object state) {
            if ((this.RestartServiceCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.RestartServiceCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void RestartServiceAsync(string AuthKey) {
            this.RestartServiceAsync(AuthKey, null);
        }
        
        public void RestartServiceAsync(string AuthKey, object userState) {
            if ((this.onBeginRestartServiceDelegate == null)) {
                this.onBeginRestartServiceDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginRestartService);
            }
            if ((this.onEndRestartServiceDelegate == null)) {
                this.onEndRestartServiceDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndRestartService);
            }
            if ((this.onRestartServiceCompletedDelegate == null)) {
                this.onRestartServiceCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRestartServiceCompleted);
            }
            base.InvokeAsync(this.onBeginRestartServiceDelegate, new object[] {
                        AuthKey}, this.onEndRestartServiceDelegate, this.onRestartServiceCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId, int Options) {
            return base.Channel.MergeConfig(ConnectionDB, JobDisplayId, Options);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginMergeConfig(string ConnectionDB, string JobDisplayId, int Options, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginMergeConfig(ConnectionDB, JobDisplayId, Options, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndMergeConfig(System.IAsyncResult result) {
            return base.Channel.EndMergeConfig(result);
        }
        
        private System.IAsyncResult OnBeginMergeConfig(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string ConnectionDB0 = ((string)(inValues[0]));
            string JobDisplayId0 = ((string)(inValues[1]));
            int Options0 = ((int)(inValues[2]));
            return ((ISPIStatus)(this)).BeginMergeConfig(ConnectionDB0, JobDisplayId0, Options0, callback, asyncState);
        }
        
        private object[] OnEndMergeConfig(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = ((ISPIStatus)(this)).EndMergeConfig(result);
            return new object[] {
                    retVal};
        }
        
        private void OnMergeConfigCompleted(object state) {
            if ((this.MergeConfigCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.MergeConfigCompleted(this, new MergeConfigCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void MergeConfigAsync(string ConnectionDB, string JobDisplayId, int Options) {
            this.MergeConfigAsync(ConnectionDB, JobDisplayId, Options, null);
        }
        
        public void MergeConfigAsync(string ConnectionDB, string JobDisplayId, int Options, object userState) {
            if ((this.onBeginMergeConfigDelegate == null)) {
                this.onBeginMergeConfigDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginMergeConfig);
            }
            if ((this.onEndMergeConfigDelegate == null)) {
                this.onEndMergeConfigDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndMergeConfig);
            }
            if ((this.onMergeConfigCompletedDelegate == null)) {
                this.onMergeConfigCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnMergeConfigCompleted);
            }
            base.InvokeAsync(this.onBeginMergeConfigDelegate, new object[] {
                        ConnectionDB, 
                        JobDisplayId, 
                        Options}, this.onEndMergeConfigDelegate, this.onMergeConfigCompletedDelegate, userState);
        }
        
        public void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            base.Channel.SendMELRADEXSerialized(MELRADEXSerialized);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendMELRADEXSerialized(MELRADEXSerialized, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndSendMELRADEXSerialized(System.IAsyncResult result) {
            base.Channel.EndSendMELRADEXSerialized(result);
        }
        
        private System.IAsyncResult OnBeginSendMELRADEXSerialized(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXSerialized MELRADEXSerialized0 = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSendMELRADEXSerialized(MELRADEXSerialized0, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerialized(System.IAsyncResult result) {
            ((ISPIStatus)(this)).EndSendMELRADEXSerialized(result);
            return null;
        }
        
        private void OnSendMELRADEXSerializedCompleted(object state) {
            if ((this.SendMELRADEXSerializedCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedAsync(MELRADEXSerialized, null);
        }
        
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedDelegate == null)) {
                this.onBeginSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerialized);
            }
            if ((this.onEndSendMELRADEXSerializedDelegate == null)) {
                this.onEndSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSendMELRADEXSerialized);
            }
            if ((this.onSendMELRADEXSerializedCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedDelegate, this.onSendMELRADEXSerializedCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            return base.Channel.SendMELRADEXSerializedWithReply(MELRADEXSerialized);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXSerialized EndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            return base.Channel.EndSendMELRADEXSerializedWithReply(result);
        }
        
        private System.IAsyncResult OnBeginSendMELRADEXSerializedWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXSerialized MELRADEXSerialized0 = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return ((ISPIStatus)(this)).BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized0, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            JalmeDor.MELRADEXSerialized retVal = ((ISPIStatus)(this)).EndSendMELRADEXSerializedWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendMELRADEXSerializedWithReplyCompleted(object state) {
            if ((this.SendMELRADEXSerializedWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<ISPIStatus>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedWithReplyCompleted(this, new SendMELRADEXSerializedWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedWithReplyAsync(MELRADEXSerialized, null);
        }
        
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onBeginSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerializedWithReply);
            }
            if ((this.onEndSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onEndSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<ISPIStatus>.EndOperationDelegate(this.OnEndSendMELRADEXSerializedWithReply);
            }
            if ((this.onSendMELRADEXSerializedWithReplyCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedWithReplyDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedWithReplyDelegate, this.onSendMELRADEXSerializedWithReplyCompletedDelegate, userState);
        }
    }
}
