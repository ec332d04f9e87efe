using System;
using System.Threading.Tasks;
using BraleLix;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPICommunicatorFactoryLib;
using SPICommunicatorgRPCLib;
using SPIStdEnumLib;
using Xunit;

public class SPICommunicatorgRPCTests
{
    private static readonly SPIBase m_cSPI = new SPIBase("SPICommunicatorgRPCTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);

    /// <summary>A connector set on the project's factory whose configuration reaches this computer at localhost:Port.</summary>
    private static MELRADEXConnectorSet NewConnectorSet(int Port)
    {
        var ComConfig = new SPIComConfig(m_cSPI);
        ComConfig.AddConnection(SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, "localhost", MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.None, Port);
        return new MELRADEXConnectorSet { clsSPIComConfig = ComConfig, CommunicatorFactory = new SPICommunicatorFactory() };
    }

    [Fact]
    public async Task HubRequestOverGrpcWebReachesTheHubAndItsReplyComesBack()
    {
        using (var Hub = new MFTHubLib.MFTHub(0))
        {
            var Set = NewConnectorSet(Hub.GrpcPort);
            SPIConnector Connector = Set.FindOrCreateConnector("localhost", MFTEnums.BindingTypes.BindBasicGrpcBinding, MFTEnums.Server_ServiceConfigsFlags.None, "localhost");
            var Request = new MFTHubRequest { RequesterGroups = "Users", CommandText = "Rescan" };

            await Connector.HubRequestAsync(Request);

            var Received = Assert.IsType<GRPCContracts.HubRequest>(Hub.LastRequest);
            Assert.Equal(Request.RequestId.ToString(), Received.RequestIdString);
            Assert.Equal("Rescan", Received.CommandText);
            Assert.Null(await Connector.HubFileStatusRequestAsync(new MFTFileStatusRequest { RequesterGroups = "Users" }));
        }
    }

    [Fact]
    public void FactoryGivesTheCommunicatorOfTheBindingType()
    {
        var Set = NewConnectorSet(1);
        var Factory = new SPICommunicatorFactory();
        SPIConnector Connector = Set.FindOrCreateConnector("agent1", MFTEnums.BindingTypes.BindBasicGrpcBinding);

        Assert.IsType<SPICommunicatorgRPC>(Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set.clsSPIComConfig));
        Assert.IsType<TallaRen.SPICommunicatorWCF>(Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.BindBasicHttpBinding, Set.clsSPIComConfig));
        Assert.Throws<NotImplementedException>(() => Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.UDP, Set.clsSPIComConfig));
        Assert.Same(Factory.GetCommunicatorSet(m_cSPI, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set), Factory.GetCommunicatorSet(null, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set));
    }
}
