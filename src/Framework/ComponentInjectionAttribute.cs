using Veltedor.Modules.Injecting;

namespace Veltedor.Framework;

/// <summary>
/// Specifies a property or field that injects entity components.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ComponentInjectionAttribute : InjectionAttribute
{
    /// <summary>
    /// Gets or sets a value indicating whether the component to be injected is automatically attached to the entity.
    /// </summary>
    public bool IsEnsured { get; set; } = false;
}
