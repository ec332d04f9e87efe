// Stand-in for the hub engine's gRPC server (the SPIAgent_gRPC service of GRPCContracts). The real
// hub is not in the commit; this one answers each request with a plain, well-formed reply.
using System;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using GRPCContracts;

namespace MFTHubLib
{
    /// <summary>
    /// The SPIAgent_gRPC methods: the status query gets this stand-in's status, every other request
    /// an ExceptionData of severity none (success).
    /// </summary>
    internal class SPIAgentService
    {
        private readonly DateTime m_StartTime = DateTime.UtcNow;

        internal IMessage LastRequest { get; private set; }

        /// <summary>The reply message's bytes, or null for a method the service does not have.</summary>
        internal byte[] Answer(string Method, byte[] Request)
        {
            switch (Method)
            {
                case "GetServiceStatus":
                    LastRequest = StatusRequest.Parser.ParseFrom(Request);
                    return new ServiceStatus()
                    {
                        ServiceVersionString = typeof(SPIAgentService).Assembly.GetName().Version.ToString(),
                        CurrentUTCTime = Timestamp.FromDateTime(DateTime.UtcNow),
                        ServiceStartTime = Timestamp.FromDateTime(m_StartTime)
                    }.ToByteArray();
                case "MFTHubRequest":
                    LastRequest = HubRequest.Parser.ParseFrom(Request);
                    break;
                case "MFTHubRequestCallback":
                    LastRequest = HubResponse.Parser.ParseFrom(Request);
                    break;
                case "MFTUIUpdates":
                    LastRequest = DBUpdates.Parser.ParseFrom(Request);
                    break;
                case "MFTTraceRequest":
                    LastRequest = TraceRequest.Parser.ParseFrom(Request);
                    break;
                case "MFTFileStatusRequest":
                    LastRequest = FileStatusRequest.Parser.ParseFrom(Request);
                    break;
                default:
                    return null;
            }
            return new ExceptionData().ToByteArray();
        }
    }
}
