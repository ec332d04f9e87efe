/*
 * Runs the SelbeVex executable as a child process against throwaway update (/U) and destination
 * (/D) folders under the temp directory, then checks the destination's files. The last-write times
 * of each file pair show the copy rule: a newer update file replaces the installed one, equal
 * times keep it, and files and folders found only in the update are added. The second test also
 * blocks a folder with a file, then checks that the single log written under /P still records
 * service start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class UpdateCopyTests
{
    // Runs SelbeVex.exe with these arguments, under mono where the tests run on it.
    static void Run(string args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeVex.exe");
        // Mono.Runtime exists only under Mono, where the exe path, quoted, becomes mono's first
        // argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + args) { UseShellExecute = false };
        using (Process p = Process.Start(psi))
            Assert.True(p.WaitForExit(60000));
    }

    [Fact]
    public void UpdateCopiesChangedAndNewFilesAndSkipsMatchingTimes()
    {
        // The GUID in "N" form gives each run a fresh root folder.
        string root = Path.Combine(Path.GetTempPath(), "SelbeVexTest" + Guid.NewGuid().ToString("N"));
        string upd = Path.Combine(root, "U"), dest = Path.Combine(root, "D");
        Directory.CreateDirectory(Path.Combine(upd, "sub"));
        Directory.CreateDirectory(Path.Combine(dest, "sub"));
        DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        void Write(string path, string text, DateTime time) { File.WriteAllText(path, text); File.SetLastWriteTimeUtc(path, time); }
        Write(Path.Combine(upd, "changed.txt"), "new", DateTime.UtcNow);
        Write(Path.Combine(dest, "changed.txt"), "old", old);
        // Same time as the installed copy but different text; the later "installed" check shows
        // that times decide, not contents.
        Write(Path.Combine(upd, "same.txt"), "update", old);
        Write(Path.Combine(dest, "same.txt"), "installed", old);
        Write(Path.Combine(upd, "sub", "added.txt"), "added", old);

        Run($"/U{upd} /D{dest}");

        Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "changed.txt")));
        Assert.Equal("installed", File.ReadAllText(Path.Combine(dest, "same.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(dest, "sub", "added.txt")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void UpdateCreatesNewSubfolderAndStartsServicesAfterFailedCopy()
    {
        string root = Path.Combine(Path.GetTempPath(), "SelbeVexTest" + Guid.NewGuid().ToString("N"));
        string upd = Path.Combine(root, "U"), dest = Path.Combine(root, "D"), log = Path.Combine(root, "L");
        Directory.CreateDirectory(Path.Combine(upd, "newsub"));
        // The destination has no newsub, so the run must create it.
        Directory.CreateDirectory(dest);
        Directory.CreateDirectory(log);
        File.WriteAllText(Path.Combine(upd, "newsub", "n.txt"), "n");
        Run($"/U{upd} /D{dest}");
        Assert.Equal("n", File.ReadAllText(Path.Combine(dest, "newsub", "n.txt")));

        // A file in the way of a folder fails the copy until the deadline.
        Directory.CreateDirectory(Path.Combine(upd, "blk"));
        File.WriteAllText(Path.Combine(upd, "blk", "y.txt"), "y");
        // A plain file sits where dest/blk must become a folder.
        File.WriteAllText(Path.Combine(dest, "blk"), "file");
        Run($"/T /P{log} /U{upd} /D{dest}");
        // Single() also requires exactly one file in the log folder.
        Assert.Contains("Enter SelbeVex.ServiceStart", File.ReadAllText(Directory.GetFiles(log).Single()));
        Directory.Delete(root, true);
    }
}
