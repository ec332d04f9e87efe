/*
 * Runs the status service in this process, with a client connector set against it. The test
 * subscribes and publishes through the same connector, then checks that the published package
 * comes back through the set's StatusPackagesEvent. The handler queues every package it gets, and
 * the test takes one with a 10 s limit. The subscribe call is awaited before publishing, so the
 * subscription is in place when the package is sent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BraleLix;
using JalmeDor;
using LandaRia;
using SPIStatusLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

public class StatusCallbackTests
{
    // A status package the status service sends a WCF subscriber reaches the subscriber's service
    // set event.
    [Fact]
    public async Task PublishedStatusReachesTheSubscribersServiceSetEvent()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = StatusOverTcpTests.LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;

        var Packages = new BlockingCollection<StatusPackage>();
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        // Each package of a batch is queued on its own, so a batch of several packages gives
        // several items.
        ConnectorSet.StatusPackagesEvent += (StatusPackages, ComServiceId) => { foreach (StatusPackage Package in StatusPackages) Packages.Add(Package); };
        try
        {
            // The service is hosted before the communicator set and connector are made, so the
            // connector has something to reach.
            using (new SPIStatus(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI)))
            {
                ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
                SPIConnector Connector = ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
                // The connector's own ComServerGuid is given as the ComServiceId, tying the
                // subscription to this connector.
                await Connector.StatusSubscribeAsync(new SubscribeRequest { RequestorMachine = LocalName, ComServiceId = Connector.ComServerGuid, DetailsNeeded = SubscribeRequest.StatusDetailFlags.Summary });
                await Connector.StatusPublishAsync(new PublisherInfo { Messages = "Scan complete" });

                StatusPackage Received;
                // TryTake returns false after 10000 ms with nothing queued, which fails the test.
                Assert.True(Packages.TryTake(out Received, 10000));
                Assert.Equal("Scan complete", Received.Messages);
            }
        }
        finally
        {
            // The using block has already disposed the status service by the time the connector
            // set is disposed here.
            ConnectorSet.Dispose();
            cSPI.Dispose();
        }
    }
}
