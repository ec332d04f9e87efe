/*
 * Receives the duplex callbacks of a file-IO service proxy and routes each one into the local
 * program through cSPI.RunAsTask. Notification callbacks either stamp the incoming request with
 * this instance's Connector and hand it to the parent connector set, or raise one of the internal
 * events for subscribers. Request-style callbacks in the "Main Service Connector Methods" region
 * forward their arguments to MELRADEXServiceBusLib.SPIIOBus and return its result. Several paths
 * temporarily set cSPI.LogTaskId to a job display id. The constructor must supply ParentServiceSet
 * and Connector, because the processing paths read both.
 */
using System;
using System.ServiceModel;
using LandaRia;
using static SPIBaseSource;
namespace TallaRen
{
    /// <summary>
    /// ConcurrencyMode.Multiple with no synchronization context lets callbacks run at the same time
    /// on WCF threads. Each public entry point also hands its work to cMELRADEX.RunAsTask. Shared
    /// state such as cMELRADEX.LogTaskId can therefore be changed by calls that overlap.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class FileIOCallback : MELRADEXFileIOProxy.IFileIOServiceCallback
    {
        /// <summary>
        /// Raised by ProcessFileIOResponse after the response has been enqueued on
        /// ParentServiceSet, so subscribers get a request whose ServiceItem already points at
        /// Connector.
        /// </summary>
        internal delegate void FileIOResponseReceivedEventHandler(JalmeDor.FileTaskRequest Request);
        internal event FileIOResponseReceivedEventHandler FileIOResponseReceived = null;

        /// <summary>
        /// Raising this event is all that ProcessBrowseResponse does, so a browse response that
        /// arrives with no subscriber has no further effect.
        /// </summary>
        internal delegate void BrowseResponseReceivedEventHandler(JalmeDor.BrowseRequest BrowseRequest);
        internal event BrowseResponseReceivedEventHandler BrowseResponseReceived = null;

        /// <summary>
        /// Raised inside a RunAsTask by CallbackConnectionStatus, and only if a handler is attached
        /// when the callback arrives.
        /// </summary>
        internal delegate void ConnectionStatusChangeEventHandler(JalmeDor.ConnectionStatus ConnectionStatus);
        internal event ConnectionStatusChangeEventHandler ConnectionStatusChange = null;

        /// <summary>
        /// Raised inside a RunAsTask by CallbackPingCopyBlockTask with the task id as received, and
        /// only if a handler is attached when the callback arrives.
        /// </summary>
        internal delegate void PingCopyBlockTaskEventHandler(Guid TaskId);
        internal event PingCopyBlockTaskEventHandler PingCopyBlockTask = null;

        /// <summary>
        /// Receives file-IO responses through EnqueueFileIOResponse and incoming requests through
        /// its QueueFileTaskRequest delegate. ProcessFileIOResponse dereferences it directly, so it
        /// must be non-null before responses arrive.
        /// </summary>
        internal readonly BraleLix.MELRADEXConnectorSet ParentServiceSet = null;
        /// <summary>
        /// Assigned to the ServiceItem of every incoming request so downstream consumers can tell
        /// which connector delivered it. When it is null, ProcessFileIORequestViaCallback takes the
        /// warning path instead of queuing the request.
        /// </summary>
        internal readonly BraleLix.SPIConnector Connector = null;

        public FileIOCallback(BraleLix.MELRADEXConnectorSet ConnectorSet, BraleLix.SPIConnector Connector)
        {
            ParentServiceSet = ConnectorSet;
            this.Connector = Connector;
        }

        /// <summary>
        /// The lambda returns true only because RunAsTask is given a value-returning function. The
        /// value is discarded here.
        /// </summary>
        public void FileIOResponse(JalmeDor.FileTaskRequest Request)
        {
            cSPI.RunAsTask(() => { ProcessFileIOResponse(Request);  return true; });
        }
        /// <summary>
        /// Order matters: the log id is switched first, then ServiceItem is set, then the request
        /// is enqueued, and only then is the event raised. The queue and the subscribers therefore
        /// see the same fully stamped request.
        /// </summary>
        internal void ProcessFileIOResponse(JalmeDor.FileTaskRequest Request)
        {
            // The log id follows the job only for the SPICOM_LOCAL and UNKNOWN program ids. It is
            // not restored afterwards, unlike in ProcessCallbackConnectToService.
            if (cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPICOM_LOCAL || cSPI.SPIProgramId == SPIBase.SPIProgramIds.UNKNOWN)
            {
                cSPI.LogTaskId = Request.JobDisplayId;
            }
            Request.ServiceItem = Connector;
            ParentServiceSet.EnqueueFileIOResponse(Request);
            if (FileIOResponseReceived != null)
            {
                FileIOResponseReceived(Request);
            }
        }

        /// <summary>
        /// Each explicit interface member forwards to the internal method of the same name, which
        /// keeps these members out of the public surface while leaving them callable inside the
        /// assembly.
        /// </summary>
        IAsyncResult MELRADEXFileIOProxy.IFileIOServiceCallback.BeginFileIOResponse(JalmeDor.FileTaskRequest Request, AsyncCallback callback, object asyncState)
        {
            return (BeginFileIOResponse(Request, callback, asyncState));
        }
        internal IAsyncResult BeginFileIOResponse(JalmeDor.FileTaskRequest Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        void MELRADEXFileIOProxy.IFileIOServiceCallback.EndFileIOResponse(IAsyncResult result)
        {
            EndFileIOResponse(result);
        }
        internal void EndFileIOResponse(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        IAsyncResult MELRADEXFileIOProxy.IFileIOServiceCallback.BeginBrowseResponse(JalmeDor.BrowseRequest BrowseRequest, AsyncCallback callback, object asyncState)
        {
            return (BeginBrowseResponse(BrowseRequest, callback, asyncState));
        }
        internal IAsyncResult BeginBrowseResponse(JalmeDor.BrowseRequest BrowseRequest, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Defers the work to RunAsTask and discards the lambda's placeholder true. The actual
        /// handling is in ProcessBrowseResponse.
        /// </summary>
        public void BrowseResponse(JalmeDor.BrowseRequest BrowseRequest)
        {
            cSPI.RunAsTask(() => { ProcessBrowseResponse(BrowseRequest); return true; });
        }
        internal void ProcessBrowseResponse(JalmeDor.BrowseRequest BrowseRequest)
        {
            if (BrowseResponseReceived != null)
            {
                BrowseResponseReceived(BrowseRequest);
            }
        }
        void MELRADEXFileIOProxy.IFileIOServiceCallback.EndBrowseResponse(IAsyncResult result)
        {
            EndBrowseResponse(result);
        }
        internal void EndBrowseResponse(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginFileIORequestViaCallback(JalmeDor.FileTaskRequest Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public void EndFileIORequestViaCallback(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public void FileIORequestViaCallback(JalmeDor.FileTaskRequest Request)
        {
            cSPI.RunAsTask(() => { ProcessFileIORequestViaCallback(Request); return true; });
        }
        /// <summary>
        /// Never rethrows. The caller learns of a failure only through Request.ex, which is set to
        /// a WARNING SPIException when the request cannot be queued and to an ERROR SPIException
        /// wrapping e when anything throws.
        /// </summary>
        public void ProcessFileIORequestViaCallback(JalmeDor.FileTaskRequest Request)
        {
            try
            {
                if (cSPI.SPIProgramId == SPIBase.SPIProgramIds.SPICOM_LOCAL ||
                    cSPI.SPIProgramId == SPIBase.SPIProgramIds.UNKNOWN)
                {
                    cSPI.LogTaskId = Request.JobDisplayId;
                }

                // ServiceItem is set before the null test on Connector, so on the warning path it
                // is stamped with null.
                Request.ServiceItem = Connector;

                // Both a Connector and a QueueFileTaskRequest delegate are needed. For example,
                // with Connector set but the delegate unassigned, the request text is logged and
                // Request.ex carries the "Could not queue to service." warning.
                if (Connector != null && ParentServiceSet.QueueFileTaskRequest != null)
                {
                    ParentServiceSet.QueueFileTaskRequest(Request);
                }
                else
                {
                    cSPI.cSPILog.InsertMsg(Request.ToString(), true, true);
                    Request.ex = new LandaRia.SPIException(cSPI, null, 0, "Could not queue to service. ", SPIBase.EventSeverity.WARNING, SPIBase.EventCategory.CPI);
                }
            }
            catch (Exception e)
            {
                // SPI_AssertErrAttach comes from the static import of SPIBaseSource. The exception
                // is also kept on Request.ex so the failure stays attached to the request.
                SPI_AssertErrAttach(e, "", "");
                Request.ex = new LandaRia.SPIException(cSPI, e, 0, "Exception caught.", SPIBase.EventSeverity.ERROR, SPIBase.EventCategory.CPI);
            }
        }

        public IAsyncResult BeginCallbackConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The null test runs on the calling WCF thread, while the handler itself runs inside
        /// RunAsTask. With no handler attached, no task is started at all.
        /// </summary>
        public void CallbackConnectionStatus(JalmeDor.ConnectionStatus ConnectionStatus)
        {
            if (ConnectionStatusChange != null)
            {
                cSPI.RunAsTask(() => { ConnectionStatusChange(ConnectionStatus); return true; });
            }
        }

        public void EndCallbackConnectionStatus(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackPingCopyBlockTask(Guid TaskId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Follows the same pattern as CallbackConnectionStatus: the TaskId is captured by the
        /// lambda and passed unchanged to subscribers.
        /// </summary>
        public void CallbackPingCopyBlockTask(Guid TaskId)
        {
            if (PingCopyBlockTask != null)
            {
                cSPI.RunAsTask(() => { PingCopyBlockTask(TaskId); return true; });
            }
        }

        public void EndCallbackPingCopyBlockTask(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        #region NotUsed
        public IAsyncResult BeginBrowseResponseWithReply(JalmeDor.BrowseRequest BrowseRequest, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginCallbackConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginCallbackPingCopyBlockTaskWithReply(Guid TaskId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginFileIORequestViaCallbackWithReply(JalmeDor.FileTaskRequest Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginFileIOResponseWithReply(JalmeDor.FileTaskRequest Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Each reply variant runs the same handling as its one-way counterpart and returns
        /// whatever RunAsTask yields for a lambda whose value is null. The reply therefore carries
        /// no data back to the service.
        /// </summary>
        public JalmeDor.FileTaskRequestReply BrowseResponseWithReply(JalmeDor.BrowseRequest BrowseRequest)
        {
            return cSPI.RunAsTask(() => { ProcessBrowseResponse(BrowseRequest); return (JalmeDor.FileTaskRequestReply)null; });
        }
        public JalmeDor.ConnectionStatus CallbackConnectionStatusWithReply(JalmeDor.ConnectionStatus ConnectionStatus)
        {
            // Calls the public CallbackConnectionStatus, which starts its own RunAsTask. The event
            // handler is therefore reached through a nested RunAsTask.
            return cSPI.RunAsTask(() => { CallbackConnectionStatus(ConnectionStatus); return (JalmeDor.ConnectionStatus)null; });
        }
        public string CallbackPingCopyBlockTaskWithReply(Guid TaskId)
        {
            return cSPI.RunAsTask(() => { CallbackPingCopyBlockTask(TaskId); return (string)null; });
        }
        public JalmeDor.FileTaskRequestReply EndBrowseResponseWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.ConnectionStatus EndCallbackConnectionStatusWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public string EndCallbackPingCopyBlockTaskWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.FileTaskRequestReply EndFileIORequestViaCallbackWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.FileTaskRequestReply EndFileIOResponseWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.FileTaskRequestReply FileIORequestViaCallbackWithReply(JalmeDor.FileTaskRequest Request)
        {
            // Calls FileIORequestViaCallback rather than ProcessFileIORequestViaCallback, so the
            // processing sits inside a second, nested RunAsTask. Any failure is still reported
            // only through Request.ex.
            return cSPI.RunAsTask(() => { FileIORequestViaCallback(Request); return (JalmeDor.FileTaskRequestReply)null; });
        }
        public JalmeDor.FileTaskRequestReply FileIOResponseWithReply(JalmeDor.FileTaskRequest Request)
        {
            // Calls ProcessFileIOResponse directly, so enqueueing and raising the event happen in
            // the single task started here.
            return cSPI.RunAsTask(() => { ProcessFileIOResponse(Request); return (JalmeDor.FileTaskRequestReply)null; });
        }
        public void CallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginCallbackMELRADEXSerialized(JalmeDor.MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public void EndCallbackMELRADEXSerialized(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.MELRADEXSerialized CallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginCallbackMELRADEXSerializedWithReply(JalmeDor.MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        #endregion NotUsed


        #region Main Service Connector Methods
        /// <summary>
        /// The returned connect data is the value produced by ProcessCallbackConnectToService
        /// inside the task started by RunAsTask.
        /// </summary>
        public JalmeDor.FileIOConnectData CallbackConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData)
        {
            return cSPI.RunAsTask(() => { return ProcessCallbackConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData); });
        }
        /// <summary>
        /// Saves the current cSPI.LogTaskId and switches it to JobDisplayId only when that id is
        /// non-empty. For example, null becomes "" with length 0 and leaves the id unchanged, while
        /// "J1" replaces it. The finally block restores the saved id whether ConnectToService
        /// returns or throws.
        /// </summary>
        public JalmeDor.FileIOConnectData ProcessCallbackConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData)
        {
            string LogTaskId = cSPI.LogTaskId;
            if ((JobDisplayId ?? string.Empty).Length > 0) cSPI.LogTaskId = JobDisplayId;
            try
            {
                return MELRADEXServiceBusLib.SPIIOBus.ConnectToService(Type, AccessName, JobId, JobDisplayId, ClientData);
            }
            catch (Exception e)
            {
                SPI_AssertErrAttach(e, "", "");
                // A bare throw keeps the original stack trace, so the fault propagates to the WCF
                // caller after it has been reported through SPI_AssertErrAttach.
                throw;
            }
            finally
            {
                cSPI.LogTaskId = LogTaskId;
            }
        }

        public IAsyncResult BeginCallbackConnectToService(int Type, string AccessName, Guid JobId, string JobDisplayId, JalmeDor.FileIOConnectData ClientData, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.FileIOConnectData EndCallbackConnectToService(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the progress request to SPIIOBus.GetCopyProgress and returns its status array
        /// as produced.
        /// </summary>
        public JalmeDor.FileActionStatus[] CallbackGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest)
        {
            return cSPI.RunAsTask(() => { return MELRADEXServiceBusLib.SPIIOBus.GetCopyProgress(CopyProgressRequest); });
        }

        public IAsyncResult BeginCallbackGetCopyProgress(JalmeDor.CopyProgressRequest CopyProgressRequest, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.FileActionStatus[] EndCallbackGetCopyProgress(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unlike the other members of this region, it does not forward to SPIIOBus.
        /// </summary>
        public JalmeDor.FileTaskRequestReply CallbackBrowse(JalmeDor.BrowseRequest BrowseRequest)
        {
            throw new NotImplementedException();
        }
        public IAsyncResult BeginCallbackBrowse(JalmeDor.BrowseRequest BrowseRequest, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }
        public JalmeDor.FileTaskRequestReply EndCallbackBrowse(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the trace to SPIIOBus.ExecuteRequest. The result comes back as
        /// MELRADEXExceptionData rather than by throwing.
        /// </summary>
        public JalmeDor.MELRADEXExceptionData CallbackExecuteRequest(JalmeDor.RequestTrace Request)
        {
            return cSPI.RunAsTask(() => { return MELRADEXServiceBusLib.SPIIOBus.ExecuteRequest(Request); });
        }

        public IAsyncResult BeginCallbackExecuteRequest(JalmeDor.RequestTrace Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXExceptionData EndCallbackExecuteRequest(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Fetches the status from SPIIOBus and also records it on Connector through
        /// FileIOSaveServiceStatus before returning it, so Connector must be non-null here.
        /// </summary>
        public JalmeDor.IOServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine)
        {
            return cSPI.RunAsTask(() =>
                {
                    // Captures the log id before the bus call so it can be put back once the
                    // status has been saved.
                    string LogTaskId = cSPI.LogTaskId;
                    JalmeDor.IOServiceStatus RetVal = MELRADEXServiceBusLib.SPIIOBus.GetServiceStatus(JobId, ProgramType, RequestorMachine);
                    Connector.FileIOSaveServiceStatus(RetVal, 0.0);
                    cSPI.LogTaskId = LogTaskId;
                    return RetVal;
                });
        }

        public IAsyncResult BeginCallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.IOServiceStatus EndCallbackGetServiceStatus(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards the credentials to SPIIOBus.SetCredentials and returns the
        /// MELRADEXExceptionData it produces.
        /// </summary>
        public JalmeDor.MELRADEXExceptionData CallbackSetCredentials(JalmeDor.MELRADEXCredentials Credentials)
        {
            return cSPI.RunAsTask(() => { return MELRADEXServiceBusLib.SPIIOBus.SetCredentials(Credentials); });
        }

        public IAsyncResult BeginCallbackSetCredentials(JalmeDor.MELRADEXCredentials Credentials, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public JalmeDor.MELRADEXExceptionData EndCallbackSetCredentials(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        #endregion Main Service Connector Methods

    }
}
