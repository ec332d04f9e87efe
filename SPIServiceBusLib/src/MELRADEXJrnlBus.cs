using System;
using System.ServiceModel;
using JalmeDor;

namespace MELRADEXServiceBusLib
{
    /// <summary>
    /// In-process path to the file journal service. The service sets the ptr delegates when it
    /// starts; what it sends back to an in-process client (monitor events, journal queries,
    /// responses, lock lists) is signalled on ServiceBus.cServiceBus.ConnectorSet.
    /// </summary>
    public static class MELRADEXJrnlBus
    {
        public delegate void ExchangeLockListsDelegate(LockList JobLockList);
        public delegate MELRADEXExceptionData ExecuteRequestDelegate(RequestTrace Request);
        public delegate JrnlServiceStatus GetServiceStatusDelegate(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags);
        public delegate MELRADEXExceptionData QueueRequestDelegate(RequestMonitor Request);
        public delegate OperationContext GetServiceOperationContextDelegate(string MachineName);
        public delegate void ReleaseDestinationFileLockDelegate(string FullPathUpper);

        public static ExchangeLockListsDelegate ptrExchangeLockLists;
        public static ExecuteRequestDelegate ptrExecuteRequest;
        public static GetServiceStatusDelegate ptrGetServiceStatus;
        public static QueueRequestDelegate ptrQueueRequest;
        public static GetServiceOperationContextDelegate ptrGetJournalOperationContext;
        public static ReleaseDestinationFileLockDelegate ptrReleaseDestinationFileLock;

        private static T Ptr<T>(T Delegate) where T : class
        {
            if (Delegate == null)
                throw new InvalidOperationException("The file journal service is not running in this process.");
            return Delegate;
        }

        // Client to service
        public static void ExchangeLockLists(LockList JobLockList) { Ptr(ptrExchangeLockLists)(JobLockList); }
        public static MELRADEXExceptionData ExecuteRequest(RequestTrace Request) { return Ptr(ptrExecuteRequest)(Request); }
        public static JrnlServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
        {
            return Ptr(ptrGetServiceStatus)(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags);
        }
        public static MELRADEXExceptionData QueueRequest(RequestMonitor Request) { return Ptr(ptrQueueRequest)(Request); }

        /// <summary>
        /// The callback context of a remote client connected to the local journal service, or null
        /// when none is (or no journal service runs here).
        /// </summary>
        public static OperationContext GetJournalOperationContext(string MachineName)
        {
            return ptrGetJournalOperationContext?.Invoke(MachineName);
        }

        // Without a journal service in this process no lock is held, so there is none to release.
        public static void ReleaseDestinationFileLock(string FullPathUpper)
        {
            ptrReleaseDestinationFileLock?.Invoke(FullPathUpper);
        }

        // Service to client: returns whether the client wants more events.
        public static bool MonitorEvents(ResponseMonitorEvents ResponseMon)
        {
            bool SendMoreEvents = true;
            ServiceBus.cServiceBus?.ConnectorSet?.SignalMonitorEvents(ResponseMon, ref SendMoreEvents);
            return SendMoreEvents;
        }
        public static void QueryMonitor(ResponseQueryJournal ResponseQuery) { ServiceBus.cServiceBus?.ConnectorSet?.SignalQueryJournal(ResponseQuery); }
        public static void Response(ResponseToRequest ResponseReq) { ServiceBus.cServiceBus?.ConnectorSet?.SignalResponse(ResponseReq); }
        public static void LockList(LockList LockList) { ServiceBus.cServiceBus?.ConnectorSet?.SignalLockListFromService(LockList); }
    }
}
