using Xunit;

// The stand-ins keep static state (the scene, the instances), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveRa.Tests;

public class PlayerEntryTrackerTests
{
    [Fact]
    public void J12_OnlyAKnownPlayerGoingFromOutsideToInsideCountsAsAnEntry()
    {
        var tracker = new PlayerEntryTracker();
        Assert.False(tracker.Observe(1, 51f * 51f));
        Assert.True(tracker.Observe(1, 49f * 49f));
        Assert.False(tracker.Observe(1, 10f * 10f));
        Assert.False(tracker.Observe(2, 49f * 49f));
        Assert.False(tracker.Observe(1, 51f * 51f));
        tracker.Forget(1);
        Assert.False(tracker.Observe(1, 49f * 49f));
    }
}
