/*
 * Wraps a PriorityQueue and raises CollectionChanged after each call that adds or removes
 * elements, once the inner queue has already changed. Events carry only the affected elements,
 * never their priorities or positions. Peek, TryPeek, UnorderedItems and the capacity methods pass
 * straight through and raise nothing.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities.ObservableContainers;

internal static class ObservableHashSetSingletons
{
    public static readonly PropertyChangedEventArgs CountPropertyChanged = new("Count");
    public static readonly PropertyChangingEventArgs CountPropertyChanging = new("Count");
    public static readonly object[] NoItems = [];
}

public class ObservablePriorityQueue<TElement, TPriority>: INotifyCollectionChanged
{
    private readonly PriorityQueue<TElement, TPriority> _queue;

    public ObservablePriorityQueue() => _queue = new();
    public ObservablePriorityQueue(int initialCapacity) =>
        _queue = new(initialCapacity);
    public ObservablePriorityQueue(IComparer<TPriority> comparer) =>
        _queue = new(comparer);
    public ObservablePriorityQueue(int initialCapacity, IComparer<TPriority> comparer) =>
        _queue = new(initialCapacity, comparer);

    public int Count => _queue.Count;
    public IComparer<TPriority> Comparer => _queue.Comparer;
    /// <summary>
    /// Enumeration order follows the internal heap, not priority order.
    /// </summary>
    public PriorityQueue<TElement, TPriority>.UnorderedItemsCollection UnorderedItems => _queue.UnorderedItems;

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public void Enqueue(TElement element, TPriority priority)
    {
        _queue.Enqueue(element, priority);
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, element));
    }

    public TElement Peek() => _queue.Peek();

    public TElement Dequeue()
    {
        // On an empty queue this throws InvalidOperationException, so no event is raised.
        var element = _queue.Dequeue();
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, element));
        return element;
    }

    public TElement DequeueEnqueue(TElement element, TPriority priority)
    {
        // Removes the minimum and then adds the new element in one heap operation; the events
        // follow that order, Remove then Add.
        var removed = _queue.DequeueEnqueue(element, priority);
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, removed));
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, element));
        return removed;
    }

    public bool TryDequeue([MaybeNullWhen(false)] out TElement element, [MaybeNullWhen(false)] out TPriority priority)
    {
        if (!_queue.TryDequeue(out element, out priority)) return false;
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, element));
        return true;
    }

    public bool TryPeek([MaybeNullWhen(false)] out TElement element, [MaybeNullWhen(false)] out TPriority priority) =>
        _queue.TryPeek(out element, out priority);

    public TElement EnqueueDequeue(TElement element, TPriority priority)
    {
        // Returns the given element itself when the queue is empty or its priority does not exceed
        // the current minimum; both events still fire, so observers see it added and then removed.
        var removed = _queue.EnqueueDequeue(element, priority);
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, element));
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, removed));
        return removed;
    }

    public void EnqueueRange(IEnumerable<(TElement Element, TPriority Priority)> items)
    {
        // Materializes the source once so the items enqueued are exactly the items reported.
        var list = items.ToList();
        _queue.EnqueueRange(list);
        // An empty input still raises an Add event with an empty list.
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, list.Select(item => item.Element).ToList()));
    }

    public void EnqueueRange(IEnumerable<TElement> elements, TPriority priority)
    {
        var list = elements.ToList();
        _queue.EnqueueRange(list, priority);
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, list));
    }

    public bool Remove(
        TElement element,
        [MaybeNullWhen(false)] out TElement removedElement,
        [MaybeNullWhen(false)] out TPriority priority,
        IEqualityComparer<TElement>? equalityComparer = null)
    {
        // Removes the first match found in heap order, using the default equality comparer when
        // none is given; the event reports the stored element, which a custom comparer may make
        // differ from the argument.
        if (!_queue.Remove(element, out removedElement, out priority, equalityComparer)) return false;
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, removedElement));
        return true;
    }

    public void Clear()
    {
        // Captures the elements before clearing and reports them as one Remove, not Reset; it
        // fires even when the queue was already empty.
        var removed = _queue.UnorderedItems.Select(item => item.Element).ToList();
        _queue.Clear();
        CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, removed));
    }
 
    public int EnsureCapacity(int capacity) => _queue.EnsureCapacity(capacity);
    public void TrimExcess() => _queue.TrimExcess();
}
