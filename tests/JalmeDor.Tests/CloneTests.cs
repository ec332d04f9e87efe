/*
 * Checks that Clone on three status types returns a new object of exactly the cloned class with
 * its fields copied. It also checks that a find-data member reads WIN32_FIND_DATA file times as
 * local time and converts them to UTC, with TZ set for the test and restored in a finally block.
 */
using System;
using JalmeDor;
using SPIStdEnumLib;
using Xunit;

// FindDataMemberTests sets TZ, and a setenv beside another thread's getenv can crash the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CloneTests
{
    [Fact]
    public void CloneGivesACopyOfTheObjectsOwnType()
    {
        var Group = new JobGroupStatus { GroupId = 7, GroupName = "Nightly" };
        var Computers = new MFTComputerGroup { ServerFolderId = Guid.NewGuid(), FolderName = "Servers" };
        var Run = new MFTJobStatistics { ExecId = 42 };

        // Assert.IsType passes only on the exact type, not a subclass, and returns the value typed
        // for the checks below.
        JobGroupStatus GroupCopy = Assert.IsType<JobGroupStatus>((object)Group.Clone());
        MFTComputerGroup ComputersCopy = Assert.IsType<MFTComputerGroup>((object)Computers.Clone());
        MFTJobStatistics RunCopy = Assert.IsType<MFTJobStatistics>((object)Run.Clone());

        Assert.NotSame(Group, GroupCopy);
        Assert.Equal("Nightly", GroupCopy.GroupName);
        Assert.NotSame(Computers, ComputersCopy);
        Assert.Equal(Computers.ServerFolderId, ComputersCopy.ServerFolderId);
        Assert.NotSame(Run, RunCopy);
        Assert.Equal(42L, RunCopy.ExecId);
    }
}

public class FindDataMemberTests
{
    [Fact]
    public void FixZoneAndConvertToUTCReadTheFileTimesAsLocalTime()
    {
        // Kept so it can be restored afterwards; if TZ was unset this is null, and setting null
        // removes the variable again.
        string SavedTZ = Environment.GetEnvironmentVariable("TZ");
        try
        {
            // A zone nine hours ahead of UTC and without daylight saving.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Drops the cached local zone so TimeZoneInfo.Local picks up the new TZ.
            TimeZoneInfo.ClearCachedData();
            long WriteTime = new DateTime(2024, 1, 15, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
            var FindData = new WinAPIs.WIN32_FIND_DATA { cFileName = "a.txt" };
            // The 64-bit FILETIME is split into its upper and lower 32 bits, as the struct holds
            // it.
            FindData.ftLastWriteTime.dwHighDateTime = (int)(WriteTime >> 32);
            FindData.ftLastWriteTime.dwLowDateTime = (int)(WriteTime & 0xFFFFFFFF);
            FindData.ftCreationTime = FindData.ftLastWriteTime;
            FindData.ftLastAccessTime = FindData.ftLastWriteTime;

            var Member = new MELRADEXFindDataMember(FindData, false, true);

            // Noon read as Tokyo local time, nine hours ahead, is 03:00 UTC; converting it the
            // other way, from UTC to local, would give 21:00 instead.
            Assert.Equal(new DateTime(2024, 1, 15, 3, 0, 0), Member.ModificationDate);
            Assert.Equal(new DateTime(2024, 1, 15, 3, 0, 0), Member.CreateTime);
            Assert.Equal(new DateTime(2024, 1, 15, 3, 0, 0), Member.AccessTime);

            Member = new MELRADEXFindDataMember(FindData, true);
            Assert.Equal(new DateTime(2024, 1, 15, 3, 0, 0), Member.ModificationDate);
            Assert.Equal(new DateTime(2024, 1, 15, 3, 0, 0), Member.CreateTime);
        }
        finally
        {
            // Restoring TZ and clearing the cache again leaves later code in the process with its
            // original zone.
            Environment.SetEnvironmentVariable("TZ", SavedTZ);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
