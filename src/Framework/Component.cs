using System.ComponentModel;

using Veltedor.Kernel;
using Veltedor.Modules.Annotations;
using Veltedor.Modules.Injecting;

namespace Veltedor.Framework;

/// <summary>
/// Represents an entity component.
/// </summary>
public abstract class Component : WorkspaceObject
{
    /// <summary>
    /// Gets the entity of this component.
    /// </summary>
    public required Entity Entity { get; init; }

    #region Hooks

    /// <summary>
    /// Invoked by <see cref="Entity"/> after this component is attached to the entity,
    /// but before it is put to use.
    /// </summary>
    [DynamicallyInvoked]
    protected virtual void OnAttach() { }

    /// <summary>
    /// Invoked by <see cref="Entity"/>s before this component is detached from it.
    /// </summary>
    [DynamicallyInvoked]
    protected virtual void OnDetach() { }

    #endregion
}
