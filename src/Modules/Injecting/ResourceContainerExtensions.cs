/*
 * Fluent registration helpers for IInjectionContainer. Each method forwards to the container's
 * AddInjection, AddRedirection or RemoveInjection with a fixed lifespan, then returns the same
 * container so registrations can be chained in one expression.
 */
using System;

namespace Veltedor.Modules.Injecting;

public static class ResourceContainerExtensions
{
    public static IInjectionContainer AddTransient(this IInjectionContainer container, Type type, Type implementation, object? key = null)
    {
        container.AddInjection(type, implementation, InjectionLifespan.Transient, key);
        return container;
    }

    /// <summary>
    /// Uses TImplementation as both the service type and the implementation type.
    /// </summary>
    public static IInjectionContainer AddTransient<TImplementation>(this IInjectionContainer container, object? key = null)
    {
        container.AddInjection(typeof(TImplementation), typeof(TImplementation), InjectionLifespan.Transient, key);
        return container;
    }

    /// <summary>
    /// The lambda wraps the typed factory so it can be handed to AddInjection as its factory
    /// delegate.
    /// </summary>
    public static IInjectionContainer AddTransient<TInjection>(this IInjectionContainer container, Func<IInjectionProvider, InjectionRequester, TInjection> factory, object? key = null) where TInjection : class
    {
        container.AddInjection(typeof(TInjection), (provider, requester) => factory(provider, requester), InjectionLifespan.Transient, key);
        return container;
    }

    public static IInjectionContainer AddSingleton(this IInjectionContainer container, Type type, Type implementation, object? key = null)
    {
        container.AddInjection(type, implementation, InjectionLifespan.Singleton, key);
        return container;
    }

    public static IInjectionContainer AddSingleton<TImplementation>(this IInjectionContainer container, object? key = null)
    {
        container.AddInjection(typeof(TImplementation), typeof(TImplementation), InjectionLifespan.Singleton, key);
        return container;
    }

    /// <summary>
    /// Same wrapping as the transient factory overload; only the lifespan passed differs.
    /// </summary>
    public static IInjectionContainer AddSingleton<TInjection>(this IInjectionContainer container, Func<IInjectionProvider, InjectionRequester, TInjection> factory, object? key = null) where TInjection : class
    {
        container.AddInjection(typeof(TInjection), (provider, requester) => factory(provider, requester), InjectionLifespan.Singleton, key);
        return container;
    }

    /// <summary>
    /// Registers under typeof(TInjection), the static type argument, not the value's runtime type.
    /// The null-forgiving operator only silences the compiler, so a null value is passed on as is.
    /// </summary>
    public static IInjectionContainer AddConstant<TInjection>(this IInjectionContainer container, TInjection value, object? key = null)
    {
        container.AddInjection(typeof(TInjection), value!, key);
        return container;
    }

    /// <summary>
    /// The TTo : TFrom constraint makes the compiler reject a redirection to a type that cannot
    /// stand in for TFrom. The keys are separate, so a keyed service can redirect to an unkeyed one
    /// or the reverse.
    /// </summary>
    public static IInjectionContainer AddRedirection<TFrom, TTo>(this IInjectionContainer container, object? fromKey = null, object? toKey = null)
        where TTo : TFrom
    {
        container.AddRedirection(typeof(TFrom), fromKey, typeof(TTo), toKey);
        return container;
    }

    public static IInjectionContainer RemoveInjection<TInjection>(this IInjectionContainer container, object? key = null)
    {
        container.RemoveInjection(typeof(TInjection), key);
        return container;
    }
}
