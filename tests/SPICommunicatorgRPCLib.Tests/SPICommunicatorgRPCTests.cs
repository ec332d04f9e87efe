/*
 * Tests the gRPC communicator and the factory that hands out communicators by binding type. Each
 * test builds its configuration from the shared SPIBase, either through NewConnectorSet or inline,
 * then takes a connector from the set and builds a communicator from it, either directly or
 * through the factory. One test runs a hub in-process and checks that replies and a later
 * connection loss both surface through the connector set. Others use reflection on private members
 * to check the debug channel target, and check that failed connects come back as returned data on
 * two threads.
 */
using System;
using System.Reflection;
using System.Threading;
using BraleLix;
using JalmeDor;
using LandaRia;
using MFTConnectorLib;
using SPIComConfigLib;
using SPICommunicatorFactoryLib;
using SPICommunicatorgRPCLib;
using SPIStdEnumLib;
using Xunit;

public class SPICommunicatorgRPCTests
{
    /// <summary>
    /// Every SPIComConfig in these tests is built from this one instance.
    /// </summary>
    private static readonly SPIBase m_cSPI = new SPIBase("SPICommunicatorgRPCTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);

    /// <summary>A connector set on the project's factory whose configuration reaches this computer at localhost:Port.</summary>
    private static MELRADEXConnectorSet NewConnectorSet(int Port)
    {
        var ComConfig = new SPIComConfig(m_cSPI);
        // The entry is keyed by this computer's name but points at localhost, so asking the set
        // for this computer reaches the given local port.
        ComConfig.AddConnection(SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, "localhost", MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.None, Port);
        return new MELRADEXConnectorSet { clsSPIComConfig = ComConfig, CommunicatorFactory = new SPICommunicatorFactory() };
    }

    [Fact]
    public void HubRepliesComeBackThroughTheConnectorSetAndStoppingTheHubSignalsTheLoss()
    {
        string Computer = SPIStdBaseWLib.MachineName.LocalMachine.ComputerName;
        // The connection below uses whatever port the hub reports through GrpcPort, so no port
        // number is fixed in the test.
        using (var Hub = new MFTHubLib.MFTHub(0))
        using (var Lost = new ManualResetEventSlim())
        {
            var ComConfig = new SPIComConfig(m_cSPI);
            ComConfig.AddConnection(Computer, "localhost", MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.BindBasicGrpcBinding, MFTEnums.EncryptionTypes.None, Hub.GrpcPort);
            using (var Set = new MFTConnectorSet(m_cSPI, ComConfig, Guid.Empty, null))
            {
                // The handler is attached before any request, so a loss reported at any later
                // point sets the event.
                Set.ConnectionLost += (Connector, Ex) => Lost.Set();
                var Request = new MFTHubRequest { CommandText = "Rescan" };

                MFTHubResponse Response = Set.FindOrCreateMFTConnector(Computer).HubRequest(Request);

                Assert.Equal(Request.RequestId, Response.RequestId);
                // The hub echoes the request's id, and the expected text keeps its trailing space.
                Assert.Equal(string.Format("Request {0} accepted. ", Request.RequestId), Response.Message);
                // The hub stops while the connector set is still open, so the set is alive to
                // notice the silence.
                Hub.Dispose();
                // The connector set's timer (first pass after 30 s) pings the quiet hub and signals the loss.
                Assert.True(Lost.Wait(TimeSpan.FromSeconds(60)));
            }
        }
    }

    [Fact]
    public void DebugModeChannelToThisComputerGoesToTheLocalDebugAddress()
    {
        var Set = NewConnectorSet(8022);
        SPIConnector Connector = Set.FindOrCreateConnector(SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, MFTEnums.BindingTypes.BindBasicGrpcBinding);
        // The communicator traces and reads DebugMode through its own assembly's shared SPIBase.
        var Common = (SPIBase)typeof(SPICommunicatorgRPC).Assembly.GetType("SPIBaseSource").GetProperty("cSPI", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // The flag is set before the communicator is built, because the channel read below already
        // exists right after construction.
        Common.DebugMode = true;
        try
        {
            var Communicator = new SPICommunicatorgRPC(Connector, Set, Set.clsSPIComConfig);
            var Channel = (Grpc.Net.Client.GrpcChannel)typeof(SPICommunicatorgRPC).GetField("m_Channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Communicator);

            // The configured port 8022 is ignored: in debug mode a channel to this computer goes
            // to this fixed address.
            Assert.Equal("localhost:5001", Channel.Target);
        }
        finally
        {
            // DebugMode lives on a static shared object, so leaving it on would change other
            // tests' channels.
            Common.DebugMode = false;
        }
    }

    [Fact]
    public void FailedConnectIsReturnedAndLeavesTheClientLockFreeForAnotherThread()
    {
        var Set = NewConnectorSet(1);
        SPIConnector Connector = Set.FindOrCreateConnector(SPIStdBaseWLib.MachineName.LocalMachine.ComputerName, MFTEnums.BindingTypes.BindBasicGrpcBinding);
        var Communicator = new SPICommunicatorgRPC(Connector, Set, Set.clsSPIComConfig);
        MELRADEXExceptionData Updates = null;
        var Done = new ManualResetEventSlim();

        // Nothing listens on port 1, so both connects fail; the second call waits on the client lock the first one took.
        Assert.NotNull(Communicator.HubFileStatusRequest(new MFTFileStatusRequest()));
        // The second call runs on another thread, so it can finish only if the first call released
        // the client lock.
        System.Threading.Tasks.Task.Run(() => { Updates = Communicator.HubUIUpdates(new MFTDBUpdates()); Done.Set(); });
        // This thread stays alive in the wait, so a lock it kept is not freed as abandoned.
        Assert.True(Done.Wait(TimeSpan.FromSeconds(10)));
        // The second failure is also handed back as exception data instead of being thrown.
        Assert.NotNull(Updates);
    }

    [Fact]
    public void FactoryGivesTheCommunicatorOfTheBindingType()
    {
        var Set = NewConnectorSet(1);
        var Factory = new SPICommunicatorFactory();
        // No connection is configured for this name, yet the set still creates a connector for it.
        SPIConnector Connector = Set.FindOrCreateConnector("agent1", MFTEnums.BindingTypes.BindBasicGrpcBinding);

        Assert.IsType<SPICommunicatorgRPC>(Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set.clsSPIComConfig));
        // A basic HTTP binding gives the WCF communicator, while the UDP binding below has no
        // communicator and throws.
        Assert.IsType<TallaRen.SPICommunicatorWCF>(Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.BindBasicHttpBinding, Set.clsSPIComConfig));
        Assert.Throws<NotImplementedException>(() => Factory.GetCommunicator(Connector, Set, MFTEnums.BindingTypes.UDP, Set.clsSPIComConfig));
        // The communicator set is the same object for the same connector set, whether the SPIBase
        // passed is m_cSPI or null.
        Assert.Same(Factory.GetCommunicatorSet(m_cSPI, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set), Factory.GetCommunicatorSet(null, MFTEnums.BindingTypes.BindBasicGrpcBinding, Set));
    }
}
