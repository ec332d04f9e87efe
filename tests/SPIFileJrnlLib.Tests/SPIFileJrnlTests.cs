using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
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

    // A monitor request from an in-process client (the service bus path) is answered, and a file
    // written in the watched folder comes back as a monitor event.
    [Fact]
    public void MonitorRequestAnsweredWithEventsForChangedFile()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        string Folder = Path.Combine(Path.GetTempPath(), "JrnlTest" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "Sub"));

        var Responses = new BlockingCollection<ResponseToRequest>();
        var Events = new BlockingCollection<MonitorEvent>();
        var Clients = new MELRADEXConnectorSet();
        Clients.Response += Response => Responses.Add(Response);
        Clients.MonitorEvents += (ResponseMonitorEvents Response, ref bool SendMore) => { foreach (MonitorEvent Event in Response.Events) Events.Add(Event); };

        using (new ServiceBus(Clients))
        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        {
            // Off Windows the journal stand-in maps drive "C:" onto "/".
            string RootPath = Path.DirectorySeparatorChar == '/' ? "C:" + Folder.Replace('/', '\\') : Folder;
            var Request = new RequestMonitor
            {
                RequestId = Guid.NewGuid(), JobId = Guid.NewGuid(), JobKey = Guid.NewGuid(), JobDisplayId = "JrnlTest",
                RequestType = RequestMonitor.RequestTypes.StartMonitor, RelationId = 1, RootPath = RootPath,
                RequestorMachine = "HUB", ViaServiceBus = true
            };
            Assert.Null(Jrnl.QueueRequest(Request));
            Assert.True(Responses.TryTake(out ResponseToRequest Started, 10000));
            Assert.Equal(Request.RequestId, Started.RequestId);
            Assert.Null(Started.ExData);

            File.WriteAllText(Path.Combine(Folder, "Sub", "changed.txt"), "new content");

            MonitorEvent Found = null;
            while (Found == null && Events.TryTake(out MonitorEvent Event, 10000))
                if (Event.FileName == "changed.txt") Found = Event;
            Assert.NotNull(Found);
            Assert.Equal("Sub", Found.Subfolder);
            Assert.Equal(1, Found.RelationId);
        }
        Directory.Delete(Folder, true);
    }
    // Over WCF (the journal service's callbacks to a client's service set): a monitor request is
    // answered, a lock list that asks for the other jobs' locks gets them back, and a file written
    // in the watched folder comes back as a monitor event.
    [Fact]
    public void MonitorEventsAndLockListReachAClientOverWcf()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        string LocalName = MachineName.LocalMachine.ComputerName;
        string Folder = Path.Combine(Path.GetTempPath(), "JrnlTest" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);

        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        using (var Clients = new ComServiceSet(cSPI, Config))
        {
            var Responses = new BlockingCollection<ResponseToRequest>();
            var LockLists = new BlockingCollection<LockList>();
            var Events = new BlockingCollection<MonitorEvent>();
            Clients.Response += Response => Responses.Add(Response);
            Clients.LockListFromService += LockList => LockLists.Add(LockList);
            Clients.MonitorEvents += (ResponseMonitorEvents Response, ref bool SendMore) => { foreach (MonitorEvent Event in Response.Events) Events.Add(Event); };
            SPIConnector Connector = Clients.FindOrCreateServiceItem(LocalName, "127.0.0.1").Connector;

            // Off Windows the journal stand-in maps drive "C:" onto "/".
            string RootPath = Path.DirectorySeparatorChar == '/' ? "C:" + Folder.Replace('/', '\\') : Folder;
            Guid JobKey = Guid.NewGuid();
            Connector.JrnlQueueMonRequest(new RequestMonitor
            {
                RequestId = Guid.NewGuid(), JobId = Guid.NewGuid(), JobKey = JobKey, JobDisplayId = "JrnlTest",
                RequestType = RequestMonitor.RequestTypes.StartMonitor, RelationId = 1, RootPath = RootPath, RequestorMachine = LocalName
            });
            Assert.True(Responses.TryTake(out ResponseToRequest Started, 10000));
            Assert.Null(Started.ExData);

            Connector.JrnlSendLockList(new LockList { JobKey = JobKey, Flags = LockList.LockList_Flags.StartOfCompleteList | LockList.LockList_Flags.EndOfCompleteList | LockList.LockList_Flags.ReturnLockList });
            Assert.True(LockLists.TryTake(out LockList Reply, 10000));
            Assert.True((Reply.Flags & LockList.LockList_Flags.LocksFromService) != 0);

            File.WriteAllText(Path.Combine(Folder, "changed.txt"), "new content");
            MonitorEvent Found = null;
            while (Found == null && Events.TryTake(out MonitorEvent Event, 10000))
                if (Event.FileName == "changed.txt") Found = Event;
            Assert.NotNull(Found);
        }
        Directory.Delete(Folder, true);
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

    // A client whose version string is missing, malformed or too old gets a status back that
    // tells it to upgrade.
    [Fact]
    public void OldClientVersionToldToUpgrade()
    {
        var cSPI = new SPIBase("SPIFileJrnlTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = LocalConfig(cSPI);
        using (var Jrnl = new SPIFileJrnl(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config)))
        {
            foreach (string Version in new[] { "", "8.0", "7.0.0.0" })
            {
                JrnlServiceStatus Status = Jrnl.GetServiceStatus(Guid.Empty, 0, "CLIENT", Version, 0);
                Assert.NotNull(Status);
                Assert.True((Status.Flags & JrnlServiceStatus.JrnlStatus_Flags.ClientMustUpgrade) != 0);
            }
        }
    }
}
