using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BraleLix;
using GalveZo;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

// The file I/O service as the agent hosts it (listening on a free local port); each request runs
// on a file task of the service, and its action paths carry the results back.
public class FileIOServiceFixture : IDisposable
{
    public FileIOServiceFixture()
    {
        cSPI = new SPIBase("GalveZoTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        var Config = new SPIComConfig(cSPI) { ConfigPath = Path.GetTempFileName() };
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        Service = new FileIOService(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config));
        Folder = Path.Combine(Path.GetTempPath(), "GalveZoTest" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(Folder);
    }

    public SPIBase cSPI { get; }
    public FileIOService Service { get; }
    public string Folder { get; }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }
}

public class FileIOServiceTests : IClassFixture<FileIOServiceFixture>
{
    private readonly FileIOServiceFixture m_Fx;

    public FileIOServiceTests(FileIOServiceFixture Fx)
    {
        m_Fx = Fx;
    }

    // A request with a source path (index 0) and one destination path (index 1).
    private static FileTaskRequest NewRequest(FileTaskRequest.ActionRequests Action, string SourceRoot, string DestRoot, string Name, bool IsFolder, ActionPath.ActionResults Pending)
    {
        var Request = new FileTaskRequest(2) { FileAction = Action, JobId = Guid.NewGuid(), JobDisplayId = "GalveZoTest", RequestId = Guid.NewGuid(), IsFolder = IsFolder, Subfolder = "", SourcePathIdx = 0 };
        Request.ComServerName = MachineName.LocalMachine.ComputerName;
        Request.ActionPaths[0] = new ActionPath { IdxPath = 0, IsSourcePath = true, RootPath = SourceRoot, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, SuperOpenParams = new SPIFileRequest2() };
        Request.ActionPaths[1] = new ActionPath { IdxPath = 1, RootPath = DestRoot, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, ActionResult = Pending, SuperOpenParams = new SPIFileRequest2() };
        Request.PrimaryFileName = Name;
        return Request;
    }

    // Runs the request on a file task of the service and waits for its destination's result.
    private static ActionPath Run(FileTaskRequest Request, ActionPath.ActionResults Pending)
    {
        var Job = new JobStateItem(Request.JobId) { JobDisplayId = Request.JobDisplayId };
        new FileTask(Job).StartFileTaskWorker(Request);
        ActionPath.ActionResults[] Busy = { Pending, ActionPath.ActionResults.Initialized, ActionPath.ActionResults.RESULT_NEEDCOPY, ActionPath.ActionResults.Busy };
        Assert.True(SpinWait.SpinUntil(() => !Busy.Contains(Request.ActionPaths[1].ActionResult) && Job.NumActiveFileIOClasses == 0, 30000));
        Thread.Sleep(200);
        return Request.ActionPaths[1];
    }

    [Fact]
    public void FolderCopyWritesEveryFileWithStatistics()
    {
        string Src = m_Fx.Folder + "src/", Dst = m_Fx.Folder + "dst/";
        Directory.CreateDirectory(Src);
        File.WriteAllText(Src + "a.txt", "alpha");
        File.WriteAllBytes(Src + "b.bin", Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray());

        ActionPath Folder = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, m_Fx.Folder, m_Fx.Folder, "dst", true, ActionPath.ActionResults.NoAction), ActionPath.ActionResults.NoAction);
        Assert.Equal(ActionPath.ActionResults.Success, Folder.ActionResult);
        Assert.Equal(1, Folder.CopyStats.NumFolders);
        Assert.True(Directory.Exists(Dst));

        foreach (string Name in new[] { "a.txt", "b.bin" })
        {
            ActionPath Dest = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, Name, false, ActionPath.ActionResults.NoAction), ActionPath.ActionResults.NoAction);
            Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
            Assert.Equal(File.ReadAllBytes(Src + Name), File.ReadAllBytes(Dst + Name));
            Assert.Equal(new FileInfo(Src + Name).Length, Dest.CopyStats.BytesCopied);
            Assert.Equal(1, Dest.CopyStats.NumFiles);
        }
    }

    [Fact]
    public void CopyOfMissingSourceFails()
    {
        ActionPath Dest = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, m_Fx.Folder, m_Fx.Folder + "out/", "none.txt", false, ActionPath.ActionResults.NoAction), ActionPath.ActionResults.NoAction);
        Assert.Equal(ActionPath.ActionResults.Failure, Dest.ActionResult);
        Assert.False(File.Exists(m_Fx.Folder + "out/none.txt"));
    }

    [Fact]
    public void DeleteRequestRemovesFolderAndContents()
    {
        string Target = m_Fx.Folder + "gone/";
        Directory.CreateDirectory(Target + "sub");
        File.WriteAllText(Target + "sub/c.txt", "c");
        var Request = NewRequest(FileTaskRequest.ActionRequests.Delete, m_Fx.Folder, m_Fx.Folder, "gone", true, ActionPath.ActionResults.NoAction);
        Request.ActionPaths[1].Flags |= ActionPath.ActionPathFlags.DeleteContents;
        ActionPath Dest = Run(Request, ActionPath.ActionResults.NoAction);
        Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
        Assert.False(Directory.Exists(Target));
    }

    [Fact]
    public void RenameRequestRefusedWhenNewNameExists()
    {
        File.WriteAllText(m_Fx.Folder + "old.txt", "old");
        File.WriteAllText(m_Fx.Folder + "taken.txt", "taken");
        var Request = NewRequest(FileTaskRequest.ActionRequests.Rename, m_Fx.Folder, m_Fx.Folder, "old.txt", false, ActionPath.ActionResults.Incomplete);
        Request.ActionPaths[1].NewFileName = "taken.txt";
        Request.TaskQueueTime = DateTime.UtcNow.AddMinutes(-1);
        ActionPath Dest = Run(Request, ActionPath.ActionResults.Incomplete);
        Assert.Equal(ActionPath.ActionResults.Failure, Dest.ActionResult);
        Assert.Equal("old", File.ReadAllText(m_Fx.Folder + "old.txt"));
        Assert.Equal("taken", File.ReadAllText(m_Fx.Folder + "taken.txt"));
    }

    [Fact]
    public void BrowseReplyListsFolderPageByPage()
    {
        string Dir = m_Fx.Folder + "browse/";
        Directory.CreateDirectory(Dir + "child");
        File.WriteAllText(Dir + "f.txt", "f");
        SPIBase cSPI = m_Fx.cSPI;
        BrowseRequest Reply = null;
        var Browse = new MELRADEXBrowseLib.Browse(ref cSPI, r => Reply = r);

        Browse.ProcessBrowseRequest(new BrowseRequest { RequestType = BrowseRequest.RequestTypes.StartEnumeration, Path = Dir, Flags = BrowseRequest.BrowseFlags.ReturnFiles, NumberToReturn = 1 });
        Assert.Equal("child", ((ShellObject)Reply.EnumeratedObjects.Single()).DisplayName);
        Assert.Equal(BrowseRequest.BrowseFlags.None, Reply.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration);

        Reply.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
        Browse.ProcessBrowseRequest(Reply);
        Assert.Equal("f.txt", ((ShellObject)Reply.EnumeratedObjects.Single()).DisplayName);
        Assert.Equal(BrowseRequest.RequestTypes.BrowseDone, Reply.RequestType);
    }
}
