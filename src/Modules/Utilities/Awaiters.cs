using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// Awaiter contract that lets custom types work with await through GetAwaiter.
/// </summary>
public interface IAwaiter<out TResult> : ICriticalNotifyCompletion
{
    bool IsCompleted { get; }

    TResult GetResult();
}

/// <summary>
/// Awaiter contract for awaitables that complete without a result.
/// </summary>
public interface IAwaiter : ICriticalNotifyCompletion
{
    bool IsCompleted { get; }

    void GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public interface IAwaitable
{
    IAwaiter GetAwaiter();
}
