using System.Collections;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Eventing;

/// <summary>
///     A list of method handlers of a specified delegate type. Handlers are strongly held by this event but the instance
///     is weakly held by this event. Once the instance has no references and is garbage collected this list will be
///     automatically cleaned up removing all delegates in it. This event is thread-safe.
/// </summary>
/// <typeparam name="TDelegate">A delegate type which will be enforced by methods that add and remove to the list</typeparam>
public class WeakEvent<TDelegate> : IWeakEvent<TDelegate>
	where TDelegate : Delegate
{
#region Fields

	/// <summary>
	/// Keyed by owner reference without keeping the owner alive. When the owner is collected, its
	/// list goes with it. Each owner's handlers stay in order of addition, and duplicates are
	/// allowed.
	/// </summary>
	private readonly ConditionalWeakTable<object, LinkedList<TDelegate>> _handlers = [];

#endregion

#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="WeakEvent{TDelegate}" />
	/// </summary>
	public WeakEvent()
	{
		// The trigger enumerates this event itself, so Invoke always sees the handlers registered
		// at call time.
		Invoke = EventTrigger<TDelegate>.New(this);
	}

#endregion

#region Properties

	/// <inheritdoc />
	public TDelegate Invoke { get; }

#endregion

#region Methods

	/// <inheritdoc />
	public void Add(object owner, TDelegate handler)
	{
		// Due to the initiative being thread safe it is unlikely for the expression to be evaluated more than once
		// Each owner's list is changed and copied only under its own lock.
		var list = _handlers.GetOrCreateValue(owner);
		lock (list) list.AddLast(handler);
	}

	/// <inheritdoc />
	public bool Remove(object owner, TDelegate handler)
	{
		// Removes only the first matching handler. Returns false if the owner is unknown or the
		// handler is not in its list.
		if (!_handlers.TryGetValue(owner, out var list)) return false;
		lock (list) return list.Remove(handler);
	}

	/// <inheritdoc />
	public bool Remove(object owner)
	{
		return _handlers.Remove(owner);
	}

	/// <inheritdoc />
	public void Clear() => _handlers.Clear();

	/// <summary>
	/// Yields the handlers of owners still present in the table, flattened owner by owner. Each
	/// owner's handlers are copied when that owner is reached, so handlers may be added or removed
	/// while the event is being invoked.
	/// </summary>
	IEnumerator<TDelegate> IEnumerable<TDelegate>.GetEnumerator() => GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <inheritdoc />
	public IEnumerator<TDelegate> GetEnumerator() =>
		_handlers.SelectMany(pair =>
		{
			lock (pair.Value) return pair.Value.ToArray();
		}).GetEnumerator();

#endregion
}
