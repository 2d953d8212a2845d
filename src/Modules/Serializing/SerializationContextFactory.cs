/*
 * Registers a singleton whose factory creates a SerializationContext and runs the caller's
 * configure callback on it with the resolving provider. ISerializationContext and
 * ISerializationProvider are redirected to that same singleton, and the container is returned for
 * chaining.
 */
using Veltedor.Modules.Injecting;
using System.Collections.Concurrent;

namespace Veltedor.Modules.Serializing;

public static class SerializationContextFactory
{
    public static TInjectionContainer AddSerialization<TInjectionContainer>(this TInjectionContainer container, Action<SerializationContext, IInjectionProvider> configure)
        where TInjectionContainer : IInjectionContainer
    {
        container.AddSingleton((provider, _) =>
        {
            SerializationContext context = new();
            configure(context, provider);
            return context;
        });
        container.AddRedirection<ISerializationContext, SerializationContext>();
        container.AddRedirection<ISerializationProvider, SerializationContext>();
        return container;
    }
}
