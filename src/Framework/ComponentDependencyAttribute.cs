using Veltedor.Modules.Injecting;

namespace Veltedor.Framework;

/// <summary>
/// Specifies a dependency property or field that injects dependencies into an entity.
/// </summary>
public class ComponentDependencyAttribute : InjectionAttribute
{
    /// <summary>
    /// Gets a value indicating whether the dependency should be ensured to exist before this <see cref="Entity"/>.
    /// </summary>
    public bool IsEnsuring { get; init; }
}
