using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;

using Veltedor.Framework;
using Veltedor.Kernel.Utilities;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Serializers.BsonValues;
using Veltedor.Modules.Serializing.Serializers.Containers;
using Veltedor.Modules.Serializing.Serializers.Primitives;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Kernel;

/// <summary>
/// Represents a workspace.
/// </summary>
public class Workspace : IWorkspace
{
    /// <summary>
    /// Initializes a new <see cref="Workspace"/> instance.
    /// </summary>
    /// <param name="database">The <see cref="IMongoDatabase"/> instance.</param>
    public Workspace(IMongoDatabase database)
    {
        // The database is kept for callers; snapshots go through their own collection wrapper over
        // the "Objects" collection.
        Database = database;
        Objects = new ReadOnlyDictionary<Guid, WorkspaceObject>(_objects);
        Services = new ReadOnlyDictionary<Type, IService>(_services);
        _snapshots = new SnapshotCollection(database, "Objects");
        // Designation and generation let the context pick or build serializers for runtime types
        // it has no explicit entry for, which loading objects as plain object needs.
        _serialization = new SerializationContext
        {
            EnableSerializerDesignation = true,
            EnableSerializerGeneration = true
        }.WithPrimitiveSerializers().WithArraySupport().WithEnumSupport().WithContainerSerializers().WithBsonValueSerializers();
    }

    #region Database

    /// <summary>
    /// Gets the <see cref="IMongoDatabase"/> instance.
    /// </summary>
    public IMongoDatabase Database { get; }

    #endregion

    #region Lifecycle Management

    /// <summary>
    /// Gets the task of the workspace lifecycle.
    /// </summary>
    public Task Lifecycle => _lifecycle?.Task ?? Task.CompletedTask;

    /// <summary>
    /// Gets a value indicating whether the workspace is running.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_lifecycle))]
    public bool IsRunning => _lifecycle != null;

    /// <summary>
    /// Starts the workspace.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    public async Task Startup()
    {
        // A second Startup while running returns without reloading or restarting anything.
        if (_lifecycle != null) return;
        // Workspace services start before any object, one at a time.
        foreach (var (_, service) in _facilities) await ObjectUtility.InvokeStartup(service);
        // Snapshots are loaded before any OnStart so started objects see their restored state.
        await LoadWorkspaceObjects();
        var batchOperationContext = new BatchOperationContext();
        // Objects are started in parallel; ordering between them comes only from the shared batch
        // context, through which an object can wait for another to finish.
        await Parallel.ForEachAsync(_objects, async (pair, token) =>
        {
            // A user service with Enable false is skipped, but it is still marked complete so
            // objects waiting on it are not blocked.
            if (pair.Value is not Service { Enable: false })
                await ObjectUtility.InvokeOnStart(pair.Value, batchOperationContext);
            batchOperationContext.Complete(pair.Value);
        });
        // Completing the whole batch releases anything waiting for the entire operation rather
        // than one object.
        batchOperationContext.Complete();
        // The lifecycle source is set only after every object has started, so IsRunning stays
        // false during startup and objects created meanwhile are not started twice.
        _lifecycle = new TaskCompletionSource();
    }

    /// <summary>
    /// Shuts down the workspace.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    public async Task Shutdown()
    {
        // Shutdown on a stopped workspace returns without saving.
        if (_lifecycle == null) return;
        var batchOperationContext = new BatchOperationContext();
        await Parallel.ForEachAsync(_objects, async (pair, token) =>
        {
            if (pair.Value is not Service { Enable: false })
                await ObjectUtility.InvokeOnStop(pair.Value, batchOperationContext);
            batchOperationContext.Complete(pair.Value);
        });
        batchOperationContext.Complete();
        // Snapshots are saved after every object has stopped, so state changed in OnStop is
        // persisted.
        await SaveWorkspaceObjects();
        // Workspace services stop last, so objects can still use them while stopping and saving.
        foreach (var (_, service) in _facilities) await ObjectUtility.InvokeShutdown(service);
        // Completing the lifecycle task releases anyone awaiting Lifecycle; it is then cleared so
        // a later Startup can run again.
        _lifecycle.SetResult();
        _lifecycle = null;
    }

