using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

using Veltedor.Kernel;
using Veltedor.Kernel.Utilities;
using Veltedor.Modules.Annotations;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Injecting.Utilities;

namespace Veltedor.Framework;

/// <summary>
/// Represents an entity.
/// </summary>
public class Entity : WorkspaceObject, IInjectionProvider
{
    public Entity()
    {
        // The view wraps the live dictionary, so it reflects later attachments.
        Components = new ReadOnlyDictionary<Type, Component>(_components);
        // The entity registers itself so its own component dependency members are updated as
        // components come and go.
        _dependencies.AddDependent(this);
    }

    #region Components

    /// <summary>
    /// Gets a view of components attached to this entity.
    /// </summary>
    public IReadOnlyDictionary<Type, Component> Components { get; }

    /// <summary>
    /// Attaches a new component instance to this entity.
    /// </summary>
    /// <param name="type">The type of the component to attach.</param>
    /// <returns>The created component instance.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public Component AttachComponent([DynamicallyInstantiated] Type type)
    {
        if (!type.IsAssignableTo(typeof(Component)))
            throw new ArgumentException($"Type \"{type.Name}\" is not a component type.", nameof(type));
        // GetOrAdd makes attaching an already attached type return the existing component; the lock
        // keeps two threads from both running the factory.
        lock (_components) return _components.GetOrAdd(type, componentType =>
        {
            // The entity is the provider, so the component's injected members resolve against this
            // entity's components first.
            var target = (Component)Workspace.CreateObject(componentType, this);
            // The entity is bound before OnAttach so the hook can use it.
            InvokeComponentBindEntity(target, this);
            OnAttach(target);
            _dependencies.AddDependent(target);
            // Dependency members of the entity and its components waiting for this type are filled
            // in with the new component.
            _dependencies.UpdateDependency(componentType, null, target);
            return target;
        });
    }

    /// <summary>
    /// Detaches an existing component from this entity.
    /// </summary>
    /// <param name="type">The type of the component to detach.</param>
    /// <returns><see langword="true"/> when the component has been detached; <see langword="false"/> when the component is not attached to the entity.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public bool DetachComponent(Type type)
    {
        // Removing first makes a concurrent second detach return false.
        if (!_components.TryRemove(type, out var target)) return false;
        OnDetach(target);
        InvokeComponentBindEntity(target, null);
        // The component is deleted from the workspace after OnDetach and unbinding.
        Workspace.DeleteObject(target.Identifier);
        _dependencies.RemoveDependent(target);
        // Members that referenced the detached component are reset to null.
        _dependencies.UpdateDependency(type, null, null);
        return true;
    }

    /// <summary>
    /// Gets an attached component from this entity.
    /// </summary>
    /// <param name="type">The type of the component to query.</param>
    /// <returns>The queried component instance; or <see langword="null"/> when the component is not attached to the entity.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public Component? GetComponent(Type type) => _components.GetValueOrDefault(type);

    /// <summary>
    /// Unsafely sets the <see cref="Component.Entity"/> property.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Entity")]
    private static extern void InvokeComponentBindEntity(Component component, Entity? entity);

    /// <summary>
    /// Unsafely invokes the protected <see cref="Component.OnAttach"/> method on the specified object.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnAttach")]
    internal static extern void OnAttach(Component component);

    /// <summary>
    /// Unsafely invokes the protected <see cref="Component.OnDetach"/> method on the specified object.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnDetach")]
    internal static extern void OnDetach(Component component);

    private readonly ConcurrentDictionary<Type, Component> _components = new();

    #endregion

    #region Implementation of IInjectionProvider

    /// <inheritdoc/>
    public virtual object? GetInjection(Type type, object? key, InjectionRequester requester)
    {
        // Injects the owner workspace into properties / fields of this entity.
        if (!type.IsAssignableTo(typeof(Component)))
            return type.IsInstanceOfType(this) ? this : Workspace.GetInjection(type, key, requester);
        // Dependency resolution takes the highest priority.
        // You may use both entity components and [Dependency] in an entity.
        var dependency = requester.Member?.GetCustomAttribute<ComponentDependencyAttribute>();
        var injection = requester.Member?.GetCustomAttribute<ComponentInjectionAttribute>();
        // IsEnsuring or IsEnsured attaches a missing component on demand; otherwise a missing
        // component is injected as null.
        return dependency?.IsEnsuring == true || injection?.IsEnsured == true ? this.EnsureComponent(type) : GetComponent(type);
    }

    /// <inheritdoc/>
    public virtual IInjectionProvider NewScope() => this;

    /// <summary>
    /// A lookup table that manages dependent components and updates dependencies.
    /// </summary>
    private readonly DependencyUpdater _dependencies = new DependencyUpdater(dependency =>
        dependency.Key == null
        && dependency.Type.IsAssignableTo(typeof(Component))
        && Attribute.IsDefined(dependency.Member, typeof(ComponentDependencyAttribute)));

    #endregion
}
