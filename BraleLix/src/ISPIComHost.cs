using System;
using JalmeDor;
using SPIStdEnumLib;
using LandaRia;
using SPIComConfigLib;
using SPICryptoLib;

namespace BraleLix
{
    /// <summary>
    /// Interface of the base-level host that owns this communicator object to call back into the services for notifications / updating.
    /// </summary>
    /// <remarks>
    /// Callbacks will be made on (remain within) the same thread that the host object makes the call.
    /// </remarks>
    public interface ISPIComHost
    {
        /// <summary>
        /// Each call returns the host's error data rather than throwing, and runs on the calling
        /// thread.
        /// </summary>
        MELRADEXExceptionData HostTraceRequest(MFTTraceRequest Request);
        MELRADEXExceptionData HostFileStatusRequest(MFTFileStatusRequest Request);
        MELRADEXExceptionData HostUIUpdates(MFTDBUpdates MFTDBUpdates);
        /// <summary>
        /// Called with the requester's job, program type, machine, version and flags so the host
        /// can build a status for that caller.
        /// </summary>
        MFTServiceStatus HostGetServiceStatus(Guid JobId, int RequesterProgramType, string RequesterMachine, string ClientVersionString, int ClientFlags);
        MELRADEXExceptionData HostHubRequest(MFTHubRequest Request);
    }
}