    #endregion

    #region Workspace Objects

    /// <summary>
    /// Gets all managed <see cref="WorkspaceObject"/> instances.
    /// </summary>
    public IReadOnlyDictionary<Guid, WorkspaceObject> Objects { get; }

    /// <summary>
    /// Gets the <see cref="WorkspaceObject"/> with the specified identifier.
    /// </summary>
    /// <param name="identifier">The specified identifier.</param>
    /// <returns>The <see cref="WorkspaceObject"/> with the specified identifier; or <see langword="null"/> if it does not exist.</returns>
    public WorkspaceObject? GetObject(Guid identifier) => _objects.GetValueOrDefault(identifier);

    /// <summary>
    /// Creates a new <see cref="WorkspaceObject"/>.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceObject"/> to create.</param>
    /// <param name="provider">The dependency injection provider: uses this <see cref="Workspace"/> instance when not specified.</param>
    /// <returns>The created <see cref="WorkspaceObject"/> instance.</returns>
    public WorkspaceObject CreateObject(Type type, IInjectionProvider? provider = null)
    {
        // Without a provider the workspace itself resolves injections, which yields only services
        // and the workspace.
        if (provider == null) provider = this;
        if (!type.IsAssignableTo(typeof(WorkspaceObject)))
            throw new ArgumentException($"Invalid entity type: \"{type.Name}\" is not derived from {nameof(WorkspaceObject)}.");
        // The constructor is bypassed, so field initializers and constructor code of the type do
        // not run; the provider fills members instead.
        var target = (WorkspaceObject)RuntimeHelpers.GetUninitializedObject(type);
        // The workspace is bound before injection so injected members and OnCreate can already
        // reach it.
        ObjectUtility.BindWorkspace(target, this);
        provider.NewObject(target);
        ObjectUtility.InvokeOnCreate(target).GetAwaiter().GetResult();
        // The object is registered only after OnCreate has finished; a duplicate identifier throws,
        // leaving the created object unregistered.
        if (!_objects.TryAdd(target.Identifier, target))
            throw new Exception($"Identifier conflict: #{target.Identifier} is already in use.");
        // Objects created while running are started immediately with a fresh batch context of
        // their own, but for a disabled user service, as in Startup; the returned task is not
        // awaited.
        if (IsRunning && target is not Service { Enable: false }) ObjectUtility.InvokeOnStart(target, new BatchOperationContext());
        return target;
    }

    /// <summary>
    /// Deletes an existing <see cref="WorkspaceObject"/>.
    /// </summary>
    /// <param name="identifier">The identifier of the <see cref="WorkspaceObject"/> to delete.</param>
    /// <returns><see langword="true"/> when the <see cref="WorkspaceObject"/> has been deleted; <see langword="false"/> when the <see cref="WorkspaceObject"/> is not found.</returns>
    public bool DeleteObject(Guid identifier)
    {
        // Removal comes first so a concurrent delete of the same identifier reports false instead
        // of stopping it twice.
        if (!_objects.TryRemove(identifier, out var target)) return false;
        if (IsRunning && target is not Service { Enable: false }) ObjectUtility.InvokeOnStop(target, new BatchOperationContext()).GetAwaiter().GetResult();
        ObjectUtility.InvokeOnDelete(target).GetAwaiter().GetResult();
        // Clearing the workspace after the stop and delete hooks have finished lets them still use
        // it.
        ObjectUtility.BindWorkspace(target, null);
        return true;
    }

