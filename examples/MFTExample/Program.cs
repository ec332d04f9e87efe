// Example: connects to a computer's services by name and port through the service set (as the
// programs do), reads the status of its status, file I/O and journal services, copies a folder of
// files and browses the copy. The copies may go to another computer of the agent's configuration
// (a destination there is written through the network), and may be delta copies.
using System;
using System.IO;
using System.Linq;
using JalmeDor;
using LandaRia;
using SPIComConfigLib;
using SPIComServiceSetLib;
using SPIStdEnumLib;

/// <summary>
/// Reads the status of one computer's status, file I/O and journal services through a service set
/// built on a temporary config file, then, when folders are given, copies a folder tree and lists
/// the destination folder through the same agent. Main sets the static DestComputer and Delta
/// before CopyFolder runs, because Copy reads them for every request. CopyFolder walks the source
/// tree on this machine depth first, sending a folder request before the files and subfolders under
/// it.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // With fewer than two arguments there is no computer and port, so usage is printed and
        // exit code 2 is returned.
        if (args.Length < 2)
        {
            Console.WriteLine("mono MFTExample.exe computer port [source-folder destination-folder [destination-computer [delta]]]");
            return 2;
        }
        string Computer = args[0];
        int Port = int.Parse(args[1]);
        var cSPI = new SPIBase("MFTExample", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        var Config = new SPIComConfig(cSPI) { ConfigPath = Path.Combine(Path.GetTempPath(), "MFTExample.xml") };
        // The computer's service config, with TCP and the given port, is set up before
        // ComServiceSet is built on Config.
        Config.FindOrCreateServiceConfig(Computer, Computer, MFTEnums.AgentConfig_Flags.None, MFTEnums.BindingTypes.TCP, MFTEnums.EncryptionTypes.Unknown, Port);
        var ServiceSet = new ComServiceSet(cSPI, Config);
        ComServiceItem Agent = ServiceSet.FindOrCreateServiceItem(Computer);

        StatusServiceStatus Status = Agent.StatusGetServiceStatus();
        Console.WriteLine("Status service: version {0}, {1}", Status.ServiceVersionString, Status.StatusMessage);
        IOServiceStatus IOStatus = Agent.GetIOServiceStatus();
        Console.WriteLine("File I/O service: version {0}, started {1:u}, {2}", IOStatus.ServiceVersionString, IOStatus.ServiceStartTime, IOStatus.OSVersionString);
        // A connection failure comes back in JrnlEx; the journal status is asked for only while
        // JrnlEx stays null, and otherwise its message is printed in place of a version.
        SPIException JrnlEx = null;
        Agent.JrnlConnectToService(ref JrnlEx);
        JrnlServiceStatus JrnlStatus = JrnlEx == null ? Agent.Connector.JrnlGetServiceStatus() : null;
        Console.WriteLine("File journal service: {0}", JrnlEx == null ? "version " + JrnlStatus?.ServiceVersionString : JrnlEx.Message);
        if (args.Length >= 4)
        {
            // Without a fifth argument the copies go to the agent's own computer; delta copies
            // need a sixth argument of exactly "delta".
            DestComputer = args.Length >= 5 ? args[4] : Agent.ComServerName;
            Delta = args.Length >= 6 && args[5] == "delta";
            // Trailing slashes are trimmed and one is added, so each root ends in a single '/' and
            // joins cleanly with subfolders that also end in '/', as in "src//" to "src/", then
            // "src/" + "a/" + "f.txt".
            CopyFolder(Agent, args[2].TrimEnd('/') + "/", args[3].TrimEnd('/') + "/", "");
            Browse(Agent, args[3].TrimEnd('/') + "/");
        }
        return 0;
    }

    private static string DestComputer;                                     // Computer of the destination paths.
    private static bool Delta;                                              // Copies send only the blocks the destination's file lacks.

    /// <summary>Lists a folder on the computer, page by page, as the desktop's browse window does.</summary>
    private static void Browse(ComServiceItem Agent, string Folder)
    {
        var Request = new BrowseRequest { RequestId = Guid.NewGuid(), RequestType = BrowseRequest.RequestTypes.StartEnumeration, Flags = BrowseRequest.BrowseFlags.ReturnFiles, NumberToReturn = 20, Path = Folder };
        do
        {
            // The request is passed by ref; its ExceptionData, EnumeratedObjects and Flags are
            // read from what the call leaves in it.
            Agent.FileIOBrowse(ref Request);
            if (Request.ExceptionData != null)
            {
                Console.WriteLine("Browse {0}: {1}", Folder, Request.ExceptionData.Message);
                return;
            }
            foreach (ShellObject Item in (Request.EnumeratedObjects ?? new object[0]).Cast<ShellObject>())
                Console.WriteLine("Browse {0}: {1}{2}", Folder, Item.DisplayName, Item.IsFile ? "" : "/");
            // Later calls continue the same enumeration, and clearing EnumeratedObjects keeps a
            // reply that sets none from printing the previous page again; the loop ends once the
            // reply sets EndOfEnumeration.
            Request.RequestType = BrowseRequest.RequestTypes.ContinueEnumeration;
            Request.EnumeratedObjects = null;
        } while ((Request.Flags & BrowseRequest.BrowseFlags.EndOfEnumeration) == 0);
    }

    /// <summary>Creates the folder on the destination, then copies its files and subfolders, one file task request each.</summary>
    private static void CopyFolder(ComServiceItem Agent, string SourceRoot, string DestRoot, string Subfolder)
    {
        // The folder's own request, with an empty file name, goes before its files and subfolders.
        Copy(Agent, SourceRoot, DestRoot, Subfolder, "", true);
        foreach (string File in Directory.GetFiles(SourceRoot + Subfolder))
            Copy(Agent, SourceRoot, DestRoot, Subfolder, Path.GetFileName(File), false);
        foreach (string Folder in Directory.GetDirectories(SourceRoot + Subfolder))
            CopyFolder(Agent, SourceRoot, DestRoot, Subfolder + Path.GetFileName(Folder) + "/");
    }

    private static void Copy(ComServiceItem Agent, string SourceRoot, string DestRoot, string Subfolder, string FileName, bool IsFolder)
    {
        // Two action paths: index 0 is the source on the agent, index 1 the destination on
        // DestComputer, and SourcePathIdx names index 0.
        var Request = new FileTaskRequest(2) { RequestId = Guid.NewGuid(), JobId = Guid.NewGuid(), JobDisplayId = "MFTExample", FileAction = FileTaskRequest.ActionRequests.Copy, IsFolder = IsFolder, Subfolder = Subfolder, SourcePathIdx = 0 };
        Request.ActionPaths[0] = new ActionPath { IdxPath = 0, IsSourcePath = true, ComServerName = Agent.ComServerName, ServerName = Agent.ComServerName, RootPath = SourceRoot, FileName = FileName, SuperOpenParams = new SPIFileRequest2() };
        Request.ActionPaths[1] = new ActionPath { IdxPath = 1, ComServerName = DestComputer, ServerName = DestComputer, RootPath = DestRoot, FileName = FileName, SuperOpenParams = new SPIFileRequest2() };
        if (Delta)
            Request.ActionPaths[0].OpenFlags = Request.ActionPaths[1].OpenFlags = MELRADEXFileRequest.MELRADEX_File_Request_Flags.ioDelta;
        Request.PrimaryFileName = FileName;
        FileTaskRequest Reply = Agent.FileIOFileTaskRequest(Request, true, 60000);
        // Results are read from the destination path; a missing CopyStats prints as 0 bytes, and
        // the path's own error is shown before the reply's.
        ActionPath Dest = Reply.ActionPaths[1];
        Console.WriteLine("Copy {0}{1} to {2}: {3}, {4} bytes{5}{6}", Subfolder, FileName, DestComputer, Dest.ActionResult, Dest.CopyStats?.BytesCopied ?? 0,
            Delta && !IsFolder ? string.Format(" ({0} bytes in {1} blocks from the source, {2} from the destination's file)", Dest.CopyStats?.DeltaBytes ?? 0, Dest.CopyStats?.DeltaBlocks ?? 0, Dest.CopyStats?.BytesFromLocal ?? 0) : "",
            (Dest.ResultEx ?? Reply.ex) == null ? "" : ", " + (Dest.ResultEx ?? Reply.ex).Message);
    }
}
