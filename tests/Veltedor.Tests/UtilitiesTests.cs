/*
 * Tests four utilities: slot reuse and null lookup in RefCollection, TryMatchInterface matching
 * generic definitions but not same-named interfaces, ShallowClone copying a class instance, and
 * the order and content of ObservablePriorityQueue change events.
 */
using System.Collections.Specialized;
using Veltedor.Modules.Utilities;
using Veltedor.Modules.Utilities.ObservableContainers;
using Veltedor.Modules.Utilities.Referencing;

namespace Veltedor.Tests;

public class UtilitiesTests
{
    [Fact]
    public void RefCollectionReusesTheLowestFreedSlotFirst()
    {
        var collection = new RefCollection<int>();
        // Each Add returns a reference to the slot it filled; the references are kept so chosen
        // slots can be removed.
        var references = new[] { 10, 20, 30, 40, 50, 60 }.Select(collection.Add).ToList();
        // Frees the last slot (60) first, then slot 2 (30), so the lowest freed slot is not the
        // most recently freed one.
        collection.Remove(references[5]);
        collection.Remove(references[2]);

        // Fills slot 2, the lower of the two free slots; the freed last slot is not enumerated, so
        // five values remain.
        collection.Add(7);
        Assert.Equal([10, 20, 7, 40, 50], collection);
        // Only slot 5 is free now, so 8 lands at the end.
        collection.Add(8);
        Assert.Equal([10, 20, 7, 40, 50, 8], collection);

        // A null value is looked for and removed like any other.
        var texts = new RefCollection<string>();
        texts.Add("a");
        // Before any null is stored, Contains and Remove both report false.
        Assert.False(texts.Contains((string)null!));
        Assert.False(texts.Remove((string)null!));
        texts.Add(null!);
        Assert.True(texts.Contains((string)null!));
        Assert.True(texts.Remove((string)null!));
    }

    /// <summary>
    /// Inside this class the name IDisposable means this nested interface, not System.IDisposable.
    /// </summary>
    public interface IDisposable;

    /// <summary>
    /// Two constructed forms of one generic interface, and an interface named like System.IDisposable.
    /// </summary>
    public class Forms : IComparable<int>, IComparable<string>, IDisposable
    {
        public int CompareTo(int other) => 0;
        public int CompareTo(string? other) => 0;
    }

    [Fact]
    public void TryMatchInterfaceFindsConstructedFormsAndIgnoresNamesakes()
    {
        // Forms implements two constructed forms of IComparable<>; the test checks only that the
        // match is one of them.
        Assert.True(typeof(Forms).TryMatchInterface(typeof(IComparable<>), out var matched));
        Assert.Equal(typeof(IComparable<>), matched.GetGenericTypeDefinition());
        // The namesake is not System.IDisposable, so the system interface is not matched.
        Assert.False(typeof(Forms).TryMatchInterface(typeof(System.IDisposable), out _));
        // A non-generic interface matches itself.
        Assert.True(typeof(Forms).TryMatchInterface(typeof(IDisposable), out matched));
        Assert.Equal(typeof(IDisposable), matched);
    }

    [Fact]
    public void ShallowCloneCopiesAClassInstance()
    {
        var shape = new Shape { Name = "original" };
        // The source is passed by ref.
        var clone = ObjectCopier.ShallowClone(ref shape);

        Assert.NotSame(shape, clone);
        Assert.Equal("original", clone.Name);
        // Reference fields are copied as references, not cloned.
        Assert.Same(shape.Corners, clone.Corners);
    }

    [Fact]
    public void ObservablePriorityQueueReportsEachChangeAfterItIsMade()
    {
        var queue = new ObservablePriorityQueue<string, int>();
        var changes = new List<string>();
        // Each entry records the action, the sorted items and the queue's Count at the time of the
        // event.
        queue.CollectionChanged += (_, change) => changes.Add(
            $"{change.Action} {string.Join(",", (change.NewItems ?? change.OldItems)!.Cast<string>().Order())} {queue.Count}");

        queue.EnqueueRange(["a", "b"], 1);
        queue.EnqueueRange([("c", 0)]);
        Assert.False(queue.Remove("missing", out _, out _));
        Assert.True(queue.Remove("b", out _, out _));
        queue.EnqueueDequeue("d", 5);
        queue.Clear();

        // The failed Remove raises nothing. EnqueueDequeue reports Add d and then Remove c with
        // Count 2 both times, so both events fire after the whole operation. c goes because its
        // priority 0 is the lowest. Clear sends one Remove for all remaining items.
        Assert.Equal(["Add a,b 2", "Add c 3", "Remove b 2", "Add d 2", "Remove c 2", "Remove a,d 0"], changes);
    }
}
