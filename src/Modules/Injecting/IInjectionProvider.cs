using System;

namespace Veltedor.Modules.Injecting;

/// <summary>
/// Manages services
/// </summary>
public interface IInjectionProvider
{
    /// <summary>
    /// Gets service instance
    /// </summary>
    /// <param name="type">Service type</param>
    /// <param name="key">Service key</param>
    /// <param name="requester">Requester</param>
    /// <returns>Service instance</returns>
    object? GetInjection(Type type, object? key = null, InjectionRequester requester = default);

    /// <summary>
    /// Get a new injection scope for service providing.
    /// </summary>
    /// <returns>A new injection scope.</returns>
    IInjectionProvider NewScope();

    /// <summary>
    /// Creates a functional full injection provider.
    /// </summary>
    /// <param name="injectionFactory">A factory that provides injections.</param>
    /// <param name="scopeFactory">A factory that creates a new scope.</param>
    /// <returns>A functional full service provider creates from delegates.</returns>
    public static IInjectionProvider FromDelegate(Func<Type, object?, InjectionRequester, object?> injectionFactory, Func<IInjectionProvider>? scopeFactory = null)
        => new FunctorInjectionProvider(injectionFactory, scopeFactory);
    
    /// <summary>
    /// Represents an injection provider that provides injections from functional delegates.
    /// </summary>
    private class FunctorInjectionProvider(
        Func<Type, object?, InjectionRequester, object?> injectionFactory,
        Func<IInjectionProvider>? scopeFactory = null)
        : IInjectionProvider
    {
        /// <summary>
        /// Key and requester are passed to the delegate unchanged.
        /// </summary>
        public object? GetInjection(Type type, object? key = null, InjectionRequester requester = default) => injectionFactory(type, key, requester);
        /// <summary>
        /// Without scopeFactory, NewScope returns this same provider, so every scope shares its
        /// state.
        /// </summary>
        public IInjectionProvider NewScope() => scopeFactory?.Invoke() ?? this;
    }
}

/// <summary>
/// Manages services by specific type. For example, a SnapshotProvider&lt;string&gt; provides string snapshot serializer.
/// </summary>
/// <typeparam name="TInjection">Type TInjection</typeparam>
public interface IInjectionProvider<out TInjection> : IInjectionProvider
{
    /// <summary>
    /// Gets service instance of <typeparamref name="TInjection"/>.
    /// </summary>
    /// <param name="key">Service key</param>
    /// <param name="requester">Requester</param>
    /// <returns>Service instance</returns>
    TInjection GetInjection(object? key, InjectionRequester requester);

    /// <summary>
    /// Get a new injection scope for service providing.
    /// </summary>
    /// <returns>A new injection scope.</returns>
    new IInjectionProvider<TInjection> NewScope();

    /// <inheritdoc cref="IInjectionProvider.GetInjection"/>
    object? IInjectionProvider.GetInjection(Type type, object? key, InjectionRequester requester)
    {
        // Accepts any type TInjection is assignable to. For example, a provider of LogRecorder
        // also answers requests for ILogger or object.
        if (type.IsAssignableFrom(typeof(TInjection)))
            return GetInjection(key, requester);
        
        // Any other type throws instead of returning null.
        throw new Exception($"IInjectionProvider<{typeof(TInjection)}> cannot provide '{type}'.");
    }

    /// <inheritdoc cref="IInjectionProvider.NewScope"/>
    IInjectionProvider IInjectionProvider.NewScope() => NewScope();
}
