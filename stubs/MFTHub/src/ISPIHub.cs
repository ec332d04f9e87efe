// Stand-in for the hub engine's WCF contract (ISPIHub), as the hub serves it; the clients' copy is
// TallaRen's MELRADEXHubProxy.ISPIHub. Only the operations the clients send are here.
using System;
using System.ServiceModel;
using JalmeDor;
using ProtoBuf.ServiceModel;

namespace MFTHubLib
{
    /// <summary>The hub's service contract: requests from connectors, answered through ISPIHubCallback.</summary>
    [ServiceContract(Namespace = "http://vendor.example/MELRADEXHub", Name = "ISPIHub", CallbackContract = typeof(ISPIHubCallback))]
    public interface ISPIHub
    {
        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/TraceRequest", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/TraceRequestResponse")]
        [ProtoBehavior]
        MELRADEXExceptionData TraceRequest(MFTTraceRequest Request);

        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequest", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/FileStatusRequestResponse")]
        [ProtoBehavior]
        MELRADEXExceptionData FileStatusRequest(MFTFileStatusRequest Request);

        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/UIUpdates", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/UIUpdatesResponse")]
        [ProtoBehavior]
        MELRADEXExceptionData UIUpdates(MFTDBUpdates MFTDBUpdates);

        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatus", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/GetServiceStatusResponse")]
        [ProtoBehavior]
        MFTServiceStatus GetServiceStatus(Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags);

        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/HubRequest", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/HubRequestResponse")]
        [ProtoBehavior]
        MELRADEXExceptionData HubRequest(MFTHubRequest Request);
    }

    /// <summary>The connector's callback: the hub's reply to a hub request.</summary>
    public interface ISPIHubCallback
    {
        [OperationContract(Action = "http://vendor.example/MELRADEXHub/ISPIHub/CallbackHubResponse", ReplyAction = "http://vendor.example/MELRADEXHub/ISPIHub/CallbackHubResponseResponse")]
        [ProtoBehavior]
        string CallbackHubResponse(MFTHubResponse Response);
    }
}
