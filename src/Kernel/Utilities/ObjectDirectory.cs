using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using Veltedor.Modules.Injecting;

namespace Veltedor.Kernel.Utilities;

/// <summary>
/// Represents a <see cref="IWorkspace"/> object directory
/// that manages managed <see cref="WorkspaceObject"/> instances
/// and manages their lifecycle.
/// </summary>
public class ObjectDirectory
{
    /// <summary>
    /// Initializes a new <see cref="ObjectDirectory"/> instance.
    /// </summary>
    /// <param name="workspace">The workspace that uses this service directory.</param>
    public ObjectDirectory(IWorkspace workspace)
    {
        // The workspace is both bound to created objects and the default injection provider.
        _workspace = workspace;
        _objects = [];
    }

    #region Objects

    /// <summary>
    /// Gets a view of all managed <see cref="WorkspaceObject"/> instances.
    /// </summary>
    public IReadOnlyDictionary<Guid, WorkspaceObject> Objects => _objects;

    /// <summary>
    /// Creates a new <see cref="WorkspaceObject"/>.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceObject"/> to create.</param>
    /// <param name="provider">The dependency injection provider: uses the hosting <see cref="IWorkspace"/> instance when not specified.</param>
    /// <returns>The created <see cref="WorkspaceObject"/> instance.</returns>
    public WorkspaceObject CreateObject(Type type, IInjectionProvider? provider = null)
    {
        // Without a provider the hosting workspace resolves injections.
        if (provider == null) provider = _workspace;
        if (!type.IsAssignableTo(typeof(WorkspaceObject)))
            throw new ArgumentException($"Invalid entity type: \"{type.Name}\" is not derived from {nameof(WorkspaceObject)}.");
        // The constructor is skipped, so only members set by the provider are initialized.
        var target = (WorkspaceObject)RuntimeHelpers.GetUninitializedObject(type);
        // The workspace is bound before injection and OnCreate so both can use it.
        BindObjectWorkspace(target, _workspace);
        provider.NewObject(target);
        OnCreate(target).GetAwaiter().GetResult();
        // Registration happens after OnCreate has finished; a duplicate identifier throws and the
        // object is not tracked.
        if (!_objects.TryAdd(target.Identifier, target))
            throw new Exception($"Identifier conflict: #{target.Identifier} is already in use.");
        // Unlike the workspace, the directory never starts objects; lifecycle start and stop are
        // left to the caller.
        return target;
    }

    /// <summary>
    /// Deletes a managed <see cref="WorkspaceObject"/> and releases its owned resources.
    /// </summary>
    /// <param name="identifier">The <see cref="Guid"/> identifier of the managed object to delete.</param>
    /// <returns><see langword="true"/> if an object with the specified identifier was found and deleted; otherwise, <see langword="false"/>.</returns>
    public bool DeleteObject(Guid identifier)
    {
        // Removing first makes a concurrent second delete return false rather than run OnDelete
        // twice.
        if (!_objects.TryRemove(identifier, out var target)) return false;
        OnDelete(target).GetAwaiter().GetResult();
        // The workspace is cleared only after OnDelete has finished so the hook can still reach it.
        BindObjectWorkspace(target, null);
        return true;
    }

    /// <summary>
    /// Get the <see cref="WorkspaceObject"/> with the specified identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier of the <see cref="WorkspaceObject"/>.</param>
    /// <returns>The <see cref="WorkspaceObject"/> with the specified identifier; or <see langword="null"/> when the target was not found.</returns>
    public WorkspaceObject? GetObject(Guid identifier) => _objects.GetValueOrDefault(identifier);

    private readonly ConcurrentDictionary<Guid, WorkspaceObject> _objects;

    /// <summary>
    /// Unsafely invokes the protected <see cref="WorkspaceObject.OnCreate"/> method on the specified object.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnCreate")]
    internal static extern Task OnCreate(WorkspaceObject target);

    /// <summary>
    /// Unsafely invokes the protected <see cref="WorkspaceObject.OnDelete"/> method on the specified object.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnDelete")]
    internal static extern Task OnDelete(WorkspaceObject target);

    /// <summary>
    /// Unsafely sets the <see cref="WorkspaceObject.Workspace"/> property.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Workspace")]
    private static extern void BindObjectWorkspace(WorkspaceObject target, IWorkspace? workspace);

    #endregion

    private readonly IWorkspace _workspace;
}
