namespace TallaRen.SPIFileJrnlProxy {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class SPIFileJrnlClient : System.ServiceModel.DuplexClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>, TallaRen.SPIFileJrnlProxy.ISPIFileJrnl {
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginQueueRequestDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndQueueRequestDelegate;
        
        private System.Threading.SendOrPostCallback onQueueRequestCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginExchangeLockListsDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndExchangeLockListsDelegate;
        
        private System.Threading.SendOrPostCallback onExchangeLockListsCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginExchangeLockListsWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndExchangeLockListsWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onExchangeLockListsWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginExecuteRequestDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndExecuteRequestDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteRequestCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginGetServiceStatusDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndGetServiceStatusDelegate;
        
        private System.Threading.SendOrPostCallback onGetServiceStatusCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginMonitorEventsDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndMonitorEventsDelegate;
        
        private System.Threading.SendOrPostCallback onMonitorEventsCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginQueryJournalDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndQueryJournalDelegate;
        
        private System.Threading.SendOrPostCallback onQueryJournalCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginQueryJournalWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndQueryJournalWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onQueryJournalWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginResponseDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndResponseDelegate;
        
        private System.Threading.SendOrPostCallback onResponseCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginResponseWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndResponseWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onResponseWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginLockListDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndLockListDelegate;
        
        private System.Threading.SendOrPostCallback onLockListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginLockListWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndLockListWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onLockListWithReplyCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginSendMELRADEXSerializedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndSendMELRADEXSerializedDelegate;
        
        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedCompletedDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate onBeginSendMELRADEXSerializedWithReplyDelegate;
        
        private System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate onEndSendMELRADEXSerializedWithReplyDelegate;
        
        private System.Threading.SendOrPostCallback onSendMELRADEXSerializedWithReplyCompletedDelegate;
        
        public SPIFileJrnlClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public SPIFileJrnlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public SPIFileJrnlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public SPIFileJrnlClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public SPIFileJrnlClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public event System.EventHandler<QueueRequestCompletedEventArgs> QueueRequestCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> ExchangeLockListsCompleted;
        
        public event System.EventHandler<ExchangeLockListsWithReplyCompletedEventArgs> ExchangeLockListsWithReplyCompleted;
        
        public event System.EventHandler<ExecuteRequestCompletedEventArgs> ExecuteRequestCompleted;
        
        public event System.EventHandler<GetServiceStatusCompletedEventArgs> GetServiceStatusCompleted;
        
        public event System.EventHandler<MonitorEventsCompletedEventArgs> MonitorEventsCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> QueryJournalCompleted;
        
        public event System.EventHandler<QueryJournalWithReplyCompletedEventArgs> QueryJournalWithReplyCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> ResponseCompleted;
        
        public event System.EventHandler<ResponseWithReplyCompletedEventArgs> ResponseWithReplyCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> LockListCompleted;
        
        public event System.EventHandler<LockListWithReplyCompletedEventArgs> LockListWithReplyCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SendMELRADEXSerializedCompleted;
        
        public event System.EventHandler<SendMELRADEXSerializedWithReplyCompletedEventArgs> SendMELRADEXSerializedWithReplyCompleted;
        
