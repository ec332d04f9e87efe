/*
 * Tests SPILog writing to a file in a new temporary folder: plain lines, lines kept in a wrap
 * trace until dumped, and buffered lines kept until flushed.
 */
using System.IO;
using LandaRia;
using Xunit;

public class SPILogTests
{
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "LandaRia.Tests", Path.GetRandomFileName());

    private SPILog NewLog()
    {
        // Without the date prefix the file name stays AppLog.SPI_Log, which is the name ReadLog
        // opens.
        return new SPILog(null, m_Folder) { StartFileNameWithDate = false };
    }

    private string ReadLog()
    {
        string FileName = Path.Combine(m_Folder, "AppLog.SPI_Log");
        if (!File.Exists(FileName))
        {
            return "";
        }
        // Shared read-write access lets the test read the file while the log still holds it open.
        using (var Reader = new StreamReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            return Reader.ReadToEnd();
        }
    }

    [Fact]
    public void WritesLinesToItsFileUntilStopped()
    {
        SPILog Log = NewLog();
        Log.LogStart(true, false, 0);
        Assert.True(Log.LogIsOpen());
        Log.InsertMsg("first line", true, true);
        Log.LogStop();
        Log.InsertMsg("after stop");

        Assert.False(Log.LogIsActive);
        Assert.Contains("first line", ReadLog());
        Assert.DoesNotContain("after stop", ReadLog());
    }

    [Fact]
    public void WrapTraceKeepsTheLastLinesUntilDumped()
    {
        SPILog Log = NewLog();
        Log.LogStart(true, false, 3);
        for (int i = 1; i <= 5; i++)
        {
            Log.InsertMsg("line " + i);
        }
        Assert.True(Log.LogIsActive);
        Assert.False(Log.LogIsOpen());
        Assert.Equal("", ReadLog());

        Log.DumpWrapTrace(false);
        string Text = ReadLog();
        Assert.DoesNotContain("line 2", Text);
        Assert.Contains("line 3", Text);
        Assert.Contains("line 5", Text);
    }

    [Fact]
    public void BufferedLinesWaitForAFlush()
    {
        SPILog Log = NewLog();
        // With room for up to 10 buffered lines, a single line stays in memory until
        // FlushBufferedLines.
        Log.BufferedLinesMax = 10;
        Log.LogStart(true, false, 0);
        Log.InsertMsg("held line");
        Assert.DoesNotContain("held line", ReadLog());

        Log.FlushBufferedLines();
        Assert.Contains("held line", ReadLog());
        Log.Dispose();
    }
}
