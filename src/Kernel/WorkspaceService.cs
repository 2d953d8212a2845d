using Veltedor.Modules.Annotations;

namespace Veltedor.Kernel;

/// <summary>
/// Represents the base class of services on the workspace level.
/// </summary>
public class WorkspaceService : IService
{
    #region Lifecycle Management

    /// <summary>
    /// Invoked by workspace when it is started.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by the workspace when it is started.")]
    protected virtual Task Startup() => Task.CompletedTask;

    /// <summary>
    /// Invoked by workspace when it is shutdown.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by the workspace when it is shutdown.")]
    protected virtual Task Shutdown() => Task.CompletedTask;

    #endregion

    #region Identifiable

    /// <summary>
    /// Gets the identifier of this service.
    /// </summary>
#pragma warning disable CS9264
    public Guid Identifier { get; private set; } = Guid.CreateVersion7();
#pragma warning restore CS9264

    #endregion
}
