using System.Runtime.CompilerServices;

using Veltedor.Modules.Annotations;
using Veltedor.Modules.Serializing;

namespace Veltedor.Kernel;

/// <summary>
/// Represents an object managed by a workspace.
/// </summary>
public class WorkspaceObject : IIdentifiable
{
    /// <summary>
    /// Prevents public type initialization.
    /// </summary>
    internal WorkspaceObject() { }

    #region Workspace

    /// <summary>
    /// Gets the workspace that manages this workspace object.
    /// </summary>
    [SnapshotOptions(Ignored = true)]
    public required IWorkspace Workspace { get; init; }

    #endregion

    #region Identifiable

    /// <summary>
    /// Gets the identifier of this workspace object.
    /// </summary>
#pragma warning disable CS9264
    public Guid Identifier { get; protected set; } = Guid.CreateVersion7();
#pragma warning restore CS9264

    #endregion

    #region Lifecycle Management

    /// <summary>
    /// Invoked by <see cref="IWorkspace"/>s after this workspace object is created.
    /// but before it is put to use.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by workspaces after this object is created.")]
    protected virtual Task OnCreate()
        => Task.CompletedTask;

    /// <summary>
    /// Invoked by <see cref="IWorkspace"/>s before this workspace object is deleted.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by workspaces before this object is deleted.")]
    protected virtual Task OnDelete()
        => Task.CompletedTask;

    /// <summary>
    /// Invoked by <see cref="IWorkspace"/>s after the workspace starts.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by the workspace after the workspace starts.")]
    protected virtual Task OnStart(IBatchOperationContext context)
        => Task.CompletedTask;

    /// <summary>
    /// Invoked by <see cref="IWorkspace"/>s before the workspace stops.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    [DynamicallyInvoked("Invoked by the workspace before the workspace stops.")]
    protected virtual Task OnStop(IBatchOperationContext context)
        => Task.CompletedTask;

    #endregion
}
