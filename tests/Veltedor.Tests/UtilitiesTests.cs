using System.Collections.Specialized;
using Veltedor.Modules.Utilities.ObservableContainers;
using Veltedor.Modules.Utilities.Referencing;

namespace Veltedor.Tests;

public class UtilitiesTests
{
    [Fact]
    public void RefCollectionReusesTheLowestFreedSlotFirst()
    {
        var collection = new RefCollection<int>();
        var references = new[] { 10, 20, 30, 40, 50, 60 }.Select(collection.Add).ToList();
        collection.Remove(references[5]);
        collection.Remove(references[2]);

        collection.Add(7);
        Assert.Equal([10, 20, 7, 40, 50], collection);
        collection.Add(8);
        Assert.Equal([10, 20, 7, 40, 50, 8], collection);
    }

    [Fact]
    public void ObservablePriorityQueueReportsEachChangeAfterItIsMade()
    {
        var queue = new ObservablePriorityQueue<string, int>();
        var changes = new List<string>();
        queue.CollectionChanged += (_, change) => changes.Add(
            $"{change.Action} {string.Join(",", (change.NewItems ?? change.OldItems)!.Cast<string>().Order())} {queue.Count}");

        queue.EnqueueRange(["a", "b"], 1);
        queue.EnqueueRange([("c", 0)]);
        Assert.False(queue.Remove("missing", out _, out _));
        Assert.True(queue.Remove("b", out _, out _));
        queue.EnqueueDequeue("d", 5);
        queue.Clear();

        Assert.Equal(["Add a,b 2", "Add c 3", "Remove b 2", "Add d 2", "Remove c 2", "Remove a,d 0"], changes);
    }
}
