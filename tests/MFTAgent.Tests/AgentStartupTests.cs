using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalmeDor;
using LandaRia;
using MELRADEXServiceBusLib;
using MFTAgent;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

// The agent's start-up (StartupThread) on a configuration file of its own, listening on a
// free local port, opens services that answer; OnStop (Stop under Mono) disposes them.
public class AgentStartupTests
{
    [Fact]
    public void StartupOpensServicesThatAnswerAndStopDisposesThem()
    {
        string Folder = Path.Combine(Path.GetTempPath(), "MFTAgentTest" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(Folder);
        // The agent's traces go under PUBLIC instead of the machine-wide folder.
        Environment.SetEnvironmentVariable("PUBLIC", Folder);
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();

        var Agent = new MFTAgentService();
        SPIBase cSPI = SPIBaseSource.cSPI;
        var Config = new SPIComConfig(cSPI) { ConfigPath = Folder + "SPIComConfig.xml" };
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        Config.WriteXMLDatabase();
        try
        {
            Agent.StartupThread(Config.ConfigPath);

            // As a program in the agent's process asks: the status service over its port, the
            // file I/O service through the in-process bus.
            using (var ServiceSet = new ComServiceSet(cSPI, Config))
            {
                ComServiceItem Item = ServiceSet.FindOrCreateServiceItem(MachineName.LocalMachine.ComputerName);
                Assert.NotNull(Item.StatusGetServiceStatus());
                Assert.NotNull(Item.GetIOServiceStatus());
            }

            File.WriteAllText(Folder + "del.txt", "d");
            Run(NewRequest(FileTaskRequest.ActionRequests.Delete, Folder, "del.txt", ActionPath.ActionResults.NoAction));
            Assert.False(File.Exists(Folder + "del.txt"));

            File.WriteAllText(Folder + "old.txt", "o");
            FileTaskRequest Rename = NewRequest(FileTaskRequest.ActionRequests.Rename, Folder, "old.txt", ActionPath.ActionResults.Incomplete);
            Rename.ActionPaths[1].NewFileName = "new.txt";
            Rename.TaskQueueTime = DateTime.UtcNow.AddMinutes(-1);
            Run(Rename);
            Assert.Equal("o", File.ReadAllText(Folder + "new.txt"));
            Assert.False(File.Exists(Folder + "old.txt"));
        }
        finally
        {
            Agent.Stop();
            Directory.Delete(Folder, true);
        }
        Assert.Null(ServiceBus.cServiceBus);
    }

    // A request on this computer with the folder as source (index 0) and destination (index 1).
    private static FileTaskRequest NewRequest(FileTaskRequest.ActionRequests Action, string Folder, string Name, ActionPath.ActionResults DestResult)
    {
        var Request = new FileTaskRequest(2) { FileAction = Action, JobId = Guid.NewGuid(), JobDisplayId = "MFTAgentTest", RequestId = Guid.NewGuid(), Subfolder = "", SourcePathIdx = 0 };
        Request.ComServerName = Request.OriginComServerName = MachineName.LocalMachine.ComputerName;
        Request.ActionPaths[0] = new ActionPath { IdxPath = 0, IsSourcePath = true, RootPath = Folder, FileName = Name, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, SuperOpenParams = new SPIFileRequest2() };
        Request.ActionPaths[1] = new ActionPath { IdxPath = 1, RootPath = Folder, FileName = Name, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, ActionResult = DestResult, SuperOpenParams = new SPIFileRequest2() };
        Request.PrimaryFileName = Name;
        return Request;
    }

    // Hands the request to the agent's file I/O service through the in-process bus and waits for
    // its reply.
    private static void Run(FileTaskRequest Request)
    {
        SPIIOBus.FileIORequest(Request);
        Assert.True(SpinWait.SpinUntil(() => (Request.Flags2 & FileTaskRequest.RequestFlags2.ProcessReceivedResultFromRemoteHost) != 0, 30000));
    }
}
