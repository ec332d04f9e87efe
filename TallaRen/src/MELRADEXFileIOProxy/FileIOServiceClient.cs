#pragma warning disable 1591

namespace TallaRen.MELRADEXFileIOProxy {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class FileIOServiceClient : System.ServiceModel.DuplexClientBase<IFileIOService>, IFileIOService {
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginConnectToServiceDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndConnectToServiceDelegate;
        
        private System.Threading.SendOrPostCallback onConnectToServiceCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginDisconnectFromServiceDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndDisconnectFromServiceDelegate;
        
        private System.Threading.SendOrPostCallback onDisconnectFromServiceCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginFileIOResponseViaServiceDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndFileIOResponseViaServiceDelegate;
        
        private System.Threading.SendOrPostCallback onFileIOResponseViaServiceCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginFileIOResponseViaServiceWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndFileIOResponseViaServiceWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onFileIOResponseViaServiceWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginFileIORequestDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndFileIORequestDelegate;
        
        private System.Threading.SendOrPostCallback onFileIORequestCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginFileIORequestWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndFileIORequestWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onFileIORequestWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginExecuteRequestDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndExecuteRequestDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteRequestCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginGetServiceStatusDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndGetServiceStatusDelegate;
        
        private System.Threading.SendOrPostCallback onGetServiceStatusCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginGetCopyProgressDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndGetCopyProgressDelegate;
        
        private System.Threading.SendOrPostCallback onGetCopyProgressCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginBrowseDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndBrowseDelegate;
        
        private System.Threading.SendOrPostCallback onBrowseCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginBrowseWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndBrowseWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onBrowseWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginSendConnectionStatusDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndSendConnectionStatusDelegate;
        
        private System.Threading.SendOrPostCallback onSendConnectionStatusCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginSendConnectionStatusWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndSendConnectionStatusWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onSendConnectionStatusWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginPingCopyBlockTaskDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndPingCopyBlockTaskDelegate;
        
        private System.Threading.SendOrPostCallback onPingCopyBlockTaskCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginSetCredentialsDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndSetCredentialsDelegate;
        
        private System.Threading.SendOrPostCallback onSetCredentialsCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginTestOutboundConnectionDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndTestOutboundConnectionDelegate;
        
        private System.Threading.SendOrPostCallback onTestOutboundConnectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginSendMELRADEXSerializedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndSendMELRADEXSerializedDelegate;
        
        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginSendMELRADEXSerializedWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndSendMELRADEXSerializedWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate onBeginBrowseResponseDirectDelegate;
        
        private System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate onEndBrowseResponseDirectDelegate;
        
        private System.Threading.SendOrPostCallback onBrowseResponseDirectCompletedDelegate;

        public FileIOServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }

