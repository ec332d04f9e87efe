/*
 * Starts a hub on a free loopback port and checks that a client connector set finds it twice.
 * First it is found by probing when the client begins listening for announcements, and then by the
 * announcement a second hub instance makes when it starts. The found connector must be marked as
 * an auto-discovered hub, and the client's config must take the hub's port. The client config is
 * built with IMSvrBrkr as its product id, which is the id the hub announces.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BraleLix;
using LandaRia;
using MFTHubLib;
using SPIComConfigLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using TallaRen;
using Xunit;

public class DiscoveryTests
{
    [Fact]
    public void HubIsFoundByProbeThenByItsOnlineAnnouncement()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        var HubConfig = new SPIComConfig(cSPI) { ConfigPath = Path.GetTempFileName() };
        HubConfig.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);

        // Only these products take a hub's announcement (the hub announces IMSvrBrkr).
        var Config = new SPIComConfig(cSPI, SPIBase.ProductIds.IMSvrBrkr) { ConfigPath = Path.GetTempFileName() };
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        var CommunicatorSet = new MELRADEXCommunicatorSetWCF(cSPI, ConnectorSet);
        ConnectorSet.CommunicatorSet = CommunicatorSet;
        // The AgentDiscovered handler may run on another thread; the blocking collection hands
        // each found connector to the test.
        var Discovered = new BlockingCollection<SPIConnector>();
        ConnectorSet.AgentDiscovered += Connector => Discovered.Add(Connector);
        try
        {
            using (new MFTHub(HubConfig, 0))
            {
                // A zero timeout on the next TryTake means the probe answer must already be
                // handled by the time ListenForAnnouncements returns.
                CommunicatorSet.ListenForAnnouncements();
                SPIConnector Found;
                Assert.True(Discovered.TryTake(out Found, 0));
                Assert.True(Found.IsMFTHub && Found.AutoDiscovered);
                // The port recorded for this computer through discovery must be the hub's port.
                Assert.Equal(Port, Config.FindOrCreateComputerConfig(MachineName.LocalMachine.ComputerName).CurConnPort);
            }
            // The first hub has been disposed; this new instance's online announcement must arrive
            // within 10 s.
            using (new MFTHub(HubConfig, 0))
            {
                Assert.True(Discovered.TryTake(out _, 10000));
            }
        }
        finally
        {
            CommunicatorSet.Dispose();
            cSPI.Dispose();
        }
    }
}
