/*
 * A single WCF service instance that handles calls on several threads at once. It keeps three
 * dictionaries under one lock: subscribers by source key, the latest StatusPackage of each job,
 * and the callback OperationContext of each calling client. Publish turns a PublisherInfo into a
 * package, stores it as its job's latest and fans it out to matching subscribers. Subscribe
 * registers a subscriber and replays the stored packages to it. Delivery takes a snapshot of the
 * targets under the lock, then calls each target's duplex callback or, when it has none, signals
 * the service bus, and drops a target whose delivery throws. The constructor registers the
 * instance on the status bus and opens the host; Dispose reverses both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using JalmeDor;
using LandaRia;
using MELRADEXComServiceBaseLib;
using MELRADEXServiceBusLib;
using SPIComConfigLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using ZalveDor;

namespace SPIStatusLib
{
    /// <summary>
    /// The status service. Publishers send their job statuses here and subscribers receive them,
    /// as status packages, over their duplex callback channel (or over the service bus when they
    /// share this process). Commands are passed on to the subscribers that take commands (the hub
    /// among them), the configuration database is handed out and merged, and trace requests start
    /// and stop this service's trace.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class SPIStatus : SPIServiceBase, ISPIStatus, IDisposable
    {
        /// <summary>
        /// Prefix of the method names passed to SPIEnter, so trace entries read "SPIStatus.Publish"
        /// and so on.
        /// </summary>
        private const string ModuleName = "SPIStatus";

        /// <summary>
        /// One subscriber: its request, and its callback channel (null when it is reached over the
        /// service bus).
        /// </summary>
        private class SubscriberItem
        {
            internal SubscribeRequest Request;
            /// <summary>
            /// Null when the request asked for the service bus or arrived with no operation
            /// context; Deliver then signals the bus instead of calling back.
            /// </summary>
            internal ISPIStatusCallback Callback;
        }

        /// <summary>
        /// Set by the constructor and cleared by Dispose only while it still refers to the instance
        /// being disposed.
        /// </summary>
        private static SPIStatus m_cStatusService;
        /// <summary>
        /// Supplies the configuration database for GetConfiguration and MergeConfig.
        /// </summary>
        private readonly SPIComConfig m_clsSPIComConfig;
        /// <summary>
        /// Guards the three dictionaries below because the service takes concurrent calls; it is
        /// held only to read or change them and is released before any callback or bus signal runs.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Keyed by SourceKey(RequestorMachine, ComServiceId) and compared case-insensitively, so a
        /// second Subscribe from the same machine and service id replaces the first entry.
        /// </summary>
        private readonly Dictionary<string, SubscriberItem> m_Subscribers = new Dictionary<string, SubscriberItem>(StringComparer.OrdinalIgnoreCase);
        // Latest status of each job, sent to a new subscriber at once.
        private readonly Dictionary<Guid, StatusPackage> m_LastStatus = new Dictionary<Guid, StatusPackage>();
        // Callback contexts of connected clients, by computer and source id.
        private readonly Dictionary<string, OperationContext> m_OpContexts = new Dictionary<string, OperationContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reported as ServiceStartTime by GetServiceStatus.
        /// </summary>
        private readonly DateTime m_ServiceStartTime = DateTime.UtcNow;
        /// <summary>
        /// Makes Dispose do its work once; later calls return at once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The status service's name from the configuration, used as the log task id and as the
        /// trace file name prefix.
        /// </summary>
        internal static string ServiceLogTaskId;
        internal static SPIStatus cStatusService => m_cStatusService;
        /// <summary>
        /// Read on every use, so each method logs through whatever SPIBase the constructor stored
        /// in SPIBaseSource.cSPI.
        /// </summary>
        internal SPIBase cSPI => SPIBaseSource.cSPI;

        /// <summary>
        /// Takes the caller's SPIBase, sets up the trace as requested, registers on the status bus
        /// and opens the service on the local computer's listening configurations. The caller's
        /// log task is restored on return.
        /// </summary>
        public SPIStatus(RequestTrace.RequestTypes ServiceTrace, SPIEnums.LogDetailLevels ServiceTraceFlags, SPIComConfig clsSPIComConfig, bool TraceMemory, SPIBase CallersSPICommon, SPIBaseW clsSPIW)
        {
            // Stays 0 if an exception comes before SPIEnter; the finally block passes it to
            // SPIExit in either case.
            int EnterId = 0;
            // Saved before LogTaskId is overwritten so the finally block can restore it, even when
            // construction throws.
            string CallersLogTaskId = CallersSPICommon.LogTaskId;
            try
            {
                // Must come first: cSPI and all trace calls below read SPIBaseSource.cSPI.
                SPIBaseSource.cSPI = CallersSPICommon;
                m_clsSPIComConfig = clsSPIComConfig;
                // Assigned before base.StartService, so the static accessor already returns this
                // instance once the host is open.
                m_cStatusService = this;
                ServiceLogTaskId = clsSPIComConfig.ServiceName_StatusService;
                cSPI.LogTaskId = ServiceLogTaskId;
                // Only the local computer's TracePath is used, and only as a fallback log folder.
                ComputerConfig clsComputerConfig = clsSPIComConfig.FindOrCreateComputerConfig(MachineName.LocalMachine.ComputerName);
                // A folder the caller already set is kept; null and "" both count as unset.
                if ((cSPI.cSPILog.LogFolder ?? string.Empty).Length == 0)
                    cSPI.cSPILog.LogFolder = clsComputerConfig.TracePath;
                // The detail level is applied even when no trace is started here.
                cSPI.cSPILog.DetailLevel = (int)ServiceTraceFlags;
                // Only TraceStart and TraceStartWrap start the trace now; any other request type
                // leaves it as it is.
                if (ServiceTrace == RequestTrace.RequestTypes.TraceStart || ServiceTrace == RequestTrace.RequestTypes.TraceStartWrap)
                    StartTrace(ServiceTrace);
                if (TraceMemory)
                    cSPI.cSPILog.MemoryStatsStart();

                // Entered after trace setup so the entry lands in a trace that was just started.
                EnterId = cSPI.SPIEnter(ModuleName + ".New", SPIBase.EnterExitTraceLevels.VBMethod);

                // In-process clients reach this service over the status bus.
                MELRADEXStatusBus.ptrStatusService = this;
                // Gives in-process code a way to look up the callback context a remote client left
                // here.
                MELRADEXStatusBus.ptrGetServiceOperationContext = GetServiceOperationContext;

                // The last step: the host opens only after the bus registration and trace setup
                // are done.
                base.StartService(typeof(ISPIStatus), ServiceLogTaskId, clsSPIComConfig);
            }
            catch (Exception Ex)
            {
                SPIBaseSource.SPI_AssertErrAttach(Ex);
                // Rethrown after the error is attached, so a failed construction reaches the
                // caller.
                throw;
            }
            finally
            {
                cSPI.SPIExit(EnterId);
                // Runs after SPIExit so the exit is still logged under the service's task id.
                cSPI.LogTaskId = CallersLogTaskId;
            }
        }

        #region Callers
        // Source machine and source id from the message headers; an in-process call has none.
        private static string SourceKey(string Machine, Guid SourceId)
        {
            // Example: machine "host1" with Guid.Empty gives
            // "HOST1|00000000-0000-0000-0000-000000000000"; a null machine gives a key starting
            // with "|".
            return (Machine ?? "").ToUpperInvariant() + "|" + SourceId.ToString();
        }

        /// <summary>
        /// Keeps the callback context of the calling client, so a client that cannot be connected
        /// to directly is reached over the channel it opened.
        /// </summary>
        private OperationContext SaveCaller(string Machine)
        {
            OperationContext Context = OperationContext.Current;
            // An in-process call has no WCF context, so nothing is stored and null is returned.
            if (Context == null || Context.IncomingMessageHeaders == null) return null;
            string SourceMachine = MELRADEXMsgHeader<string>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine");
            // The SourceMachine header wins; the machine named in the request is used only when
            // the header is empty.
            if ((SourceMachine ?? "").Length == 0) SourceMachine = Machine;
            Guid SourceId = MELRADEXMsgHeader<Guid>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceId");
            // The newest context for a key overwrites the older one.
            lock (m_Lock) m_OpContexts[SourceKey(SourceMachine, SourceId)] = Context;
            return Context;
        }

        /// <summary>
        /// The callback context a client on ComputerNameUpper with SourceId left here, or null.
        /// </summary>
        public OperationContext GetServiceOperationContext(string ComputerNameUpper, Guid SourceId)
        {
            OperationContext Context;
            lock (m_Lock) m_OpContexts.TryGetValue(SourceKey(ComputerNameUpper, SourceId), out Context);
            // A context whose channel is no longer open is removed, and the caller gets null
            // instead of a dead channel.
            if (Context != null && Context.Channel.State != CommunicationState.Opened)
            {
                lock (m_Lock) m_OpContexts.Remove(SourceKey(ComputerNameUpper, SourceId));
                Context = null;
            }
            return Context;
        }
        #endregion

        #region ISPIStatus
        public MELRADEXExceptionData Publish(PublisherInfo PublisherInfo)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".Publish");
            try
            {
                SaveCaller(PublisherInfo.PublisherMachine);
                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(PublisherInfo.ToString());
                // Object changes go only to subscribers with the ObjChanges flag; Guid.Empty as
                // the job makes Wants pass every subscriber's job filter.
                if (PublisherInfo.ObjectChange != null)
                    ToSubscribers(SubscribeRequest.StatusDetailFlags.ObjChanges, Guid.Empty, (S, Id) => S.CallbackObjectChanged(PublisherInfo.ObjectChange, Id),
                        Id => ServiceBus.cServiceBus?.ConnectorSet?.SignalStatusObjectChange(PublisherInfo.ObjectChange, Id));
                StatusPackage Pkg = ToPackage(PublisherInfo);
                // Replaces the job's earlier package, so at most one package per job is stored for
                // replay.
                lock (m_Lock) m_LastStatus[PublisherInfo.JobId] = Pkg;
                SendPackages(new[] { Pkg }, PublisherInfo.JobId, null);
                // Null tells the caller the call succeeded; failures come back as
                // MELRADEXExceptionData rather than as a fault.
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        public MELRADEXExceptionData Subscribe(SubscribeRequest Request)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".Subscribe");
            try
            {
                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(Request.ToString());
                OperationContext Context = SaveCaller(Request.RequestorMachine);
                // The same key that SaveCaller builds, so an Unsubscribe from the same machine and
                // service id finds the entry.
                string Key = SourceKey(Request.RequestorMachine, Request.ComServiceId);
                if ((Request.DetailsNeeded & SubscribeRequest.StatusDetailFlags.Unsubscribe) != 0)
                {
                    // Removing a key that is not present is not an error.
                    lock (m_Lock) m_Subscribers.Remove(Key);
                    return null;
                }
                var Item = new SubscriberItem
                {
                    Request = Request,
                    Callback = Request.ViaServiceBus || Context == null ? null : Context.GetCallbackChannel<ISPIStatusCallback>()
                };
                List<StatusPackage> Current;
                // Storing the subscriber and taking the snapshot under one lock means that any
                // package stored after the snapshot is published to this subscriber too.
                lock (m_Lock)
                {
                    m_Subscribers[Key] = Item;
                    Current = m_LastStatus.Values.ToList();
                }
                // The new subscriber gets the statuses already known.
                if (Current.Count > 0)
                    SendPackages(Current.ToArray(), Guid.Empty, Item);
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Passes the command on to every subscriber that takes commands; the hub is one of them.
        /// </summary>
        public MELRADEXExceptionData SendCommand(CommandRequest CommandRequest)
        {
            int EnterId = cSPI.SPIEnter(ModuleName + ".SendCommand");
            try
            {
                // No machine is passed, so the key comes only from the SourceMachine header.
                SaveCaller("");
                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(CommandRequest.ToString());
                // Only subscribers with the Commands flag get the command; a command for
                // Guid.Empty reaches them whatever their job filter.
                ToSubscribers(SubscribeRequest.StatusDetailFlags.Commands, CommandRequest.JobId, (S, Id) => S.CallbackCommand(CommandRequest, Id),
                    Id => ServiceBus.cServiceBus?.ConnectorSet?.SignalStatusCommand(CommandRequest, Id));
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
            finally
            {
                cSPI.SPIExit(EnterId);
            }
        }

        /// <summary>
        /// Has no SPIEnter or trace message; it goes to subscribers with the CommandResponses flag,
        /// and the bus path uses SignalStatusCommand like SendCommand.
        /// </summary>
        public MELRADEXExceptionData SendCommandCompletion(CommandRequest CommandResponse)
        {
            try
            {
                ToSubscribers(SubscribeRequest.StatusDetailFlags.CommandResponses, CommandResponse.JobId, (S, Id) => S.CallbackCommandCompleted(CommandResponse, Id),
                    Id => ServiceBus.cServiceBus?.ConnectorSet?.SignalStatusCommand(CommandResponse, Id));
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
        }

        public MELRADEXExceptionData TraceRequest(RequestTrace Request)
        {
            try
            {
                SaveCaller(Request.RequestorMachine);
                switch (Request.RequestType)
                {
                    case RequestTrace.RequestTypes.TraceStart:
                    case RequestTrace.RequestTypes.TraceStartWrap:
                        // An empty or null TraceFolder keeps the current log folder.
                        if ((Request.TraceFolder ?? "").Length > 0) cSPI.cSPILog.LogFolder = Request.TraceFolder;
                        StartTrace(Request.RequestType);
                        break;
                    case RequestTrace.RequestTypes.TraceStop:
                    // DisableTracing stops the log exactly as TraceStop does.
                    case RequestTrace.RequestTypes.DisableTracing:
                        cSPI.cSPILog.LogStop();
                        break;
                    case RequestTrace.RequestTypes.TraceDumpWrap:
                    case RequestTrace.RequestTypes.TraceDumpWrapAndContinue:
                        // Both dump requests only flush the lines buffered by all threads; the
                        // trace keeps running.
                        cSPI.cSPILog.FlushBufferedLinesAllThreads();
                        break;
                }
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
        }

        /// <summary>
        /// Not wrapped in try: an exception here reaches WCF as a fault.
        /// </summary>
        public StatusServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
        {
            SaveCaller(RequestorMachine);
            // TimeZoneUtcOffset is the standard offset in minutes, without daylight saving: UTC+1
            // gives 60 even in summer.
            return new StatusServiceStatus
            {
                CurrentUTCTime = DateTime.UtcNow,
                DBDateZero = SPIBase.DBDateZero,
                ServiceStartTime = m_ServiceStartTime,
                ServiceVersionString = SPIBaseSource.SPI_AssemblyFileVersion(),
                TimeZoneUtcOffset = Convert.ToInt32(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
            };
        }

        /// <summary>
        /// Merges a configuration a client sends and writes it.
        /// </summary>
        public MELRADEXExceptionData SendConfiguration(string Config)
        {
            return MergeConfig(Config, "", 0);
        }

        /// <summary>
        /// The configuration database as XML.
        /// </summary>
        public string GetConfiguration(int Options)
        {
            return m_clsSPIComConfig.CloneDBtoXML("", "", null);
        }

        /// <summary>
        /// Not done here: the service control manager restarts the service.
        /// </summary>
        public void RestartService(string AuthKey)
        {
            cSPI.cSPILog.InsertMsg(ModuleName + ".RestartService requested; ignored.", true, true);
        }

        public MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId, int Options)
        {
            try
            {
                var NewDB = new DBAgentConfig();
                // Malformed XML throws inside the try and comes back as exception data.
                using (var Reader = new StringReader(ConnectionDB))
                    NewDB.ReadXml(Reader);
                OperationContext Context = OperationContext.Current;
                // A WCF call takes the client's machine from the SourceMachine header; an
                // in-process call uses this computer's name.
                string ClientMachine = Context == null ? MachineName.LocalMachine.ComputerName
                    : MELRADEXMsgHeader<string>.ValueFromHeaders(Context.IncomingMessageHeaders, "SourceMachine");
                m_clsSPIComConfig.MergeConfiguration(NewDB, ClientMachine);
                return null;
            }
            catch (Exception Ex)
            {
                return new MELRADEXExceptionData(SPIBaseSource.SPI_AssertErrAttach(Ex));
            }
        }

        public void SendMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotSupportedException();
        }

        public MELRADEXSerialized SendMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Delivery
        private void StartTrace(RequestTrace.RequestTypes RequestType)
        {
            cSPI.cSPILog.LogFileNamePrefix = ServiceLogTaskId;
            // TraceStartWrap passes 1000 as LogStart's third argument; TraceStart passes 0.
            cSPI.cSPILog.LogStart(true, true, RequestType == RequestTrace.RequestTypes.TraceStartWrap ? 1000 : 0);
        }

        private static StatusPackage ToPackage(PublisherInfo Info)
        {
            // LastChangeDate is the time this service built the package, not a time sent by the
            // publisher.
            return new StatusPackage
            {
                PublisherType = Info.PublisherType,
                PublisherMachine = Info.PublisherMachine,
                JobId = Info.JobId,
                DBGuid = Info.DBGuid,
                ScheduleId = Info.ScheduleId,
                DBConnectInfo = Info.DBConnectInfo,
                JobStatus = Info.JobStatus,
                JobStatistics = Info.JobStatistics,
                RelationStatistics = Info.RelationStatistics,
                FileActionStatuses = Info.FileActionStatuses,
                PendingActions = Info.PendingActions,
                QueuedForRetry = Info.QueuedForRetry,
                LockStatuses = Info.LockStatuses,
                ScanSubFolder = Info.ScanSubFolder,
                Messages = Info.Messages,
                StatusChange = Info.StatusChange,
                Flags = Info.Flags,
                RuleSetId = Info.RuleSetId,
                JobStatisticsL = Info.JobStatisticsL,
                JobKey = Info.JobKey,
                ObjectChangeList = Info.ObjectChangeList,
                RequestId = Info.RequestId,
                NumSystemUnresolvedAlerts = Info.NumSystemUnresolvedAlerts,
                PublisherDetailLevel = Info.PublisherDetailLevel,
                LastChangeDate = DateTime.UtcNow
            };
        }

        // A subscriber filtered on one job gets only that job's packages.
        private static bool Wants(SubscribeRequest Request, Guid JobId)
        {
            // Example: a subscriber filtered on job A is sent packages for A and for Guid.Empty,
            // but not for job B; a subscriber whose JobId is Guid.Empty is sent every package.
            return Request.JobId == Guid.Empty || JobId == Guid.Empty || Request.JobId == JobId;
        }

        /// <summary>
        /// Sends packages to one subscriber (Only) or to every subscriber of that job. A
        /// subscriber whose channel fails is dropped.
        /// </summary>
        private void SendPackages(StatusPackage[] Packages, Guid JobId, SubscriberItem Only)
        {
            List<KeyValuePair<string, SubscriberItem>> Targets;
            lock (m_Lock)
                Targets = m_Subscribers.Where(s => (Only == null || s.Value == Only) && Wants(s.Value.Request, JobId)).ToList();
            // Delivery runs on the snapshot outside the lock, so a slow or failing callback does
            // not block other calls.
            foreach (var T in Targets)
                Deliver(T, S => S.CallbackStatusPackages(Packages, T.Value.Request.ComServiceId),
                    () => ServiceBus.cServiceBus?.ConnectorSet?.SignalStatusPackagesEvent(Packages, T.Value.Request.ComServiceId));
        }

        private void ToSubscribers(SubscribeRequest.StatusDetailFlags Needed, Guid JobId, Action<ISPIStatusCallback, Guid> ViaCallback, Action<Guid> ViaBus)
        {
            List<KeyValuePair<string, SubscriberItem>> Targets;
            lock (m_Lock)
                Targets = m_Subscribers.Where(s => (s.Value.Request.DetailsNeeded & Needed) != 0 && Wants(s.Value.Request, JobId)).ToList();
            foreach (var T in Targets)
                Deliver(T, S => ViaCallback(S, T.Value.Request.ComServiceId), () => ViaBus(T.Value.Request.ComServiceId));
        }

        private void Deliver(KeyValuePair<string, SubscriberItem> Target, Action<ISPIStatusCallback> ViaCallback, Action ViaBus)
        {
            try
            {
                // The bus actions use null-conditional calls, so with no ServiceBus or
                // ConnectorSet nothing is sent, nothing is thrown and the subscriber stays.
                if (Target.Value.Callback == null)
                    ViaBus();
                else
                    ViaCallback(Target.Value.Callback);
            }
            catch (Exception Ex)
            {
                cSPI.cSPILog.InsertMsg(string.Format("Subscriber {0} dropped: {1}", Target.Key, Ex.Message), true, true);
                // Removed by key, so one delivery error drops the subscriber until it calls
                // Subscribe again.
                lock (m_Lock) m_Subscribers.Remove(Target.Key);
            }
        }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
                if (disposing)
                {
                    // The bus pointers are cleared only if they still refer to this instance, so a
                    // newer instance's registration is left alone.
                    if (ReferenceEquals(MELRADEXStatusBus.ptrStatusService, this))
                    {
                        MELRADEXStatusBus.ptrStatusService = null;
                        MELRADEXStatusBus.ptrGetServiceOperationContext = null;
                    }
                    if (m_ServiceHost != null)
                    {
                        // Abort is the fallback when Close throws, so the host is shut down either
                        // way.
                        try { m_ServiceHost.Close(); } catch (Exception) { m_ServiceHost.Abort(); }
                        m_ServiceHost = null;
                    }
                    if (ReferenceEquals(m_cStatusService, this)) m_cStatusService = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Nothing remains for a finalizer to do once Dispose has run.
            GC.SuppressFinalize(this);
        }
    }
}
