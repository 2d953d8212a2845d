/*
 * Declares two marker attributes that have no behaviour of their own. One marks types and generic
 * parameters that are created by reflection. The other marks members that are called that way; it
 * may be applied more than once, each time with an optional reason.
 */
using System.Diagnostics;

namespace Veltedor.Modules.Annotations;

/// <summary>
///     表示告诉检测工具被标记的部件将被以动态方式实例化。
/// </summary>
[AttributeUsage(AttributeTargets.Class
                | AttributeTargets.Struct
                | AttributeTargets.Interface
                | AttributeTargets.Parameter
                | AttributeTargets.GenericParameter)]
public class DynamicallyInstantiatedAttribute : Attribute;

/// <summary>
///     表示告诉检测工具被标记的部件将被以动态方式调用。
/// </summary>
[AttributeUsage(AttributeTargets.Method
                | AttributeTargets.Property
                | AttributeTargets.Field,
    AllowMultiple = true)]
public class DynamicallyInvokedAttribute(string? reasons = null) : Attribute
{
    /// <summary>
    /// This field is hidden in the debugger and is read only through Reasons.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string? _reasons = reasons;

    /// <summary>
    ///     获取动态调用该部件的原因。
    /// </summary>
    public string? Reasons => _reasons;
}