    /// <summary>
    /// Loads snapshots for <see cref="WorkspaceObject"/> instances.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    private async Task LoadWorkspaceObjects()
    {
        // A snapshot whose identifier is already registered is applied onto the existing object
        // instead of creating a new one.
        await foreach (var record in _snapshots.ListSnapshots())
        {
            if (!_objects.TryGetValue(record.Identifier, out var target))
            {
                // The first load with a null reference creates the instance from the snapshot's
                // type information.
                object instance = null!;
                _serialization.LoadSnapshot(ref instance!, SnapshotReaderFactory.Create(record.Document));
                target = (WorkspaceObject)instance;
                ObjectUtility.BindWorkspace(target, this);
                // The stored identifier overrides the one generated during creation, so the object
                // keeps its identity across restarts.
                ObjectUtility.BindIdentifier(target, record.Identifier);
                _objects.TryAdd(record.Identifier, target);
                // A restored user service is registered under its type, as InstallService does.
                if (target is Service service) _services[target.GetType()] = service;
            }
            // A newly created object is loaded a second time, now bound to the workspace, so
            // members that depend on it are restored too.
            _serialization.LoadSnapshot(ref target, SnapshotReaderFactory.Create(record.Document));
        }
    }

    /// <summary>
    /// Saves snapshots for <see cref="WorkspaceObject"/> instances.
    /// </summary>
    /// <returns>The task representing the operation.</returns>
    private async Task SaveWorkspaceObjects()
    {
        // Each object is written as its own document, saved one after another.
        foreach (var (identifier, target) in _objects)
        {
            var document = new BsonDocument();
            // Saving as object records the runtime type, which loading needs to rebuild the right
            // class.
            _serialization.SaveSnapshot<object>(target, new SnapshotWriter(new BsonDocumentWriter(document)));
            await _snapshots.UploadSnapshot(new SnapshotCollection.SnapshotRecord
            {
                Identifier = target.Identifier,
                Timestamp = DateTime.Now,
                Document = document
            });
        }
    }

    /// <summary>
    /// The public Objects view wraps this dictionary, so it reflects later additions and removals.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WorkspaceObject> _objects = [];

    #endregion

    #region Workspace Services

    /// <summary>
    /// Gets all managed <see cref="IService"/> instances.
    /// </summary>
    public IReadOnlyDictionary<Type, IService> Services { get; }

    /// <summary>
    /// Gets the <see cref="IService"/> instance of the specified type.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/>.</param>
    /// <returns>The <see cref="IService"/> instance of the specified type; or <see langword="null"/> if it does not exist.</returns>
    public IService? GetService(Type type) => _facilities.GetValueOrDefault(type) ?? _services.GetValueOrDefault(type);

    /// <summary>
    /// Installs a new <see cref="IService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/> to install.</param>
    /// <returns>The created <see cref="Service"/> instance.</returns>
    /// <exception cref="ArgumentException">When the specified <see cref="Type"/> is not a <see cref="Service"/> derivative.</exception>
    public Service InstallService(Type type)
    {
        // Only user services derived from Service can be installed here.
        if (!type.IsAssignableTo(typeof(Service)))
            throw new ArgumentException($"Type '{type}' to install is not a service type.", nameof(type));
        // A service is also a regular workspace object, so it is created, injected and started
        // like one.
        var instance = (Service)CreateObject(type);
        // Installing the same type again replaces the registry entry; the earlier instance stays
        // in Objects.
        _services[type] = instance;
        return instance;
    }

    /// <summary>
    /// Uninstalls an existing <see cref="IService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="IService"/> to uninstall.</param>
    /// <returns><see langword="true"/> when the <see cref="IService"/> has been uninstalled; <see langword="false"/> when the <see cref="IService"/> is not found.</returns>
    /// <exception cref="ArgumentException">When the specified value type is derived from <see cref="WorkspaceService"/>.</exception>
    public bool UninstallService(Type type)
    {
        // Workspace-level services cannot be removed through this method.
        if (type.IsAssignableTo(typeof(WorkspaceService)))
            throw new ArgumentException($"Cannot uninstall a workspace service '{type}'.", nameof(type));
        // The object is deleted only if the type was registered; false means either step found
        // nothing.
        return _services.TryRemove(type, out var instance) && DeleteObject(instance.Identifier);
    }

