/*
 * Wraps one string-keyed Dictionary so its entries can be reached as dynamic members, through the
 * generic dictionary interfaces, and through the non-generic IDictionary. Every member forwards to
 * that dictionary, cast to the interface whose behaviour it mirrors. Member access and keyed
 * access therefore see each other's writes: assigning obj.Name is the same as assigning
 * obj["Name"].
 */
using System.Collections;
using System.Dynamic;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// A thread-unsafe expando in .NET
/// </summary>
public class ExpandoDictionary : DynamicObject, IDictionary<string, object?>, IDictionary
{
	private readonly Dictionary<string, object?> _dictionary = [];
	public object? this[string key]
	{
		// Throws KeyNotFoundException for a missing key, unlike TryGetMember and the object-keyed
		// indexer.
		get => _dictionary[key];
		set => _dictionary[key] = value;
	}

	#region Enumerable

	IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable) _dictionary).GetEnumerator();
	IEnumerator<KeyValuePair<string, object?>> IEnumerable<KeyValuePair<string, object?>>.GetEnumerator() => ((IEnumerable<KeyValuePair<string, object?>>) _dictionary).GetEnumerator();
	private IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => ((IEnumerable<KeyValuePair<string, object?>>) _dictionary).GetEnumerator();

	#endregion

	#region Dynamic

	public override bool TryDeleteMember(DeleteMemberBinder binder) => _dictionary.Remove(binder.Name);
	/// <summary>
	/// Returns false for a missing name, which leaves the runtime binder to report the member as
	/// not found.
	/// </summary>
	public override bool TryGetMember(GetMemberBinder binder, out object? result) => _dictionary.TryGetValue(binder.Name, out result);
	/// <summary>
	/// Always succeeds, so any member name can be assigned; a new name is added and an existing one
	/// is overwritten.
	/// </summary>
	public override bool TrySetMember(SetMemberBinder binder, object? value) { _dictionary[binder.Name] = value; return true; }

	#endregion

	#region Dictionary

	/// <summary>
	/// Throws if the key already exists, whereas the indexer and TrySetMember overwrite it.
	/// </summary>
	public void Add(string key, object? value) => ((IDictionary<string, object?>) _dictionary).Add(key, value);
	public bool ContainsKey(string key) => ((IDictionary<string, object?>) _dictionary).ContainsKey(key);
	public bool Remove(string key) => ((IDictionary<string, object?>) _dictionary).Remove(key);
	public bool TryGetValue(string key, out object? value) => ((IDictionary<string, object?>) _dictionary).TryGetValue(key, out value);
	public ICollection<string> Keys => ((IDictionary<string, object?>) _dictionary).Keys;
	public ICollection<object?> Values => ((IDictionary<string, object?>) _dictionary).Values;

	#endregion

	#region Dictionary

	/// <summary>
	/// Goes through the non-generic path, which rejects a key that is not a string.
	/// </summary>
	public void Add(object key, object? value) => ((IDictionary) _dictionary).Add(key, value);
	public void Clear() => ((IDictionary) _dictionary).Clear();
	public bool Contains(object key) => ((IDictionary) _dictionary).Contains(key);
	IDictionaryEnumerator IDictionary.GetEnumerator() => ((IDictionary) _dictionary).GetEnumerator();
	/// <summary>
	/// A key that is not a string is ignored rather than rejected.
	/// </summary>
	public void Remove(object key) => ((IDictionary) _dictionary).Remove(key);
	/// <summary>
	/// Both this and IsReadOnly report false, since entries can be added and removed freely.
	/// </summary>
	public bool IsFixedSize => ((IDictionary) _dictionary).IsFixedSize;
	public bool IsReadOnly => ((IDictionary) _dictionary).IsReadOnly;
	public object? this[object key]
	{
		// Returns null for a missing key or a key that is not a string, instead of throwing.
		get => ((IDictionary) _dictionary)[key];
		set => ((IDictionary) _dictionary)[key] = value;
	}
	ICollection IDictionary.Keys => ((IDictionary) _dictionary).Keys;
	ICollection IDictionary.Values => ((IDictionary) _dictionary).Values;

	#endregion

	#region Collection

	public void Add(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>) _dictionary).Add(item);
	/// <summary>
	/// Matches only when both the key and the value equal the stored pair.
	/// </summary>
	public bool Contains(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>) _dictionary).Contains(item);
	public void CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object?>>) _dictionary).CopyTo(array, arrayIndex);
	public bool Remove(KeyValuePair<string, object?> item) => ((ICollection<KeyValuePair<string, object?>>) _dictionary).Remove(item);
	public int Count => ((ICollection<KeyValuePair<string, object?>>) _dictionary).Count;
	public void CopyTo(Array array, int index) => ((ICollection) _dictionary).CopyTo(array, index);
	/// <summary>
	/// Reports false, so callers that share an instance across threads must lock SyncRoot
	/// themselves.
	/// </summary>
	public bool IsSynchronized => ((ICollection)_dictionary).IsSynchronized;
	public object SyncRoot => ((ICollection)_dictionary).SyncRoot;

	#endregion
}
