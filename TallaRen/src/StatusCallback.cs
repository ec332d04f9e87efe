/*
 * Receives WCF status callbacks and hands each one to internal events, running the handler through
 * SPIBaseSource.cSPI.RunAsTask instead of inline on the WCF dispatch thread. Each one-way callback
 * and its WithReply twin raise the same event, and every WithReply form returns null.
 * MergeConfigCallback captures the WCF operation context before the hand-off, reads source headers
 * from it and returns errors as MELRADEXExceptionData. Serialized envelopes are deserialized and
 * fed back into the status-package path. The two Process methods share the global log task id:
 * each saves it, switches it for its work, and restores it in a finally block after a matching
 * SPIEnter/SPIExit pair.
 */
#region Imports

using System;

using LandaRia;

using JalmeDor;

using System.ServiceModel;

using TraceFlags = LandaRia.SPIBase.EnterExitTraceLevels;
using EventLogEntryType = System.Diagnostics.EventLogEntryType;
using SPIStdBaseWLib;
using MELRADEXServiceBusLib;
using BraleLix;

#endregion 

namespace TallaRen
{
    /// <summary>
    /// Reentrant concurrency lets WCF deliver a callback while an outgoing call on the same channel
    /// is still pending. With UseSynchronizationContext off, callbacks are not marshalled to a UI
    /// or other captured context. IncludeExceptionDetailInFaults puts exception details into any
    /// fault sent back to the service.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class StatusCallback : SPIStatusProxy.ISPIStatusCallback
    {
        #region Fields

        /// <summary>
        /// Set once in the constructor and read only for ServiceLogTaskId, which is the default log
        /// task id for the processing methods below.
        /// </summary>
        MELRADEXConnectorSet m_ConnectorSet;

        #endregion 

        #region Events

        /// <summary>
        /// Each event is raised only when at least one handler is attached; a callback that arrives
        /// with no subscriber is dropped without any trace.
        /// </summary>
        internal event StatusObjectChangeEventHandler StatusObjectChange;
        internal event StatusPackagesEventHandler StatusPackagesEvent;
        internal event StatusPublisherRequestEventHandler StatusPublisherRequest;
        internal event StatusCommandEventHandler StatusCommand;
        internal event StatusCommandCompletedEventHandler StatusCommandCompleted;
        internal event MergeConfigEventHandler MergeConfig;
        /// <summary>
        /// Handlers receive the incoming license data and a second, fresh LicenseUpdate object to
        /// fill in; see CallbackLicenseUpdate.
        /// </summary>
        internal event StatusLicenseUpdateEventHandler StatusLicenseUpdate;
        
        #endregion 

        #region Constructor and initializers

        /// <summary>
        /// The connector set must not be null, because both Process methods read its
        /// ServiceLogTaskId inside their try blocks. A null would be caught and logged, but the
        /// callback would then do nothing.
        /// </summary>
        public StatusCallback( MELRADEXConnectorSet ConnectorSet)
        {
            m_ConnectorSet = ConnectorSet;
        }

        #endregion 

        #region Proxy interface

        IAsyncResult SPIStatusProxy.ISPIStatusCallback.BeginCallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo, AsyncCallback callback, object asyncState)
        {
            return BeginCallbackStatusPublisherRequest(StatusNeedChangeInfo, callback, asyncState); 
        }
        internal IAsyncResult BeginCallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackStatusPublisherRequest is not implemented. ");
        }
        /// <summary>
        /// The explicit interface member forwards to an internal method of the same name, so code
        /// in this assembly can raise the callback directly without casting to the proxy interface.
        /// </summary>
        void SPIStatusProxy.ISPIStatusCallback.CallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo)
        {
            CallbackStatusPublisherRequest(StatusNeedChangeInfo); 
        }
        /// <summary>
        /// Returns as soon as the handler has been handed to RunAsTask. Exceptions thrown by the
        /// handler are not seen here.
        /// </summary>
        internal void CallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo)
        {
            if (StatusPublisherRequest != null)
            {
                // The lambda returns true only to satisfy the value-returning form of RunAsTask;
                // the value is not used. The same pattern appears in every one-way dispatch below.
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusPublisherRequest(StatusNeedChangeInfo);
                    return true; 
                }); 
            }
        }
        void SPIStatusProxy.ISPIStatusCallback.EndCallbackObjectChanged(IAsyncResult result)
        {
            EndCallbackObjectChanged(result); 
        }
        internal void EndCallbackObjectChanged(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackObjectChanged is not implemented. ");
        }
        void SPIStatusProxy.ISPIStatusCallback.EndCallbackStatusPublisherRequest(IAsyncResult result)
        {
            EndCallbackStatusPublisherRequest(result); 
        }
        internal void EndCallbackStatusPublisherRequest(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackStatusPublisherRequest is not implemented. ");
        }

        public void EndCallbackCommand(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackCommand is not implemented. ");
        }
        public void EndCallbackStatusPackages(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackStatusPackages is not implemented. ");
        }
        public IAsyncResult BeginCallbackCommand(CommandRequest CommandRequest, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackCommand is not implemented. ");
        }
        public IAsyncResult BeginCallbackCommandCompleted(CommandRequest CommandRequest, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackCommandCompleted is not implemented. ");
        }
        public IAsyncResult BeginCallbackObjectChanged(ObjectChange ObjectChange, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackObjectChanged is not implemented. ");
        }
        public IAsyncResult BeginCallbackStatusPackages(StatusPackage[] StatusPackages, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackStatusPackages is not implemented. ");
        }
        /// <summary>
        /// CallbackCommand and CallbackCommandCompleted follow the same path. They pass the request
        /// and the ComServiceId through unchanged to their own event, so a subscriber can tell
        /// which service sent it.
        /// </summary>
        public void CallbackCommand(CommandRequest CommandRequest, Guid ComServiceId)
        {
            if (StatusCommand != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusCommand(CommandRequest, ComServiceId);
                    return true; 
                }); 
            }
        }
        public void CallbackCommandCompleted(CommandRequest CommandRequest, Guid ComServiceId)
        {
            if (StatusCommandCompleted != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusCommandCompleted(CommandRequest, ComServiceId);
                    return true; 
                }); 
            }
        }
        public void CallbackObjectChanged(ObjectChange ObjectChange, Guid ComServiceId)
        {
            if (StatusObjectChange != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusObjectChange(ObjectChange, ComServiceId);
                    return true;
                });
            }
        }
        /// <summary>
        /// This is also the end point of the serialized path. ProcessCallbackMELRADEXSerialized
        /// unpacks a StatusPackages envelope and calls this method, so subscribers get both kinds
        /// of delivery through one event.
        /// </summary>
        public void CallbackStatusPackages(StatusPackage[] StatusPackages, Guid ComServiceId)
        {
            if (StatusPackagesEvent != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusPackagesEvent(StatusPackages, ComServiceId);
                    return true;
                });
            }
        }
        public void EndCallbackCommandCompleted(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackCommandCompleted is not implemented. ");
        }
        public IAsyncResult BeginCallbackLicenseUpdate(LicenseUpdate ServiceLicenses, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException("BeginCallbackLicenseUpdate is not implemented. ");
        }
        /// <summary>
        /// The returned object is the same instance passed to the handler as its second argument.
        /// With no handler attached, the caller gets a newly constructed, empty LicenseUpdate.
        /// </summary>
        public LicenseUpdate CallbackLicenseUpdate(LicenseUpdate ServiceLicenses)
        {
            LicenseUpdate TempCallbackLicenseUpdate = new LicenseUpdate();

            if (StatusLicenseUpdate != null)
            {
                SPIBaseSource.cSPI.RunAsTask(() =>
                {
                    StatusLicenseUpdate(ServiceLicenses, TempCallbackLicenseUpdate);
                    return true;
                });
            }

            return TempCallbackLicenseUpdate;
        }
        public LicenseUpdate EndCallbackLicenseUpdate(IAsyncResult result)
        {
            throw new NotImplementedException("EndCallbackLicenseUpdate is not implemented. ");
        }

        /// <summary>
        /// OperationContext.Current belongs to the WCF call on the current thread, so it is read
        /// here before the hand-off. ProcessMergeConfigCallback receives it as a parameter because
        /// code run through RunAsTask cannot count on Current still being set.
        /// </summary>
        public MELRADEXExceptionData MergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options)
        {
            OperationContext Context = OperationContext.Current;
            // Unlike the one-way callbacks, this one returns the task's result, so the reply
            // carries whatever ProcessMergeConfigCallback produced.
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                return ProcessMergeConfigCallback(ConnectionDB, JobDisplayId, Options, Context);
            });
        }

        /// <summary>
        /// Returns null on success and a MELRADEXExceptionData when the handler sets one or when
        /// anything in the try block throws. It can be called directly with a null context, in
        /// which case the header values default to empty.
        /// </summary>
        public MELRADEXExceptionData ProcessMergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options, OperationContext Context)
        {
            MELRADEXExceptionData MELRADEXExData = null; 
            string AssertJobId;
            int MELRADEXEnterCount = 0;

            // The log task id is shared state, so the caller's value is saved here and put back in
            // the finally block on every path.
            AssertJobId = SPIBaseSource.cSPI.LogTaskId;
            try
            {
                SPIBaseSource.cSPI.LogTaskId = m_ConnectorSet.ServiceLogTaskId; 
                // The null-coalesce treats a null display id like an empty one. For example, a
                // null id keeps the service task id, while "J42" makes entries log under "J42".
                if ((JobDisplayId??"").Length>0)
                {
                    SPIBaseSource.cSPI.LogTaskId = JobDisplayId; 
                }

                // The enter count starts at 0 and is assigned only when MELRADEXEnter returns. If
                // an earlier step throws, MELRADEXExit in the finally block still receives a
                // value.
                MELRADEXEnterCount = SPIBaseSource.cSPI.SPIEnter("StatusCallback.ProcessMergeConfigCallback", TraceFlags.Low);

                string SourceMachine = "";
                string SessionId = "";         
                Guid SourceId = Guid.Empty;    

                // Only SourceMachine is passed on to the handler; SourceId and SessionId are read
                // here but used nowhere else in this method.
                ExtractHeaderValues(ref SourceId, ref SessionId, ref SourceMachine, Context);

                if (MergeConfig != null)
                {
                    // The handler may set or replace MELRADEXExData through the ref parameter. If
                    // no handler is attached, the result stays null, and a null result is what the
                    // caller gets back.
                    MergeConfig(ConnectionDB, Options, SourceMachine, ref MELRADEXExData);                   
                }
            }
            catch (Exception SPIWCFEx)
            {
                // The exception is recorded with the ProgramError code and an empty extra message
                // before being wrapped for the reply.
                SPIBaseSource.SPI_AssertErrAttach(SPIWCFEx, LandaRia.MELRADEXStd.ProgramError, ""); 
                // Any exception is turned into MELRADEXExceptionData and returned as data instead
                // of being rethrown, so the calling service gets the error in the reply rather
                // than as a fault.
                MELRADEXExData = new MELRADEXExceptionData(SPIWCFEx);   
            }
            finally
            {
                // SPIExit runs before the task id is restored, so the exit trace is logged under
                // the same id as the matching SPIEnter.
                SPIBaseSource.cSPI.SPIExit(MELRADEXEnterCount);
                SPIBaseSource.cSPI.LogTaskId = AssertJobId;
            }

            return MELRADEXExData;
        }
        public IAsyncResult BeginMergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options, AsyncCallback callback, object asyncState)
        {           
            throw new NotImplementedException(); 
        }
        public MELRADEXExceptionData EndMergeConfigCallback(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
    
        /// <summary>
        /// Fills all three outputs on every path, so callers can initialise them to anything.
        /// </summary>
        void ExtractHeaderValues(	ref Guid SourceId, 
        ref string SessionId,
        ref string SourceMachine, 
        OperationContext Context
        )
        {
            // A null context can come from a direct call or from a thread without WCF context; all
            // three values then take their empty defaults.
            if (Context == null)
            {
                SessionId =  ""; 
                SourceMachine = "";
                SourceId = Guid.Empty; 
                return; 
            }

            // SessionId is copied from the context as it stands, without a default.
            SessionId = Context.SessionId; 
            // A missing SourceMachine header becomes "" before being upper-cased with the
            // invariant culture, so "node7" arrives at the handler as "NODE7", whatever the
            // thread's culture.
            SourceMachine = (MELRADEXMsgHeader<string>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine") ?? "").ToUpperInvariant();
            // The SourceId header is read without a fallback here; its value on a missing header
            // depends on ValueFromHeaders.
            SourceId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceId");
            
            if (String.IsNullOrEmpty(SourceMachine))
            {
                SourceMachine = "";
            }
        }

        /// <summary>
        /// The ref parameter is how a MergeConfig handler reports an error back into the reply;
        /// leaving it null means success.
        /// </summary>
        internal delegate void MergeConfigEventHandler(string ConnectionDB, int Options, string SourceMachine, ref MELRADEXExceptionData MELRADEXExData );
        internal delegate void StatusCommandCompletedEventHandler(CommandRequest CommandRequest, Guid ComServiceId);
        internal delegate void StatusCommandEventHandler(CommandRequest CommandRequest, Guid ComServiceId);
        /// <summary>
        /// The second LicenseUpdate is the object the handler fills; CallbackLicenseUpdate returns
        /// that same object to the service.
        /// </summary>
        internal delegate void StatusLicenseUpdateEventHandler(LicenseUpdate ServiceLicenses, LicenseUpdate SchedLicenses);
        internal delegate void StatusObjectChangeEventHandler(ObjectChange ObjectChange, Guid ComServiceId);
        internal delegate void StatusPackagesEventHandler(StatusPackage[] StatusPackages, Guid ComServiceId);
        internal delegate void StatusPublisherRequestEventHandler(PublisherRequest StatusNeedChangeInfo);


        #region IStatusCallback Members


        public IAsyncResult BeginCallbackCommandCompletedWithReply(CommandRequest CommandRequest, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackCommandWithReply(CommandRequest CommandRequest, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackObjectChangedWithReply(ObjectChange ObjectChange, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackStatusPackagesWithReply(StatusPackage[] StatusPackages, Guid ComServiceId, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public IAsyncResult BeginCallbackStatusPublisherRequestWithReply(PublisherRequest StatusNeedChangeInfo, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each WithReply method here delegates to its one-way counterpart and returns null once
        /// the handler has been queued. The reply therefore confirms only that the callback was
        /// received, not that the handler ran or what it produced.
        /// </summary>
        public string CallbackCommandCompletedWithReply(CommandRequest CommandRequest, Guid ComServiceId)
        {
            CallbackCommandCompleted(CommandRequest, ComServiceId);

            return null;
        }

        public string CallbackCommandWithReply(CommandRequest CommandRequest, Guid ComServiceId)
        {
            CallbackCommand(CommandRequest, ComServiceId);

            return null; 
        }

        public string CallbackObjectChangedWithReply(ObjectChange ObjectChange, Guid ComServiceId)
        {
            CallbackObjectChanged(ObjectChange, ComServiceId);

            return null;
        }

        public string CallbackStatusPackagesWithReply(StatusPackage[] StatusPackages, Guid ComServiceId)
        {
            CallbackStatusPackages(StatusPackages, ComServiceId);

            return null;
        }

        public string CallbackStatusPublisherRequestWithReply(PublisherRequest StatusNeedChangeInfo)
        {
            CallbackStatusPublisherRequest(StatusNeedChangeInfo);

            return null;
        }
        public string EndCallbackCommandCompletedWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public string EndCallbackCommandWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public string EndCallbackObjectChangedWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public string EndCallbackStatusPackagesWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        public string EndCallbackStatusPublisherRequestWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Queues the processing and returns at once. Failures are logged inside
        /// ProcessCallbackMELRADEXSerialized and never reach the caller.
        /// </summary>
        public void CallbackMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
               ProcessCallbackMELRADEXSerialized(MELRADEXSerialized);
               return true;
            });
        }

        /// <summary>
        /// Decodes a serialized envelope and routes it to the matching typed callback. It works
        /// under the service log task id, and every exception is logged and swallowed.
        /// </summary>
        public void ProcessCallbackMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
          
            int MELRADEXEnterCount = 0;
            string AssertJobId;

            AssertJobId = SPIBaseSource.cSPI.LogTaskId;
            try
            {
                // ProcessCallbackMELRADEXSerialized logs under the service task id, because a
                // serialized envelope carries no job display id. The previous id is restored in
                // the finally block.
                SPIBaseSource.cSPI.LogTaskId = m_ConnectorSet.ServiceLogTaskId; 
            
               // The enter count stays 0 if setting the task id throws, so SPIExit in the finally
               // block still gets a defined value.
               MELRADEXEnterCount = SPIBaseSource.cSPI.SPIEnter("StatusCallback.ProcessCallbackMELRADEXSerialized", TraceFlags.Low);

               // The whole envelope is written to the log as text only when logging is active,
               // which avoids the ToString cost otherwise.
               if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
               {
                   SPIBaseSource.cSPI.cSPILog.InsertMsg(MELRADEXSerialized.ToString(), true, true);
               }

               // Only the StatusPackages object type with the CallbackStatusPackages method is
               // routed. Any other combination throws inside the try block, so it is logged
               // through the catch block and no event is raised.
               if (MELRADEXSerialized.ObjectType == MELRADEXSerialized.ObjectTypes.StatusPackages)
               {
                   StatusPackages StatusPackages = null;

                   // SerializedData is read as a JalmeDor.StatusPackages. Data that does not
                   // deserialize, or a null result, raises an exception that ends in the catch
                   // block.
                   StatusPackages = SerializeHelper.Deserialize<JalmeDor.StatusPackages>(MELRADEXSerialized.SerializedData);

                   if (MELRADEXSerialized.Method == MELRADEXSerialized.Methods.CallbackStatusPackages)
                   {
                       // CallbackStatusPackages queues its own task, so the event handler runs one
                       // more hand-off away from this method.
                       CallbackStatusPackages(StatusPackages.Packages, StatusPackages.ComServiceId);
                   }
                   else
                   {
                       throw new NotImplementedException(); 
                   }
               }
               else
               {
                   throw new NotImplementedException();
               }
            }
            catch (Exception SPIWCFEx)
            {
                // The error is logged with the ProgramError code and not rethrown; the envelope's
                // sender gets no sign that processing failed.
                SPIBaseSource.SPI_AssertErrAttach(SPIWCFEx, LandaRia.MELRADEXStd.ProgramError, "");
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(MELRADEXEnterCount);
                SPIBaseSource.cSPI.LogTaskId = AssertJobId;
            }
        }

        public IAsyncResult BeginCallbackMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public void EndCallbackMELRADEXSerialized(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null straight after queuing, so no serialized reply is ever sent back.
        /// </summary>
        public MELRADEXSerialized CallbackMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            CallbackMELRADEXSerialized(MELRADEXSerialized);

            return null; 
        }

        public IAsyncResult BeginCallbackMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public MELRADEXSerialized EndCallbackMELRADEXSerializedWithReply(IAsyncResult result)
        {
            throw new NotImplementedException();
        }
        #endregion

        public MELRADEXExceptionData CallbackTraceRequest(RequestTrace Request)
        {
            throw new NotImplementedException(); 
        }

        public IAsyncResult BeginCallbackTraceRequest(RequestTrace Request, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public MELRADEXExceptionData EndCallbackTraceRequest(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        #region IStatusCallback Members


        /// <summary>
        /// Runs MELRADEXStatusBus.GetServiceStatus with the caller's arguments unchanged and
        /// returns the task's result as the reply.
        /// </summary>
        public StatusServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
        {
            return SPIBaseSource.cSPI.RunAsTask(() =>
            {
                return MELRADEXStatusBus.GetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString,ClientFlags);
            }); 
        }

        public IAsyncResult BeginCallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public StatusServiceStatus EndCallbackGetServiceStatus(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IStatusCallback Members


        /// <summary>
        /// RestartService is queued with the caller's AuthKey passed through unchanged. The
        /// callback returns without waiting for it, and this code neither checks nor logs the key.
        /// </summary>
        public void CallbackRestartService(string AuthKey)
        {
            SPIBaseSource.cSPI.RunAsTask(() =>
            {
                MELRADEXStatusBus.RestartService(AuthKey);
                return true;
            });
        }

        public IAsyncResult BeginCallbackRestartService(string AuthKey, AsyncCallback callback, object asyncState)
        {
            throw new NotImplementedException();
        }

        public void EndCallbackRestartService(IAsyncResult result)
        {
            throw new NotImplementedException();
        }

        #endregion

        #endregion
    }
}
