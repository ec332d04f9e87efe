/*
 * Tests that drive the file I/O service end to end on the local disk. One fixture per test class
 * builds the service on a free loopback port, with two computer entries, and a temporary folder.
 * Each test writes files under that folder and builds a two-path request with NewRequest. Run
 * submits it through FileIORequest and polls the request's Flags2 until the reply bit is set, and
 * the test then checks the destination path's result, its statistics and the files on disk. All
 * tests share the same service and folder, so each one works in its own subfolder or file names;
 * the browse test calls Browse directly instead of the service.
 */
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
using SPICryptoLib;
using SPIStdBaseWLib;
using SPIStdEnumLib;
using Xunit;

// The file I/O service as the agent hosts it (listening on a free local port, throttle created);
// requests come in through FileIORequest and their action paths carry the results back. A second
// computer entry, LOOPBACK, reaches the same service at 127.0.0.1: a destination there is remote,
// written through the network.
public class FileIOServiceFixture : IDisposable
{
    public FileIOServiceFixture()
    {
        // Every later step (config, throttle, service) takes this SPIBase, so it is built first.
        cSPI = new SPIBase("GalveZoTests", SPIBase.ProductIds.SureMFT | SPIBase.ProductIds.SureSync, "9.0.0", "9.0.0.0", false);
        // Binding to port 0 makes the system pick a free port; the listener is stopped at once so
        // the service can bind that port itself.
        var Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        var Config = new SPIComConfig(cSPI) { ConfigPath = Path.GetTempFileName() };
        // The local machine's entry carries IsLocalAgent, so paths named with
        // MachineName.LocalMachine.ComputerName are served in this process.
        Config.FindOrCreateServiceConfig(MachineName.LocalMachine.ComputerName, "127.0.0.1", MFTEnums.AgentConfig_Flags.IsLocalAgent, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        // Same address and port as the local entry but with no IsLocalAgent flag, so a path whose
        // ComServerName is RemoteName is handled as another computer's, though it reaches this
        // same service.
        Config.FindOrCreateServiceConfig(RemoteName, "127.0.0.1", MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        JalviLia.MELRADEXThrottle.CreateThrottleClass(cSPI);
        Service = new FileIOService(RequestTrace.RequestTypes.None, SPIEnums.LogDetailLevels.NoDetail, Config, false, cSPI, new SPIBaseW(cSPI), new ComServiceSet(cSPI, Config));
        // A GUID in "N" format keeps each run's folder distinct; the trailing "/" lets tests
        // append file and subfolder names by plain concatenation.
        Folder = Path.Combine(Path.GetTempPath(), "GalveZoTest" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(Folder);
    }

    public const string RemoteName = "LOOPBACK";
    public SPIBase cSPI { get; }
    public FileIOService Service { get; }
    public string Folder { get; }

    public void Dispose()
    {
        // Recursive delete removes every subfolder and file the tests left behind.
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// IClassFixture gives every test in this class the same fixture instance, so the service and its
/// port are set up once.
/// </summary>
public class FileIOServiceTests : IClassFixture<FileIOServiceFixture>
{
    private readonly FileIOServiceFixture m_Fixture;

    public FileIOServiceTests(FileIOServiceFixture Fixture)
    {
        m_Fixture = Fixture;
    }

    // A request with a source path (index 0) and one destination path (index 1).
    private static FileTaskRequest NewRequest(FileTaskRequest.ActionRequests Action, string SourceRoot, string DestRoot, string Name, bool IsFolder, ActionPath.ActionResults Pending)
    {
        // The request is constructed with 2 and entries 0 and 1 are filled below; SourcePathIdx 0
        // points at the source entry.
        var Request = new FileTaskRequest(2) { FileAction = Action, JobId = Guid.NewGuid(), JobDisplayId = "GalveZoTest", RequestId = Guid.NewGuid(), IsFolder = IsFolder, Subfolder = "", SourcePathIdx = 0 };
        Request.ComServerName = MachineName.LocalMachine.ComputerName;
        Request.ActionPaths[0] = new ActionPath { IdxPath = 0, IsSourcePath = true, RootPath = SourceRoot, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, SuperOpenParams = new SPIFileRequest2() };
        // Pending becomes the destination's starting ActionResult: copies pass NoAction, the hash
        // utility Pending and the rename Incomplete.
        Request.ActionPaths[1] = new ActionPath { IdxPath = 1, RootPath = DestRoot, ComServerName = Request.ComServerName, ServerName = Request.ComServerName, ActionResult = Pending, SuperOpenParams = new SPIFileRequest2() };
        Request.PrimaryFileName = Name;
        return Request;
    }

    // Sends the request to the service as an in-process caller and waits for its reply.
    private ActionPath Run(FileTaskRequest Request)
    {
        // The origin is the request's own ComServerName, the local name from NewRequest, even when
        // a test has pointed the destination path at RemoteName.
        Request.OriginComServerName = Request.ComServerName;
        m_Fixture.Service.FileIORequest(Request);
        // SpinUntil polls for up to 30000 ms and returns false on timeout, which fails the assert.
        // The destination is read from entry 1, so tests that put more paths in the array read the
        // others themselves.
        Assert.True(SpinWait.SpinUntil(() => (Request.Flags2 & FileTaskRequest.RequestFlags2.ProcessReceivedResultFromRemoteHost) != 0, 30000));
        return Request.ActionPaths[1];
    }

    [Fact]
    public void FolderCopyWritesEveryFileWithStatistics()
    {
        string Src = m_Fixture.Folder + "src/", Dst = m_Fixture.Folder + "dst/";
        Directory.CreateDirectory(Src);
        File.WriteAllText(Src + "a.txt", "alpha");
        File.WriteAllBytes(Src + "b.bin", Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray());

        // IsFolder with the name "dst" makes the destination folder; the files are then copied one
        // request each, which is why each reports NumFiles 1.
        ActionPath Folder = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, m_Fixture.Folder, m_Fixture.Folder, "dst", true, ActionPath.ActionResults.NoAction));
        Assert.Equal(ActionPath.ActionResults.Success, Folder.ActionResult);
        Assert.Equal(1, Folder.CopyStats.NumFolders);
        Assert.True(Directory.Exists(Dst));

        foreach (string Name in new[] { "a.txt", "b.bin" })
        {
            ActionPath Dest = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, Name, false, ActionPath.ActionResults.NoAction));
            Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
            Assert.Equal(File.ReadAllBytes(Src + Name), File.ReadAllBytes(Dst + Name));
            // BytesCopied must equal the source length: 5 bytes for a.txt, 200000 for b.bin.
            Assert.Equal(new FileInfo(Src + Name).Length, Dest.CopyStats.BytesCopied);
            Assert.Equal(1, Dest.CopyStats.NumFiles);
        }
    }

    [Fact]
    public void CopyToRemoteDestinationGoesThroughTheNetwork()
    {
        string Src = m_Fixture.Folder + "rs/", Dst = m_Fixture.Folder + "rd/";
        Directory.CreateDirectory(Src);
        Directory.CreateDirectory(Dst);
        File.WriteAllBytes(Src + "r.bin", Enumerable.Range(0, 300000).Select(i => (byte)(i * 3)).ToArray());
        File.WriteAllText(Src + "s.txt", "one block");
        foreach (string Name in new[] { "r.bin", "s.txt" })
        {
            var Request = NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, Name, false, ActionPath.ActionResults.NoAction);
            // Both names of the destination path are changed, so the write goes to the LOOPBACK
            // entry over TCP rather than to the local disk.
            Request.ActionPaths[1].ComServerName = Request.ActionPaths[1].ServerName = FileIOServiceFixture.RemoteName;
            ActionPath Dest = Run(Request);
            Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
            Assert.Equal(File.ReadAllBytes(Src + Name), File.ReadAllBytes(Dst + Name));
        }
    }

