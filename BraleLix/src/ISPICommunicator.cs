/*
 * Declares the contract a communicator offers for talking to four services, grouped by prefix:
 * hub, journal, status and file I/O. Most groups pair an async connect call with a synchronous
 * connected check, a service-status query and a trace request. The other calls send requests,
 * responses or events. Several calls report failure through returned values such as SPIException,
 * MELRADEXExceptionData or a false bool. The interface extends IDisposable, so whoever owns an
 * instance must dispose it.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using SPIComConfigLib;
using JalmeDor;
using LandaRia;
using SPIStdEnumLib;

namespace BraleLix
{
    /// <summary>
    /// SPIC Communicator interface
    /// </summary>
    public interface ISPICommunicator : IDisposable
    {
        Task<MELRADEXExceptionData> HubFileStatusRequestAsync(MFTFileStatusRequest Request);
        Task<MELRADEXExceptionData> HubUIUpdatesAsync(MFTDBUpdates MFTDBUpdates);
        /// <summary>
        /// Reports the WCF CommunicationState of the hub client, unlike the other connected checks,
        /// which return only a bool.
        /// </summary>
        CommunicationState HubClientState();
        bool HubConnected();
        bool JrnlConnected();
        Task<SPIException> HubTraceRequestAsync(MFTTraceRequest Request);
        void DropConnection(bool AlreadyDropped, bool AllowRecovery);
        void AbortActiveRequests();
        /// <summary>
        /// C# takes optional parameter defaults from the declaration the caller compiles against.
        /// Changing a default here therefore changes every call made through ISPICommunicator.
        /// </summary>
        Task<SPIException> HubConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true);
        /// <summary>
        /// Unlike the journal status call, SkipConnect and RetryTimeouts have no defaults here, so
        /// every caller must pass them.
        /// </summary>
        Task<MFTServiceStatus> HubGetServiceStatusAsync(bool SkipConnect, bool RetryTimeouts, MFTServiceStatus.Status_Flags ClientFlags);
        Task<MFTHubResponse> HubRequestAsync(MFTHubRequest Request);
        Task<SPIConnector.ConnectToServiceResponse> JrnlConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true);
        Task<bool> JrnlQueueQueryJournalAsync(RequestMonitor MonitorRequest);
        Task<JrnlServiceStatus> JrnlGetServiceStatusAsync(bool SkipConnect = false, bool RetryTimeouts = true);
        Task<SPIException> JrnlTraceRequestAsync(RequestTrace Request);
        Task<bool> JrnlTraceStartStopAsync(bool ForService, RequestTrace.RequestTypes RequestType);
        Task<bool> JrnlMonitorEventsAsync(ResponseMonitorEvents Events);
        Task<bool> JrnlQueueMonRequestAsync(RequestMonitor MonRequest);
        Task<bool> JrnlResponseAsync(ResponseToRequest Response);
        Task<bool> JrnlSendLockListAsync(LockList JobLockList);
        Task<SPIConnector.ConnectToServiceResponse> JrnlTestConnectionAsync(Guid AgentConfigId);
        bool StatusConnected();
        Task<SPIConnector.ConnectToServiceResponse> StatusConnectToServiceAsync(Guid AgentConfigId, bool RetryTimeouts = true, bool AutoPubSubscribe = true);
        Task<DBAgentConfig> StatusGetConfigDBAsync(CommandRequest.GetConfigurationOptions Options);
        Task<StatusServiceStatus> StatusGetServiceStatusAsync(StatusServiceStatus.Status_Flags ClientFlags);
        Task<bool> StatusMergeConfigAsync(String ConnectionDB, String JobDisplayId, int Options);
        Task<bool> StatusPublishAsync(PublisherInfo PublisherInfo);
        Task<bool> StatusSendCommandAsync(CommandRequest CommandRequest);
        Task<SPIException> StatusTraceRequestAsync(RequestTrace Request);
        Task<bool> StatusSubscribeAsync(SubscribeRequest SubscribeRequest);

        Task<SPIConnector.ConnectToServiceResponse> FileIOConnectToServiceAsync(Guid AgentConfigId, Guid JobId, string JobDisplayId = "", bool RetryTimeouts = true, bool TestConnect = false, bool FromHubService = false);
        /// <summary>
        /// The boolean order is RetryTimeouts then SkipConnect, the reverse of the hub and journal
        /// status calls, so positional arguments must be passed with care.
        /// </summary>
        Task<IOServiceStatus> GetIOServiceStatusAsync(bool RetryTimeouts = true, bool SkipConnect = false);
        bool FileIOConnected();
        /// <summary>
        /// TimeOut defaults to int.MaxValue. The task yields a FileTaskRequest, the same type as
        /// the request.
        /// </summary>
        Task<FileTaskRequest> FileIOFileTaskRequestAsync(FileTaskRequest Request, bool ResponseExpected, bool AllowAsync = true, int TimeOut = int.MaxValue, bool FromHubService = false);
        Task<bool> FileIOPingCopyBlockTaskAsync(Guid TaskId, Guid JobId, Guid SourceId);
        Task<bool> FileIOResponseAsync(FileTaskRequest Request);
        /// <summary>The reply to a browse request, which replaces the request.</summary>
        Task<BrowseRequest> FileIOBrowseAsync(BrowseRequest Request);
        Task<SPIException> FileIOTestOutboundConnectionAsync(string DestComputerName, Guid DestConfigId, MFTEnums.TestConnection_Options Options);
        Task<SPIException> StatusRestartServicesAsync();
    }
}
