/*
 * Runs the given action when disposed, so a using block attaches cleanup to scope exit; a second
 * Dispose throws ObjectDisposedException.
 */
namespace Veltedor.Modules.Utilities;

public class ScopeAction(Action action) : IDisposable
{
    private bool _disposed;
    
    public void Dispose()
    {
        ObjectDisposedException.ThrowIf(_disposed, typeof(ScopeAction));

        GC.SuppressFinalize(this);
        
        // If the action throws, _disposed stays false and a later Dispose runs it again.
        action();
        
        _disposed = true;
    }
}
