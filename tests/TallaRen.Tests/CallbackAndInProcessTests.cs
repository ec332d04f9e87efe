using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using BraleLix;
using LandaRia;
using MELRADEXServiceBusLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using TallaRen;
using Xunit;

public class CallbackAndInProcessTests
{
    private static int ActiveRequestCount(SPICommunicatorWCF Communicator)
        => (int)typeof(SPICommunicatorWCF).GetField("m_ActiveRequestCount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Communicator);

    // The managed MFT program reaches a computer whose client creates the connection over the status
    // service's callback channel; a configuration merge while that computer has no callback
    // connection ends the attempt, and leaves the communicator's count of requests in flight as it was.
    [Fact]
    public async Task MergeConfigOverTheCallbackChannelLeavesTheActiveRequestCountAsItWas()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false, SPIBase.SPIProgramIds.ManagerMFT);
        var Config = StatusOverTcpTests.LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        // BraleLix keeps an SPIBase of its own, which the connector asks for the program: the
        // program's SPIBase takes its place while the test runs, as in that program.
        FieldInfo BraleLixSPI = typeof(SPIConnector).Assembly.GetType("SPIBaseSource").GetField("_cSPI", BindingFlags.Static | BindingFlags.NonPublic);
        object SavedBraleLixSPI = BraleLixSPI.GetValue(null);
        BraleLixSPI.SetValue(null, cSPI);
        try
        {
            ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
            SPIConnector Connector = ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
            Assert.False(Connector.UseDirectConnection);
            var Communicator = (SPICommunicatorWCF)ConnectorSet.FindCommunicatorByComputerName(LocalName);

            Assert.True(await Connector.StatusMergeConfigAsync("<Config/>", "Job 1", 0));
            Assert.Equal(0, ActiveRequestCount(Communicator));
        }
        finally
        {
            BraleLixSPI.SetValue(null, SavedBraleLixSPI);
            ConnectorSet.Dispose();
            cSPI.Dispose();
        }
    }

    // The in-process connect to the file I/O service fails while that service does not run in this
    // process; the next connect tries again and fails again instead of answering as connected.
    [Fact]
    public async Task FailedInProcessFileIOConnectIsNotTakenForAConnectionNextTime()
    {
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = StatusOverTcpTests.LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;
        var ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new StatusOverTcpTests.Factory(), ConnectionsLatency = new Dictionary<string, float>() };
        var SavedService = SPIIOBus.ptrFileIOService;
        var SavedResponse = SPIIOBus.ptrFileIOResponse;
        var SavedRequest = SPIIOBus.ptrFileIORequestViaCallback;
        SPIIOBus.ptrFileIOService = null;
        SPIIOBus.ptrFileIOResponse = null;
        try
        {
            ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
            ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
            var Communicator = (SPICommunicatorWCF)ConnectorSet.FindCommunicatorByComputerName(LocalName);

            Assert.NotNull((await Communicator.FileIOConnectToHubAsync(Guid.NewGuid(), "Job 1")).MELRADEXEx);
            Assert.NotNull((await Communicator.FileIOConnectToHubAsync(Guid.NewGuid(), "Job 1")).MELRADEXEx);
        }
        finally
        {
            SPIIOBus.ptrFileIOService = SavedService;
            SPIIOBus.ptrFileIOResponse = SavedResponse;
            SPIIOBus.ptrFileIORequestViaCallback = SavedRequest;
            ConnectorSet.Dispose();
            cSPI.Dispose();
        }
    }
}
