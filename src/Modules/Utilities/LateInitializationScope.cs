using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// Hands out instances created without running constructors and defers their setup until Dispose;
/// disposed scopes are pooled for reuse.
/// </summary>
public class LateInitializationScope : IDisposable
{
	/// <summary>
	/// The method that initializes the object after the scope is disposed
	/// </summary>
	/// <param name="item">The uninitialized item</param>
	/// <param name="scope">The scope that references the item</param>
	/// <param name="data">External data that may be required</param>
	public delegate void LateInitializer(object item, LateInitializationScope scope, object? data);

	private bool _isRecycled;
	private readonly Stack<(object Item, LateInitializer Initializer, object? Data)> _objects = new();
	private LateInitializationScope() { }

	private static readonly ConcurrentBag<LateInitializationScope> Scopes = [ ];

	/// <summary>
	/// Gets the total number of uninitialized objects in the scope (which is the total <see cref="LateInitializer"/>s to be invoked after the scope dispose)
	/// </summary>
	public int Count => _objects.Count;

	public IEnumerable<(object Item, object? Data)> UninitializedObjects =>
		_objects.Select(item => (item.Item, item.Data));

	/// <summary>
	/// Invoke all of the register <see cref="LateInitializer"/>s before recycling this instance
	/// </summary>
	public void Dispose()
	{
		// Initializers run newest first; one that calls New on this scope pushes onto the same
		// stack and is run in this loop.
		while (_objects.TryPop(out var value))
			value.Initializer(value.Item, this, value.Data);

		_objects.Clear();
		
		// Disposing again does not put the scope into the pool a second time.
		if (_isRecycled)
			return;

		// When the pool is full, the scope is simply left for the collector.
		if (Scopes.Count >= MaximumStoredScopes)
			return;

		// From here New and Merge throw until the scope is rented again.
		_isRecycled = true;
		Scopes.Add(this);
	}

	/// <summary>
	/// Invoke <see cref="RuntimeHelpers.GetUninitializedObject"/> and register a late initializer for the instance
	/// </summary>
	/// <param name="type">The type to uninitialized</param>
	/// <param name="initializer">The <see cref="LateInitializer"/> to be invoked when the scope disposes</param>
	/// <returns>The uninitialized instance</returns>
	/// <exception cref="ObjectDisposedException">Thrown if the instance is disposed</exception>
	public object New(Type type, LateInitializer initializer, object? data = null)
	{
		if (_isRecycled)
			throw new ObjectDisposedException("LateInitializationScope");

		// No constructor or field initializer runs; fields stay zero or null until the initializer
		// sets them.
		object item = RuntimeHelpers.GetUninitializedObject(type);
		_objects.Push((item, initializer, data));
		return item;
	}

	/// <summary>
	/// Invoke <see cref="RuntimeHelpers.GetUninitializedObject"/> and register a late initializer for the instance
	/// </summary>
	/// <typeparam name="TType">The type to uninitialized</typeparam>
	/// <param name="initializer">The <see cref="LateInitializer"/> to be invoked when the scope disposes</param>
	/// <returns>The uninitialized instance</returns>
	public TType New<TType>(LateInitializer initializer)
	{
		return (TType)New(typeof(TType), initializer);
	}

	/// <summary>
	/// Clear all of the registered <see cref="LateInitializer"/>
	/// </summary>
	public void Clear()
	{
		_objects.Clear();
	}

	/// <summary>
	/// Merge the registered <see cref="LateInitializer"/> of another scope into this scope
	/// </summary>
	/// <param name="scope">The scope to merge</param>
	/// <exception cref="ObjectDisposedException">Thrown if the scope is disposed</exception>
	public void Merge(LateInitializationScope scope)
	{
		if (_isRecycled)
			throw new ObjectDisposedException("LateInitializationScope");

		// Popping and pushing reverses the merged entries, so they run oldest first and before
		// this scope's own entries.
		while (scope._objects.TryPop(out var item))
			_objects.Push(item);

		scope.Clear();
		// The emptied source scope goes back to the pool and must not be used afterwards.
		scope.Dispose();
	}

	/// <summary>
	/// Get a scope from the recycle bin or rent a new one if none are avaliable
	/// </summary>
	/// <returns>The scope to rent</returns>
	public static LateInitializationScope New()
	{
		// A rented scope may be a recycled one, already emptied by its last Dispose.
		if (Scopes.TryTake(out LateInitializationScope? scope))
		{
			scope._isRecycled = false;
			return scope;
		}

		return new LateInitializationScope();
	}

	/// <summary>
	/// The maximum amount of <see cref="LateInitializationScope"/>s to store after they are disposed.
	/// </summary>
	public static int MaximumStoredScopes { get; set; } = Environment.ProcessorCount * 2;
}
