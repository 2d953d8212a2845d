using System;

namespace Veltedor.Modules.Injecting;

/// <summary>
/// Annotates a field or property with an injection, where <see cref="IInjectionProvider"/> is supposed to provide a value.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class InjectionAttribute(Type? type = null) : Attribute
{
    /// <summary>If true, the injection is required in order to create an instance.</summary>
    public bool IsRequired { get; init; } = false;

    /// <summary>Type of the injection.</summary>
    public Type? Type { get; init; } = type;

    /// <summary>Key of the injection.</summary>
    public object? Key { get; init; }
}
