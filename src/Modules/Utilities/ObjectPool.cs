/*
 * Reuses instances of a reference type: Get takes a pooled instance or calls Creator, and Return
 * runs Cleaner on the instance and then keeps it only while the pool holds fewer than Capacity,
 * which defaults to the processor count.
 */
using System.Collections.Concurrent;

namespace Veltedor.Modules.Utilities;

public class ObjectPool<TObject> where TObject : class
{
    public required Func<TObject> Creator { get; set; }
    public required Action<TObject>? Cleaner { get; set; }
    
    public int Capacity { get; set; } = Environment.ProcessorCount;
    
    public TObject Get()
    {
        if (!_pool.TryTake(out var instance))
            instance = Creator.Invoke();

        return instance;
    }
    
    public void Return(TObject instance)
    {
        Cleaner?.Invoke(instance);

        // An instance refused here is dropped after it has been cleaned.
        if (_pool.Count < Capacity)
            _pool.Add(instance);
    }

    public void Return(ref TObject? instance)
    {
        // Exchange nulls the caller's variable atomically, so two threads returning the same field
        // hand the instance back only once.
        var nonNulled = Interlocked.Exchange(ref instance, null);
        
        if (nonNulled is not null)
            Return(nonNulled);
    }
    
    private readonly ConcurrentBag<TObject> _pool = [];
}
