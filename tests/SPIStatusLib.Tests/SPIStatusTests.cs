/*
 * Hosts the status service in this process on a free loopback TCP port and checks that a package
 * one WCF duplex client publishes reaches another client that subscribed first. The Subscriber
 * callback keeps the first package it gets and sets an event, and the test waits on that event.
 * The subscribe call is made before the publish call, so the subscriber is registered by the time
 * the package goes out. Both channel factories are aborted before the status service is disposed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIStatusLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;
using ZalveDor;

/// <summary>
/// Each run builds its own config file, port and service, so nothing is shared between runs.
/// </summary>
public class SPIStatusTests
{
    /// <summary>A subscriber's callback: keeps the first status package it is sent.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    private class Subscriber : ISPIStatusCallback
    {
        /// <summary>
        /// Stays unset until a package arrives; the test waits on it for at most 10 s and fails on
        /// timeout.
        /// </summary>
        public readonly ManualResetEvent Received = new ManualResetEvent(false);
        /// <summary>
        /// Assigned before Received is set, so the test reads it only after the wait has succeeded.
        /// </summary>
        public StatusPackage Package;
        /// <summary>
        /// Keeps only element 0 of the batch; a later callback overwrites the kept package.
        /// </summary>
        public void CallbackStatusPackages(StatusPackage[] StatusPackages, Guid ComServiceId) { Package = StatusPackages[0]; Received.Set(); }
        /// <summary>
        /// This member and the ones below only satisfy the callback contract: they do nothing or
        /// return empty or null answers, and the test never checks them.
        /// </summary>
        public string CallbackStatusPackagesWithReply(StatusPackage[] StatusPackages, Guid ComServiceId) => "";
        public void CallbackObjectChanged(ObjectChange ObjectChange, Guid ComServiceId) { }
        public string CallbackObjectChangedWithReply(ObjectChange ObjectChange, Guid ComServiceId) => "";
        public void CallbackStatusPublisherRequest(PublisherRequest StatusNeedChangeInfo) { }
        public string CallbackStatusPublisherRequestWithReply(PublisherRequest StatusNeedChangeInfo) => "";
        public void CallbackCommand(CommandRequest CommandRequest, Guid ComServiceId) { }
        public string CallbackCommandWithReply(CommandRequest CommandRequest, Guid ComServiceId) => "";
        public void CallbackCommandCompleted(CommandRequest CommandRequest, Guid ComServiceId) { }
        public string CallbackCommandCompletedWithReply(CommandRequest CommandRequest, Guid ComServiceId) => "";
        public LicenseUpdate CallbackLicenseUpdate(LicenseUpdate ServiceLicenses) => null;
        public MELRADEXExceptionData MergeConfigCallback(string ConnectionDB, string JobDisplayId, int Options) => null;
        public void CallbackMELRADEXSerialized(MELRADEXSerialized MELRADEXSerialized) { }
        public MELRADEXSerialized CallbackMELRADEXSerializedWithReply(MELRADEXSerialized MELRADEXSerialized) => null;
        public MELRADEXExceptionData CallbackTraceRequest(RequestTrace Request) => null;
        public StatusServiceStatus CallbackGetServiceStatus(Guid JobId, int ProgramType, string RequestorMachine, string ClientVersionString, int ClientFlags) => null;
        public void CallbackRestartService(string AuthKey) { }
    }

    [Fact]
    public void SubscriberReceivesWhatAnotherClientPublishes()
    {
        var cSPI = new SPIBase("SPIStatusTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        // Binding to port 0 makes the operating system pick a free port; the listener is stopped
        // at once so the status service can bind that port.
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        // A fresh temp file as the config path keeps the test away from any installed
        // configuration.
        var Config = new SPIComConfig(cSPI) { ConfigPath = System.IO.Path.GetTempFileName() };
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);

        using (var Status = new SPIStatus(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI)))
        {
            // The clients reuse the hosted endpoint's own binding and address, so they match the
            // service without any configuration of their own.
            ServiceEndpoint Endpoint = Status.ServiceHost.Description.Endpoints[0];
            var Sub = new Subscriber();
            // The InstanceContext routes the service's callbacks on this channel to Sub.
            var SubFactory = new DuplexChannelFactory<ISPIStatus>(new InstanceContext(Sub), Endpoint.Binding, Endpoint.Address);
            // The publisher needs a callback object for the duplex channel, but what it receives
            // is never checked.
            var PubFactory = new DuplexChannelFactory<ISPIStatus>(new InstanceContext(new Subscriber()), Endpoint.Binding, Endpoint.Address);
            try
            {
                ISPIStatus SubClient = SubFactory.CreateChannel();
                // A null result means the service returned no exception data.
                Assert.Null(SubClient.Subscribe(new SubscribeRequest { RequestorMachine = "SUBSCRIBER", ComServiceId = Guid.NewGuid(), DetailsNeeded = SubscribeRequest.StatusDetailFlags.Summary }));

                // A new JobId lets the assertions tell this package apart from any other.
                Guid JobId = Guid.NewGuid();
                ISPIStatus PubClient = PubFactory.CreateChannel();
                Assert.Null(PubClient.Publish(new PublisherInfo { JobId = JobId, PublisherMachine = "PUBLISHER", Messages = "Scan complete" }));

                // WaitOne returns false after 10000 ms with no package, which fails the test.
                Assert.True(Sub.Received.WaitOne(10000));
                Assert.Equal(JobId, Sub.Package.JobId);
                Assert.Equal("PUBLISHER", Sub.Package.PublisherMachine);
                Assert.Equal("Scan complete", Sub.Package.Messages);
            }
            finally
            {
                // Abort closes the factories at once without the graceful close handshake.
                SubFactory.Abort();
                PubFactory.Abort();
            }
        }
    }
}
