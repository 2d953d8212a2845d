/*
 * Resolves and caches one ISnapshotSerializer per target type, and also answers injection requests
 * for the serializers it builds. Registrations fill separate tables for exact types, generic type
 * definitions and named fallback factories. GetSerializer tries these in order: the cache, an
 * attribute designation when enabled, exact entries, generic definitions, arrays, factories, and
 * last generation when enabled. Because the cache is checked first, a later registration for a
 * type that was already resolved only takes effect after UnsetSerializer removes the cached
 * serializer.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Veltedor.Modules.Documenting;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Serializers.Primitives;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing;

public class SerializationContext
    : ISerializationContext
{
    #region Context Instance

    /// <summary>
    /// Resolved serializers keyed by concrete target type; every path in GetSerializer that finds a
    /// serializer stores it here.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ISnapshotSerializer> _cachedSerializers = new();
    /// <summary>
    /// Fallback factories keyed by name; a factory returns null to decline a type.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Type, IInjectionProvider, ISnapshotSerializer>> _generalSerializerFactories = new();
    /// <summary>
    /// Maps a generic type definition such as List&lt;&gt; to an open serializer definition, for
    /// constructed generic targets.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Type> _genericSerializerTypes = new();
    private readonly ConcurrentDictionary<Type, ISerializerEntry> _specificSerializerEntries = new();

    public bool EnableSerializerGeneration { get; set; } = false;

    public bool EnableSerializerDesignation { get; set; } = false;
    #endregion

    public IInjectionProvider? Injections { get; set; }

    public IDocumentationProvider? Documentation { get; set; }

    public virtual object? GetInjection(Type type, object? key, InjectionRequester requester)
    {
        // Any type SerializationContext converts to, including object and its own interfaces,
        // yields this context. A null Documentation never passes the instance test.
        // ISnapshotSerializer<T> resolves through GetSerializer(T). Anything else goes to
        // Injections, giving null when none is set.
        if (type.IsAssignableFrom(typeof(SerializationContext))) return this;
        else if (type.IsInstanceOfType(Documentation)) return Documentation;
        else if (type.IsGenericType &&
            type.GetGenericTypeDefinition() == typeof(ISnapshotSerializer<>))
            return GetSerializer(type.GetGenericArguments()[0]);
        else return Injections?.GetInjection(type, key, requester);
    }

    /// <summary>
    /// No child scope is created; every scope is this same context and shares its caches and
    /// registrations.
    /// </summary>
    public IInjectionProvider NewScope() => this;

    #region Generator Operations

    public virtual void UnsetSerializer(Type targetType)
    {
        // General factories stay registered here; RemoveSerializerFactory drops them by name.
        _specificSerializerEntries.TryRemove(targetType, out _);
        _genericSerializerTypes.TryRemove(targetType, out _);
        _cachedSerializers.TryRemove(targetType, out _);
        // Serializers cached for constructed forms of a generic definition go too.
        foreach (var type in _cachedSerializers.Keys.Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == targetType))
            _cachedSerializers.TryRemove(type, out _);
    }
    public virtual void SetSerializer(Type targetType, ISnapshotSerializer serializer)
    {
        // Closes the interface over the target, e.g. int gives ISnapshotSerializer<int>, so an
        // instance built for another type is rejected before it is stored.
        Type serType = typeof(ISnapshotSerializer<>).MakeGenericType(targetType);
        if (!serType.IsInstanceOfType(serializer))
            throw new Exception("Serializer cannot be assigned to the" +
                " specified serializer type.");
        _specificSerializerEntries[targetType] = new SerializerInstanceEntry(serializer);
    }
    public virtual void SetSerializer(Type targetType, Type serializerType)
    {
        Type? serInterfaceType = MatchSerializerInterface(serializerType);
        if (serInterfaceType == null)
            throw new ArgumentException($"Target type \"{serializerType.Name}\" does not" +
                " implement interface ISnapshotSerializer<>.");
        else if (serializerType.IsInterface || serializerType.IsAbstract)
            throw new ArgumentException($"Serializer type \"{serializerType.Name}\"" +
                $" is an interface or abstract class.");

        // The serializer's own TTarget, for example List<T> for a serializer declared as
        // ISnapshotSerializer<List<T>>.
        Type entryType = serInterfaceType.GetGenericArguments()[0];

        // A non-generic or closed target must equal that TTarget exactly. A generic definition
        // target such as List<> must equal the TTarget's definition and pairs with an open
        // serializer, stored apart from exact entries.
        if (!targetType.IsGenericTypeDefinition)
        {
            // Non-generic type
            if (targetType != entryType)
                throw new ArgumentException($"Serializer type \"{serializerType.Name}\" cannot be registered " +
                    $"for target type \"{targetType.Name}\".");
            _specificSerializerEntries[targetType] = new SerializerTypeEntry(serializerType);
        }
        else
        {
            // Generic type
            if (!serializerType.IsGenericTypeDefinition)
                throw new ArgumentException($"Non-generic-definition serializer type \"{serializerType.Name}\" " +
                    $"cannot be registered for target type \"{targetType.Name}\".");
            if (targetType != entryType.GetGenericTypeDefinition())
                throw new ArgumentException($"Generic target type of serializer \"{serializerType.Name}\" does not match " +
                    $"target type {targetType.Name}.");
            _genericSerializerTypes[targetType] = serializerType;
        }
    }
    public void SetSerializer(Type targetType, Func<Type, IInjectionProvider, ISnapshotSerializer> factory)
    {
        _specificSerializerEntries[targetType] = new SerializerFactoryEntry(factory);
    }

    public void AddSerializerFactory(
        Func<Type, IInjectionProvider, ISnapshotSerializer> factory,
        [CallerArgumentExpression("factory")] string? name = null)
    {
        // When no argument is passed, the compiler supplies the factory expression's source text.
        // An explicit null gets a fresh GUID string. Reusing a name replaces the earlier factory.
        name ??= Guid.CreateVersion7().ToString();
        _generalSerializerFactories[name] = factory;
    }

    public void RemoveSerializerFactory(string name)
    {
        _generalSerializerFactories.TryRemove(name, out _);
    }

    #endregion

    #region Try Get Serializer

    private interface ISerializerEntry
    {
        ISnapshotSerializer BuildSerializer(Type targetType, SerializationContext context);
    }

    private class SerializerTypeEntry : ISerializerEntry
    {
        private Type type;

        public SerializerTypeEntry(Type type) => this.type = type;

        public ISnapshotSerializer BuildSerializer(Type targetType, SerializationContext context)
            => (ISnapshotSerializer)context.NewObject(type);
    }

    private class SerializerInstanceEntry : ISerializerEntry
    {
        private ISnapshotSerializer serializer;

        public SerializerInstanceEntry(ISnapshotSerializer serializer) => this.serializer = serializer;

        public ISnapshotSerializer BuildSerializer(Type targetType, SerializationContext context) => serializer;
    }

    private class SerializerFactoryEntry : ISerializerEntry
    {
        private Func<Type, IInjectionProvider, ISnapshotSerializer> factory;

        public SerializerFactoryEntry(Func<Type, IInjectionProvider, ISnapshotSerializer> factory) => this.factory = factory;

        public ISnapshotSerializer BuildSerializer(Type targetType, SerializationContext context)
            => factory(targetType, context);
    }

    /// <summary>
    /// Two threads that both miss the cache may each build a serializer. The later store replaces
    /// the earlier one, so the callers can hold different instances.
    /// </summary>
    public virtual ISnapshotSerializer GetSerializer(Type targetType)
    {
        // Check cache
        if (_cachedSerializers.TryGetValue(targetType, out ISnapshotSerializer? result))
            return result;

        #region Procure Novel Serializer

        // Check if the target type has a specification generator attribute
        UsingSnapshotSerializerAttribute? attr;
        // When designation is on, the type's UsingSnapshotSerializer attribute outranks every
        // registration.
        if (EnableSerializerDesignation &&
            (attr = targetType.GetCustomAttribute<UsingSnapshotSerializerAttribute>()) != null)
            return BuildAndCacheSerializer(attr.SerializerType, targetType);

        // Check the serializer registration
        if (_specificSerializerEntries.TryGetValue(targetType, out var entry))
        {
            result = entry.BuildSerializer(targetType, this);
            _cachedSerializers[targetType] = result;
            return result;
        }

        // Check for serializer resolution by interface declarations
        if (targetType.IsGenericType &&
            _genericSerializerTypes.TryGetValue(targetType.GetGenericTypeDefinition(), out Type? serType))
        {
            // GetInterface finds the interface by its name, ISnapshotSerializer`1, and its
            // argument is the target pattern, e.g. Dictionary<K,V>.
            Type? serTargetType = serType
                .GetInterface(typeof(ISnapshotSerializer<>).Name)?.GetGenericArguments()[0];
            // The array is sized by the open serializer's own type parameters, which may be fewer
            // than targetType's arguments when the serializer fixes some of them.
            Type[] serGenericTypeArgs = new Type[serType.GetGenericArguments().Length];
            // MakeGenericType below needs every slot filled, so Inject must supply each of the
            // serializer's type parameters.
            GenericParameterInjector.Inject(targetType, serTargetType!, serGenericTypeArgs);

            Type actualSerType = serType.MakeGenericType(serGenericTypeArgs);
            return BuildAndCacheSerializer(actualSerType, targetType);
        }

        // Fast path for array
        else if (targetType.IsArray)
        {
            // Arrays are not generic types, so the branch above never takes them, but an exact
            // registration for an array type still wins. For example, int[] gives
            // ArraySerializer<int>, and int[,] gives MatrixSerializer<int[,], int>.
            int rank = targetType.GetArrayRank();
            if (rank == 1)
            {
                return BuildAndCacheSerializer(typeof(ArraySerializer<>)
                   .MakeGenericType(targetType.GetElementType()!), targetType);
            }
            else
            {
                return BuildAndCacheSerializer(typeof(MatrixSerializer<,>)
                   .MakeGenericType(targetType, targetType.GetElementType()!), targetType);
            }
        }

        // From generic serializer factories
        foreach (var generalFactory in _generalSerializerFactories.Values)
        {
            // ConcurrentDictionary enumerates in no set order, so when several factories accept a
            // type, which one is used does not follow registration order.
            result = generalFactory.Invoke(targetType, this);
            if (result == null) continue;
            _cachedSerializers[targetType] = result;
            return result;
        }


        // Generate one if generation enabled

        return EnableSerializerGeneration
            ? BuildAndCacheSerializer(
                SerializerGenerator.GetSerializerType(targetType), targetType)
            : null;
        #endregion
    }

    private ISnapshotSerializer BuildAndCacheSerializer(Type type, in Type targetType)
    {
        ISnapshotSerializer result = (ISnapshotSerializer)this.NewObject(type);
        _cachedSerializers[targetType] = result;
        return result;
    }
    #endregion

    #region Serializer Designation Analysis
    /// <summary>
    /// Returns the first closed ISnapshotSerializer&lt;&gt; the type implements, or null when there
    /// is none.
    /// </summary>
    protected static Type? MatchSerializerInterface(Type serializerType) =>
        serializerType.GetInterfaces().FirstOrDefault(interfaceType =>
            interfaceType.IsGenericType && // interface serializer
            interfaceType.GetGenericTypeDefinition() == typeof(ISnapshotSerializer<>));
    #endregion
}
