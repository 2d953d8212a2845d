using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

using Veltedor.Framework;
using Veltedor.Modules.Injecting;

namespace Veltedor.Kernel.Utilities;

/// <summary>
/// Represents a <see cref="IWorkspace"/> service directory,
/// that manages workspace / user services and manages their lifecycle.
/// </summary>
public class ServiceDirectory
{
    /// <summary>
    /// Initializes a new <see cref="ServiceDirectory"/> instance.
    /// </summary>
    /// <param name="workspace">The workspace that uses this service directory.</param>
    public ServiceDirectory(IWorkspace workspace)
    {
        // Created services are built through the workspace, not directly by this directory.
        _workspace = workspace;
        _coreServices = [];
        _userServices = [];
    }

    #region Services

    /// <summary>
    /// Gets a view of all user services managed by the workspace service directory.
    /// </summary>
    public IReadOnlyDictionary<Type, Service> UserServices => _userServices;

    /// <summary>
    /// Gets a view of all workspace services managed by the workspace service directory.
    /// </summary>
    public IReadOnlyDictionary<Type, WorkspaceService> CoreServices => _coreServices;

    /// <summary>
    /// Gets the <see cref="IService"/> instance of the specified type.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/>.</param>
    /// <returns>The <see cref="IService"/> instance of the specified type; or <see langword="null"/> if it does not exist.</returns>
    public IService? GetService(Type type)
        => type.IsAssignableTo(typeof(Service)) ? _userServices.GetValueOrDefault(type) : _coreServices.GetValueOrDefault(type);

    /// <summary>
    /// Installs a new workspace <see cref="WorkspaceService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to install.</param>
    /// <returns>The created <see cref="WorkspaceService"/> instance.</returns>
    public WorkspaceService InstallWorkspaceService(Type type)
    {
        // Only types derived from WorkspaceService are accepted here.
        if (!type.IsAssignableTo(typeof(WorkspaceService)))
            throw new ArgumentException($"Invalid service workspace type: \"{type.Name}\" is not derived from {nameof(WorkspaceService)}.");
        // Installing an already installed type replaces its entry; the previous instance is not
        // released.
        var instance = (WorkspaceService)_workspace.NewObject(type);
        _coreServices[type] = instance;
        return instance;
    }

    /// <summary>
    /// Uninstalls an existing workspace <see cref="WorkspaceService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to uninstall.</param>
    /// <returns>The removed <see cref="WorkspaceService"/> instance; or <see langword="null"/> when the <see cref="WorkspaceService"/> is not found.</returns>
    public WorkspaceService? UninstallWorkspaceService(Type type)
    {
        if (!type.IsAssignableTo(typeof(WorkspaceService)))
            throw new ArgumentException($"Invalid workspace service type: \"{type.Name}\" is not derived from {nameof(WorkspaceService)}.");
        // Removal only drops the entry; the returned instance is not stopped or deleted here.
        return _coreServices.TryRemove(type, out var instance) ? instance : null;
    }

    /// <summary>
    /// Installs a new user <see cref="Service"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="Service"/> to install.</param>
    /// <returns>The created <see cref="Service"/> instance.</returns>
    public Service InstallService(Type type)
    {
        if (!type.IsAssignableTo(typeof(Service)))
            throw new ArgumentException($"Invalid service type: \"{type.Name}\" is not derived from {nameof(Service)}.");
        // A user service is a workspace object, so the workspace creates and tracks it.
        var instance = (Service)_workspace.CreateObject(type);
        _userServices[type] = instance;
        return instance;
    }

    /// <summary>
    /// Uninstalls an existing user <see cref="Service"/> instance and deletes its object.
    /// </summary>
    /// <param name="type">The type of the <see cref="Service"/> to uninstall.</param>
    /// <returns><see langword="true"/> when the <see cref="Service"/> has been uninstalled; <see langword="false"/> when the <see cref="Service"/> is not found.</returns>
    public bool UninstallService(Type type)
        => _userServices.TryRemove(type, out var instance) && _workspace.DeleteObject(instance.Identifier);

    private readonly ConcurrentDictionary<Type, WorkspaceService> _coreServices;

    private readonly ConcurrentDictionary<Type, Service> _userServices;

    #endregion

    private readonly IWorkspace _workspace;
}
