namespace Veltedor.Kernel;

/// <summary>
/// Represents the context of a batch operation.
/// </summary>
public interface IBatchOperationContext
{
    /// <summary>
    /// Waits until the specified workspace target is resumed or handled by another thread.
    /// </summary>
    /// <param name="target">The target workspace object to wait, or <see langword="null"/> if waits for the entire operation.</param>
    /// <returns>The task representing the operation.</returns>
    Task Wait(WorkspaceObject? target = default);
}
