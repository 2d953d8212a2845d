/*
 * Resolves objects by type and optional key from registered entries: constants, factories,
 * implementation types and redirections to another type and key. Lookup checks the singleton cache
 * first, then the entries, and consults FallbackProviders only when no entry exists for the pair.
 * Results from Singleton-lifespan entries are cached in the container. Scopes call back into the
 * container's lookup and pass themselves as the provider, so factories, construction and
 * redirections resolve through the scope, which caches Scoped values for itself and its child
 * scopes.
 */
using System.Diagnostics.CodeAnalysis;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Injecting;

public class InjectionContainer : IInjectionContainer, IInjectionProvider
{
    /// <summary>
    /// Keys here are never null: every public method swaps a null key for NullKey.Value before
    /// touching this dictionary.
    /// </summary>
    private readonly ConcurrentKeyedDictionary<Type, object, IInjectionEntry> _entries = [];
    /// <summary>
    /// Read before _entries, so a cached value keeps being returned after its entry is replaced or
    /// removed.
    /// </summary>
    private readonly ConcurrentKeyedDictionary<Type, object, object> _singletons = [];

    /// <summary>
    /// Each fallback gets the key translated back to null for the sentinel, and the first non-null
    /// result wins.
    /// </summary>
    public ISet<IInjectionProvider> FallbackProviders { get; } = new HashSet<IInjectionProvider>();
    public object? GetInjection(Type type, object? key = null, InjectionRequester requester = default)
        => TryGetInjection(this, type, key ?? NullKey.Value, requester, out _, out var value) ? value : null;

    /// <summary>
    /// A root scope with no parent; its Scoped cache starts empty.
    /// </summary>
    public IInjectionProvider NewScope()
        => new InjectionScope(this);

    /// <summary>
    /// The implementation is built through the asking provider's NewObject on every resolution that
    /// no lifespan cache answers.
    /// </summary>
    public void AddInjection(Type type, Type implementation, InjectionLifespan lifespan, object? key = null)
        => _entries.SetValue(type, key ?? NullKey.Value, new TypeInjectionEntry(implementation)
        {
            Lifespan = lifespan
        });

    public void AddInjection(Type type, Func<IInjectionProvider, InjectionRequester, object> factory, InjectionLifespan lifespan, object? key = null)
        => _entries.SetValue(type, key ?? NullKey.Value, new FactoryInjectionEntry(factory)
        {
            Lifespan = lifespan
        });

    /// <summary>
    /// Constant entries report Singleton, so the first resolution also copies the value into the
    /// singleton cache.
    /// </summary>
    public void AddInjection(Type type, object value, object? key = null)
        => _entries.SetValue(type, key ?? NullKey.Value, new ConstantInjectionEntry(value));

    /// <summary>
    /// The redirection entry is Transient, so nothing is cached under the source pair; the target's
    /// own entry still applies its lifespan under the target pair.
    /// </summary>
    public void AddRedirection(Type fromType, object? fromKey, Type toType, object? toKey)
        => _entries.SetValue(fromType, fromKey ?? NullKey.Value, new RedirectionEntry(toType, toKey));

    /// <summary>
    /// Only the entry is removed; a value already in the singleton cache is untouched.
    /// </summary>
    public bool RemoveInjection(Type type, object? key = null)
        => _entries.Remove(type, key ?? NullKey.Value);

    /// <summary>
    /// entry stays null when the value comes from the singleton cache or a fallback provider, so
    /// callers cache nothing for it. Entries are built, called and followed through the provider
    /// that was asked: a scope, or this container.
    /// </summary>
    private bool TryGetInjection(IInjectionProvider provider, Type type, object? key, InjectionRequester requester, out IInjectionEntry? entry, [NotNullWhen(true)] out object? value)
    {
        entry = null;
        value = null;

        if (_singletons.TryGetValue(type, key, out value))
            return true;

        if (!_entries.TryGetValue(type, key, out entry))
        {
            // Select is lazy, so providers after the first non-null result are not called.
            value = FallbackProviders.Select(fallback => fallback.GetInjection(type, key is NullKey ? null : key, requester)).FirstOrDefault(injection => injection is not null);
            return value is not null;
        }

        value = entry switch
        {
            ConstantInjectionEntry constant => constant.Value,

            FactoryInjectionEntry factory => factory.Factory(provider, requester),

            TypeInjectionEntry typeEntry => provider.NewObject(typeEntry.Implementation),

            RedirectionEntry redirection => provider.GetInjection(redirection.TargetType, redirection.TargetKey, requester),

            _ => throw new Exception($"Unsupported injection entry type \"{entry.GetType().Name}\"."),
        };

        // A factory or redirection that yields null counts as not found and caches nothing.
        if (value is null) return false;

        // Scoped entries are cached only by a scope; resolved straight from the container they
        // behave like Transient.
        if (entry.Lifespan == InjectionLifespan.Singleton)
            _singletons.SetValue(type, key, value);

        return true;
    }

    /// <summary>
    /// Stands for an absent key, so registrations with and without a key share the same
    /// dictionaries; record equality makes any two instances equal.
    /// </summary>
    private sealed record NullKey
    {
        public static readonly NullKey Value = new();
    }

    private class ConstantInjectionEntry(object value) : IInjectionEntry
    {
        public object Value => value;
        public InjectionLifespan Lifespan => InjectionLifespan.Singleton;
    }

    private class FactoryInjectionEntry(Func<IInjectionProvider, InjectionRequester, object> factory) : IInjectionEntry
    {
        public Func<IInjectionProvider, InjectionRequester, object> Factory => factory;
        public required InjectionLifespan Lifespan { get; init; }
    }

    private class TypeInjectionEntry(Type implementation) : IInjectionEntry
    {
        public Type Implementation => implementation;
        public required InjectionLifespan Lifespan { get; init; }
    }

    private class RedirectionEntry(Type targetType, object? targetKey) : IInjectionEntry
    {
        public Type TargetType => targetType;
        public object? TargetKey => targetKey;
        public InjectionLifespan Lifespan => InjectionLifespan.Transient;
    }

    private interface IInjectionEntry
    {
        public InjectionLifespan Lifespan { get; }
    }

    /// <summary>
    /// Scopes form a chain through parent, all sharing one container.
    /// </summary>
    public class InjectionScope(InjectionContainer container, InjectionScope? parent = null) : IInjectionProvider
    {
        private readonly ConcurrentKeyedDictionary<Type, object, object> _scoped = [];

        public object? GetInjection(Type type, object? key = null, InjectionRequester requester = default)
        {
            key ??= NullKey.Value;
            // Scoped values from this scope or any ancestor are checked before the container's
            // singletons and entries.
            if (TryGetScopedInjection(type, key, out var value))
                return value;

            if (!container.TryGetInjection(this, type, key, requester, out var entry, out value))
                return null;

            // entry is null for singleton-cache and fallback hits, so those are never copied into
            // the scope.
            if (entry?.Lifespan is InjectionLifespan.Scoped)
                _scoped.SetValue(type, key, value);

            return value;
        }

        /// <summary>
        /// The child reads this scope's cached values but caches its own new Scoped values only in
        /// itself.
        /// </summary>
        public IInjectionProvider NewScope()
            => new InjectionScope(container, this);

        private bool TryGetScopedInjection(Type type, object key, [NotNullWhen(true)] out object? value)
        {
            if (_scoped.TryGetValue(type, key, out value))
                return true;

            return parent is not null && parent.TryGetScopedInjection(type, key, out value);
        }
    }
}
