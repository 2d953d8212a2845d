/*
 * Stores values in a growable array and hands out IReference handles that give ref access to a
 * value's slot for as long as it stays in the collection. Freed indices go into an ascending free
 * list and are refilled lowest first, so a live value keeps its index through removals and growth.
 * Two counters guard handles and enumerators: the elements version, changed only by Clear,
 * invalidates every earlier handle, and the operation version, changed by each modification, makes
 * a running enumerator throw. Every modification takes the one lock; enumeration does not.
 */
using System.Collections;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities.Referencing;

public class RefCollection<TValue> : IRefCollection<TValue>, IReadOnlyRefCollection<TValue>
{
    /// <summary>
    /// One shared empty instance per TValue, typed as the read-only interface.
    /// </summary>
    public static readonly IReadOnlyRefCollection<TValue> Empty = new RefCollection<TValue>();

    private readonly Lock _lock = new();
    /// <summary>
    /// Freed indices in ascending order; Add takes the first node, so holes are refilled from the
    /// lowest index up.
    /// </summary>
    private readonly LinkedList<int> _slots = [];
    private Element[] _elements = [];

    /// <summary>
    /// Changed only by Clear; a handle made before a Clear carries an older number and no longer
    /// matches.
    /// </summary>
    private int _elementsVersion;
    /// <summary>
    /// Changed by every Add, successful removal and Clear; enumerators compare it against their
    /// snapshot.
    /// </summary>
    private int _operationVersion;

    /// <summary>
    /// Counts live elements, not used positions: Count plus the free-list length is the high-water
    /// mark of indices occupied since the last Clear.
    /// </summary>
    public int Count { get; private set; }

    public void Clear()
    {
        using (_lock.EnterScope())
        {
            // Replacing the array together with the version bump makes every earlier handle fail
            // RetrieveIndex, even after its index is occupied again.
            _elementsVersion++;
            _elements = [];
            Count = 0;
            _slots.Clear();
            _operationVersion++;
        }
    }

    public IReference<TValue> Add(TValue value)
    {
        using (_lock.EnterScope())
        {
            // With no free slot the next index is Count, which then equals the high-water mark
            // because there are no holes.
            var index = Count;

            if (_slots.First is not null)
            {
                index = _slots.First.Value;
                _slots.RemoveFirst();
            }
            else if (index >= _elements.Length)
            {
                // Capacity goes 4, 8, 16 and so on, capped at Array.MaxLength; the uint cast also
                // sends a doubling that overflowed to a negative int to the cap.
                var length = _elements.Length == 0 ? 4 : 2 * _elements.Length;
                if ((uint)length > Array.MaxLength) length = Array.MaxLength;

                var copy = new Element[length];
                // This branch runs only with an empty free list, so every occupied position is
                // copied to the same index.
                Array.Copy(_elements, copy, Count + _slots.Count);

                _elements = copy;
            }

            ref var element = ref _elements[index];
            element = new Element(value);
            Count++;

            // The handle records the current elements version and the index; RetrieveIndex later
            // also demands that the element still holds this exact handle object.
            var reference = new RefCollectionReference(this, _elementsVersion, index);
            element.Reference = reference;

            _operationVersion++;
            return reference;
        }
    }

    public bool Remove(IReference<TValue> reference)
    {
        using (_lock.EnterScope())
        {
            // False for a handle from another collection, from before a Clear, or whose slot was
            // freed or refilled.
            var index = RetrieveIndex(reference);
            return index >= 0 && RemoveElement(index);
        }
    }

    public bool Remove(TValue value)
    {
        using (_lock.EnterScope())
        {
            // Scans every slot, skipping freed ones, and removes only the first match in index
            // order; later equal values stay.
            var index = -1;
            
            for (var i = 0; i < _elements.Length; i++)
            {
                var element = _elements[i];
                if (!element.IsValid)
                    continue;
                
                // The default comparer also compares a null value.
                if (!EqualityComparer<TValue>.Default.Equals(value, element.Value))
                    continue;
                
                index = i;
                break;
            }
            
            if (index < 0)
                return false;
            
            RemoveElement(index);
            
            return true;
        }
    }

    public bool Contains(TValue value)
    {
        using (_lock.EnterScope())
        {
            // Linear scan over all slots, with freed ones filtered out through IsValid.
            return _elements.Where(element => element.IsValid)
                .Any(element => EqualityComparer<TValue>.Default.Equals(value, element.Value));
        }
    }

    public bool Contains(IReference<TValue> reference)
    {
        using (_lock.EnterScope())
        {
            return RetrieveIndex(reference) >= 0;
        }
    }

    /// <summary>
    /// Maps a ref that points at some element's Value back to that element's handle; null when the
    /// ref lies outside the array's Value fields or lands on a freed slot.
    /// </summary>
    public unsafe IReference<TValue>? GetReference(ref TValue value)
    {
        // Checked before locking because an empty array has no element 0 to measure from.
        if (_elements.Length == 0)
            return null;

        using var scope = _lock.EnterScope();

        // Offsets between managed references stay right when a garbage collection moves the array,
        // which raw addresses of the unpinned array would not.
        var highBound = Unsafe.ByteOffset(ref _elements[0].Value, ref _elements[^1].Value);
        var valueOffset = Unsafe.ByteOffset(ref _elements[0].Value, ref value);

        // A negative offset, or one past the last element's Value, means the ref is outside the
        // span of Value fields.
        if (valueOffset < 0 || valueOffset > highBound)
            return null;

        // Value fields of neighbouring elements are exactly one Element size apart, so with a
        // 16-byte Element an offset of 48 gives index 3.
        var index = valueOffset.ToInt64() / Unsafe.SizeOf<Element>();
        
        return _elements[index].Reference;
    }

