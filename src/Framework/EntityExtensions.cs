using Veltedor.Kernel;
using Veltedor.Modules.Annotations;

namespace Veltedor.Framework;

/// <summary>
/// Provides extension methods for the entity class.
/// </summary>
public static class EntityExtensions
{
    /// <summary>
    /// Attaches a new component instance to this entity.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component to attach.</typeparam>
    /// <param name="entity">The entity to attach the component to -- this instance.</param>
    /// <returns>The created component instance.</returns>
    public static TComponent AttachComponent<[DynamicallyInstantiated] TComponent>(this Entity entity) where TComponent : Component
        => (TComponent)entity.AttachComponent(typeof(TComponent));

    /// <summary>
    /// Detaches an existing component from this entity.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component to detach.</typeparam>
    /// <param name="entity">The entity to detach the component from -- this instance.</param>
    /// <returns><see langword="true"/> when the component has been detached; <see langword="false"/> when the component is not attached to the entity.</returns>
    public static bool DetachComponent<TComponent>(this Entity entity) where TComponent : Component
        => entity.DetachComponent(typeof(TComponent));

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component to query.</typeparam>
    /// <param name="entity">The entity to query the component from -- this instance.</param>
    /// <returns>The queried component instance; or <see langword="null"/> when the component is not attached to the entity.</returns>
    public static TComponent? GetComponent<TComponent>(this Entity entity) where TComponent : Component
        => (TComponent?)entity.GetComponent(typeof(TComponent));

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <param name="entity">The entity to query the component from -- this instance.</param>
    /// <param name="type">The type of the component to query.</param>
    /// <returns>The queried component instance.</returns>
    /// <exception cref="Exception">When the requested component query fails.</exception>
    public static Component RequireComponent(this Entity entity, [DynamicallyInstantiated] Type type)
        => entity.GetComponent(type) ?? throw new Exception($"Cannot find required component \"{type.Name}\".");

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component to query.</typeparam>
    /// <param name="entity">The entity to query the component from -- this instance.</param>
    /// <returns>The queried component instance.</returns>
    /// <exception cref="Exception">When the requested component query fails.</exception>
    public static TComponent RequireComponent<[DynamicallyInstantiated] TComponent>(this Entity entity) where TComponent : Component
        => (TComponent)entity.RequireComponent(typeof(TComponent));

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <param name="entity">The entity to query the component from -- this instance.</param>
    /// <param name="type">The type of the component to query.</param>
    /// <returns>The queried component instance.</returns>
    /// <exception cref="Exception">When the component is not found and cannot be attached.</exception>
    public static Component EnsureComponent(this Entity entity, [DynamicallyInstantiated] Type type)
        => entity.GetComponent(type) ?? entity.AttachComponent(type);

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <typeparam name="TComponent">The type of the component to query.</typeparam>
    /// <param name="entity">The entity to query the component from -- this instance.</param>
    /// <returns>The queried component instance.</returns>
    /// <exception cref="Exception">When the component is not found and cannot be attached.</exception>
    public static TComponent EnsureComponent<[DynamicallyInstantiated] TComponent>(this Entity entity) where TComponent : Component
        => (TComponent)entity.EnsureComponent(typeof(TComponent));
}
