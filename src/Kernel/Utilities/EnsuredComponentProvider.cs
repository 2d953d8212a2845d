using Veltedor.Framework;
using Veltedor.Modules.Annotations;
using Veltedor.Modules.Injecting;

namespace Veltedor.Kernel.Utilities;

/// <summary>
/// Provides dependencies sourced from entity components with automatic attachments.
/// </summary>
public class EnsuredComponentProvider : IInjectionProvider
{
    /// <summary>
    /// Disables public type instantiation.
    /// </summary>
    private EnsuredComponentProvider() { }

    /// <summary>
    /// Gets the singleton <see cref="EnsuredComponentProvider"/> instance.
    /// </summary>
    public static EnsuredComponentProvider Instance { get; } = new EnsuredComponentProvider();

    /// <inheritdoc/>
    public object? GetInjection(Type type, object? key = null, InjectionRequester requester = default)
    {
        // Requested by an entity.
        if (requester.Instance is not Entity entity || requester.Member == null) return null;
        // Requested by a component dependency property or field.
        var dependency = requester.GetAttribute<ComponentDependencyAttribute>();
        var injection = requester.GetAttribute<ComponentInjectionAttribute>();
        // Returns null when the requester is not an entity member; with IsEnsuring or IsEnsured the
        // component is attached on demand, otherwise only an already attached one is returned.
        return dependency?.IsEnsuring == true || injection?.IsEnsured == true ? entity.EnsureComponent(type) : entity.GetComponent(type);
    }

    /// <inheritdoc/>
    public IInjectionProvider NewScope() => this;
}
