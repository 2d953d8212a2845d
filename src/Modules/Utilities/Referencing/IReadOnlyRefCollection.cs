namespace Veltedor.Modules.Utilities.Referencing;

/// <summary>
/// Collection supporting references to values held inside of the collection.
/// </summary>
/// <remarks>
/// Great for collections that want to support holding references to the values, such as timers holding a reference
/// to the collection value they are holding, without actually storing it.
/// </remarks>
/// <typeparam name="TValue">The type of value stored within the reference collection.</typeparam>
public interface IReadOnlyRefCollection<TValue> : IRefEnumerable<TValue>
{
    /// <summary>
    /// The currently held element count within the collection.
    /// </summary>
    int Count { get; }
}

/// <summary>
/// Collection supporting references to values held inside of the collection.
/// </summary>
/// <remarks>
/// Great for collections that want to support holding references to the values, such as timers holding a reference
/// to the collection value they are holding, without actually storing it.
/// </remarks>
/// <typeparam name="TValue">The type of value stored within the reference collection.</typeparam>
public interface IRefCollection<TValue> : IReadOnlyRefCollection<TValue>
{
    /// <summary>
    /// Add a value to the collection.
    /// </summary>
    /// <param name="value">The value to add to the ref collection.</param>
    /// <returns>An reference to the value that was added.</returns>
    IReference<TValue> Add(TValue value = default!);

    /// <summary>
    /// Remove a reference's value from the collection.
    /// </summary>
    /// <param name="reference">The reference to the value that will be removed from the collection.</param>
    /// <returns>A boolean indicating success.</returns>
    bool Remove(IReference<TValue> reference);
    
    /// <summary>
    /// Remove a value from the collection.
    /// </summary>
    /// <param name="value">The value to remove from the collection.</param>
    /// <returns>A boolean indicating success.</returns>
    bool Remove(TValue value);

    /// <summary>
    /// Clear all values held in the ref collection.
    /// </summary>
    void Clear();

    /// <summary>
    /// Can be used to detect unstable comparisons in the collection.
    /// </summary>
    bool Contains(TValue value);
    
    /// <summary>
    /// Can be used to detect unstable comparisons in the collection.
    /// </summary>
    bool Contains(IReference<TValue> reference);
    
    /// <summary>
    /// Retrieve the reference instance of a given value. Will throw if reference is not present.
    /// </summary>
    /// <param name="value">The value to retrieve a reference for.</param>
    /// <returns>The reference instance of the value.</returns>
    IReference<TValue> GetReference(ref TValue value);
}

/// <summary>
/// Enumerable that supports giving out direct references into held values.
/// </summary>
/// <remarks>
/// Can be useful for containers that may want to support in-place mutation of values.
/// </remarks>
/// <typeparam name="TValue">Type of values held within the enumerable.</typeparam>
public interface IRefEnumerable<TValue> : IEnumerable<TValue>
{
    /// <summary>
    /// Get a reference-based enumerator.
    /// </summary>
    /// <returns>The reference-based enumerator of the enumerable.</returns>
    new IRefEnumerator<TValue> GetEnumerator();
}

/// <summary>
/// Enumerator that gives direct access to values held within the enumerator.
/// </summary>
/// <remarks>
/// Can be useful for containers that may want to support in-place mutation of values.
/// </remarks>
/// <typeparam name="TContent">Type of values held within the enumerator.</typeparam>
public interface IRefEnumerator<TContent> : IEnumerator<TContent>
{
    /// <summary>
    /// Reference to the current held value in the enumerator.
    /// </summary>
    new ref TContent Current { get; }

    /// <summary>
    /// Advance the enumerator to the next held value.
    /// </summary>
    /// <returns>A boolean indicating whether a next value is present.</returns>
    new bool MoveNext();

    /// <summary>
    /// Reset the enumerator to its initial position.
    /// </summary>
    new void Reset();
}
