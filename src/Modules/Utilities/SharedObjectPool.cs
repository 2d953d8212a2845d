/*
 * A process-wide pool per type: one static bag shared by all callers and capped by Capacity, twice
 * the processor count by default. Scope rents an instance, falling back to a factory or the
 * parameterless constructor, and wraps it in a ref struct whose Dispose returns it, so a using
 * statement handles the return; the scope also converts implicitly to the instance.
 */
using System.Collections.Concurrent;

namespace Veltedor.Modules.Utilities;

public static class SharedObjectPool<TObject> where TObject : class
{
    public static int Capacity { get; set; } = Environment.ProcessorCount * 2;
    public static int Count => Bag.Count;

    private static readonly ConcurrentBag<TObject> Bag = [];
    
    public static TObject? Take() => Bag.TryTake(out var instance) ? instance : null;
    
    public static bool Return(TObject instance)
    {
        // A full pool refuses the instance and returns false; the caller keeps it.
        if (Count >= Capacity)
            return false;

        Bag.Add(instance);
        return true;
    }

    public static void Clear() => Bag.Clear();

    public static SharedObjectScope<TObject> Scope(out TObject instance, Func<TObject>? factory = null)
    {
        // The order is pooled instance, then factory, then Activator; the throw is reached only
        // when both the factory and Activator yield null.
        instance = Take()
            ?? factory?.Invoke()
            ?? Activator.CreateInstance<TObject>()
            ?? throw new Exception($"Failed to instantiate a new instance of #{typeof(TObject)}.");
        
        return new SharedObjectScope<TObject>(instance);
    }
}

public ref struct SharedObjectScope<TObject>(TObject value) : IDisposable where TObject : class
{
    private TObject? _value = value;
    
    public void Dispose()
    {
        // Each copy of the scope holds its own _value, so Dispose returns the instance at most
        // once per copy.
        if (_value is null)
            return;
        
        SharedObjectPool<TObject>.Return(_value);

        _value = null;
    }
    
    /// <summary>
    /// Throws after Dispose on this copy.
    /// </summary>
    public static implicit operator TObject(SharedObjectScope<TObject> rent)
    {
        return rent._value 
               ?? throw new InvalidOperationException("Attempt to access a shared object scope which has been disposed.");
    }
}