    [Fact]
    public void RemoteDeltaCopySendsOnlyTheBlockThatDiffers()
    {
        string Src = m_Fixture.Folder + "es/", Dst = m_Fixture.Folder + "ed/";
        Directory.CreateDirectory(Src);
        Directory.CreateDirectory(Dst);
        // 10 * 4096 + 100 = 41060 bytes: ten full 4 KB blocks and a 100-byte tail. The i / 4096
        // term shifts each block by its index; without it every block would hold the same bytes,
        // because 4096 is a multiple of 256, and the changed block could be matched elsewhere in
        // the seed.
        byte[] Source = Enumerable.Range(0, 10 * 4096 + 100).Select(i => (byte)(i * 13 + i / 4096)).ToArray();
        byte[] Seed = (byte[])Source.Clone();
        // Offset 5 * 4096 + 7 = 20487 lies in block 5 (bytes 20480 to 24575), so exactly one seed
        // block differs from the source.
        Seed[5 * 4096 + 7] ^= 0xFF;
        File.WriteAllBytes(Src + "e.bin", Source);
        File.WriteAllBytes(Dst + "e.bin", Seed);
        var Request = NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, "e.bin", false, ActionPath.ActionResults.NoAction);
        Request.ActionPaths[1].ComServerName = Request.ActionPaths[1].ServerName = FileIOServiceFixture.RemoteName;
        // ioDelta on both paths selects the delta copy, which builds the file from seed blocks
        // plus the blocks sent as data.
        Request.ActionPaths[0].OpenFlags = Request.ActionPaths[1].OpenFlags = MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
        ActionPath Dest = Run(Request);
        Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
        Assert.Equal(Source, File.ReadAllBytes(Dst + "e.bin"));
        // One block of 4096 bytes is sent as data, and the other 41060 - 4096 = 36964 bytes come
        // from the seed.
        Assert.Equal(4096, Dest.CopyStats.DeltaBytes);
        Assert.Equal(1, Dest.CopyStats.DeltaBlocks);
        Assert.Equal(Source.Length - 4096, Dest.CopyStats.BytesFromLocal);
        // No e.bin.~seed file may remain beside the destination once the copy is done.
        Assert.False(File.Exists(Dst + "e.bin.~seed"));
    }

    [Fact]
    public void DeltaCopyOverLongerSeedYieldsSourceFile()
    {
        string Src = m_Fixture.Folder + "ds/", Dst = m_Fixture.Folder + "dd/";
        Directory.CreateDirectory(Src);
        Directory.CreateDirectory(Dst);
        File.WriteAllBytes(Src + "x.bin", Enumerable.Range(0, 150000).Select(i => (byte)(i * 7)).ToArray());
        // The seed is 300000 bytes against a 150000-byte source, so the equality check below fails
        // unless the result is cut to the source's length. This destination is local, not
        // LOOPBACK.
        File.WriteAllBytes(Dst + "x.bin", Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
        var Request = NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, "x.bin", false, ActionPath.ActionResults.NoAction);
        Request.ActionPaths[0].OpenFlags = Request.ActionPaths[1].OpenFlags = MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
        ActionPath Dest = Run(Request);
        Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
        Assert.Equal(File.ReadAllBytes(Src + "x.bin"), File.ReadAllBytes(Dst + "x.bin"));
    }

    [Fact]
    public void CopyDecryptsBlocksEncryptedWithTheRequestKey()
    {
        string Src = m_Fixture.Folder + "ks/", Dst = m_Fixture.Folder + "kd/";
        Directory.CreateDirectory(Src);
        Directory.CreateDirectory(Dst);
        // The key is 32 bytes (1 through 32), the size of an AES-256 key.
        byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        using (var Rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
        using (var Sym = new SPICrypto.Symmetric(SPICrypto.Symmetric.Provider.Aes, true) { Key = new SPICrypto.Data(Key) })
        using (var Asym = new SPICrypto.Asymmetric())
        {
            // The source file holds only the ciphertext of "clear text", so the plain destination
            // content proves the service decrypted it.
            File.WriteAllBytes(Src + "k.bin", Sym.Encrypt(new SPICrypto.Data("clear text")).Bytes);
            var Request = NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, "k.bin", false, ActionPath.ActionResults.NoAction);
            // The symmetric key travels encrypted with the RSA public key, in Base64, and
            // SymKeyForDecryt asks the service to decrypt the blocks with it.
            Request.SymKey = Asym.Encrypt(new SPICrypto.Data(Key), Rsa.ToXmlString(false)).Base64;
            Request.Flags |= FileTaskRequest.RequestFlags.SymKeyForDecryt;
            // The service needs the matching private key to recover SymKey. It is a static value,
            // so the finally block clears it for the tests that follow.
            MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey = Rsa.ToXmlString(true);
            try
            {
                ActionPath Dest = Run(Request);
                Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
                Assert.Equal("clear text", File.ReadAllText(Dst + "k.bin"));
            }
            finally
            {
                MELRADEXComServiceBaseLib.SPIServiceBase.ServerCertPrivateKey = "";
            }
        }
    }

    [Fact]
    public void HashRequestReturnsFileHash()
    {
        File.WriteAllText(m_Fixture.Folder + "h.txt", "hash me");
        // FileUtility with Pending returns the file hash in CopyStats.HashValue, which is compared
        // with a SHA-1 of the same bytes.
        ActionPath Dest = Run(NewRequest(FileTaskRequest.ActionRequests.FileUtility, m_Fixture.Folder, m_Fixture.Folder, "h.txt", false, ActionPath.ActionResults.Pending));
        Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
        using (var Sha1 = System.Security.Cryptography.SHA1.Create())
            Assert.Equal(Sha1.ComputeHash(File.ReadAllBytes(m_Fixture.Folder + "h.txt")), Dest.CopyStats.HashValue);
    }

    [Fact]
    public void ArchivedCopyWithEveryVersionTakenOverwritesNone()
    {
        string Src = m_Fixture.Folder + "as/", Dst = m_Fixture.Folder + "ad/";
        Directory.CreateDirectory(Src);
        Directory.CreateDirectory(Dst);
        File.WriteAllText(Src + "v.txt", "new");
        // Every version made empty by one touch: under MONO_IOMAP each new name scans the folder.
        using (var Touch = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("touch", string.Join(" ", Enumerable.Range(1, 9999).Select(v => $"v.txt~{v:D4}.~~A"))) { WorkingDirectory = Dst, UseShellExecute = false }))
            Touch.WaitForExit();
        var Request = NewRequest(FileTaskRequest.ActionRequests.Copy, Src, Dst, "v.txt", false, ActionPath.ActionResults.NoAction);
        // With IsArchived and ArchiveVersion 5, all 9999 names v.txt~0001.~~A to v.txt~9999.~~A
        // already exist, so the copy must not succeed. Version 0004 is checked to stay empty,
        // showing that no existing version was written over.
        Request.ActionPaths[1].Flags |= ActionPath.ActionPathFlags.IsArchived;
        Request.ActionPaths[1].ArchiveVersion = 5;
        ActionPath Dest = Run(Request);
        Assert.NotEqual(ActionPath.ActionResults.Success, Dest.ActionResult);
        Assert.Equal(0, new FileInfo(Dst + "v.txt~0004.~~A").Length);
    }

    [Fact]
    public void CopyOfMissingSourceFails()
    {
        // The source file does not exist: the result must be Failure and no file may appear in
        // out/.
        ActionPath Dest = Run(NewRequest(FileTaskRequest.ActionRequests.Copy, m_Fixture.Folder, m_Fixture.Folder + "out/", "none.txt", false, ActionPath.ActionResults.NoAction));
        Assert.Equal(ActionPath.ActionResults.Failure, Dest.ActionResult);
        Assert.False(File.Exists(m_Fixture.Folder + "out/none.txt"));
    }

    [Fact]
    public void DeleteRequestRemovesFolderAndContents()
    {
        string Target = m_Fixture.Folder + "gone/";
        Directory.CreateDirectory(Target + "sub");
        File.WriteAllText(Target + "sub/c.txt", "c");
        var Request = NewRequest(FileTaskRequest.ActionRequests.Delete, m_Fixture.Folder, m_Fixture.Folder, "gone", true, ActionPath.ActionResults.NoAction);
        // DeleteContents lets the delete remove the folder together with its sub folder and c.txt.
        Request.ActionPaths[1].Flags |= ActionPath.ActionPathFlags.DeleteContents;
        ActionPath Dest = Run(Request);
        Assert.Equal(ActionPath.ActionResults.Success, Dest.ActionResult);
        Assert.False(Directory.Exists(Target));
    }

    [Fact]
    public void RenameRequestRefusedWhenNewNameExists()
    {
        File.WriteAllText(m_Fixture.Folder + "old.txt", "old");
        File.WriteAllText(m_Fixture.Folder + "taken.txt", "taken");
        // A first path whose rename only changes letter case must not spare the second its check.
        Directory.CreateDirectory(m_Fixture.Folder + "case/");
        File.WriteAllText(m_Fixture.Folder + "case/old.txt", "case");
        var Request = NewRequest(FileTaskRequest.ActionRequests.Rename, m_Fixture.Folder + "case/", m_Fixture.Folder, "old.txt", false, ActionPath.ActionResults.Incomplete);
        // Three paths: the source, a clone of the destination at index 1 and the original
        // destination at index 2. The clone keeps IdxPath 1, and the original is renumbered to 2
        // below.
        Request.ActionPaths = new[] { Request.ActionPaths[0], Request.ActionPaths[1].Clone(), Request.ActionPaths[1] };
        Request.ActionPaths[1].RootPath = m_Fixture.Folder + "case/";
        // Entry 1 renames case/old.txt to OLD.txt, a change of letter case only; entry 2 renames
        // old.txt onto the existing taken.txt.
        Request.ActionPaths[1].NewFileName = "OLD.txt";
        Request.ActionPaths[2].IdxPath = 2;
        Request.ActionPaths[2].NewFileName = "taken.txt";
        Request.TaskQueueTime = DateTime.UtcNow.AddMinutes(-1);
        Run(Request);
        // Run returns entry 1, so the result of the third path is read from the array.
        ActionPath Dest = Request.ActionPaths[2];
        Assert.Equal(ActionPath.ActionResults.Failure, Dest.ActionResult);
        // The refusal must carry ERR_FILE, and both files keep their contents.
        Assert.Equal(SPIBase.EventCategory.ERR_FILE, Dest.ResultExData.EventCategory);
        Assert.Equal("old", File.ReadAllText(m_Fixture.Folder + "old.txt"));
        Assert.Equal("taken", File.ReadAllText(m_Fixture.Folder + "taken.txt"));
    }

    [Fact]
    public void AlterRenamesReadOnlyFile()
    {
        File.WriteAllText(m_Fixture.Folder + "ro.txt", "ro");
        File.SetAttributes(m_Fixture.Folder + "ro.txt", FileAttributes.ReadOnly);
        var Request = NewRequest(FileTaskRequest.ActionRequests.Alter, m_Fixture.Folder, m_Fixture.Folder, "ro.txt", false, ActionPath.ActionResults.NoAction);
        Request.ActionPaths[1].NewFileName = "ro2.txt";
        // Current attributes ReadOnly and new attributes Normal let the alter clear the flag and
        // rename the file; any result but Failure passes.
        Request.ActionPaths[1].SuperOpenParams.CurIOAttributes = FileAttributes.ReadOnly;
        Request.ActionPaths[1].SuperOpenParams.NewIOAttributes = FileAttributes.Normal;
        ActionPath Dest = Run(Request);
        Assert.NotEqual(ActionPath.ActionResults.Failure, Dest.ActionResult);
        Assert.False(File.Exists(m_Fixture.Folder + "ro.txt"));
        Assert.Equal("ro", File.ReadAllText(m_Fixture.Folder + "ro2.txt"));
    }

    [Fact]
    public void PathInfoRequestReturnsParsedPath()
    {
        var Request = NewRequest(FileTaskRequest.ActionRequests.PathInfo, m_Fixture.Folder, m_Fixture.Folder, "", false, ActionPath.ActionResults.NoAction);
        Request.PathRequest = new MELRADEXPathRequest { FilePath = m_Fixture.Folder + "p.txt" };
        Run(Request);
        Assert.Null(Request.ex);
        // FullPath must equal the path given in FilePath.
        Assert.Equal(m_Fixture.Folder + "p.txt", Request.PathRequest.FilePathInfo.FullPath);
    }

    [Fact]
    public void BrowseReplyListsFolderPageByPage()
    {
        string Dir = m_Fixture.Folder + "browse/";
        Directory.CreateDirectory(Dir + "child");
        File.WriteAllText(Dir + "f.txt", "f");
        SPIBase cSPI = m_Fixture.cSPI;
        BrowseRequest Reply = null;
        // cSPI goes through a local variable because the constructor takes it by ref, which a
        // property cannot supply. The callback stores each reply in Reply.
        var Browse = new MELRADEXBrowseLib.Browse(ref cSPI, r => Reply = r);

        // NumberToReturn 1 makes each page hold a single entry: the first holds the folder "child"
        // and has no EndOfEnumeration flag.
        Browse.ProcessBrowseRequest(new BrowseRequest { RequestType = BrowseRequest.RequestTypes.StartEnumeration, Path = Dir, Flags = BrowseRequest.BrowseFlags.ReturnFiles, NumberToReturn = 1 });
        Assert.Equal("child", ((ShellObject)Reply.EnumeratedObjects.Single()).DisplayName);
        Assert.Equal(BrowseRequest.BrowseFlags.None, Reply.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration);

        // The reply object is sent back as ContinueEnumeration. The next page holds f.txt and
        // comes back as BrowseDone.
        Reply.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
        Browse.ProcessBrowseRequest(Reply);
        Assert.Equal("f.txt", ((ShellObject)Reply.EnumeratedObjects.Single()).DisplayName);
        Assert.Equal(BrowseRequest.RequestTypes.BrowseDone, Reply.RequestType);
    }
}
