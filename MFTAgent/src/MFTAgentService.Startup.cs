using System;
using System.Linq;

using LandaRia;
using SPIStdBaseWLib;

using static SPIStdEnumLib.MFTEnums;
using static SPIStdEnumLib.SPIEnums;

namespace MFTAgent
{
    public partial class MFTAgentService
    {
        /// <summary>
        /// Runs once on its own task after OnStart. Loads this computer's communication
        /// configuration, then creates and opens, in this order, the service set (the services
        /// below take it), the file journal, file I/O and status services with the trace options
        /// of the command line, the service bus (it takes the service set and the file I/O
        /// service), and the hub, whose services the service set then connects to; a computer that
        /// discovers other services then listens for hubs' announcements. Any failure
        /// stops the service, so OnStop disposes what was already opened. ComConfigPath, when
        /// given (a test's own file), replaces this computer's configuration file.
        /// </summary>
        internal void StartupThread(string ComConfigPath = null)
        {
            int Lvl = 0;
            try
            {
                //INITIALIZE
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                //PROCESS
                Lvl = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".StartupThread", SPIBase.EnterExitTraceLevels.Low);   //SPIEnter/Exit

                //LOAD THIS COMPUTER'S CONFIGURATION (CREATED WHEN MISSING)
                var ComConfig = new SPIComConfigLib.SPIComConfig(SPIBaseSource.cSPI);
                if (ComConfigPath != null)
                    ComConfig.ConfigPath = ComConfigPath;
                ComConfig.InitServiceConfig2(true, true);
                m_Config = ComConfig.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "", AgentConfig_Flags.IsLocalAgent);

                bool TraceMemory = (m_TraceRequestFlags & LogDetailLevels.LogMemBeg) != 0;

                //SERVICE SET - CONNECTIONS TO THE SERVICES OF OTHER COMPUTERS
                m_ServiceSet = new SPIComServiceSetLib.ComServiceSet(SPIBaseSource.cSPI, ComConfig);

                //SEVERE DATABASE ERRORS RESTART THE SERVICE
                WelreRix.EntityHelper.SevereDBErrorCallback = ProcessDBSevereError;

                //SERVICES (THE FILE I/O SERVICE'S REQUESTS USE THE SHARED THROTTLE)
                JalviLia.MELRADEXThrottle.CreateThrottleClass(SPIBaseSource.cSPI);
                m_FileJrnl = new SPIFileJrnlLib.SPIFileJrnl(m_TraceJrnlServices, m_TraceRequestFlags, ComConfig, TraceMemory, SPIBaseSource.cSPI, cSPIW, m_ServiceSet);
                m_FileIOService = new GalveZo.FileIOService(m_TraceIOServices, m_TraceRequestFlags, ComConfig, TraceMemory, SPIBaseSource.cSPI, cSPIW, m_ServiceSet);
                m_StatusService = new SPIStatusLib.SPIStatus(m_TraceStatusServices, m_TraceRequestFlags, ComConfig, TraceMemory, SPIBaseSource.cSPI, cSPIW);
                // The journal and file I/O services leave their own log task set: start-up logs under its own again.
                SPIBaseSource.cSPI.LogTaskId = ModuleName;

                //SERVICE BUS - IN-PROCESS PATH BETWEEN THE SERVICE SET AND THE SERVICES
                m_ServiceBus = new MELRADEXServiceBusLib.ServiceBus(m_ServiceSet, m_FileIOService);

                //HUB - ITS gRPC PORT IS THAT OF A gRPC LISTENING CONFIGURATION (0 = ANY FREE PORT)
                int GrpcPort = m_Config.DestinationConfigs.Where(c => c.BindingType == BindingTypes.Grpc).Select(c => c.Port).FirstOrDefault();
                m_HubService = new MFTHubLib.MFTHub(ComConfig, GrpcPort);
                ConnectToEndpointHub(m_Config.ComputerName);

                //DISCOVERY - HUBS' ANNOUNCEMENTS, WHEN THIS COMPUTER DISCOVERS OTHER SERVICES (THE FIND WAITS ON ITS OWN TASK)
                if (m_Config.DiscoverOtherServices)
                    SPIBaseSource.cSPI.StartNewTask(() => m_ServiceSet.CommunicatorSet.ListenForAnnouncements(), System.Threading.Tasks.TaskCreationOptions.LongRunning);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("Services started on " + m_Config.ComputerName, true, true);
            }
            catch (Exception Excep)
            {
                SPIBaseSource.SPI_AssertErrAttach(Excep);     //SAVE EXCEPTION

                //STOP
                Stop();
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(Lvl);                               //SPIEnter/Exit
            }
        }

        /// <summary>
        /// Asks the service control manager for more time. Mono's ServiceBase (mono-service) has no
        /// control manager to ask and throws NotImplementedException; there the request is skipped.
        /// </summary>
        private new void RequestAdditionalTime(int milliseconds)
        {
            try
            {
                base.RequestAdditionalTime(milliseconds);
            }
            catch (NotImplementedException)
            {
                //NOT AVAILABLE UNDER mono-service
            }
        }
    }
}
