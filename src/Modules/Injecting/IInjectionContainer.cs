/*
 * Declares a writable injection registry on top of IInjectionProvider. Types are registered by
 * implementation type, by factory or by fixed value, optionally under a key. Registrations can
 * also be redirected or removed.
 */
using System.ComponentModel;

namespace Veltedor.Modules.Injecting;

public interface IInjectionContainer : IInjectionProvider
{
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    void AddInjection(Type type, Type implementation, InjectionLifespan lifespan, object? key = null);
    
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    void AddInjection(Type type, Func<IInjectionProvider, InjectionRequester, object> factory, InjectionLifespan lifespan, object? key = null);
    
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    void AddInjection(Type type, object value, object? key = null);
    
    void AddRedirection(Type fromType, object? fromKey, Type toType, object? toKey);
    
    bool RemoveInjection(Type type, object? key = null);
}
