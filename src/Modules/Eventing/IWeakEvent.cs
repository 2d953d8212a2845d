namespace Veltedor.Modules.Eventing;

/// <summary>
///     A list of method handlers of a specified delegate type, each registered under an owner which is weakly held
/// </summary>
/// <typeparam name="TDelegate">The type of the delegate specified in the event, enforced to be a delegate</typeparam>
public interface IWeakEvent<TDelegate> : IEnumerable<TDelegate>
	where TDelegate : Delegate
{
#region Properties

	/// <summary>
	///     A delegate which invokes every registered handler with the given arguments
	/// </summary>
	TDelegate Invoke { get; }

#endregion

#region Methods

	/// <summary>
	///     Registers a handler under an owner
	/// </summary>
	/// <param name="owner">The object that dictates the lifetime of the handler</param>
	/// <param name="handler">The handler to invoke when the event occurs</param>
	void Add(object owner, TDelegate handler);

	/// <summary>
	///     Unregisters a handler of an owner
	/// </summary>
	/// <param name="owner">The owner of the handler</param>
	/// <param name="handler">The handler to remove</param>
	/// <returns>True if the handler was found and removed</returns>
	bool Remove(object owner, TDelegate handler);

	/// <summary>
	///     Unregisters every handler of an owner
	/// </summary>
	/// <param name="owner">The owner of the handlers</param>
	/// <returns>True if the owner had handlers registered</returns>
	bool Remove(object owner);

	/// <summary>
	///     Unregisters every handler
	/// </summary>
	void Clear();

#endregion
}
