/*
 * Lifespan options for registrations: transient, singleton or scoped.
 */
namespace Veltedor.Modules.Injecting;

public enum InjectionLifespan
{
    Transient,
    Singleton,
    Scoped,
}