    /// <summary>
    /// Called only under the lock; it empties the slot and records its index in the free list.
    /// </summary>
    private bool RemoveElement(int index)
    {
        if (index is < 0 || index > _elements.Length)
            return false;

        ref var element = ref _elements[index];
        if (!element.IsValid)
            return false;

        Count--;

        // Resetting Value lets go of whatever it referenced; clearing Reference is what marks the
        // slot free.
        element.Value = default!;
        element.Reference = null;

        var slot = _slots.First;

        // Finds the first free index not below this one and inserts before it; with free list 2, 7
        // and index 5 the walk stops at 7 and the list becomes 2, 5, 7.
        while (slot is not null)
        {
            if (slot.Value >= index)
                break;
            
            slot = slot.Next;
        }

        if (slot is not null)
            _slots.AddBefore(slot, new LinkedListNode<int>(index));
        else
            _slots.AddLast(new LinkedListNode<int>(index));

        _operationVersion++;

        return true;
    }

    /// <summary>
    /// Returns the slot index a handle still owns, or -1.
    /// </summary>
    private int RetrieveIndex(IReference<TValue> reference)
    {
        if (reference is not RefCollectionReference collectionReference)
            return -1;

        var (owner, version, index) = collectionReference;

        // The identity check matters after reuse: a refilled slot gets a new handle object, so the
        // old handle fails even though owner, version and index all match.
        return owner == this && version == _elementsVersion && index < _elements.Length
            && _elements[index].Reference == reference
            ? index
            : -1;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
    IRefEnumerator<TValue> IRefEnumerable<TValue>.GetEnumerator() => GetEnumerator();

    public RefCollectionEnumerator GetEnumerator() => new(this);

    /// <summary>
    /// IsValid depends on Reference alone, so a stored null or default Value is still a live
    /// element.
    /// </summary>
    private struct Element(TValue value)
    {
        public TValue Value = value;
        public RefCollectionReference? Reference;
        public bool IsValid => Reference is not null;
    }

    /// <summary>
    /// Yields refs to live values from index 0 up to the high-water mark captured at creation,
    /// skipping freed slots. It takes no lock and throws from MoveNext and Current once the
    /// operation version has moved on.
    /// </summary>
    public struct RefCollectionEnumerator : IRefEnumerator<TValue>
    {
        private RefCollection<TValue>? _collection;
        private int _version;

        private int _tailPosition;
        private int _currentPosition;

        public RefCollectionEnumerator(RefCollection<TValue> collection)
        {
            _collection = collection;
            _version = collection._operationVersion;

            _currentPosition = -1;
            // Positions at or above this bound have never been occupied since the last Clear.
            _tailPosition = _collection.Count + _collection._slots.Count;
        }

        public ref TValue Current
        {
            get
            {
                if (_collection is null)
                    throw new ObjectDisposedException(nameof(RefCollectionEnumerator));
                
                if (_collection._operationVersion != _version)
                    throw new InvalidOperationException(
                        "The group has been modified during the enumeration."
                    );
                
                return ref _collection._elements[_currentPosition].Value;
            }
        }

        object IEnumerator.Current => Current;
        TValue IEnumerator<TValue>.Current => Current;

        public bool MoveNext()
        {
            if (_collection is null)
                throw new ObjectDisposedException(nameof(RefCollectionEnumerator));
            
            if (_collection._operationVersion != _version)
                throw new InvalidOperationException("This collection has been modified during the enumeration.");
            
            _currentPosition++;
            
            // With slot 0 live, slot 1 freed, slot 2 live and a tail of 3, successive calls land
            // on 0, then 2, then return false.
            while (_currentPosition < _tailPosition && !_collection._elements[_currentPosition].IsValid)
                _currentPosition++;
            
            return _currentPosition < _tailPosition;
        }

        public void Reset()
        {
            if (_collection is null)
                throw new ObjectDisposedException(nameof(RefCollectionEnumerator));
            
            // Reset adopts the collection's current version and bound, so the enumerator can start
            // again after a change.
            _version = _collection._operationVersion;
            
            _currentPosition = -1;
            _tailPosition = _collection.Count + _collection._slots.Count;
        }

        public void Dispose()
        {
            // Every later call except Dispose throws ObjectDisposedException; being a struct, only
            // this copy is affected.
            _collection = null;
        }
    }

    /// <summary>
    /// Handle for one slot: it stores owner, elements version and index rather than a ref, so it
    /// keeps working after growth replaces the array.
    /// </summary>
    private class RefCollectionReference(RefCollection<TValue> collection, int version, int index) 
        : IReference<TValue>
    {
        private readonly RefCollection<TValue> _collection = collection;
        private readonly int _index = index;
        private readonly int _version = version;

        private bool _valid = true;

        public bool IsValid
        {
            get
            {
                // Once a check fails the handle caches false and never asks again.
                if (!_valid)
                    return false;

                // While still valid, each read calls Contains and so takes the collection's lock.
                _valid = _collection.Contains(this);

                return _valid;
            }
        }

        public ref TValue Value
        {
            get
            {
                if (!IsValid)
                    throw new InvalidOperationException(
                        "Cannot access the value by reference: reference is invalid."
                    );

                // The array is read at access time, so the ref points into whichever array is
                // current at this call.
                return ref _collection._elements[_index].Value;
            }
        }

        /// <summary>
        /// Feeds the tuple deconstruction in RetrieveIndex.
        /// </summary>
        public void Deconstruct(out RefCollection<TValue> container, out int version, out int index)
        {
            container = _collection;
            version = _version;
            index = _index;
        }
    }
}
