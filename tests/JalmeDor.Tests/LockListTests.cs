using JalmeDor;
using Xunit;

public class LockListTests
{
    [Fact]
    public void MoveLockStatusHandsOverWhatFitsInOrderAndMarksTheRest()
    {
        var Source = new LockList();
        foreach (string Name in new[] { "a.txt", "b.txt", "c.txt" })
            Source.Locks.Add(new LockStatus { FileName = Name });
        int OneLock = Source.Locks[0].ClassSize;
        var Client = new LockList();

        // Room for two and a half locks: two move, the third waits and the list is not complete.
        Assert.Equal(2 * OneLock, Source.MoveLockStatus(Client, OneLock * 5 / 2));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Client.Locks.ConvertAll(l => l.FileName));
        Assert.True(Client.Locks.TrueForAll(l => (l.Flags & LockStatus.LockStatus_Flags.LockWasReportedToJob) != 0));
        Assert.Equal(0, (int)(Client.Flags & LockList.LockList_Flags.EndOfCompleteList));
        Assert.Single(Source.Locks);

        // The next call starts with the lock that did not fit and ends the list.
        Assert.Equal(OneLock, Source.MoveLockStatus(Client, OneLock));
        Assert.Equal("c.txt", Assert.Single(Client.Locks).FileName);
        Assert.NotEqual(0, (int)(Client.Flags & LockList.LockList_Flags.EndOfCompleteList));
        Assert.Empty(Source.Locks);
    }
}
