/*
 * Finds hub services on the network through WS-Discovery and turns each accepted hub endpoint into
 * a connector in the shared connector set. It also sends hub and service callbacks on to that set
 * or to the request waiting for them. ListenForAnnouncements opens a UDP announcement listener
 * once, then runs a probe. Both the probe results and later online announcements go through
 * ProcessAnnouncement, which reads the endpoint's metadata extensions, filters by binding, host
 * and product, and then registers the connection. Offline announcements drop the matching
 * connector on a background task. Hub responses, file I/O responses and aborts complete pending
 * AsyncRequestItem entries by setting their CompletionEvent, which releases whoever is waiting.
 */
using static SPIBaseSource;
using JalmeDor;
using TallaRen.MELRADEXHubProxy;
using BraleLix;
using LandaRia;
using SPIStdEnumLib;
using SPIStdBaseWLib;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;

namespace TallaRen
{
    public class MELRADEXCommunicatorSetWCF: ISPICommunicatorSet, IDisposable
    {
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently constructed instance.
        /// </summary>
        internal static MELRADEXCommunicatorSetWCF s_CommunicatorSet;

        /// <summary>
        /// Shared target for every discovery result and callback event. The constructor assigns it,
        /// and most handlers below use it without a null check.
        /// </summary>
        MELRADEXConnectorSet m_ConnectorSet;

        private AnnouncementService _m_AnnouncementService;
        private ServiceHost m_AnnouncementServiceHost;

        /// <summary>
        /// The setter moves both announcement handlers from the old service to the new one, so a
        /// service is never left with a stale subscription. Setting the property to null, as
        /// Dispose does, only unsubscribes. MethodImplOptions.Synchronized locks this instance for
        /// the whole swap.
        /// </summary>
        private AnnouncementService m_AnnouncementService
        {
            [DebuggerNonUserCode()]
            get
            {
                return _m_AnnouncementService;
            }
            [DebuggerNonUserCode(), MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_AnnouncementService != null)
                {
                    _m_AnnouncementService.OfflineAnnouncementReceived -= m_AnnouncementService_OfflineAnnouncementReceived;
                    _m_AnnouncementService.OnlineAnnouncementReceived -= m_AnnouncementService_OnlineAnnouncementReceived;
                }
                _m_AnnouncementService = value;
                if (value != null)
                {
                    _m_AnnouncementService.OfflineAnnouncementReceived += m_AnnouncementService_OfflineAnnouncementReceived;
                    _m_AnnouncementService.OnlineAnnouncementReceived += m_AnnouncementService_OnlineAnnouncementReceived;
                }
            }
        }

