/*
 * Checks how MELRADEXPathInfo splits local, UNC, long-form and FTP paths into drive or share,
 * directory, file name and extension. It also checks the internal long-form path it builds. Each
 * test builds instances directly and compares their parts with expected strings.
 */
using VelvaTec;
using Xunit;

public class PathInfoTests
{
    [Fact]
    public void LocalPathSplitsIntoDriveFolderAndName()
    {
        var pi = new MELRADEXPathInfo(@"C:\Data\Sub\file.txt", false, false, 8);
        Assert.False(pi.IsUNC);
        Assert.Equal("C:", pi.DriveOrShare());
        Assert.Equal(@"\Data\Sub\", pi.Directory);
        Assert.Equal("file.txt", pi.FileNameAndExt);
        Assert.Equal(".txt", pi.FileExt);
        Assert.Equal(@"C:\Data", pi.RootPath());
        // The internal form puts \\?\ before a drive path.
        Assert.Equal(@"\\?\C:\Data\Sub\file.txt", pi.InternalPath());
    }

    [Fact]
    public void UncPathKeepsServerAndShare()
    {
        // The trailing backslash is dropped from FullPath, so f.log counts as the last part of the
        // path.
        var pi = new MELRADEXPathInfo(@"\\srv01\share\dir\f.log\", false, false, 0, false, 0, "srv01");
        Assert.True(pi.IsUNC);
        Assert.Equal(@"\\srv01\share\dir\f.log", pi.FullPath);
        Assert.Equal(@"\\srv01\share", pi.DriveOrShare());
        Assert.Equal(@"\dir\", pi.Directory);
        Assert.Equal("srv01", pi.ServerName());
        // For UNC, the leading \\ becomes \\?\UNC\.
        Assert.Equal(@"\\?\UNC\srv01\share\dir\f.log", pi.InternalPath());
    }

    [Fact]
    public void LongFormPrefixIsRemovedAndRootLengthShifted()
    {
        // The \\?\UNC\ prefix is stripped and \\ restored, so FullPath is \\srv\s\f and the root
        // is \\srv\s.
        var unc = new MELRADEXPathInfo(@"\\?\UNC\srv\s\f", false, false, 14);
        Assert.Equal(@"\\srv\s\f", unc.FullPath);
        Assert.True(unc.IsUNC);
        Assert.Equal(@"\\srv\s", unc.RootPath());

        var drive = new MELRADEXPathInfo(@"\\?\D:\a\b.c");
        Assert.Equal(@"D:\a\b.c", drive.FullPath);
        Assert.Equal("D:", drive.DriveOrShare());
    }

    [Fact]
    public void ShareRootHasNoFileNameAndFtpUsesSlashes()
    {
        var root = new MELRADEXPathInfo(@"\\srv\share", false, false, 0, false, 0, "srv");
        Assert.Equal(@"\\srv\share", root.DriveOrShare());
        // A bare share has no file part, so the name is an empty string.
        Assert.Equal("", root.FileNameAndExt);

        // Backslashes after the FTP host become forward slashes, and the drive-or-share part is
        // the scheme plus host.
        var ftp = new MELRADEXPathInfo(@"ftp://host\dir\x.txt");
        Assert.True(ftp.IsFTP);
        Assert.Equal("ftp://host/dir/x.txt", ftp.FullPath);
        Assert.Equal("ftp://host", ftp.DriveOrShare());
        Assert.Equal("x.txt", ftp.FileNameAndExt);
    }
}
