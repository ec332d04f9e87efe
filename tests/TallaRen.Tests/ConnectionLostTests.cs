using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BraleLix;
using GalveZo;
using JalmeDor;
using LandaRia;
using MFTHubLib;
using SPIComServiceSetLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

public class ConnectionLostTests
{
    // Stopping the agent's services (the hub and the file I/O service) raises the connector set's
    // ConnectionLost: the set's timer pings the silent connector, the ping fails and the dropped hub
    // connection is signalled. The file I/O connection, dropped on its first failed call, is made
    // again once the services are started again: the next file I/O status request is answered.
    [Fact]
    public async Task StoppingTheAgentsServicesRaisesConnectionLostAndFileIOConnectsAgain()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = StatusOverTcpTests.LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;
        // Under Mono a call to a stopped hub fails only at its timeout: 10 s instead of 60 s.
        Config.FindOrCreateComputerConfig(LocalName).TimeoutSeconds = 10;
        // The file I/O service's own: its Dispose marks its program as terminating.
        var ServiceSPI = new SPIBase("TallaRenTestsFileIO", SPIBase.ProductIds.SureMFT | SPIBase.ProductIds.SureSync, "9.0.0", "9.0.0.0", false);
        JalviLia.MELRADEXThrottle.CreateThrottleClass(ServiceSPI);
        Func<FileIOService> StartFileIO = () => new FileIOService(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, ServiceSPI, new SPIBaseW(ServiceSPI), new ComServiceSet(ServiceSPI, Config));

        var Lost = new ManualResetEventSlim();
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        ConnectorSet.ConnectionLost += (Connector, Ex) => Lost.Set();
        try
        {
            // The client's communicator set first: the communicator takes the SPIBase of the first one.
            ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
            SPIConnector Connector = ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
            using (new MFTHub(Config, 0))
            using (StartFileIO())
            {
                Assert.NotNull(await Connector.HubGetServiceStatusAsync());
                Assert.NotNull(await Connector.GetIOServiceStatusAsync());
            }
            Assert.True(Lost.Wait(60000));
            await Assert.ThrowsAnyAsync<Exception>(() => Connector.GetIOServiceStatusAsync());
            Assert.False(Connector.FileIOConnected);

            // Started again: the next request connects again.
            using (StartFileIO())
                Assert.NotNull(await Connector.GetIOServiceStatusAsync());
        }
        finally
        {
            ConnectorSet.Dispose();
            ServiceSPI.Dispose();
            cSPI.Dispose();
        }
    }
}
