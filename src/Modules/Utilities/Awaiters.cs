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

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public interface IAwaitable
{
    IAwaiter GetAwaiter();
}
