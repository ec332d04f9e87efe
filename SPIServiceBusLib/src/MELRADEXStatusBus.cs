using System;
using System.ServiceModel;
using JalmeDor;
using ZalveDor;

namespace MELRADEXServiceBusLib
{
    /// <summary>
    /// In-process path to the status service. The status service registers itself in
    /// ptrStatusService and its lookup of connected clients' callback contexts in
    /// ptrGetServiceOperationContext; what it sends to in-process subscribers is signalled on
    /// ServiceBus.cServiceBus.ConnectorSet.
    /// </summary>
    public static class MELRADEXStatusBus
    {
        public delegate OperationContext GetServiceOperationContextDelegate(string ComputerNameUpper, Guid SourceId);

        public static ISPIStatus ptrStatusService;
        public static GetServiceOperationContextDelegate ptrGetServiceOperationContext;

        private static ISPIStatus Service
        {
            get
            {
                if (ptrStatusService == null)
                    throw new InvalidOperationException("The status service is not running in this process.");
                return ptrStatusService;
            }
        }

        public static MELRADEXExceptionData Publish(PublisherInfo PublisherInfo) { return Service.Publish(PublisherInfo); }
        public static MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId, int Options) { return Service.MergeConfig(ConnectionDB, JobDisplayId, Options); }
        public static MELRADEXExceptionData Subscribe(SubscribeRequest Request) { return Service.Subscribe(Request); }
        public static MELRADEXExceptionData SendCommand(CommandRequest CommandRequest) { return Service.SendCommand(CommandRequest); }
        public static MELRADEXExceptionData TraceRequest(RequestTrace Request) { return Service.TraceRequest(Request); }
        public static StatusServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
        {
            return Service.GetServiceStatus(JobId, ProgramType, RequestorMachine, ClientVersionString, ClientFlags);
        }
        public static string GetConfiguration(int Options) { return Service.GetConfiguration(Options); }
        public static void RestartService(string AuthKey) { Service.RestartService(AuthKey); }

        /// <summary>
        /// The callback context of a remote client (by computer and source) connected to the local
        /// status service, or null.
        /// </summary>
        public static OperationContext GetServiceOperationContext(string ComputerNameUpper, Guid SourceId)
        {
            return ptrGetServiceOperationContext?.Invoke(ComputerNameUpper, SourceId);
        }
    }
}
