using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BraleLix;
using LandaRia;
using MFTHubLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

public class ConnectionLostTests
{
    // Stopping the hub the agent starts raises the connector set's ConnectionLost: the set's timer
    // pings the silent connector, the ping fails and the dropped hub connection is signalled.
    [Fact]
    public async Task StoppingTheHubRaisesConnectionLost()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = StatusOverTcpTests.LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;
        // Under Mono a call to a stopped hub fails only at its timeout: 10 s instead of 60 s.
        Config.FindOrCreateComputerConfig(LocalName).TimeoutSeconds = 10;

        var Lost = new ManualResetEventSlim();
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        ConnectorSet.ConnectionLost += (Connector, Ex) => Lost.Set();
        try
        {
            using (new MFTHub(Config, 0))
            {
                ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
                SPIConnector Connector = ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
                Assert.NotNull(await Connector.HubGetServiceStatusAsync());
            }
            Assert.True(Lost.Wait(60000));
        }
        finally
        {
            ConnectorSet.Dispose();
            cSPI.Dispose();
        }
    }
}
