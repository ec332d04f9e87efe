/*
 * Checks that StatusMon rolls each job's statistics up into a group row and a per-hub row, and
 * that a later package for a job changes the totals by the difference from that job's last
 * package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalmeDor;
using LandaRia;
using ObleRen;
using Xunit;

public class StatusMonTests
{
    /// <summary>
    /// Every job gets FolderId 5 and the given DBGuid, so jobs built with the same DBGuid land
    /// under one group row.
    /// </summary>
    private static StatusPackage Package(Guid DBGuid, int ScheduleId, string Hub, int FilesAdded, int NumLocks)
    {
        return new StatusPackage
        {
            DBGuid = DBGuid,
            ScheduleId = ScheduleId,
            PublisherMachine = Hub,
            JobStatus = new JobStatus { DBGuid = DBGuid, ScheduleId = ScheduleId, FolderId = 5, JobName = "Job" + ScheduleId },
            JobStatistics = new JobStatistics { FilesAdded = FilesAdded, NumLocks = NumLocks }
        };
    }

    [Fact]
    public void CountersRollUpToTheGroupAndHubRows()
    {
        var cSPI = new SPIBase("ObleRenTests", SPIBase.ProductIds.MFTServer, "9.0.0", "9.0.0.0", false);
        using (var Mon = new StatusMon(cSPI, new List<SPIBase.ProductIds>(), "PC1"))
        {
            Guid DBGuid = Guid.NewGuid();
            // Items: 10 + 5 = 15 on the group. Locks: 2 + 1 = 3 on HUB1.
            Mon.ProcessStatusPackages(new[] { Package(DBGuid, 1, "HUB1", 10, 2), Package(DBGuid, 2, "HUB1", 5, 1) }, Guid.Empty);

            JobStatusItem Group = Mon.StatusList.Single();
            Assert.True(Group.IsGroup);
            Assert.Equal(2, Group.Children.Count);
            Assert.Equal(15, Group.ItemsAdded);
            Assert.Equal(3, Mon.HubList.Single().HubLockCount);

            // A later package of one job changes the group and hub totals by its difference.
            Mon.ProcessStatusPackages(new[] { Package(DBGuid, 1, "HUB1", 12, 0) }, Guid.Empty);
            // Job 1 goes from 10 to 12, so the group rises by 2 to 17. Its locks go from 2 to 0,
            // leaving only job 2's single lock on both the group and the hub.
            Assert.Equal(17, Group.ItemsAdded);
            Assert.Equal(1, Group.NumLocks);
            Assert.Equal(1, Mon.HubList.Single().HubLockCount);
        }
    }
}
