/*
 * Tests how LockList.MoveLockStatus and the MoveStatus methods of StatusPackage and PublisherInfo
 * split pending entries into pieces that fit a budget counted in ClassSize units. Each budget is
 * built from the ClassSize of empty objects and single entries.
 */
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
        // One lock's size is the unit of the budget below. With a ClassSize of 40, for example,
        // OneLock * 5 / 2 is 100, so two locks (80) fit and the third (120) does not.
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
        // Client held a.txt and b.txt before this call, so a single entry shows that the call
        // replaces the target's list rather than adding to it.
        Assert.Equal("c.txt", Assert.Single(Client.Locks).FileName);
        Assert.NotEqual(0, (int)(Client.Flags & LockList.LockList_Flags.EndOfCompleteList));
        Assert.Empty(Source.Locks);
    }
}

public class StatusSplitTests
{
    [Fact]
    public void StatusPackageSendsAFileActionSetLargerThanTheBudget()
    {
        var Source = new StatusPackage { StatusChange = PublisherInfo.StatusChangeFlags.FileActionStatuses,
            FileActionStatuses = new[] { new FileActionStatus(), new FileActionStatus(), new FileActionStatus() } };
        // The budget fits an empty package and one status, yet the first piece must carry all
        // three.
        int Budget = new StatusPackage().ClassSize + Source.FileActionStatuses[0].ClassSize;

        StatusPackage Piece = Source.MoveStatus(Budget);
        // Drains whatever is still pending; the cap of five calls stops the loop if ChangesPending
        // stays set.
        for (int i = 0; i < 5 && Source.ChangesPending; i++)
            Source.MoveStatus(Budget);

        Assert.Equal(3, Piece.FileActionStatuses.Length);
        Assert.False(Source.ChangesPending);
    }

    [Fact]
    public void PublisherInfoKeepsTheObjectChangeBitWhileListItemsRemain()
    {
        var Source = new PublisherInfo { StatusChange = PublisherInfo.StatusChangeFlags.ObjectChange, ObjectChange = new ObjectChange(),
            ObjectChangeList = new System.Collections.Generic.List<ObjectChange> { new ObjectChange(), new ObjectChange(), new ObjectChange() } };
        int OneChange = new ObjectChange().ClassSize;

        // Room for the single change and one list item.
        PublisherInfo Piece = Source.MoveStatus(new PublisherInfo().ClassSize + 2 * OneChange + 10, null, false);

        Assert.Single(Piece.ObjectChangeList);
        Assert.Equal(2, Source.ObjectChangeList.Count);
        // One of the three list items left, so two remain and the bit stays set for a later call
        // to send them.
        Assert.NotEqual(0, (int)(Source.StatusChange & PublisherInfo.StatusChangeFlags.ObjectChange));
    }
}
