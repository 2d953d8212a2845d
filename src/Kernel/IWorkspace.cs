using System.ComponentModel;

using Veltedor.Framework;
using Veltedor.Modules.Annotations;
using Veltedor.Modules.Injecting;

namespace Veltedor.Kernel;

/// <summary>
/// Represents a workspace entity.
/// </summary>
public interface IWorkspace : IInjectionProvider
{
    /// <summary>
    /// Gets the identifier of the workspace.
    /// </summary>
    Guid Identifier { get; }

    #region Lifecycle Management

    /// <summary>
    /// Gets a value indicating whether the workspace is running.
    /// </summary>
    bool IsRunning { get; }

    #endregion

    #region Workspace Objects

    /// <summary>
    /// Creates a new <see cref="WorkspaceObject"/>.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceObject"/> to create.</param>
    /// <param name="provider">The optional dependency injection provider: uses this <see cref="Workspace"/> instance when not specified.</param>
    /// <returns>The created <see cref="WorkspaceObject"/> instance.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    WorkspaceObject CreateObject([DynamicallyInstantiated] Type type, IInjectionProvider? provider = null);

    /// <summary>
    /// Deletes an existing <see cref="WorkspaceObject"/>.
    /// </summary>
    /// <param name="identifier">The identifier of the <see cref="WorkspaceObject"/> to delete.</param>
    /// <returns><see langword="true"/> when the <see cref="WorkspaceObject"/> has been deleted; <see langword="false"/> when the <see cref="WorkspaceObject"/> is not found.</returns>
    bool DeleteObject(Guid identifier);

    /// <summary>
    /// Get the <see cref="WorkspaceObject"/> with the specified identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier of the <see cref="WorkspaceObject"/>.</param>
    /// <returns>The <see cref="WorkspaceObject"/> with the specified identifier; or <see langword="null"/> when the target was not found.</returns>
    WorkspaceObject? GetObject(Guid identifier);

    #endregion

    #region Workspace Services

    /// <summary>
    /// Gets the <see cref="IService"/> instance of the specified type.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/>.</param>
    /// <returns>The <see cref="IService"/> instance of the specified type; or <see langword="null"/> if it does not exist.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    IService? GetService(Type type);

    /// <summary>
    /// Installs a new <see cref="IService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/> to install.</param>
    /// <returns>The created <see cref="Service"/> instance.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    Service InstallService([DynamicallyInstantiated] Type type);

    /// <summary>
    /// Uninstalls an existing <see cref="IService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/> to uninstall.</param>
    /// <returns><see langword="true"/> when the <see cref="IService"/> has been uninstalled; <see langword="false"/> when the <see cref="IService"/> is not found.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    bool UninstallService(Type type);

    /// <summary>
    /// Installs a new <see cref="WorkspaceService"/> instance, started at once when the workspace is running.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to install.</param>
    /// <returns>The created <see cref="WorkspaceService"/> instance.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    WorkspaceService InstallWorkspaceService([DynamicallyInstantiated] Type type);

    /// <summary>
    /// Uninstalls an existing <see cref="WorkspaceService"/> instance, shut down first when the workspace is running.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to uninstall.</param>
    /// <returns><see langword="true"/> when the <see cref="WorkspaceService"/> has been uninstalled; <see langword="false"/> when the <see cref="WorkspaceService"/> is not found.</returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    bool UninstallWorkspaceService(Type type);

    #endregion
}