        /// <summary>
        /// Starts a task through cSPI.RunAsTask whose body only returns true. Nothing else happens
        /// on each elapsed event.
        /// </summary>
        private void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SPIBaseSource.cSPI.RunAsTask<bool>(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// Prefix for the trace names passed to SPIEnter, for example
        /// "MELRADEXCommunicatorSetWCF.ListenForAnnouncements".
        /// </summary>
        private string ModuleName = "MELRADEXCommunicatorSetWCF";
        /// <summary>
        /// Held for the whole of ListenForAnnouncements. Concurrent calls are serialized, and the
        /// listener host cannot be created twice.
        /// </summary>
        MELRADEXMutexTraced ListenForAnnouncements_LockAnnounce = new MELRADEXMutexTraced("LockAnnounce");

        /// <summary>
        /// Replaces the process-wide SPIBaseSource.cSPI before any tracing, so everything traced
        /// afterwards uses clsSPI. If any step throws, the error is attached and rethrown, while
        /// the finally block still closes the trace indent.
        /// </summary>
        public MELRADEXCommunicatorSetWCF(SPIBase clsSPI, MELRADEXConnectorSet ConnectorSet)
        {
            SPIBaseSource.cSPI = clsSPI;
            int indent = 0;
            try
            {
                // SPIEnter returns an indent level, and SPIExit in the finally block must receive
                // that same value. The same pattern is used in every traced method below.
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".new", SPIBase.EnterExitTraceLevels.Basic);
                SPIBaseSource.cSPI.TraceDLLVersion();
                s_CommunicatorSet = this;
                m_ConnectorSet = ConnectorSet;
                // Assigning through the property subscribes the Statuses, DBUpdates and
                // HubResponse handlers defined in this class.
                m_HubCallback = new HubCallback();
                // The journal and status callbacks are passed on to the service set's events of the same name.
                m_JrnlCallback = new MELRADEXFileJrnlCallback();
                m_JrnlCallback.LockListFromService += m_ConnectorSet.SignalLockListFromService;
                m_JrnlCallback.MonitorEvents += m_ConnectorSet.SignalMonitorEvents;
                m_JrnlCallback.QueryJournal += m_ConnectorSet.SignalQueryJournal;
                m_JrnlCallback.Response += m_ConnectorSet.SignalResponse;
                // StatusCallback gets the connector set both as a constructor argument and through
                // the event wiring below.
                m_StatusCallback = new StatusCallback(m_ConnectorSet);
                m_StatusCallback.StatusObjectChange += m_ConnectorSet.SignalStatusObjectChange;
                m_StatusCallback.StatusPackagesEvent += m_ConnectorSet.SignalStatusPackagesEvent;
                m_StatusCallback.StatusPublisherRequest += m_ConnectorSet.SignalStatusPublisherRequest;
                m_StatusCallback.StatusCommand += m_ConnectorSet.SignalStatusCommand;
                m_StatusCallback.StatusLicenseUpdate += m_ConnectorSet.SignalStatusLicenseUpdate;
                // A command's completion ends the StatusSendCommand waiting for it.
                m_StatusCallback.StatusCommandCompleted += (CommandRequest, ComServiceId) => AsyncCommand.SignalCompetion(CommandRequest);
            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); throw; }
            finally { SPIBaseSource.cSPI.SPIExit(indent); }
        }

        private HubCallback _m_HubCallback;
        /// <summary>
        /// Uses the same detach-then-attach setter as m_AnnouncementService, so the three hub
        /// events are always bound to the current callback object only.
        /// </summary>
        private HubCallback m_HubCallback
        {
            [DebuggerNonUserCode()]
            get
            {
                return _m_HubCallback;
            }
            [DebuggerNonUserCode(), MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_HubCallback != null)
                {
                    _m_HubCallback.Statuses -= m_HubStatusCallback_Statuses;
                    _m_HubCallback.DBUpdates -= m_HubStatusCallback_DBUpdates;
                    _m_HubCallback.HubResponse -= m_HubCallback_HubResponse;
                }
                _m_HubCallback = value;
                if (value != null)
                {
                    _m_HubCallback.Statuses += m_HubStatusCallback_Statuses;
                    _m_HubCallback.DBUpdates += m_HubStatusCallback_DBUpdates;
                    _m_HubCallback.HubResponse += m_HubCallback_HubResponse;
                }
            }
        }

        /// <summary>
        /// Read-only access for other types in the assembly. Replacing the callback is possible
        /// only inside this class, through m_HubCallback.
        /// </summary>
        internal HubCallback HubCallback
        {
            get { return m_HubCallback; }
        }

        /// <summary>
        /// Exceptions from the body are logged and swallowed, not rethrown. The finally block
        /// closes the discovery client, exits the trace and releases the mutex in that order.
        /// </summary>
        public void ListenForAnnouncements()
        {
            int indent = 0;
            DiscoveryClient ds = null;
            try
            {
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ListenForAnnouncements", SPIBase.EnterExitTraceLevels.Basic);

                // The mutex is acquired before the null check so that two callers cannot both see
                // no service and each open a host.
                ListenForAnnouncements_LockAnnounce.WaitOne();
                // The listener is created only on the first call. Later calls skip straight to the
                // probe.
                if (m_AnnouncementService == null)
                {
                    // My service:
                    m_AnnouncementService = new AnnouncementService();

                    m_AnnouncementServiceHost = new ServiceHost(m_AnnouncementService);

                    // Listen for announcements:
                    var announcementEndpoint = new UdpAnnouncementEndpoint();
                    m_AnnouncementServiceHost.AddServiceEndpoint(announcementEndpoint);
                    // Once opened, the host raises online and offline announcement events, which
                    // arrive at the handlers subscribed by the m_AnnouncementService setter.
                    m_AnnouncementServiceHost.Open();
                }

                // Find: our IHUB Service by scanning the standard endpoints:
                ds = new DiscoveryClient(new UdpDiscoveryEndpoint());
                // Counts probe attempts. The loop runs at most four times: a successful Find
                // leaves at once through break, and each failure sleeps one minute before the
                // count is checked. With four failures the call blocks for about four minutes plus
                // the Find time, all while holding the mutex.
                int I = 0;
                do
                {
                    I++;
                    try
                    {
                        FindCriteria FindCriteria = new FindCriteria(typeof(ISPIHub));
                        // A blocking probe for endpoints that implement the ISPIHub contract.
                        FindResponse findResponse = ds.Find(FindCriteria);
                        foreach (EndpointDiscoveryMetadata metadata in findResponse.Endpoints)
                        {
                            // ProcessAnnouncement rethrows its errors. A failure on one endpoint
                            // therefore lands in the catch below and repeats the whole Find, so
                            // endpoints already handled are processed again.
                            ProcessAnnouncement(metadata);
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        SPI_AssertErrAttach(ex);
                        Thread.Sleep(60000);
                    }
                } while (I < 4);
            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); }
            finally
            {
                if (ds != null)
                {
                    ds.Close();
                    ds = null;
                }
                SPIBaseSource.cSPI.SPIExit(indent);
                ListenForAnnouncements_LockAnnounce.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads the connection details from the metadata's XML extension elements, ignores
        /// announcements that fail any of the filters, and otherwise registers the connection and
        /// raises SignalAgentDiscovered. Errors are attached and rethrown to the caller.
        /// </summary>
        private void ProcessAnnouncement(EndpointDiscoveryMetadata Metadata)
        {
            int indent = 0;
            try
            {
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ProcessAnnouncement", SPIBase.EnterExitTraceLevels.Basic);

                // Without extensions, the host name and access name needed below cannot be read,
                // so the announcement is dropped early.
                if (Metadata.Extensions.Count == 0)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring online announcement without Extensions for address {0}", Metadata.Address), true, true);
                    
                    return;
                }

                // Each field is read from the first element with that name. The ?. operator yields
                // null when the element is missing.
                String HostName = Metadata.Extensions.Elements("ComServerName").FirstOrDefault()?.Value;
                MFTEnums.BindingTypes BindingType = MFTEnums.BindingTypes.TCP;
                // On a missing or unparsable value, Enum.TryParse sets the out value to the enum's
                // zero value. The TCP initializer therefore applies only when parsing succeeds.
                Enum.TryParse<MFTEnums.BindingTypes>(Metadata.Extensions.Elements("BindingType").FirstOrDefault()?.Value, out BindingType);
                MFTEnums.EncryptionTypes EncryptionType = MFTEnums.EncryptionTypes.NotSet;
                Enum.TryParse<MFTEnums.EncryptionTypes>(Metadata.Extensions.Elements("EncryptionType").FirstOrDefault()?.Value, out EncryptionType);
                // Defaults to the port of the announced address, and a non-empty Port element
                // overrides it. For example, an address on port 8000 with Port "8001" gives 8001.
                // A non-numeric Port makes Convert.ToInt32 throw, which rejects the whole
                // announcement.
                int PortNumber = Metadata.Address.Uri.Port;
                if (!string.IsNullOrEmpty(Metadata.Extensions.Elements("Port").FirstOrDefault()?.Value))
                {
                    PortNumber = Convert.ToInt32(Metadata.Extensions.Elements("Port").FirstOrDefault().Value);
                }
                string AccessName = Metadata.Extensions.Elements("AccessName").FirstOrDefault()?.Value;
                // Falls back to the host part of the announced URI when AccessName is absent or
                // empty.
                if (string.IsNullOrEmpty(AccessName))
                {
                    AccessName = Metadata.Address.Uri.DnsSafeHost;
                }
                MFTEnums.Server_ServiceConfigsFlags ServiceConfigsFlags = MFTEnums.Server_ServiceConfigsFlags.NotSet;
                if (!string.IsNullOrEmpty(Metadata.Extensions.Elements("ServiceConfigFlags").FirstOrDefault()?.Value))
                {
                    Enum.TryParse<MFTEnums.Server_ServiceConfigsFlags>(Metadata.Extensions.Elements("ServiceConfigFlags").FirstOrDefault().Value, out ServiceConfigsFlags);
                }
                string AgentVersion = Metadata.Extensions.Elements("AssemblyVersion").FirstOrDefault()?.Value;

                // AccessName can still be empty here if the URI gives no host. Both names are
                // required before anything is registered.
                if (string.IsNullOrEmpty(AccessName) || (HostName ?? string.Empty).Length == 0)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg("Ignoring announcement because AccessName or ComServerName is missing. ", true, true);
                    return;
                }

                // Named-pipe endpoints are usable only on this machine, so the host name is
                // compared with the local computer name, both in upper case.
                if (BindingType == MFTEnums.BindingTypes.NamedPipe && HostName.ToUpperInvariant() != MachineName.LocalMachine.ComputerNameUpper)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg("Ignoring announcement for Named Pipes from a different machine. ", true, true);
                    return;
                }                      

                // If the target computer is not one of our supported products then ignore, but be sure to reverse the logic if remote agent will be supported.
                SPIBase.ProductIds ProductId = SPIBase.ProductIds.ProIM1;
                MFTEnums.AgentConfig_Flags AgentConfigsFlags = MFTEnums.AgentConfig_Flags.NotSet;                
                // ProductId stays ProIM1 when the element is missing. If ProductId is present but
                // AgentConfigFlags is missing, the .Value call throws inside this try, so
                // AgentConfigsFlags stays NotSet while ProductId keeps its parsed value.
                if (!string.IsNullOrEmpty(Metadata.Extensions.Elements("ProductId").FirstOrDefault()?.Value))
                {
                    try
                    {
                        Enum.TryParse<SPIBase.ProductIds>(Metadata.Extensions.Elements("ProductId").FirstOrDefault().Value, out ProductId);
                        Enum.TryParse<MFTEnums.AgentConfig_Flags>(Metadata.Extensions.Elements("AgentConfigFlags").FirstOrDefault().Value, out AgentConfigsFlags);
                    }

                    catch (Exception)
                    {

                    }
                }
                // Accepts only when this side runs as Cmd36User, Cmd36Platf or IMSvrBrkr and the
                // announcer reports IMSvrBrkr. With any other local product, every announcement is
                // ignored.
                switch (m_ConnectorSet.clsSPIComConfig.ProductId)
                {
                    case SPIBase.ProductIds.Cmd36User:
                    case SPIBase.ProductIds.Cmd36Platf:
                    case SPIBase.ProductIds.IMSvrBrkr:
                        if (ProductId != SPIBase.ProductIds.IMSvrBrkr)
                        {
                            if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring announcement from ProductId={0} on {1}", ProductId, HostName), true, true);
                            return;
                        }
                        break;
                    default:
                        if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring announcement from ProductId={0} on {1}", ProductId, HostName), true, true);
                        return;
                }

                // Find the existing connector or create new connector object of matching productId.
                SPIConnector Connector = null;
                if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(String.Format("Processing Discover for AccessName={0}, ComServerName={1}\r\n" + 
                    "PortNumber={2}, BindingType={3}, EncryptionType={4}, ServiceConfigFlags={5}, AgentVersion={6}\r\n" +
                    "ProductId={7}, AgentConfigFlags={8}",
                    AccessName, HostName, PortNumber, BindingType.ToString(), EncryptionType.ToString(), ServiceConfigsFlags.ToString(),
                    AgentVersion, ProductId, AgentConfigsFlags
                    ), true, true);

                // The lookup uses the upper-cased host name. Both branches below register the
                // connection in the configuration with the Announced flag added to the announced
                // flags.
                Connector = m_ConnectorSet.FindConnectorByComputerName(HostName.ToUpperInvariant());
                if (Connector == null)
                {
                    // AddConnection keeps the announced port also when the computer is configured already.
                    m_ConnectorSet.clsSPIComConfig.AddConnection(HostName, AccessName, MFTEnums.AgentConfig_Flags.Announced | AgentConfigsFlags, BindingType, EncryptionType, PortNumber);
                    // For a new computer, the configuration entry is added first, and only then is
                    // the connector found or created by host name and binding.
                    Connector = m_ConnectorSet.FindOrCreateConnector(HostName, BindingType);
                }
                else
                {
                    m_ConnectorSet.clsSPIComConfig.AddConnection(HostName, AccessName, MFTEnums.AgentConfig_Flags.Announced | AgentConfigsFlags, BindingType, EncryptionType, PortNumber);
                }
                // Marked as discovered whether the connector is new or already existed.
                Connector.AutoDiscovered = true;
                // This only ever turns IsMFTHub on. An announcement without the MFTHub flag leaves
                // an existing true value as it is.
                if ((ServiceConfigsFlags & MFTEnums.Server_ServiceConfigsFlags.MFTHub) != 0)
                {
                    if (Connector.IsMFTHub == false)
                    {
                        Connector.IsMFTHub = true;
                    }
                }
                // Raised for every accepted announcement, including repeats for a known computer.
                m_ConnectorSet.SignalAgentDiscovered(Connector);
            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); throw; }
            finally { SPIBaseSource.cSPI.SPIExit(indent); }
        }

        /// <summary>
        /// Runs on the announcement listener's thread. Only endpoints matching the ISPIHub contract
        /// reach ProcessAnnouncement, and any exception, including one rethrown from there, is
        /// logged and swallowed so the listener keeps running.
        /// </summary>
        private void m_AnnouncementService_OnlineAnnouncementReceived(object sender, AnnouncementEventArgs e)
        {
            int indent = 0;
            try
            {
                // Called before SPIEnter, so the setting is in place before the trace entry is
                // written.
                m_ConnectorSet.TraceToAgent(false);
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".m_AnnouncementService_OnlineAnnouncementReceived", SPIBase.EnterExitTraceLevels.Basic);

                EndpointDiscoveryMetadata Metadata = e.EndpointDiscoveryMetadata;
                FindCriteria FindCriteria = new FindCriteria(typeof(ISPIHub));
                
                if (!FindCriteria.IsMatch(Metadata))
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring online announcement for non-FileIOService, {0}", Metadata.Address), true, true);
                    return;
                }

                ProcessAnnouncement(Metadata);

            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); }
            finally { SPIBaseSource.cSPI.SPIExit(indent); }
        }

        /// <summary>
        /// Applies the same contract and extensions filters as the online handler, then drops the
        /// connector for the host named in the announcement, if there is one.
        /// </summary>
        private void m_AnnouncementService_OfflineAnnouncementReceived(object sender, AnnouncementEventArgs e)
        {
            int indent = 0;
            try
            {
                m_ConnectorSet.TraceToAgent(false);

                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".m_AnnouncementService_OfflineAnnouncementReceived", SPIBase.EnterExitTraceLevels.Basic);

                EndpointDiscoveryMetadata Metadata = e.EndpointDiscoveryMetadata;
                FindCriteria FindCriteria = new FindCriteria(typeof(ISPIHub));

                if (!FindCriteria.IsMatch(Metadata))
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring offline announcement for {0}", Metadata.Address), true, true);
                    return;
                }

                if (Metadata.Extensions.Count == 0)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Ignoring online announcement without Extensions for address {0}", Metadata.Address), true, true);
                    return;
                }

                // Of the values parsed here, only HostName is used below to choose the connector.
                string LocalMachineSid = Metadata.Extensions.Elements("LocalMachineSid").FirstOrDefault()?.Value;
                String HostName = Metadata.Extensions.Elements("ComServerName").FirstOrDefault()?.Value;
                MFTEnums.BindingTypes BindingType = MFTEnums.BindingTypes.TCP;
                Enum.TryParse<MFTEnums.BindingTypes>(Metadata.Extensions.Elements("BindingType").FirstOrDefault()?.Value, out BindingType);
                MFTEnums.EncryptionTypes EncryptionType = MFTEnums.EncryptionTypes.NotSet;
                Enum.TryParse<MFTEnums.EncryptionTypes>(Metadata.Extensions.Elements("EncryptionType").FirstOrDefault()?.Value, out EncryptionType);
                int PortNumber = Metadata.Address.Uri.Port;
                if (!string.IsNullOrEmpty(Metadata.Extensions.Elements("Port").FirstOrDefault()?.Value))
                {
                    PortNumber = Convert.ToInt32(Metadata.Extensions.Elements("Port").FirstOrDefault().Value);
                }
                string AccessName = Metadata.Extensions.Elements("AccessName").FirstOrDefault()?.Value;
                if (string.IsNullOrEmpty(AccessName))
                {
                    AccessName = Metadata.Address.Uri.DnsSafeHost;
                }
                MFTEnums.Server_ServiceConfigsFlags ServiceConfigsFlags = MFTEnums.Server_ServiceConfigsFlags.NotSet;
                if (!string.IsNullOrEmpty(Metadata.Extensions.Elements("ServiceConfigFlags").FirstOrDefault()?.Value))
                {
                    Enum.TryParse<MFTEnums.Server_ServiceConfigsFlags>(Metadata.Extensions.Elements("ServiceConfigFlags").FirstOrDefault().Value, out ServiceConfigsFlags);
                }
                string AgentVersion = Metadata.Extensions.Elements("AssemblyVersion").FirstOrDefault()?.Value;
                                
                // Find the existing connector.
                SPIConnector ServiceItem = m_ConnectorSet.FindConnectorByComputerName(HostName);
                
                if (ServiceItem != null)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Connection to {0} if now offline. ", Metadata.Address.Uri), true, true);

                    // Don't block the announcement thread
                    string LocalLogTaskId = cSPI.LogTaskId;
                    // DropConnection runs on a separate task, so this handler returns without
                    // waiting for it, and errors in DropConnection are not caught by this
                    // handler's catch block.
                    cSPI.StartNewTask(() =>
                    {
                        cSPI.LogTaskId = LocalLogTaskId;
                        ServiceItem.DropConnection();
                    }, TaskCreationOptions.None);
                }
                else
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Service on {0}, not in our ServiceSet has gone offline.", Metadata.Address.Uri), true, true);
                }

            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); }
            finally { SPIBaseSource.cSPI.SPIExit(indent); }
        }

        /// <summary>
        /// Passes the DB updates on to the connector set, then records the time for the requesting
        /// connector, if known. cSPI.LogTaskId is saved at entry and restored at exit because the
        /// signalled handlers may change it.
        /// </summary>
        private void m_HubStatusCallback_DBUpdates(JalmeDor.MFTDBUpdates MFTDBUpdates)
        {
            string LocalLogTaskId = cSPI.LogTaskId;

            SPIConnector RequestorConnector = null;
            // An unknown RequesterConnectorId leaves RequestorConnector null, and only the
            // timestamp update is skipped.
            m_ConnectorSet.ConnectorsById.TryGetValue(MFTDBUpdates.RequesterConnectorId, out RequestorConnector);
            m_ConnectorSet.SignalHubDBUpdates(MFTDBUpdates);
            if (RequestorConnector != null)
            {
                RequestorConnector.HubLastMsgTime = DateTime.UtcNow;
            }

            cSPI.LogTaskId = LocalLogTaskId;
        }
        /// <summary>
        /// Completes the pending hub request whose RequestId matches the response. Exceptions are
        /// logged and swallowed, and the finally block always restores the log task id.
        /// </summary>
        private void m_HubCallback_HubResponse(JalmeDor.MFTHubResponse Response)
        {
            int indent = 0;
            string LocalLogTaskId = cSPI.LogTaskId;

            m_ConnectorSet.TraceToAgent(false);

            try
            {
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".m_HubCallback_HubResponse", SPIBase.EnterExitTraceLevels.Basic);

                SPIConnector item = null;
                if (m_ConnectorSet.ConnectorsById.TryGetValue(Response.RequesterConnectorId, out item))
                {
                    // HubLastMsgTime is refreshed before the request is matched, so any response
                    // from a known connector counts as activity even when no request matches.
                    item.HubLastMsgTime = DateTime.UtcNow;
                }

                AsyncRequestItem Request = AsyncRequestItem.FindByKey(Response.RequestId);
                if (Request != null)
                {
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Response received for RequestId={0}", Response.RequestId.ToString()), true, true);
                    // The response is stored before the event is set, so the waiting thread finds
                    // HubResponse filled when it wakes.
                    Request.HubResponse = Response;
                    Request.CompletionEvent.Set();
                }
                else
                {
                    // An unmatched response is only logged, and no waiter is released.
                    SPIException exA = new SPIException(SPIBaseSource.cSPI, true, null, 0, "Callback response failed to match any outstanding request. ", SPIBase.EventSeverity.Error, SPIBase.EventCategory.Unknown, "");
                    if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(Response.ToString(), true, true);
                }
                return;
            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(indent);
                cSPI.LogTaskId = LocalLogTaskId;
            }
        }
        /// <summary>
        /// Signals the statuses first and then timestamps the requesting connector, the reverse of
        /// the DB updates handler's order. The log task id is saved and restored around it in the
        /// same way.
        /// </summary>
        private void m_HubStatusCallback_Statuses(MFTFileStatusPkg FileStatusPkg)
        {
            string LocalLogTaskId = cSPI.LogTaskId;

            m_ConnectorSet.SignalHubStatuses(FileStatusPkg);
            
            SPIConnector RequestorConnector = null;
            m_ConnectorSet.ConnectorsById.TryGetValue(FileStatusPkg.RequesterConnectorId, out RequestorConnector);
            if (RequestorConnector != null)
            {
                RequestorConnector.HubLastMsgTime = DateTime.UtcNow;
            }
        
            cSPI.LogTaskId = LocalLogTaskId;
        }
        private MELRADEXFileJrnlCallback m_JrnlCallback;
        /// <summary>
        /// Exposes the journal callback whose events the constructor routes to the connector set.
        /// </summary>
        internal MELRADEXFileJrnlCallback JrnlCallback
        {
            get { return m_JrnlCallback; }
        }

        private StatusCallback m_StatusCallback;
        /// <summary>
        /// Exposes the status callback. Its StatusCommandCompleted event completes AsyncCommand
        /// waits.
        /// </summary>
        internal StatusCallback StatusCallback
        {
            get { return m_StatusCallback; }
        }

        /// <summary>
        /// Returns false when no pending request has this RequestId. It returns true whenever one
        /// is found, even if the request has no CompletionEvent; in that case the response is not
        /// stored.
        /// </summary>
        public bool SaveFileIOResponse(FileTaskRequest Response)
        {
            AsyncRequestItem Request = AsyncRequestItem.FindByKey(Response.RequestId);
            if (Request == null)
            {
                return false;
            }
            if (cSPI.cSPILog.LogIsActive) cSPI.cSPILog.InsertMsg(string.Format("Response received for RequestId={0}", Response.RequestId.ToString()), true, true);
            if (Request.CompletionEvent != null)
            {
                // Don't loose the Async flag
                Response.Flags2 |= (Request.FileTaskRequest.Flags2 & FileTaskRequest.RequestFlags2.Asynchronous);
                Request.FileTaskRequest = Response;
                Request.CompletionEvent.Set();
            }

            return true;
        }

        /// <summary>
        /// Fails a pending file I/O request by giving it an exception and waking its waiter. Errors
        /// here are logged, not rethrown.
        /// </summary>
        public void FileIORequestAborted(Guid RequestId)
        {
            int indent = 0;

            try
            {
                indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".FileIORequestAborted", SPIBase.EnterExitTraceLevels.Basic);

                // Holding the lists lock keeps the request from being removed or changed between
                // the lookup and the Set call.
                lock (AsyncRequestItem.s_LockLists)
                {
                    AsyncRequestItem Request = AsyncRequestItem.FindByKey(RequestId);
                    if (Request != null)
                    {
                        // Only the first abort takes effect. Once Ex is set, repeated aborts for
                        // the same RequestId do nothing.
                        if ((Request.FileTaskRequest != null) && (Request.CompletionEvent != null) && (Request.Ex == null))
                        {
                            Request.Ex = new SPIException(SPIBaseSource.cSPI, true, null, 0,
                                string.Format("Aborting RequestId={0}, ComServerName={1}, ComServiceAccessName={2}", RequestId.ToString(), Request.FileTaskRequest.ComServerName, Request.FileTaskRequest.ComServiceAccessName),
                                SPIBase.EventSeverity.Warning, SPIBase.EventCategory.CommunicationsOut,
                                "");
                            // The waiter wakes with Ex set instead of a response.
                            Request.CompletionEvent.Set();
                        }
                    }
                }
            }
            catch (Exception ex) { SPI_AssertErrAttach(ex); }
            finally { SPIBaseSource.cSPI.SPIExit(indent); }

        }

        #region "IDisposable"
        /// <summary>
        /// Set at the start of Dispose(bool), so a second call does nothing, even if the first one
        /// failed partway.
        /// </summary>
        bool disposedValue = false;
        /// <summary>
        /// Only the disposing path releases resources: the announcement host and service.
        /// Callbacks, the static instance and the connector set are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                this.disposedValue = true;
                if (disposing)
                {
                    int indent = 0;
                    try
                    {
                        indent = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".Dispose", SPIBase.EnterExitTraceLevels.Basic);

                        if (m_AnnouncementServiceHost != null)
                        {
                            try
                            {
                                // Close is called only while the host is opening or opened.
                                // Exceptions from it are ignored, and the references are cleared
                                // in any case.
                                if (m_AnnouncementServiceHost.State == CommunicationState.Opened || m_AnnouncementServiceHost.State == CommunicationState.Opening)
                                {
                                    m_AnnouncementServiceHost.Close();
                                }
                            }
                            catch (Exception)
                            {
                                // Shutting down
                            }
                            m_AnnouncementServiceHost = null;
                            if (m_AnnouncementService != null)
                            {
                                // Assigning null through the property unsubscribes both
                                // announcement handlers. This is done only when a host existed.
                                m_AnnouncementService = null;
                            }
                        }

                        // The finally block still runs after this return, so the trace indent is
                        // closed on every path.
                        return;
                    }
                    catch (Exception ex) { SPI_AssertErrAttach(ex); return; }
                    finally { SPIBaseSource.cSPI.SPIExit(indent); }
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern. GC.SuppressFinalize follows Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