    /// <summary>
    /// Installs a new <see cref="WorkspaceService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to install.</param>
    /// <returns>The created <see cref="WorkspaceService"/> instance.</returns>
    /// <exception cref="ArgumentException">When the specified <see cref="Type"/> is not a <see cref="WorkspaceService"/> derivative.</exception>
    public WorkspaceService InstallWorkspaceService(Type type)
    {
        if (!type.IsAssignableTo(typeof(WorkspaceService)))
            throw new ArgumentException($"Type '{type}' to install is not a workspace service type.", nameof(type));
        // Workspace services are not workspace objects: they are built and injected by this
        // workspace, and installing a type again replaces the registry entry.
        var instance = (WorkspaceService)this.NewObject(type);
        _facilities[type] = instance;
        // As with objects, a service installed while running is started without being awaited.
        if (IsRunning) ObjectUtility.InvokeStartup(instance);
        return instance;
    }

    /// <summary>
    /// Uninstalls an existing <see cref="WorkspaceService"/> instance.
    /// </summary>
    /// <param name="type">The type of the <see cref="WorkspaceService"/> to uninstall.</param>
    /// <returns><see langword="true"/> when the <see cref="WorkspaceService"/> has been uninstalled; <see langword="false"/> when the <see cref="WorkspaceService"/> is not found.</returns>
    public bool UninstallWorkspaceService(Type type)
    {
        if (!_facilities.TryRemove(type, out var instance)) return false;
        if (IsRunning) ObjectUtility.InvokeShutdown(instance);
        return true;
    }

    /// <summary>
    /// These accessors reach protected and init-only members of WorkspaceObject by name; renaming
    /// those members breaks binding at runtime.
    /// </summary>
    private static class ObjectUtility
    {
        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceObject.OnCreate"/> method on the specified object.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnCreate")]
        public static extern Task InvokeOnCreate(WorkspaceObject target);

        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceObject.OnDelete"/> method on the specified object.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnDelete")]
        public static extern Task InvokeOnDelete(WorkspaceObject target);

        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceObject.OnStart"/> method on the specified object.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnStart")]
        public static extern Task InvokeOnStart(WorkspaceObject target, IBatchOperationContext context);

        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceObject.OnStop"/> method on the specified object.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnStop")]
        public static extern Task InvokeOnStop(WorkspaceObject target, IBatchOperationContext context);

        /// <summary>
        /// Unsafely sets the protected <see cref="WorkspaceObject.Identifier"/> property.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Identifier")]
        public static extern void BindIdentifier(WorkspaceObject target, Guid identifier);

        /// <summary>
        /// Unsafely sets the <see cref="WorkspaceObject.Workspace"/> property.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Workspace")]
        public static extern void BindWorkspace(WorkspaceObject target, IWorkspace? workspace);

        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceService"/> Startup method on the specified service.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Startup")]
        public static extern Task InvokeStartup(WorkspaceService target);

        /// <summary>
        /// Unsafely invokes the protected <see cref="WorkspaceService"/> Shutdown method on the specified service.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "Shutdown")]
        public static extern Task InvokeShutdown(WorkspaceService target);
    }

    /// <summary>
    /// Workspace-level services are looked up before user services, so they win when a type is in
    /// both.
    /// </summary>
    private readonly ConcurrentDictionary<Type, WorkspaceService> _facilities = [];

    private readonly ConcurrentDictionary<Type, IService> _services = [];

    #endregion

    #region Implementation of IInjectionProvider

    /// <inheritdoc/>
    public virtual object? GetInjection(Type type, object? key = null, InjectionRequester requester = default)
    {
        // Provides services when members of a workspace object requests a service.
        if (type.IsAssignableTo(typeof(IService)))
            return GetService(type);
        // Self injection.
        return type.IsInstanceOfType(this) ? this : null;
    }

    /// <inheritdoc/>
    public virtual IInjectionProvider NewScope() => this;

    #endregion

    public Guid Identifier { get; private set; }

    private TaskCompletionSource? _lifecycle;

    private readonly SerializationContext _serialization;

    private readonly SnapshotCollection _snapshots;
}
