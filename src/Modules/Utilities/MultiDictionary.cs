/*
 * Maps each key to a set of distinct values, backed by a dictionary of HashSets that is created
 * lazily per key. Enumeration and Keys hand the sets out as read-only views, while the indexer and
 * TryGetValues give the live HashSet itself. Removing the last value of a key leaves an empty set
 * under that key, so ContainsKey stays true until Remove(key) or Clear(key) drops it; those two do
 * the same thing.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Utilities;

public class MultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IReadOnlySet<TValue>>> where TKey : notnull
{
    public IReadOnlyCollection<TKey> Keys => _dictionary.Keys;

    public HashSet<TValue>? this[TKey key]
    {
        get => _dictionary.GetValueOrDefault(key);
        // Assigning a set stores that very HashSet, so later changes the caller makes to it show
        // up here; assigning null removes the key.
        set
        {
            if (value is not null)
                _dictionary[key] = value;
            else
                _dictionary.Remove(key, out _);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerator<KeyValuePair<TKey, IReadOnlySet<TValue>>> GetEnumerator() => _dictionary
        .Select(pair => new KeyValuePair<TKey, IReadOnlySet<TValue>>(pair.Key, pair.Value)).GetEnumerator();

    /// <summary>
    /// The first value for a key creates its set, so Add returns true then; it returns false only
    /// for a value already under that key.
    /// </summary>
    public bool Add(TKey key, TValue value)
    {
        if (_dictionary.TryGetValue(key, out var set))
            return set.Add(value);
        
        set = [];
        _dictionary[key] = set;

        return set.Add(value);
    }

    public bool Remove(TKey key, TValue value) =>
        _dictionary.TryGetValue(key, out var set) && set.Remove(value);

    public bool Remove(TKey key) => _dictionary.Remove(key, out _);

    public bool Contains(TKey key, TValue value) =>
        _dictionary.TryGetValue(key, out var set) && set.Contains(value);

    /// <summary>
    /// Scans every key's set, so the cost grows with the number of keys.
    /// </summary>
    public bool Contains(TValue value) => _dictionary.Values.Any(set => set.Contains(value));

    public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

    public void Clear() => _dictionary.Clear();

    public bool Clear(TKey key) => _dictionary.Remove(key, out _);

    public bool TryGetValues(TKey key, [NotNullWhen(true)] out HashSet<TValue>? set) =>
        _dictionary.TryGetValue(key, out set);
    
    private readonly Dictionary<TKey, HashSet<TValue>> _dictionary = [];
}
