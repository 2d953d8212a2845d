/*
 * Generic wrappers over the Type-based object and service calls of IWorkspace. Each wrapper passes
 * typeof(T) to the workspace and casts the result back to T. GetObject is the exception to a plain
 * cast: a missing object gives null, but an object of another type throws.
 */
using Veltedor.Framework;
using Veltedor.Modules.Annotations;

namespace Veltedor.Kernel;

/// <summary>
///     提供用于创建、获取和管理工作空间内对象和服务的扩展方法。。
/// </summary>
public static class WorkspaceExtensions
{
    /// <summary>
    ///     创建一个新工作空间对象。
    /// </summary>
    /// <typeparam name="TObject">要创建的对象类型。</typeparam>
    /// <returns>创建好的对象实例。</returns>
    public static TObject CreateObject<[DynamicallyInstantiated] TObject>(
        this IWorkspace workspace) where TObject : WorkspaceObject
    {
        // This is a direct cast, so an instance that is not a TObject throws InvalidCastException
        // here instead of producing null.
        return (TObject)workspace.CreateObject(typeof(TObject));
    }

    /// <summary>
    ///     获取一个工作空间对象。
    /// </summary>
    /// <typeparam name="TObject">要获取的对象类型。</typeparam>
    /// <param name="identifier">对象标识符。</param>
    /// <returns>
    ///     如果对象存在且类型匹配，则返回对象实例；否则为 <c>null</c>。
    /// </returns>
    /// <exception cref="InvalidCastException">对象类型不匹配时抛出。</exception>
    public static TObject? GetObject<TObject>(this IWorkspace workspace, Guid identifier)
        where TObject : WorkspaceObject
    {
        var @object = workspace.GetObject(identifier);

        // An unknown identifier is not an error and yields null.
        if (@object is null) return null;

        // An existing object of the wrong type is reported rather than hidden as null. For
        // example, asking for a subtype when the stored object is only its base type throws, and
        // the message shows the identifier in braces format (:B).
        if (@object is not TObject casted)
        {
            throw new InvalidCastException($"Entity {identifier:B} ({@object.GetType().Name}) " +
                                           $"cannot be casted to type {typeof(TObject).Name}.");
        }

        return casted;
    }

    /// <summary>
    ///     获取一个服务。
    /// </summary>
    /// <typeparam name="TService">服务类型。</typeparam>
    /// <returns>服务实例，如果不存在则为 <c>null</c>。</returns>
    public static TService? GetService<TService>(this IWorkspace workspace) where TService : IService
    {
        // A null result casts to null; a non-null service of another type would throw.
        return (TService?)workspace.GetService(typeof(TService));
    }

    /// <summary>
    ///     安装一个服务。
    /// </summary>
    /// <typeparam name="TService">服务类型。</typeparam>
    /// <returns>
    ///     如果服务安装成功，则返回安装后的实例；
    ///     如果类型参数为闭类型或服务已被安装，则为 <c>null</c>。
    /// </returns>
    public static TService? InstallService<[DynamicallyInstantiated] TService>(
        this IWorkspace workspace) where TService : Service
    {
        // A null from the workspace passes straight through as null.
        return (TService?)workspace.InstallService(typeof(TService));
    }

    /// <summary>
    ///     卸载一个服务。
    /// </summary>
    /// <typeparam name="TService">服务类型。</typeparam>
    /// <returns>是否成功。</returns>
    public static bool UninstallService<TService>(this IWorkspace workspace) where TService : Service
    {
        // The workspace's result is returned as-is, with no type check.
        return workspace.UninstallService(typeof(TService));
    }
}
