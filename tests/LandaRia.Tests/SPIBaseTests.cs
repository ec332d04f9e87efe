/*
 * Tests the static version and wildcard helpers of SPIBase, and on an instance, delimited-string
 * parsing and error attachment.
 */
using LandaRia;
using Xunit;

public class SPIBaseTests
{
    [Fact]
    public void VersionStringParsesFourParts()
    {
        // Here 300 comes out as 0 and the missing fourth part as 0; in the next case the fifth
        // part is dropped.
        Assert.Equal(new byte[] { 9, 1, 0, 0 }, SPIBase.ConvertVersionStringToBytes("9.1.300"));
        Assert.Equal(new byte[] { 8, 0, 2, 7 }, SPIBase.ConvertVersionStringToBytes("8.0.2.7.5"));
    }

    [Fact]
    public void LikeMatchesWildcardsWithoutCase()
    {
        Assert.True(SPIBase.SPILike("Report.TXT", "*.txt"));
        // A plus sign matches itself, and each question mark matches one character.
        Assert.True(SPIBase.SPILike("a+b.log", "a+b.???"));
        Assert.False(SPIBase.SPILike("data.txt", "*.log"));
    }

    [Fact]
    public void LikeTakesBracketsLiterally()
    {
        Assert.True(SPIBase.SPILike("Report[1].txt", "Report[1].*"));
        Assert.False(SPIBase.SPILike("Report1.txt", "Report[1].*"));
    }

    [Fact]
    public void EmptyFieldParsesAsEmpty()
    {
        using var cSPI = new SPIBase("LandaRiaTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        string List = "a,,b";
        Assert.Equal("a", cSPI.SPI_ParseDelimitedString(ref List));
        // The empty field between two commas is returned as an empty string rather than skipped,
        // and the list is shortened past it.
        Assert.Equal("", cSPI.SPI_ParseDelimitedString(ref List));
        Assert.Equal("b", List);
    }

    [Fact]
    public void CommandLineIsParsedAndErrorsAttach()
    {
        using var cSPI = new SPIBase("LandaRiaTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        string CmdLine = "\"C:\\My Folder\" /T";
        // The quotes keep the space inside the first field and are removed from the result.
        Assert.Equal("C:\\My Folder", cSPI.SPI_ParseDelimitedString(ref CmdLine, " "));
        Assert.Equal("/T", CmdLine);

        var ex = Assert.Throws<SPIException>(() => cSPI.SPI_ErrAttach(1009, "Not found.", true));
        Assert.Same(ex, cSPI.SPI_ThreadException);
        Assert.Equal(1009, cSPI.SPIErr_Number);
    }
}
