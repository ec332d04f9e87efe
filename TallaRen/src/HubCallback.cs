/*
 * Receives callbacks from the hub through the MELRADEXHubProxy.ISPIHubCallback contract and
 * re-raises status packages, database updates and hub responses as its three internal events. Each
 * callback first checks whether its event has subscribers; if it has, the callback passes the
 * invocation to SPIBaseSource.cSPI.RunAsTask instead of calling the subscribers itself. With no
 * subscribers the incoming data is dropped.
 */
using System;
using System.ServiceModel;

using JalmeDor;

using MELRADEXServiceBusLib;


namespace TallaRen
{
	/// <summary>
	/// Multiple concurrency without the synchronization context lets WCF deliver callbacks on its
	/// own threads at the same time, so subscribers can be called concurrently.
	/// </summary>
	[CallbackBehavior (ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
	internal class HubCallback : MELRADEXHubProxy.ISPIHubCallback
	{
        internal delegate void StatusesEventHandler (MFTFileStatusPkg FileStatusPkg);
        internal delegate void DBUpdatesEventHandler (MFTDBUpdates MFTDBUpdates);
        internal delegate void HubResponseEventHandler (MFTHubResponse Response);

        internal event StatusesEventHandler Statuses;
        internal event DBUpdatesEventHandler DBUpdates;
        internal event HubResponseEventHandler HubResponse;

        public void CallbackStatuses(MFTFileStatusPkg FileStatusPkg)
        {
            if(Statuses != null)
            {
                SPIBaseSource.cSPI.RunAsTask<bool>(() => { Statuses(FileStatusPkg); return true; });
            }
        }

        public void CallbackMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }

        public string CallbackStatusesWithReply(MFTFileStatusPkg FileStatusPkg)
        {
            // The reply is whatever RunAsTask returns for a lambda that raises Statuses through
            // CallbackStatuses and yields an empty string.
            return SPIBaseSource.cSPI.RunAsTask(() => {
                CallbackStatuses(FileStatusPkg);
                return "";
            });
        }

        public string CallbackDBUpdates(MFTDBUpdates MFTDBUpdates)
        {
            if (DBUpdates != null)
            {
                SPIBaseSource.cSPI.RunAsTask<bool>(() => { DBUpdates(MFTDBUpdates); return true; });
            }
            // Null is returned whether or not the event had subscribers.
            return null;
        }

        public string CallbackHubResponse(MFTHubResponse Response)
        {
            if (HubResponse != null)
            {
                SPIBaseSource.cSPI.RunAsTask<bool>(() => { HubResponse(Response); return true; });
            }
            return null;
        }

        public MELRADEXSerialized CallbackMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized)
        {
            throw new NotImplementedException();
        }
    }
}
