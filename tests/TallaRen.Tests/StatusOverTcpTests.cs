/*
 * Holds helpers the other TallaRen test classes share: a communicator factory that builds WCF
 * communicators and sets, and a config whose local computer listens on a free loopback port. Its
 * own test hosts a stub status service through SPIServiceBase and asks it for its service status
 * through a connector over TCP. The stub replies with a fixed version and a message built from the
 * caller's machine name, so the test can check both the reply and the name the connector sent. The
 * assembly attribute runs every test in the assembly one at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BraleLix;
using JalmeDor;
using LandaRia;
using MELRADEXComServiceBaseLib;
using SPIComConfigLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using TallaRen;
using Xunit;

// The tests host services and hubs in one process, the hubs answering on the one WS-Discovery
// group; run side by side, a status package was seen to miss its subscriber: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StatusOverTcpTests
{
    /// <summary>A status service with only GetServiceStatus answered, hosted through SPIServiceBase.</summary>
    private class StatusService : SPIServiceBase, ZalveDor.ISPIStatus
    {
        /// <summary>
        /// Echoes RequestorMachine after "from ", so the reply shows which machine name the
        /// connector passed.
        /// </summary>
        public StatusServiceStatus GetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags)
            => new StatusServiceStatus { ServiceVersionString = "9.0.0.0", StatusMessage = "from " + RequestorMachine };
        /// <summary>
        /// This member and the ones below give no exception data, an empty string or nothing; only
        /// GetServiceStatus is exercised.
        /// </summary>
        public MELRADEXExceptionData Publish(PublisherInfo PublisherInfo) => null;
        public MELRADEXExceptionData Subscribe(SubscribeRequest Request) => null;
        public MELRADEXExceptionData SendCommand(CommandRequest CommandRequest) => null;
        public MELRADEXExceptionData SendCommandCompletion(CommandRequest CommandResponse) => null;
        public MELRADEXExceptionData TraceRequest(RequestTrace Request) => null;
        public MELRADEXExceptionData SendConfiguration(string Config) => null;
        public string GetConfiguration(int Options) => "";
        public void RestartService(string AuthKey) { }
        public MELRADEXExceptionData MergeConfig(string ConnectionDB, string JobDisplayId, int Options) => null;
        public void SendMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized) { }
        public MELRADEXSerialized SendMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized) => null;
    }

    /// <summary>
    /// Both methods ignore BindingType and always build WCF objects; the other test classes create
    /// their connector sets with this factory.
    /// </summary>
    internal class Factory : ISPICommunicatorFactory
    {
        public ISPICommunicator GetCommunicator(SPIConnector Connector, MELRADEXConnectorSet ConnectorSet, MFTEnums.BindingTypes BindingType, SPIComConfig ComConfig)
            => new SPICommunicatorWCF(Connector, ConnectorSet, ComConfig);
        public ISPICommunicatorSet GetCommunicatorSet(SPIBase clsSPI, MFTEnums.BindingTypes BindingType, MELRADEXConnectorSet ConnectorSet)
            => new MELRADEXCommunicatorSetWCF(clsSPI, ConnectorSet);
    }

    /// <summary>A configuration whose local computer listens on a free loopback port.</summary>
    internal static SPIComConfig LocalConfig(SPIBase cSPI)
    {
        // Port 0 makes the operating system pick a free port; the listener is stopped at once so
        // the hosted service can bind it.
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        // A new temp file on each call gives every test its own config file.
        var Config = new SPIComConfig(cSPI) { ConfigPath = System.IO.Path.GetTempFileName() };
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        return Config;
    }

    [Fact]
    public async Task HostedStatusServiceAnswersTheCommunicatorOverNetTcp()
    {
        // The product id MFTEntStatus and MFTFileStatus start with; StatusWebConfig's (StatusWeb) takes the same category.
        var cSPI = new SPIBase("TallaRenTests", SPIBase.ProductIds.MFT, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;

        var Service = new StatusService();
        // The service is started from the contract type, the config's status service name and the
        // config, before any connector exists.
        Service.StartService(typeof(ZalveDor.ISPIStatus), Config.ServiceName_StatusService, Config);
        // Starts as null so the finally block's ?. skips Dispose if building the set throws.
        MELRADEXConnectorSet ConnectorSet = null;
        try
        {
            // The latency table starts empty.
            ConnectorSet = new MELRADEXConnectorSet { clsSPIComConfig = Config, CommunicatorFactory = new Factory(), ConnectionsLatency = new System.Collections.Generic.Dictionary<string, float>() };
            ConnectorSet.CommunicatorSet = ConnectorSet.CommunicatorFactory.GetCommunicatorSet(cSPI, MFTEnums.BindingTypes.TCP, ConnectorSet);
            SPIConnector Connector = ConnectorSet.FindOrCreateConnector(LocalName, MFTEnums.BindingTypes.TCP, MFTEnums.Server_ServiceConfigsFlags.None, "127.0.0.1");
            StatusServiceStatus Status = await Connector.StatusGetServiceStatusAsync(StatusServiceStatus.Status_Flags.None);
            Assert.Equal("9.0.0.0", Status.ServiceVersionString);
            Assert.Equal("from " + LocalName, Status.StatusMessage);
        }
        finally
        {
            ConnectorSet?.Dispose();
            // Abort shuts the host at once rather than waiting for a graceful close.
            Service.ServiceHost.Abort();
            cSPI.Dispose();
        }
    }
}
