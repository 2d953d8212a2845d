/*
 * Pool that holds recycled instances only through weak references, so the garbage collector can
 * still reclaim them; Get skips collected ones and falls back to Constructor.
 */
using System.Collections.Concurrent;

namespace Veltedor.Modules.Utilities;

public class WeakPool<TObject> where TObject : class
{
    /// <summary>
    /// Includes references whose targets may already have been collected.
    /// </summary>
    public int Count => _objects.Count;
    
    public required Func<TObject> Constructor { get; set; }

    public void Recycle(TObject instance)
    {
        _objects.Add(new WeakReference<TObject>(instance));
    }

    public TObject Get()
    {
        TObject? instance = null;

        // Each dead reference taken here is discarded, so Get prunes the bag as it searches; a
        // failed TryGetTarget leaves instance null for the fallback below.
        while (_objects.TryTake(out var reference))
        {
            if (reference.TryGetTarget(out instance))
                break;
        }
        
        instance ??= Constructor.Invoke();

        return instance;
    }

    public void Clear() => _objects.Clear();
    
    private readonly ConcurrentBag<WeakReference<TObject>> _objects = [];
}
