/*
 * Test workspace that forwards object calls to an ObjectDirectory and service calls to a
 * ServiceDirectory. Its injection container falls back to services and to the workspace itself.
 * Startup and Shutdown flip IsRunning and then await each core service's private Startup or
 * Shutdown in turn. Workspace services that are installed or removed while the workspace is
 * running are started or stopped on the spot.
 */
using System.Runtime.CompilerServices;
using Veltedor.Framework;
using Veltedor.Kernel;
using Veltedor.Kernel.Utilities;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Logging;

namespace Veltedor.Modules.Developing;

/// <summary>
///     测试使用的工作空间。
/// </summary>
public class DevelopmentWorkspace : IWorkspace
{
    private readonly ObjectDirectory _objects;
    private readonly ServiceDirectory _services;

    /// <summary>
    ///     创建一个新的测试工作空间。
    /// </summary>
    public DevelopmentWorkspace()
    {
        // The delegate resolves any IService type through GetService and resolves a type this
        // workspace is an instance of to this; for any other type it returns null.
        // EnsuredComponentProvider.Instance is listed after it.
        Injections = new InjectionContainer
        {
            FallbackProviders =
            {
                IInjectionProvider.FromDelegate((type, _, _) =>
                    type.IsAssignableTo(typeof(IService))
                        ? GetService(type)
                        : type.IsInstanceOfType(this)
                            ? this
                            : null),
                EnsuredComponentProvider.Instance
            }
        };

        // Injections is assigned first, so it is already set when the directories receive this.
        _objects = new ObjectDirectory(this);
        _services = new ServiceDirectory(this);
    }

    /// <summary>
    ///     获取一个值，表示当前工作空间是否正在运行。
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <inheritdoc />
    public Guid Identifier { get; private set; } = Guid.CreateVersion7();

    /// <inheritdoc />
    public InjectionContainer Injections { get; }

    /// <summary>
    ///     调用核心服务的启动逻辑。
    /// </summary>
    public async Task Startup()
    {
        // Repeated Startup calls do nothing. IsRunning is set before the services start, so a
        // workspace service installed during startup is started at once.
        if (IsRunning) return;
        IsRunning = true;

        // Core services start one after another in enumeration order. An exception stops the loop,
        // leaving IsRunning true.
        foreach (var (_, service) in _services.CoreServices) await StartupWorkspaceService(service);
    }

    /// <summary>
    ///     调用核心服务的关闭逻辑。
    /// </summary>
    public async Task Shutdown()
    {
        // Mirrors Startup: IsRunning turns false before any service stops.
        if (!IsRunning) return;
        IsRunning = false;

        // Services stop in the same order they started, not in reverse.
        foreach (var (_, service) in _services.CoreServices) await ShutdownWorkspaceService(service);
    }

    /// <inheritdoc />
    public WorkspaceObject CreateObject(Type type, IInjectionProvider? provider = null)
    {
        return _objects.CreateObject(type, provider);
    }

    /// <inheritdoc />
    public bool DeleteObject(Guid identifier)
    {
        return _objects.DeleteObject(identifier);
    }

    /// <inheritdoc />
    public WorkspaceObject? GetObject(Guid identifier)
    {
        return _objects.GetObject(identifier);
    }

    /// <inheritdoc />
    public IService? GetService(Type type)
    {
        return _services.GetService(type);
    }

    /// <inheritdoc />
    public Service? InstallService(Type type)
    {
        return _services.InstallService(type);
    }

    /// <inheritdoc />
    public bool UninstallService(Type type)
    {
        return _services.UninstallService(type);
    }

    /// <inheritdoc />
    public WorkspaceService? InstallWorkspaceService(Type type)
    {
        var service = _services.InstallWorkspaceService(type);
        if (IsRunning) StartupWorkspaceService(service);
        return service;
    }

    /// <inheritdoc />
    public bool UninstallWorkspaceService(Type type)
    {
        var service = _services.UninstallWorkspaceService(type);
        // A null from the directory is reported as false, and no shutdown runs.
        if (service is null) return false;
        if (IsRunning) ShutdownWorkspaceService(service);
        return true;
    }

    /// <inheritdoc />
    public object? GetInjection(Type type, object? key = null, InjectionRequester requester = default)
    {
        // Both injection members use the container built in the constructor, so its fallback
        // providers apply.
        return Injections.GetInjection(type, key, requester);
    }

    /// <inheritdoc />
    public IInjectionProvider NewScope()
    {
        return Injections.NewScope();
    }

    /// <summary>
    /// UnsafeAccessor binds this to the non-public Startup method of WorkspaceService; the
    /// parameter is the instance the call runs on.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Startup")]
    private static extern Task StartupWorkspaceService(WorkspaceService service);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Shutdown")]
    private static extern Task ShutdownWorkspaceService(WorkspaceService service);
}