        public FileIOServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }

        public FileIOServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }

        public FileIOServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }

        public FileIOServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }

        /// <remarks/>
        public event System.EventHandler<ConnectToServiceCompletedEventArgs> ConnectToServiceCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> DisconnectFromServiceCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> FileIOResponseViaServiceCompleted;

        /// <remarks/>
        public event System.EventHandler<FileIOResponseViaServiceWithReplyCompletedEventArgs> FileIOResponseViaServiceWithReplyCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> FileIORequestCompleted;

        /// <remarks/>
        public event System.EventHandler<FileIORequestWithReplyCompletedEventArgs> FileIORequestWithReplyCompleted;

        /// <remarks/>
        public event System.EventHandler<ExecuteRequestCompletedEventArgs> ExecuteRequestCompleted;

        /// <remarks/>
        public event System.EventHandler<GetServiceStatusCompletedEventArgs> GetServiceStatusCompleted;

        /// <remarks/>
        public event System.EventHandler<GetCopyProgressCompletedEventArgs> GetCopyProgressCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> BrowseCompleted;

        /// <remarks/>
        public event System.EventHandler<BrowseWithReplyCompletedEventArgs> BrowseWithReplyCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendConnectionStatusCompleted;

        /// <remarks/>
        public event System.EventHandler<SendConnectionStatusWithReplyCompletedEventArgs> SendConnectionStatusWithReplyCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> PingCopyBlockTaskCompleted;

        /// <remarks/>
        public event System.EventHandler<SetCredentialsCompletedEventArgs> SetCredentialsCompleted;

        /// <remarks/>
        public event System.EventHandler<TestOutboundConnectionCompletedEventArgs> TestOutboundConnectionCompleted;

        /// <remarks/>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendMELRADEXSerializedCompleted;

        /// <remarks/>
        public event System.EventHandler<SendMELRADEXSerializedWithReplyCompletedEventArgs> SendMELRADEXSerializedWithReplyCompleted;

        /// <remarks/>
        public event System.EventHandler<BrowseResponseDirectCompletedEventArgs> BrowseResponseDirectCompleted;

        /// <remarks/>
        public JalmeDor.FileIOConnectData ConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData) {
            return base.Channel.ConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginConnectToService(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileIOConnectData EndConnectToService(System.IAsyncResult result) {
            return base.Channel.EndConnectToService(result);
        }
        
        private System.IAsyncResult OnBeginConnectToService(object[] inValues, System.AsyncCallback callback, object asyncState) {
            int Type = ((int)(inValues[0]));
            string AccessName = ((string)(inValues[1]));
            System.Guid JobId = ((System.Guid)(inValues[2]));
            string JobDisplayId = ((string)(inValues[3]));
            JalmeDor.FileIOConnectData ClientData = ((JalmeDor.FileIOConnectData)(inValues[4]));
            return this.BeginConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData, callback, asyncState);
        }
        
        private object[] OnEndConnectToService(System.IAsyncResult result) {
            JalmeDor.FileIOConnectData retVal = this.EndConnectToService(result);
            return new object[] {
                    retVal};
        }
        
        private void OnConnectToServiceCompleted(object state) {
            if ((this.ConnectToServiceCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.ConnectToServiceCompleted(this, new ConnectToServiceCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <remarks/>
        public void ConnectToServiceAsync(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData) {
            this.ConnectToServiceAsync(Type, AccessName, JobId, JobDisplayId, ClientData, null);
        }
        
        /// <remarks/>
        public void ConnectToServiceAsync(int Type, string AccessName, System.Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData, object userState) {
            if ((this.onBeginConnectToServiceDelegate == null)) {
                this.onBeginConnectToServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginConnectToService);
            }
            if ((this.onEndConnectToServiceDelegate == null)) {
                this.onEndConnectToServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndConnectToService);
            }
            if ((this.onConnectToServiceCompletedDelegate == null)) {
                this.onConnectToServiceCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnConnectToServiceCompleted);
            }
            base.InvokeAsync(this.onBeginConnectToServiceDelegate, new object[] {
                        Type,
                        AccessName,
                        JobId,
                        JobDisplayId,
                        ClientData}, this.onEndConnectToServiceDelegate, this.onConnectToServiceCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void DisconnectFromService(System.Guid JobId) {
            base.Channel.DisconnectFromService(JobId);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginDisconnectFromService(System.Guid JobId, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDisconnectFromService(JobId, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndDisconnectFromService(System.IAsyncResult result) {
            base.Channel.EndDisconnectFromService(result);
        }
        
        private System.IAsyncResult OnBeginDisconnectFromService(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid JobId = ((System.Guid)(inValues[0]));
            return this.BeginDisconnectFromService(JobId, callback, asyncState);
        }
        
        private object[] OnEndDisconnectFromService(System.IAsyncResult result) {
            this.EndDisconnectFromService(result);
            return null;
        }
        
        private void OnDisconnectFromServiceCompleted(object state) {
            if ((this.DisconnectFromServiceCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.DisconnectFromServiceCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void DisconnectFromServiceAsync(System.Guid JobId) {
            this.DisconnectFromServiceAsync(JobId, null);
        }
        
        /// <remarks/>
        public void DisconnectFromServiceAsync(System.Guid JobId, object userState) {
            if ((this.onBeginDisconnectFromServiceDelegate == null)) {
                this.onBeginDisconnectFromServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginDisconnectFromService);
            }
            if ((this.onEndDisconnectFromServiceDelegate == null)) {
                this.onEndDisconnectFromServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndDisconnectFromService);
            }
            if ((this.onDisconnectFromServiceCompletedDelegate == null)) {
                this.onDisconnectFromServiceCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDisconnectFromServiceCompleted);
            }
            base.InvokeAsync(this.onBeginDisconnectFromServiceDelegate, new object[] {
                        JobId}, this.onEndDisconnectFromServiceDelegate, this.onDisconnectFromServiceCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void FileIOResponseViaService(JalmeDor.FileTaskRequest Request) {
            base.Channel.FileIOResponseViaService(Request);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginFileIOResponseViaService(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginFileIOResponseViaService(Request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndFileIOResponseViaService(System.IAsyncResult result) {
            base.Channel.EndFileIOResponseViaService(result);
        }
        
        private System.IAsyncResult OnBeginFileIOResponseViaService(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.FileTaskRequest Request = ((JalmeDor.FileTaskRequest)(inValues[0]));
            return this.BeginFileIOResponseViaService(Request, callback, asyncState);
        }
        
        private object[] OnEndFileIOResponseViaService(System.IAsyncResult result) {
            this.EndFileIOResponseViaService(result);
            return null;
        }
        
        private void OnFileIOResponseViaServiceCompleted(object state) {
            if ((this.FileIOResponseViaServiceCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.FileIOResponseViaServiceCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void FileIOResponseViaServiceAsync(JalmeDor.FileTaskRequest Request) {
            this.FileIOResponseViaServiceAsync(Request, null);
        }
        
        /// <remarks/>
        public void FileIOResponseViaServiceAsync(JalmeDor.FileTaskRequest Request, object userState) {
            if ((this.onBeginFileIOResponseViaServiceDelegate == null)) {
                this.onBeginFileIOResponseViaServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginFileIOResponseViaService);
            }
            if ((this.onEndFileIOResponseViaServiceDelegate == null)) {
                this.onEndFileIOResponseViaServiceDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndFileIOResponseViaService);
            }
            if ((this.onFileIOResponseViaServiceCompletedDelegate == null)) {
                this.onFileIOResponseViaServiceCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnFileIOResponseViaServiceCompleted);
            }
            base.InvokeAsync(this.onBeginFileIOResponseViaServiceDelegate, new object[] {
                        Request}, this.onEndFileIOResponseViaServiceDelegate, this.onFileIOResponseViaServiceCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.FileTaskRequestReply FileIOResponseViaServiceWithReply(JalmeDor.FileTaskRequest Request) {
            return base.Channel.FileIOResponseViaServiceWithReply(Request);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginFileIOResponseViaServiceWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginFileIOResponseViaServiceWithReply(Request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileTaskRequestReply EndFileIOResponseViaServiceWithReply(System.IAsyncResult result) {
            return base.Channel.EndFileIOResponseViaServiceWithReply(result);
        }
        
        private System.IAsyncResult OnBeginFileIOResponseViaServiceWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.FileTaskRequest Request = ((JalmeDor.FileTaskRequest)(inValues[0]));
            return this.BeginFileIOResponseViaServiceWithReply(Request, callback, asyncState);
        }
        
        private object[] OnEndFileIOResponseViaServiceWithReply(System.IAsyncResult result) {
            JalmeDor.FileTaskRequestReply retVal = this.EndFileIOResponseViaServiceWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnFileIOResponseViaServiceWithReplyCompleted(object state) {
            if ((this.FileIOResponseViaServiceWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.FileIOResponseViaServiceWithReplyCompleted(this, new FileIOResponseViaServiceWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void FileIOResponseViaServiceWithReplyAsync(JalmeDor.FileTaskRequest Request) {
            this.FileIOResponseViaServiceWithReplyAsync(Request, null);
        }
        
        /// <remarks/>
        public void FileIOResponseViaServiceWithReplyAsync(JalmeDor.FileTaskRequest Request, object userState) {
            if ((this.onBeginFileIOResponseViaServiceWithReplyDelegate == null)) {
                this.onBeginFileIOResponseViaServiceWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginFileIOResponseViaServiceWithReply);
            }
            if ((this.onEndFileIOResponseViaServiceWithReplyDelegate == null)) {
                this.onEndFileIOResponseViaServiceWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndFileIOResponseViaServiceWithReply);
            }
            if ((this.onFileIOResponseViaServiceWithReplyCompletedDelegate == null)) {
                this.onFileIOResponseViaServiceWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnFileIOResponseViaServiceWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginFileIOResponseViaServiceWithReplyDelegate, new object[] {
                        Request}, this.onEndFileIOResponseViaServiceWithReplyDelegate, this.onFileIOResponseViaServiceWithReplyCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void FileIORequest(JalmeDor.FileTaskRequest Request) {
            base.Channel.FileIORequest(Request);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginFileIORequest(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginFileIORequest(Request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndFileIORequest(System.IAsyncResult result) {
            base.Channel.EndFileIORequest(result);
        }
        
        private System.IAsyncResult OnBeginFileIORequest(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.FileTaskRequest Request = ((JalmeDor.FileTaskRequest)(inValues[0]));
            return this.BeginFileIORequest(Request, callback, asyncState);
        }
        
        private object[] OnEndFileIORequest(System.IAsyncResult result) {
            this.EndFileIORequest(result);
            return null;
        }
        
        private void OnFileIORequestCompleted(object state) {
            if ((this.FileIORequestCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.FileIORequestCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void FileIORequestAsync(JalmeDor.FileTaskRequest Request) {
            this.FileIORequestAsync(Request, null);
        }
        
        /// <remarks/>
        public void FileIORequestAsync(JalmeDor.FileTaskRequest Request, object userState) {
            if ((this.onBeginFileIORequestDelegate == null)) {
                this.onBeginFileIORequestDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginFileIORequest);
            }
            if ((this.onEndFileIORequestDelegate == null)) {
                this.onEndFileIORequestDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndFileIORequest);
            }
            if ((this.onFileIORequestCompletedDelegate == null)) {
                this.onFileIORequestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnFileIORequestCompleted);
            }
            base.InvokeAsync(this.onBeginFileIORequestDelegate, new object[] {
                        Request}, this.onEndFileIORequestDelegate, this.onFileIORequestCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.FileTaskRequestReply FileIORequestWithReply(JalmeDor.FileTaskRequest Request) {
            return base.Channel.FileIORequestWithReply(Request);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginFileIORequestWithReply(JalmeDor.FileTaskRequest Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginFileIORequestWithReply(Request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileTaskRequestReply EndFileIORequestWithReply(System.IAsyncResult result) {
            return base.Channel.EndFileIORequestWithReply(result);
        }
        
        private System.IAsyncResult OnBeginFileIORequestWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.FileTaskRequest Request = ((JalmeDor.FileTaskRequest)(inValues[0]));
            return this.BeginFileIORequestWithReply(Request, callback, asyncState);
        }
        
        private object[] OnEndFileIORequestWithReply(System.IAsyncResult result) {
            JalmeDor.FileTaskRequestReply retVal = this.EndFileIORequestWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnFileIORequestWithReplyCompleted(object state) {
            if ((this.FileIORequestWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.FileIORequestWithReplyCompleted(this, new FileIORequestWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void FileIORequestWithReplyAsync(JalmeDor.FileTaskRequest Request) {
            this.FileIORequestWithReplyAsync(Request, null);
        }
        
        /// <remarks/>
        public void FileIORequestWithReplyAsync(JalmeDor.FileTaskRequest Request, object userState) {
            if ((this.onBeginFileIORequestWithReplyDelegate == null)) {
                this.onBeginFileIORequestWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginFileIORequestWithReply);
            }
            if ((this.onEndFileIORequestWithReplyDelegate == null)) {
                this.onEndFileIORequestWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndFileIORequestWithReply);
            }
            if ((this.onFileIORequestWithReplyCompletedDelegate == null)) {
                this.onFileIORequestWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnFileIORequestWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginFileIORequestWithReplyDelegate, new object[] {
                        Request}, this.onEndFileIORequestWithReplyDelegate, this.onFileIORequestWithReplyCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.MELRADEXExceptionData ExecuteRequest(JalmeDor.RequestTrace Request) {
            return base.Channel.ExecuteRequest(Request);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteRequest(Request, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndExecuteRequest(System.IAsyncResult result) {
            return base.Channel.EndExecuteRequest(result);
        }
        
        private System.IAsyncResult OnBeginExecuteRequest(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.RequestTrace Request = ((JalmeDor.RequestTrace)(inValues[0]));
            return this.BeginExecuteRequest(Request, callback, asyncState);
        }
        
        private object[] OnEndExecuteRequest(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = this.EndExecuteRequest(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteRequestCompleted(object state) {
            if ((this.ExecuteRequestCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteRequestCompleted(this, new ExecuteRequestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void ExecuteRequestAsync(JalmeDor.RequestTrace Request) {
            this.ExecuteRequestAsync(Request, null);
        }
        
        /// <remarks/>
        public void ExecuteRequestAsync(JalmeDor.RequestTrace Request, object userState) {
            if ((this.onBeginExecuteRequestDelegate == null)) {
                this.onBeginExecuteRequestDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginExecuteRequest);
            }
            if ((this.onEndExecuteRequestDelegate == null)) {
                this.onEndExecuteRequestDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndExecuteRequest);
            }
            if ((this.onExecuteRequestCompletedDelegate == null)) {
                this.onExecuteRequestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteRequestCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteRequestDelegate, new object[] {
                        Request}, this.onEndExecuteRequestDelegate, this.onExecuteRequestCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.IOServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine) {
            return base.Channel.GetServiceStatus(JobId, ProgramType, RequestorMachine);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetServiceStatus(JobId, ProgramType, RequestorMachine, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.IOServiceStatus EndGetServiceStatus(System.IAsyncResult result) {
            return base.Channel.EndGetServiceStatus(result);
        }
        
        private System.IAsyncResult OnBeginGetServiceStatus(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid JobId = ((System.Guid)(inValues[0]));
            int ProgramType = ((int)(inValues[1]));
            string RequestorMachine = ((string)(inValues[2]));
            return this.BeginGetServiceStatus(JobId, ProgramType, RequestorMachine, callback, asyncState);
        }
        
        private object[] OnEndGetServiceStatus(System.IAsyncResult result) {
            JalmeDor.IOServiceStatus retVal = this.EndGetServiceStatus(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetServiceStatusCompleted(object state) {
            if ((this.GetServiceStatusCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetServiceStatusCompleted(this, new GetServiceStatusCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine) {
            this.GetServiceStatusAsync(JobId, ProgramType, RequestorMachine, null);
        }
        
        /// <remarks/>
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine, object userState) {
            if ((this.onBeginGetServiceStatusDelegate == null)) {
                this.onBeginGetServiceStatusDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginGetServiceStatus);
            }
            if ((this.onEndGetServiceStatusDelegate == null)) {
                this.onEndGetServiceStatusDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndGetServiceStatus);
            }
            if ((this.onGetServiceStatusCompletedDelegate == null)) {
                this.onGetServiceStatusCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetServiceStatusCompleted);
            }
            base.InvokeAsync(this.onBeginGetServiceStatusDelegate, new object[] {
                        JobId,
                        ProgramType,
                        RequestorMachine}, this.onEndGetServiceStatusDelegate, this.onGetServiceStatusCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.FileActionStatus[] GetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest) {
            return base.Channel.GetCopyProgress(CopyProgressRequest);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetCopyProgress(CopyProgressRequest, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileActionStatus[] EndGetCopyProgress(System.IAsyncResult result) {
            return base.Channel.EndGetCopyProgress(result);
        }
        
        private System.IAsyncResult OnBeginGetCopyProgress(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.CopyProgressRequest CopyProgressRequest = ((JalmeDor.CopyProgressRequest)(inValues[0]));
            return this.BeginGetCopyProgress(CopyProgressRequest, callback, asyncState);
        }
        
        private object[] OnEndGetCopyProgress(System.IAsyncResult result) {
            JalmeDor.FileActionStatus[] retVal = this.EndGetCopyProgress(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetCopyProgressCompleted(object state) {
            if ((this.GetCopyProgressCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.GetCopyProgressCompleted(this, new GetCopyProgressCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void GetCopyProgressAsync(JalmeDor.CopyProgressRequest CopyProgressRequest) {
            this.GetCopyProgressAsync(CopyProgressRequest, null);
        }
        
        /// <remarks/>
        public void GetCopyProgressAsync(JalmeDor.CopyProgressRequest CopyProgressRequest, object userState) {
            if ((this.onBeginGetCopyProgressDelegate == null)) {
                this.onBeginGetCopyProgressDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginGetCopyProgress);
            }
            if ((this.onEndGetCopyProgressDelegate == null)) {
                this.onEndGetCopyProgressDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndGetCopyProgress);
            }
            if ((this.onGetCopyProgressCompletedDelegate == null)) {
                this.onGetCopyProgressCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetCopyProgressCompleted);
            }
            base.InvokeAsync(this.onBeginGetCopyProgressDelegate, new object[] {
                        CopyProgressRequest}, this.onEndGetCopyProgressDelegate, this.onGetCopyProgressCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void Browse(JalmeDor.BrowseRequest BrowseRequest) {
            base.Channel.Browse(BrowseRequest);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginBrowse(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginBrowse(BrowseRequest, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndBrowse(System.IAsyncResult result) {
            base.Channel.EndBrowse(result);
        }
        
        private System.IAsyncResult OnBeginBrowse(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.BrowseRequest BrowseRequest = ((JalmeDor.BrowseRequest)(inValues[0]));
            return this.BeginBrowse(BrowseRequest, callback, asyncState);
        }
        
        private object[] OnEndBrowse(System.IAsyncResult result) {
            this.EndBrowse(result);
            return null;
        }
        
        private void OnBrowseCompleted(object state) {
            if ((this.BrowseCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.BrowseCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void BrowseAsync(JalmeDor.BrowseRequest BrowseRequest) {
            this.BrowseAsync(BrowseRequest, null);
        }
        
        /// <remarks/>
        public void BrowseAsync(JalmeDor.BrowseRequest BrowseRequest, object userState) {
            if ((this.onBeginBrowseDelegate == null)) {
                this.onBeginBrowseDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginBrowse);
            }
            if ((this.onEndBrowseDelegate == null)) {
                this.onEndBrowseDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndBrowse);
            }
            if ((this.onBrowseCompletedDelegate == null)) {
                this.onBrowseCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnBrowseCompleted);
            }
            base.InvokeAsync(this.onBeginBrowseDelegate, new object[] {
                        BrowseRequest}, this.onEndBrowseDelegate, this.onBrowseCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.FileTaskRequestReply BrowseWithReply(JalmeDor.BrowseRequest BrowseRequest) {
            return base.Channel.BrowseWithReply(BrowseRequest);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginBrowseWithReply(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginBrowseWithReply(BrowseRequest, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileTaskRequestReply EndBrowseWithReply(System.IAsyncResult result) {
            return base.Channel.EndBrowseWithReply(result);
        }
        
        private System.IAsyncResult OnBeginBrowseWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.BrowseRequest BrowseRequest = ((JalmeDor.BrowseRequest)(inValues[0]));
            return this.BeginBrowseWithReply(BrowseRequest, callback, asyncState);
        }
        
        private object[] OnEndBrowseWithReply(System.IAsyncResult result) {
            JalmeDor.FileTaskRequestReply retVal = this.EndBrowseWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnBrowseWithReplyCompleted(object state) {
            if ((this.BrowseWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.BrowseWithReplyCompleted(this, new BrowseWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void BrowseWithReplyAsync(JalmeDor.BrowseRequest BrowseRequest) {
            this.BrowseWithReplyAsync(BrowseRequest, null);
        }
        
        /// <remarks/>
        public void BrowseWithReplyAsync(JalmeDor.BrowseRequest BrowseRequest, object userState) {
            if ((this.onBeginBrowseWithReplyDelegate == null)) {
                this.onBeginBrowseWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginBrowseWithReply);
            }
            if ((this.onEndBrowseWithReplyDelegate == null)) {
                this.onEndBrowseWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndBrowseWithReply);
            }
            if ((this.onBrowseWithReplyCompletedDelegate == null)) {
                this.onBrowseWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnBrowseWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginBrowseWithReplyDelegate, new object[] {
                        BrowseRequest}, this.onEndBrowseWithReplyDelegate, this.onBrowseWithReplyCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void SendConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus) {
            base.Channel.SendConnectionStatus(ConnectionStatus);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendConnectionStatus(ConnectionStatus, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndSendConnectionStatus(System.IAsyncResult result) {
            base.Channel.EndSendConnectionStatus(result);
        }
        
        private System.IAsyncResult OnBeginSendConnectionStatus(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ConnectionStatus ConnectionStatus = ((JalmeDor.ConnectionStatus)(inValues[0]));
            return this.BeginSendConnectionStatus(ConnectionStatus, callback, asyncState);
        }
        
        private object[] OnEndSendConnectionStatus(System.IAsyncResult result) {
            this.EndSendConnectionStatus(result);
            return null;
        }
        
        private void OnSendConnectionStatusCompleted(object state) {
            if ((this.SendConnectionStatusCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.SendConnectionStatusCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void SendConnectionStatusAsync(JalmeDor.ConnectionStatus ConnectionStatus) {
            this.SendConnectionStatusAsync(ConnectionStatus, null);
        }
        
        /// <remarks/>
        public void SendConnectionStatusAsync(JalmeDor.ConnectionStatus ConnectionStatus, object userState) {
            if ((this.onBeginSendConnectionStatusDelegate == null)) {
                this.onBeginSendConnectionStatusDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginSendConnectionStatus);
            }
            if ((this.onEndSendConnectionStatusDelegate == null)) {
                this.onEndSendConnectionStatusDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndSendConnectionStatus);
            }
            if ((this.onSendConnectionStatusCompletedDelegate == null)) {
                this.onSendConnectionStatusCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendConnectionStatusCompleted);
            }
            base.InvokeAsync(this.onBeginSendConnectionStatusDelegate, new object[] {
                        ConnectionStatus}, this.onEndSendConnectionStatusDelegate, this.onSendConnectionStatusCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.ConnectionStatus SendConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus) {
            return base.Channel.SendConnectionStatusWithReply(ConnectionStatus);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendConnectionStatusWithReply(ConnectionStatus, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.ConnectionStatus EndSendConnectionStatusWithReply(System.IAsyncResult result) {
            return base.Channel.EndSendConnectionStatusWithReply(result);
        }
        
        private System.IAsyncResult OnBeginSendConnectionStatusWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ConnectionStatus ConnectionStatus = ((JalmeDor.ConnectionStatus)(inValues[0]));
            return this.BeginSendConnectionStatusWithReply(ConnectionStatus, callback, asyncState);
        }
        
        private object[] OnEndSendConnectionStatusWithReply(System.IAsyncResult result) {
            JalmeDor.ConnectionStatus retVal = this.EndSendConnectionStatusWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendConnectionStatusWithReplyCompleted(object state) {
            if ((this.SendConnectionStatusWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.SendConnectionStatusWithReplyCompleted(this, new SendConnectionStatusWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void SendConnectionStatusWithReplyAsync(JalmeDor.ConnectionStatus ConnectionStatus) {
            this.SendConnectionStatusWithReplyAsync(ConnectionStatus, null);
        }
        
        /// <remarks/>
        public void SendConnectionStatusWithReplyAsync(JalmeDor.ConnectionStatus ConnectionStatus, object userState) {
            if ((this.onBeginSendConnectionStatusWithReplyDelegate == null)) {
                this.onBeginSendConnectionStatusWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginSendConnectionStatusWithReply);
            }
            if ((this.onEndSendConnectionStatusWithReplyDelegate == null)) {
                this.onEndSendConnectionStatusWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndSendConnectionStatusWithReply);
            }
            if ((this.onSendConnectionStatusWithReplyCompletedDelegate == null)) {
                this.onSendConnectionStatusWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendConnectionStatusWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginSendConnectionStatusWithReplyDelegate, new object[] {
                        ConnectionStatus}, this.onEndSendConnectionStatusWithReplyDelegate, this.onSendConnectionStatusWithReplyCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void PingCopyBlockTask(System.Guid TaskId) {
            base.Channel.PingCopyBlockTask(TaskId);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginPingCopyBlockTask(System.Guid TaskId, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginPingCopyBlockTask(TaskId, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndPingCopyBlockTask(System.IAsyncResult result) {
            base.Channel.EndPingCopyBlockTask(result);
        }
        
        private System.IAsyncResult OnBeginPingCopyBlockTask(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid TaskId = ((System.Guid)(inValues[0]));
            return this.BeginPingCopyBlockTask(TaskId, callback, asyncState);
        }
        
        private object[] OnEndPingCopyBlockTask(System.IAsyncResult result) {
            this.EndPingCopyBlockTask(result);
            return null;
        }
        
        private void OnPingCopyBlockTaskCompleted(object state) {
            if ((this.PingCopyBlockTaskCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.PingCopyBlockTaskCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void PingCopyBlockTaskAsync(System.Guid TaskId) {
            this.PingCopyBlockTaskAsync(TaskId, null);
        }
        
        /// <remarks/>
        public void PingCopyBlockTaskAsync(System.Guid TaskId, object userState) {
            if ((this.onBeginPingCopyBlockTaskDelegate == null)) {
                this.onBeginPingCopyBlockTaskDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginPingCopyBlockTask);
            }
            if ((this.onEndPingCopyBlockTaskDelegate == null)) {
                this.onEndPingCopyBlockTaskDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndPingCopyBlockTask);
            }
            if ((this.onPingCopyBlockTaskCompletedDelegate == null)) {
                this.onPingCopyBlockTaskCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnPingCopyBlockTaskCompleted);
            }
            base.InvokeAsync(this.onBeginPingCopyBlockTaskDelegate, new object[] {
                        TaskId}, this.onEndPingCopyBlockTaskDelegate, this.onPingCopyBlockTaskCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.MELRADEXExceptionData SetCredentials(JalmeDor.MELRADEXCredentials Credentials) {
            return base.Channel.SetCredentials(Credentials);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSetCredentials(JalmeDor.MELRADEXCredentials Credentials, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSetCredentials(Credentials, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSetCredentials(System.IAsyncResult result) {
            return base.Channel.EndSetCredentials(result);
        }
        
        private System.IAsyncResult OnBeginSetCredentials(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXCredentials Credentials = ((JalmeDor.MELRADEXCredentials)(inValues[0]));
            return this.BeginSetCredentials(Credentials, callback, asyncState);
        }
        
        private object[] OnEndSetCredentials(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = this.EndSetCredentials(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSetCredentialsCompleted(object state) {
            if ((this.SetCredentialsCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.SetCredentialsCompleted(this, new SetCredentialsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void SetCredentialsAsync(JalmeDor.MELRADEXCredentials Credentials) {
            this.SetCredentialsAsync(Credentials, null);
        }
        
        /// <remarks/>
        public void SetCredentialsAsync(JalmeDor.MELRADEXCredentials Credentials, object userState) {
            if ((this.onBeginSetCredentialsDelegate == null)) {
                this.onBeginSetCredentialsDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginSetCredentials);
            }
            if ((this.onEndSetCredentialsDelegate == null)) {
                this.onEndSetCredentialsDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndSetCredentials);
            }
            if ((this.onSetCredentialsCompletedDelegate == null)) {
                this.onSetCredentialsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSetCredentialsCompleted);
            }
            base.InvokeAsync(this.onBeginSetCredentialsDelegate, new object[] {
                        Credentials}, this.onEndSetCredentialsDelegate, this.onSetCredentialsCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.MELRADEXExceptionData TestOutboundConnection(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options) {
            return base.Channel.TestOutboundConnection(RequestId, JobDisplayId, DestComputerName, DestConfigId, Options);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginTestOutboundConnection(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginTestOutboundConnection(RequestId, JobDisplayId, DestComputerName, DestConfigId, Options, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndTestOutboundConnection(System.IAsyncResult result) {
            return base.Channel.EndTestOutboundConnection(result);
        }
        
        private System.IAsyncResult OnBeginTestOutboundConnection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid RequestId = ((System.Guid)(inValues[0]));
            string JobDisplayId = ((string)(inValues[1]));
            string DestComputerName = ((string)(inValues[2]));
            System.Guid DestConfigId = ((System.Guid)(inValues[3]));
            int Options = ((int)(inValues[4]));
            return this.BeginTestOutboundConnection(RequestId, JobDisplayId, DestComputerName, DestConfigId, Options, callback, asyncState);
        }
        
        private object[] OnEndTestOutboundConnection(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = this.EndTestOutboundConnection(result);
            return new object[] {
                    retVal};
        }
        
        private void OnTestOutboundConnectionCompleted(object state) {
            if ((this.TestOutboundConnectionCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.TestOutboundConnectionCompleted(this, new TestOutboundConnectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void TestOutboundConnectionAsync(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options) {
            this.TestOutboundConnectionAsync(RequestId, JobDisplayId, DestComputerName, DestConfigId, Options, null);
        }
        
        /// <remarks/>
        public void TestOutboundConnectionAsync(System.Guid RequestId, string JobDisplayId, string DestComputerName, System.Guid DestConfigId, int Options, object userState) {
            if ((this.onBeginTestOutboundConnectionDelegate == null)) {
                this.onBeginTestOutboundConnectionDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginTestOutboundConnection);
            }
            if ((this.onEndTestOutboundConnectionDelegate == null)) {
                this.onEndTestOutboundConnectionDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndTestOutboundConnection);
            }
            if ((this.onTestOutboundConnectionCompletedDelegate == null)) {
                this.onTestOutboundConnectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnTestOutboundConnectionCompleted);
            }
            base.InvokeAsync(this.onBeginTestOutboundConnectionDelegate, new object[] {
                        RequestId,
                        JobDisplayId,
                        DestComputerName,
                        DestConfigId,
                        Options}, this.onEndTestOutboundConnectionDelegate, this.onTestOutboundConnectionCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public void SendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            base.Channel.SendMELRADEXSerialized(MELRADEXSerialized);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendMELRADEXSerialized(MELRADEXSerialized, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndSendMELRADEXSerialized(System.IAsyncResult result) {
            base.Channel.EndSendMELRADEXSerialized(result);
        }
        
        private System.IAsyncResult OnBeginSendMELRADEXSerialized(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXSerialized MELRADEXSerialized = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return this.BeginSendMELRADEXSerialized(MELRADEXSerialized, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerialized(System.IAsyncResult result) {
            this.EndSendMELRADEXSerialized(result);
            return null;
        }
        
        private void OnSendMELRADEXSerializedCompleted(object state) {
            if ((this.SendMELRADEXSerializedCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedAsync(MELRADEXSerialized, null);
        }
        
        /// <remarks/>
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedDelegate == null)) {
                this.onBeginSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerialized);
            }
            if ((this.onEndSendMELRADEXSerializedDelegate == null)) {
                this.onEndSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndSendMELRADEXSerialized);
            }
            if ((this.onSendMELRADEXSerializedCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedDelegate, this.onSendMELRADEXSerializedCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.MELRADEXSerialized SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            return base.Channel.SendMELRADEXSerializedWithReply(MELRADEXSerialized);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXSerialized EndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            return base.Channel.EndSendMELRADEXSerializedWithReply(result);
        }
        
        private System.IAsyncResult OnBeginSendMELRADEXSerializedWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXSerialized MELRADEXSerialized = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return this.BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            JalmeDor.MELRADEXSerialized retVal = this.EndSendMELRADEXSerializedWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendMELRADEXSerializedWithReplyCompleted(object state) {
            if ((this.SendMELRADEXSerializedWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedWithReplyCompleted(this, new SendMELRADEXSerializedWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedWithReplyAsync(MELRADEXSerialized, null);
        }
        
        /// <remarks/>
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onBeginSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerializedWithReply);
            }
            if ((this.onEndSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onEndSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndSendMELRADEXSerializedWithReply);
            }
            if ((this.onSendMELRADEXSerializedWithReplyCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedWithReplyDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedWithReplyDelegate, this.onSendMELRADEXSerializedWithReplyCompletedDelegate, userState);
        }
        
        /// <remarks/>
        public JalmeDor.FileTaskRequestReply BrowseResponseDirect(JalmeDor.BrowseRequest BrowseRequest) {
            return base.Channel.BrowseResponseDirect(BrowseRequest);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginBrowseResponseDirect(JalmeDor.BrowseRequest BrowseRequest, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginBrowseResponseDirect(BrowseRequest, callback, asyncState);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.FileTaskRequestReply EndBrowseResponseDirect(System.IAsyncResult result) {
            return base.Channel.EndBrowseResponseDirect(result);
        }
        
        private System.IAsyncResult OnBeginBrowseResponseDirect(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.BrowseRequest BrowseRequest = ((JalmeDor.BrowseRequest)(inValues[0]));
            return this.BeginBrowseResponseDirect(BrowseRequest, callback, asyncState);
        }
        
        private object[] OnEndBrowseResponseDirect(System.IAsyncResult result) {
            JalmeDor.FileTaskRequestReply retVal = this.EndBrowseResponseDirect(result);
            return new object[] {
                    retVal};
        }
        
        private void OnBrowseResponseDirectCompleted(object state) {
            if ((this.BrowseResponseDirectCompleted != null)) {
                System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IFileIOService>.InvokeAsyncCompletedEventArgs)(state));
                this.BrowseResponseDirectCompleted(this, new BrowseResponseDirectCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void BrowseResponseDirectAsync(JalmeDor.BrowseRequest BrowseRequest) {
            this.BrowseResponseDirectAsync(BrowseRequest, null);
        }
        
        /// <remarks/>
        public void BrowseResponseDirectAsync(JalmeDor.BrowseRequest BrowseRequest, object userState) {
            if ((this.onBeginBrowseResponseDirectDelegate == null)) {
                this.onBeginBrowseResponseDirectDelegate = new System.ServiceModel.ClientBase<IFileIOService>.BeginOperationDelegate(this.OnBeginBrowseResponseDirect);
            }
            if ((this.onEndBrowseResponseDirectDelegate == null)) {
                this.onEndBrowseResponseDirectDelegate = new System.ServiceModel.ClientBase<IFileIOService>.EndOperationDelegate(this.OnEndBrowseResponseDirect);
            }
            if ((this.onBrowseResponseDirectCompletedDelegate == null)) {
                this.onBrowseResponseDirectCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnBrowseResponseDirectCompleted);
            }
            base.InvokeAsync(this.onBeginBrowseResponseDirectDelegate, new object[] {
                        BrowseRequest}, this.onEndBrowseResponseDirectDelegate, this.onBrowseResponseDirectCompletedDelegate, userState);
        }
    }
}

#pragma warning restore 1591
