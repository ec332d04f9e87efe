using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BraleLix;
using JalmeDor;
using LandaRia;
using MELRADEXServiceBusLib;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIFileJrnlLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

public class SPIFileJrnlTests
{
    /// <summary>A configuration whose local computer listens on a free loopback port.</summary>
    private static SPIComConfig LocalConfig(SPIBase cSPI)
    {
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        var Config = new SPIComConfig(cSPI) { ConfigPath = Path.GetTempFileName() };
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        return Config;
    }

    // A monitor request from an in-process client (the service bus path) is answered. Off Windows the
    // journal stand-in reports the real file system of the folder's volume, and the service refuses
    // any but NTFS and ReFS: the answer carries that journal refusal.
    [Fact]
    public void MonitorRequestAnsweredWithTheRefusalOfTheVolumesFileSystem()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        var Responses = new BlockingCollection<ResponseToRequest>();
        var Clients = new MELRADEXConnectorSet();
        Clients.Response += Response => Responses.Add(Response);

        using (new ServiceBus(Clients))
        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        {
            var Request = new RequestMonitor
            {
                RequestId = Guid.NewGuid(), JobId = Guid.NewGuid(), JobKey = Guid.NewGuid(), JobDisplayId = "JrnlTest",
                RequestType = RequestMonitor.RequestTypes.StartMonitor, RelationId = 1, RootPath = "C:" + Path.GetTempPath().Replace('/', '\\'),
                RequestorMachine = "HUB", ViaServiceBus = true
            };
            Assert.Null(Jrnl.QueueRequest(Request));
            Assert.True(Responses.TryTake(out ResponseToRequest Started, 10000));
            Assert.Equal(Request.RequestId, Started.RequestId);
            Assert.NotNull(Started.ExData);
            Assert.Equal(SPIBase.EventCategory.MFTJournal, Started.ExData.EventCategory);
        }
    }
    // Over WCF (the journal service's callbacks to a client's service set): a monitor request is
    // answered with the refusal, and a lock list that asks for the other jobs' locks gets them back.
    [Fact]
    public void MonitorAnswerAndLockListReachAClientOverWcf()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;

        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        using (var Clients = new ComServiceSet(cSPI, Config))
        {
            var Responses = new BlockingCollection<ResponseToRequest>();
            var LockLists = new BlockingCollection<LockList>();
            Clients.Response += Response => Responses.Add(Response);
            Clients.LockListFromService += LockList => LockLists.Add(LockList);
            SPIConnector Connector = Clients.FindOrCreateServiceItem(LocalName, "127.0.0.1").Connector;

            Guid JobKey = Guid.NewGuid();
            Guid RequestId = Guid.NewGuid();
            Connector.JrnlQueueMonRequest(new RequestMonitor
            {
                RequestId = RequestId, JobId = Guid.NewGuid(), JobKey = JobKey, JobDisplayId = "JrnlTest",
                RequestType = RequestMonitor.RequestTypes.StartMonitor, RelationId = 1, RootPath = "C:\\", RequestorMachine = LocalName
            });
            Assert.True(Responses.TryTake(out ResponseToRequest Started, 10000));
            Assert.Equal(RequestId, Started.RequestId);
            Assert.NotNull(Started.ExData);

            Connector.JrnlSendLockList(new LockList { JobKey = JobKey, Flags = LockList.LockList_Flags.StartOfCompleteList | LockList.LockList_Flags.EndOfCompleteList | LockList.LockList_Flags.ReturnLockList });
            Assert.True(LockLists.TryTake(out LockList Reply, 10000));
            Assert.True((Reply.Flags & LockList.LockList_Flags.LocksFromService) != 0);
        }
    }

    // The trace request a client sends on connecting names only its sender (agent, hub service or
    // program): the journal service accepts it; a type it does not know is still refused.
    [Fact]
    public void ConnectTraceRequestFromAgentAccepted()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        {
            Assert.Null(Jrnl.ExecuteRequest(new RequestTrace { RequestType = RequestTrace.RequestTypes.FromAgent, RequestorMachine = "AGENT" }));
            Assert.NotNull(Jrnl.ExecuteRequest(new RequestTrace { RequestType = RequestTrace.RequestTypes.RequestStatsData }));
        }
    }
}
