using System;
using JalmeDor;
using Xunit;

public class CloneTests
{
    [Fact]
    public void CloneGivesACopyOfTheObjectsOwnType()
    {
        var Group = new JobGroupStatus { GroupId = 7, GroupName = "Nightly" };
        var Computers = new MFTComputerGroup { ServerFolderId = Guid.NewGuid(), FolderName = "Servers" };
        var Run = new MFTJobStatistics { ExecId = 42 };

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
