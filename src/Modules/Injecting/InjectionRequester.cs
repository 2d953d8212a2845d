/*
 * Identifies the instance, parameter or member an injection is for, letting factories read
 * attributes from it.
 */
using System.Reflection;

namespace Veltedor.Modules.Injecting;

public readonly record struct InjectionRequester(object? Instance = null, ParameterInfo? Parameter = null, MemberInfo? Member = null)
{
    /// <summary>
    /// A parameter's attribute takes precedence over the member's; null when neither has one.
    /// </summary>
    public Attribute? GetAttribute(Type type, bool inherit = false)
        => Parameter?.GetCustomAttribute(type, inherit)
        ?? Member?.GetCustomAttribute(type, inherit);

    public TAttribute? GetAttribute<TAttribute>(bool inherit = false)
        where TAttribute : Attribute => (TAttribute)GetAttribute(typeof(TAttribute), inherit)!;
};