        public JalmeDor.MELRADEXExceptionData QueueRequest(JalmeDor.RequestMonitor Request) {
            return base.Channel.QueueRequest(Request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginQueueRequest(JalmeDor.RequestMonitor Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginQueueRequest(Request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndQueueRequest(System.IAsyncResult result) {
            return base.Channel.EndQueueRequest(result);
        }
        
        private System.IAsyncResult OnBeginQueueRequest(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.RequestMonitor Request = ((JalmeDor.RequestMonitor)(inValues[0]));
            return this.BeginQueueRequest(Request, callback, asyncState);
        }
        
        private object[] OnEndQueueRequest(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = this.EndQueueRequest(result);
            return new object[] {
                    retVal};
        }
        
        private void OnQueueRequestCompleted(object state) {
            if ((this.QueueRequestCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.QueueRequestCompleted(this, new QueueRequestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void QueueRequestAsync(JalmeDor.RequestMonitor Request) {
            this.QueueRequestAsync(Request, null);
        }
        
        public void QueueRequestAsync(JalmeDor.RequestMonitor Request, object userState) {
            if ((this.onBeginQueueRequestDelegate == null)) {
                this.onBeginQueueRequestDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginQueueRequest);
            }
            if ((this.onEndQueueRequestDelegate == null)) {
                this.onEndQueueRequestDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndQueueRequest);
            }
            if ((this.onQueueRequestCompletedDelegate == null)) {
                this.onQueueRequestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnQueueRequestCompleted);
            }
            base.InvokeAsync(this.onBeginQueueRequestDelegate, new object[] {
                        Request}, this.onEndQueueRequestDelegate, this.onQueueRequestCompletedDelegate, userState);
        }
        
        public void ExchangeLockLists(JalmeDor.LockList LockList) {
            base.Channel.ExchangeLockLists(LockList);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExchangeLockLists(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExchangeLockLists(LockList, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndExchangeLockLists(System.IAsyncResult result) {
            base.Channel.EndExchangeLockLists(result);
        }
        
        private System.IAsyncResult OnBeginExchangeLockLists(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.LockList LockList = ((JalmeDor.LockList)(inValues[0]));
            return this.BeginExchangeLockLists(LockList, callback, asyncState);
        }
        
        private object[] OnEndExchangeLockLists(System.IAsyncResult result) {
            this.EndExchangeLockLists(result);
            return null;
        }
        
        private void OnExchangeLockListsCompleted(object state) {
            if ((this.ExchangeLockListsCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.ExchangeLockListsCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExchangeLockListsAsync(JalmeDor.LockList LockList) {
            this.ExchangeLockListsAsync(LockList, null);
        }
        
        public void ExchangeLockListsAsync(JalmeDor.LockList LockList, object userState) {
            if ((this.onBeginExchangeLockListsDelegate == null)) {
                this.onBeginExchangeLockListsDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginExchangeLockLists);
            }
            if ((this.onEndExchangeLockListsDelegate == null)) {
                this.onEndExchangeLockListsDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndExchangeLockLists);
            }
            if ((this.onExchangeLockListsCompletedDelegate == null)) {
                this.onExchangeLockListsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExchangeLockListsCompleted);
            }
            base.InvokeAsync(this.onBeginExchangeLockListsDelegate, new object[] {
                        LockList}, this.onEndExchangeLockListsDelegate, this.onExchangeLockListsCompletedDelegate, userState);
        }
        
        public string ExchangeLockListsWithReply(JalmeDor.LockList LockList) {
            return base.Channel.ExchangeLockListsWithReply(LockList);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExchangeLockListsWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExchangeLockListsWithReply(LockList, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndExchangeLockListsWithReply(System.IAsyncResult result) {
            return base.Channel.EndExchangeLockListsWithReply(result);
        }
        
        private System.IAsyncResult OnBeginExchangeLockListsWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.LockList LockList = ((JalmeDor.LockList)(inValues[0]));
            return this.BeginExchangeLockListsWithReply(LockList, callback, asyncState);
        }
        
        private object[] OnEndExchangeLockListsWithReply(System.IAsyncResult result) {
            string retVal = this.EndExchangeLockListsWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExchangeLockListsWithReplyCompleted(object state) {
            if ((this.ExchangeLockListsWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.ExchangeLockListsWithReplyCompleted(this, new ExchangeLockListsWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExchangeLockListsWithReplyAsync(JalmeDor.LockList LockList) {
            this.ExchangeLockListsWithReplyAsync(LockList, null);
        }
        
        public void ExchangeLockListsWithReplyAsync(JalmeDor.LockList LockList, object userState) {
            if ((this.onBeginExchangeLockListsWithReplyDelegate == null)) {
                this.onBeginExchangeLockListsWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginExchangeLockListsWithReply);
            }
            if ((this.onEndExchangeLockListsWithReplyDelegate == null)) {
                this.onEndExchangeLockListsWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndExchangeLockListsWithReply);
            }
            if ((this.onExchangeLockListsWithReplyCompletedDelegate == null)) {
                this.onExchangeLockListsWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExchangeLockListsWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginExchangeLockListsWithReplyDelegate, new object[] {
                        LockList}, this.onEndExchangeLockListsWithReplyDelegate, this.onExchangeLockListsWithReplyCompletedDelegate, userState);
        }

        public JalmeDor.MELRADEXExceptionData ExecuteRequest(JalmeDor.RequestTrace Request) {
            return base.Channel.ExecuteRequest(Request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteRequest(JalmeDor.RequestTrace Request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteRequest(Request, callback, asyncState);
        }
        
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
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteRequestCompleted(this, new ExecuteRequestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteRequestAsync(JalmeDor.RequestTrace Request) {
            this.ExecuteRequestAsync(Request, null);
        }
        
        public void ExecuteRequestAsync(JalmeDor.RequestTrace Request, object userState) {
            if ((this.onBeginExecuteRequestDelegate == null)) {
                this.onBeginExecuteRequestDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginExecuteRequest);
            }
            if ((this.onEndExecuteRequestDelegate == null)) {
                this.onEndExecuteRequestDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndExecuteRequest);
            }
            if ((this.onExecuteRequestCompletedDelegate == null)) {
                this.onExecuteRequestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteRequestCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteRequestDelegate, new object[] {
                        Request}, this.onEndExecuteRequestDelegate, this.onExecuteRequestCompletedDelegate, userState);
        }
        
        public JalmeDor.JrnlServiceStatus GetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags) {
            return base.Channel.GetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetServiceStatus(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.JrnlServiceStatus EndGetServiceStatus(System.IAsyncResult result) {
            return base.Channel.EndGetServiceStatus(result);
        }
        
        private System.IAsyncResult OnBeginGetServiceStatus(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Guid JobId = ((System.Guid)(inValues[0]));
            int ProgramType = ((int)(inValues[1]));
            string RequestorMachine = ((string)(inValues[2]));
            string ClientVersionString = ((string)(inValues[3]));
            int ClientFlags = ((int)(inValues[4]));
            return this.BeginGetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, callback, asyncState);
        }
        
        private object[] OnEndGetServiceStatus(System.IAsyncResult result) {
            JalmeDor.JrnlServiceStatus retVal = this.EndGetServiceStatus(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetServiceStatusCompleted(object state) {
            if ((this.GetServiceStatusCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.GetServiceStatusCompleted(this, new GetServiceStatusCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags) {
            this.GetServiceStatusAsync(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags, null);
        }
        
        public void GetServiceStatusAsync(System.Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, object userState) {
            if ((this.onBeginGetServiceStatusDelegate == null)) {
                this.onBeginGetServiceStatusDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginGetServiceStatus);
            }
            if ((this.onEndGetServiceStatusDelegate == null)) {
                this.onEndGetServiceStatusDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndGetServiceStatus);
            }
            if ((this.onGetServiceStatusCompletedDelegate == null)) {
                this.onGetServiceStatusCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetServiceStatusCompleted);
            }
            base.InvokeAsync(this.onBeginGetServiceStatusDelegate, new object[] {
                        JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags}, this.onEndGetServiceStatusDelegate, this.onGetServiceStatusCompletedDelegate, userState);
        }
        
        public bool MonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon) {
            return base.Channel.MonitorEvents(ResponseMon);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginMonitorEvents(JalmeDor.ResponseMonitorEvents ResponseMon, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginMonitorEvents(ResponseMon, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndMonitorEvents(System.IAsyncResult result) {
            return base.Channel.EndMonitorEvents(result);
        }
        
        private System.IAsyncResult OnBeginMonitorEvents(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ResponseMonitorEvents ResponseMon = ((JalmeDor.ResponseMonitorEvents)(inValues[0]));
            return this.BeginMonitorEvents(ResponseMon, callback, asyncState);
        }
        
        private object[] OnEndMonitorEvents(System.IAsyncResult result) {
            bool retVal = this.EndMonitorEvents(result);
            return new object[] {
                    retVal};
        }
        
        private void OnMonitorEventsCompleted(object state) {
            if ((this.MonitorEventsCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.MonitorEventsCompleted(this, new MonitorEventsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void MonitorEventsAsync(JalmeDor.ResponseMonitorEvents ResponseMon) {
            this.MonitorEventsAsync(ResponseMon, null);
        }
        
        public void MonitorEventsAsync(JalmeDor.ResponseMonitorEvents ResponseMon, object userState) {
            if ((this.onBeginMonitorEventsDelegate == null)) {
                this.onBeginMonitorEventsDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginMonitorEvents);
            }
            if ((this.onEndMonitorEventsDelegate == null)) {
                this.onEndMonitorEventsDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndMonitorEvents);
            }
            if ((this.onMonitorEventsCompletedDelegate == null)) {
                this.onMonitorEventsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnMonitorEventsCompleted);
            }
            base.InvokeAsync(this.onBeginMonitorEventsDelegate, new object[] {
                        ResponseMon}, this.onEndMonitorEventsDelegate, this.onMonitorEventsCompletedDelegate, userState);
        }
        
        public void QueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery) {
            base.Channel.QueryJournal(ResponseQuery);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginQueryJournal(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginQueryJournal(ResponseQuery, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndQueryJournal(System.IAsyncResult result) {
            base.Channel.EndQueryJournal(result);
        }
        
        private System.IAsyncResult OnBeginQueryJournal(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ResponseQueryJournal ResponseQuery = ((JalmeDor.ResponseQueryJournal)(inValues[0]));
            return this.BeginQueryJournal(ResponseQuery, callback, asyncState);
        }
        
        private object[] OnEndQueryJournal(System.IAsyncResult result) {
            this.EndQueryJournal(result);
            return null;
        }
        
        private void OnQueryJournalCompleted(object state) {
            if ((this.QueryJournalCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.QueryJournalCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void QueryJournalAsync(JalmeDor.ResponseQueryJournal ResponseQuery) {
            this.QueryJournalAsync(ResponseQuery, null);
        }
        
        public void QueryJournalAsync(JalmeDor.ResponseQueryJournal ResponseQuery, object userState) {
            if ((this.onBeginQueryJournalDelegate == null)) {
                this.onBeginQueryJournalDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginQueryJournal);
            }
            if ((this.onEndQueryJournalDelegate == null)) {
                this.onEndQueryJournalDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndQueryJournal);
            }
            if ((this.onQueryJournalCompletedDelegate == null)) {
                this.onQueryJournalCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnQueryJournalCompleted);
            }
            base.InvokeAsync(this.onBeginQueryJournalDelegate, new object[] {
                        ResponseQuery}, this.onEndQueryJournalDelegate, this.onQueryJournalCompletedDelegate, userState);
        }
        
        public string QueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery) {
            return base.Channel.QueryJournalWithReply(ResponseQuery);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginQueryJournalWithReply(JalmeDor.ResponseQueryJournal ResponseQuery, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginQueryJournalWithReply(ResponseQuery, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndQueryJournalWithReply(System.IAsyncResult result) {
            return base.Channel.EndQueryJournalWithReply(result);
        }
        
        private System.IAsyncResult OnBeginQueryJournalWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ResponseQueryJournal ResponseQuery = ((JalmeDor.ResponseQueryJournal)(inValues[0]));
            return this.BeginQueryJournalWithReply(ResponseQuery, callback, asyncState);
        }
        
        private object[] OnEndQueryJournalWithReply(System.IAsyncResult result) {
            string retVal = this.EndQueryJournalWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnQueryJournalWithReplyCompleted(object state) {
            if ((this.QueryJournalWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.QueryJournalWithReplyCompleted(this, new QueryJournalWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void QueryJournalWithReplyAsync(JalmeDor.ResponseQueryJournal ResponseQuery) {
            this.QueryJournalWithReplyAsync(ResponseQuery, null);
        }
        
        public void QueryJournalWithReplyAsync(JalmeDor.ResponseQueryJournal ResponseQuery, object userState) {
            if ((this.onBeginQueryJournalWithReplyDelegate == null)) {
                this.onBeginQueryJournalWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginQueryJournalWithReply);
            }
            if ((this.onEndQueryJournalWithReplyDelegate == null)) {
                this.onEndQueryJournalWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndQueryJournalWithReply);
            }
            if ((this.onQueryJournalWithReplyCompletedDelegate == null)) {
                this.onQueryJournalWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnQueryJournalWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginQueryJournalWithReplyDelegate, new object[] {
                        ResponseQuery}, this.onEndQueryJournalWithReplyDelegate, this.onQueryJournalWithReplyCompletedDelegate, userState);
        }
        
        public void Response(JalmeDor.ResponseToRequest ResponseReq) {
            base.Channel.Response(ResponseReq);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginResponse(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginResponse(ResponseReq, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndResponse(System.IAsyncResult result) {
            base.Channel.EndResponse(result);
        }
        
        private System.IAsyncResult OnBeginResponse(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ResponseToRequest ResponseReq = ((JalmeDor.ResponseToRequest)(inValues[0]));
            return this.BeginResponse(ResponseReq, callback, asyncState);
        }
        
        private object[] OnEndResponse(System.IAsyncResult result) {
            this.EndResponse(result);
            return null;
        }
        
        private void OnResponseCompleted(object state) {
            if ((this.ResponseCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.ResponseCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ResponseAsync(JalmeDor.ResponseToRequest ResponseReq) {
            this.ResponseAsync(ResponseReq, null);
        }
        
        public void ResponseAsync(JalmeDor.ResponseToRequest ResponseReq, object userState) {
            if ((this.onBeginResponseDelegate == null)) {
                this.onBeginResponseDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginResponse);
            }
            if ((this.onEndResponseDelegate == null)) {
                this.onEndResponseDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndResponse);
            }
            if ((this.onResponseCompletedDelegate == null)) {
                this.onResponseCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnResponseCompleted);
            }
            base.InvokeAsync(this.onBeginResponseDelegate, new object[] {
                        ResponseReq}, this.onEndResponseDelegate, this.onResponseCompletedDelegate, userState);
        }
        
        public string ResponseWithReply(JalmeDor.ResponseToRequest ResponseReq) {
            return base.Channel.ResponseWithReply(ResponseReq);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginResponseWithReply(JalmeDor.ResponseToRequest ResponseReq, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginResponseWithReply(ResponseReq, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndResponseWithReply(System.IAsyncResult result) {
            return base.Channel.EndResponseWithReply(result);
        }
        
        private System.IAsyncResult OnBeginResponseWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.ResponseToRequest ResponseReq = ((JalmeDor.ResponseToRequest)(inValues[0]));
            return this.BeginResponseWithReply(ResponseReq, callback, asyncState);
        }
        
        private object[] OnEndResponseWithReply(System.IAsyncResult result) {
            string retVal = this.EndResponseWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnResponseWithReplyCompleted(object state) {
            if ((this.ResponseWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.ResponseWithReplyCompleted(this, new ResponseWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ResponseWithReplyAsync(JalmeDor.ResponseToRequest ResponseReq) {
            this.ResponseWithReplyAsync(ResponseReq, null);
        }
        
        public void ResponseWithReplyAsync(JalmeDor.ResponseToRequest ResponseReq, object userState) {
            if ((this.onBeginResponseWithReplyDelegate == null)) {
                this.onBeginResponseWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginResponseWithReply);
            }
            if ((this.onEndResponseWithReplyDelegate == null)) {
                this.onEndResponseWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndResponseWithReply);
            }
            if ((this.onResponseWithReplyCompletedDelegate == null)) {
                this.onResponseWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnResponseWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginResponseWithReplyDelegate, new object[] {
                        ResponseReq}, this.onEndResponseWithReplyDelegate, this.onResponseWithReplyCompletedDelegate, userState);
        }
        
        public void LockList(JalmeDor.LockList LockList1) {
            base.Channel.LockList(LockList1);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginLockList(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginLockList(LockList, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndLockList(System.IAsyncResult result) {
            base.Channel.EndLockList(result);
        }
        
        private System.IAsyncResult OnBeginLockList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.LockList LockList = ((JalmeDor.LockList)(inValues[0]));
            return this.BeginLockList(LockList, callback, asyncState);
        }
        
        private object[] OnEndLockList(System.IAsyncResult result) {
            this.EndLockList(result);
            return null;
        }
        
        private void OnLockListCompleted(object state) {
            if ((this.LockListCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.LockListCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void LockListAsync(JalmeDor.LockList LockList) {
            this.LockListAsync(LockList, null);
        }
        
        public void LockListAsync(JalmeDor.LockList LockList, object userState) {
            if ((this.onBeginLockListDelegate == null)) {
                this.onBeginLockListDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginLockList);
            }
            if ((this.onEndLockListDelegate == null)) {
                this.onEndLockListDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndLockList);
            }
            if ((this.onLockListCompletedDelegate == null)) {
                this.onLockListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnLockListCompleted);
            }
            base.InvokeAsync(this.onBeginLockListDelegate, new object[] {
                        LockList}, this.onEndLockListDelegate, this.onLockListCompletedDelegate, userState);
        }
        
        public string LockListWithReply(JalmeDor.LockList LockList) {
            return base.Channel.LockListWithReply(LockList);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginLockListWithReply(JalmeDor.LockList LockList, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginLockListWithReply(LockList, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndLockListWithReply(System.IAsyncResult result) {
            return base.Channel.EndLockListWithReply(result);
        }
        
        private System.IAsyncResult OnBeginLockListWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.LockList LockList = ((JalmeDor.LockList)(inValues[0]));
            return this.BeginLockListWithReply(LockList, callback, asyncState);
        }
        
        private object[] OnEndLockListWithReply(System.IAsyncResult result) {
            string retVal = this.EndLockListWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnLockListWithReplyCompleted(object state) {
            if ((this.LockListWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.LockListWithReplyCompleted(this, new LockListWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void LockListWithReplyAsync(JalmeDor.LockList LockList) {
            this.LockListWithReplyAsync(LockList, null);
        }
        
        public void LockListWithReplyAsync(JalmeDor.LockList LockList, object userState) {
            if ((this.onBeginLockListWithReplyDelegate == null)) {
                this.onBeginLockListWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginLockListWithReply);
            }
            if ((this.onEndLockListWithReplyDelegate == null)) {
                this.onEndLockListWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndLockListWithReply);
            }
            if ((this.onLockListWithReplyCompletedDelegate == null)) {
                this.onLockListWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnLockListWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginLockListWithReplyDelegate, new object[] {
                        LockList}, this.onEndLockListWithReplyDelegate, this.onLockListWithReplyCompletedDelegate, userState);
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
            JalmeDor.MELRADEXSerialized MELRADEXSerialized = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return this.BeginSendMELRADEXSerialized(MELRADEXSerialized, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerialized(System.IAsyncResult result) {
            this.EndSendMELRADEXSerialized(result);
            return null;
        }
        
        private void OnSendMELRADEXSerializedCompleted(object state) {
            if ((this.SendMELRADEXSerializedCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedAsync(MELRADEXSerialized, null);
        }
        
        public void SendMELRADEXSerializedAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedDelegate == null)) {
                this.onBeginSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerialized);
            }
            if ((this.onEndSendMELRADEXSerializedDelegate == null)) {
                this.onEndSendMELRADEXSerializedDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndSendMELRADEXSerialized);
            }
            if ((this.onSendMELRADEXSerializedCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedDelegate, this.onSendMELRADEXSerializedCompletedDelegate, userState);
        }
        
        public JalmeDor.MELRADEXExceptionData SendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            return base.Channel.SendMELRADEXSerializedWithReply(MELRADEXSerialized);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSendMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public JalmeDor.MELRADEXExceptionData EndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            return base.Channel.EndSendMELRADEXSerializedWithReply(result);
        }
        
        private System.IAsyncResult OnBeginSendMELRADEXSerializedWithReply(object[] inValues, System.AsyncCallback callback, object asyncState) {
            JalmeDor.MELRADEXSerialized MELRADEXSerialized = ((JalmeDor.MELRADEXSerialized)(inValues[0]));
            return this.BeginSendMELRADEXSerializedWithReply(MELRADEXSerialized, callback, asyncState);
        }
        
        private object[] OnEndSendMELRADEXSerializedWithReply(System.IAsyncResult result) {
            JalmeDor.MELRADEXExceptionData retVal = this.EndSendMELRADEXSerializedWithReply(result);
            return new object[] {
                    retVal};
        }
        
        private void OnSendMELRADEXSerializedWithReplyCompleted(object state) {
            if ((this.SendMELRADEXSerializedWithReplyCompleted != null)) {
                System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.InvokeAsyncCompletedEventArgs)(state));
                this.SendMELRADEXSerializedWithReplyCompleted(this, new SendMELRADEXSerializedWithReplyCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized) {
            this.SendMELRADEXSerializedWithReplyAsync(MELRADEXSerialized, null);
        }
        
        public void SendMELRADEXSerializedWithReplyAsync(JalmeDor.MELRADEXSerialized MELRADEXSerialized, object userState) {
            if ((this.onBeginSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onBeginSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.BeginOperationDelegate(this.OnBeginSendMELRADEXSerializedWithReply);
            }
            if ((this.onEndSendMELRADEXSerializedWithReplyDelegate == null)) {
                this.onEndSendMELRADEXSerializedWithReplyDelegate = new System.ServiceModel.ClientBase<TallaRen.SPIFileJrnlProxy.ISPIFileJrnl>.EndOperationDelegate(this.OnEndSendMELRADEXSerializedWithReply);
            }
            if ((this.onSendMELRADEXSerializedWithReplyCompletedDelegate == null)) {
                this.onSendMELRADEXSerializedWithReplyCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSendMELRADEXSerializedWithReplyCompleted);
            }
            base.InvokeAsync(this.onBeginSendMELRADEXSerializedWithReplyDelegate, new object[] {
                        MELRADEXSerialized}, this.onEndSendMELRADEXSerializedWithReplyDelegate, this.onSendMELRADEXSerializedWithReplyCompletedDelegate, userState);
        }
    }
}
