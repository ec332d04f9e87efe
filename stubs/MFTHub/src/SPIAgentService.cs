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
    /// an ExceptionData of severity none (success), a hub request's with a message naming it.
    /// </summary>
    internal class SPIAgentService
    {
        private readonly DateTime m_StartTime = DateTime.UtcNow;

        /// <summary>The reply message's bytes, or null for a method the service does not have.</summary>
        internal byte[] Answer(string Method, byte[] Request)
        {
            switch (Method)
            {
                case "GetServiceStatus":
                    StatusRequest.Parser.ParseFrom(Request);
                    return new ServiceStatus()
                    {
                        ServiceVersionString = typeof(SPIAgentService).Assembly.GetName().Version.ToString(),
                        CurrentUTCTime = Timestamp.FromDateTime(DateTime.UtcNow),
                        ServiceStartTime = Timestamp.FromDateTime(m_StartTime)
                    }.ToByteArray();
                case "MFTHubRequest":
                    return new ExceptionData() { Message = string.Format("Request {0} accepted. ", HubRequest.Parser.ParseFrom(Request).RequestIdString) }.ToByteArray();
                case "MFTHubRequestCallback":
                    HubResponse.Parser.ParseFrom(Request);
                    break;
                case "MFTUIUpdates":
                    DBUpdates.Parser.ParseFrom(Request);
                    break;
                case "MFTTraceRequest":
                    TraceRequest.Parser.ParseFrom(Request);
                    break;
                case "MFTFileStatusRequest":
                    FileStatusRequest.Parser.ParseFrom(Request);
                    break;
                default:
                    return null;
            }
            return new ExceptionData().ToByteArray();
        }
    }
}
