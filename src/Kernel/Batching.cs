using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Kernel;

/// <summary>
///     提供一个容器以让上下文方法执行。
/// </summary>
public interface IBatchOperationContext
{
    /// <summary>
    ///     等待此批处理上下文中的操作完成。
    /// </summary>
    /// <param name="target">要等待操作完成的工作空间对象，为 <c>null</c> 则等待整个上下文中的所有操作完成。</param>
    /// <returns>异步等待操作。</returns>
    Task Wait(WorkspaceObject? target = null);
}

/// <summary>
///     表示一个可以用于批处理或异步操作的上下文。
/// </summary>
public class BatchOperationContext : IBatchOperationContext
{
    /// <summary>
    /// Completes only through Complete(null), which can be called once; a second call throws from
    /// SetResult.
    /// </summary>
    private readonly TaskCompletionSource _completion = new();

    /// <summary>
    /// Holds one completion source per object, created either by whichever of Wait or Complete runs
    /// first for that object.
    /// </summary>
    private readonly ConcurrentDictionary<WorkspaceObject, TaskCompletionSource> _tasks =
        new();

    /// <inheritdoc />
    public Task Wait(WorkspaceObject? target = null)
    {
        if (target is null)
        {
            return _completion.Task;
        }

        // Waiting on an object creates its completion source, so a later Complete for that object
        // resolves this task; once the whole context is complete, it resolves at once.
        var source = _tasks.GetOrAdd(target, _ => new TaskCompletionSource());
        if (_completion.Task.IsCompleted) source?.TrySetResult();
        return source?.Task ?? Task.CompletedTask;
    }

    /// <summary>
    ///     标记此批处理上下文中的所有操作为已完成。
    /// </summary>
    /// <param name="target">工作空间对象，为 <c>null</c> 则标记所有操作为已完成。</param>
    public void Complete(WorkspaceObject? target = null)
    {
        if (target is null)
        {
            _completion.SetResult();
            // Everything being done, the waits on single objects end too.
            foreach (var (_, source) in _tasks) source?.TrySetResult();
        }
        else
        {
            // If Complete runs before any Wait, this stores null for the object, and a later Wait
            // then returns an already completed task.
            _tasks.GetOrAdd(target, _ => null!)?.SetResult();
        }
    }
}

/// <summary>
///     表示单次执行上下文。<br />
///     此上下文中的异步等待操作将立即返回。
/// </summary>
public class SingleOperationContext : IBatchOperationContext
{
    /// <summary>
    /// Created lazily on first access; the ??= is not synchronized, so two threads may each build
    /// an instance, which does no harm because the object holds no state.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] [MaybeNull]
    private static SingleOperationContext _instance;

    private SingleOperationContext()
    {
    }

    /// <summary>
    ///     获取 <see cref="SingleOperationContext" /> 的单例。
    /// </summary>
    public static SingleOperationContext Value => _instance ??= new SingleOperationContext();

    /// <inheritdoc />
    public Task Wait(WorkspaceObject? target = null)
    {
        // Nothing runs in the background, so every wait ends at once.
        return Task.CompletedTask;
    }
}
