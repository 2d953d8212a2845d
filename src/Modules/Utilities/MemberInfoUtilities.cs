/*
 * Gives fields and properties one reflection interface for reading, writing and asking the value
 * type. Any other member kind, such as a method or event, makes the Try methods return false
 * instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Veltedor.Modules.Utilities;

public static class MemberInfoUtilities
{
    /// <summary>
    /// Only the member kind decides the result: once the member is a field or property, an
    /// exception from reflection (a target of the wrong type, for instance) propagates rather than
    /// turning into false.
    /// </summary>
    public static bool TryGetValue(this MemberInfo member, object target, out object? value)
    {
        switch (member)
        {
            case FieldInfo field:
                value = field.GetValue(target);
                return true;

            case PropertyInfo property:
                value = property.GetValue(target);
                return true;

            default:
                value = null;
                return false;
        }
    }

    public static bool TrySetValue(this MemberInfo member, object target, object? value)
    {
        switch (member)
        {
            case FieldInfo field:
                field.SetValue(target, value);
                return true;

            case PropertyInfo property:
                property.SetValue(target, value);
                return true;
            
            default:
                return false;
        }
    }

    /// <summary>
    /// NotNullWhen lets callers use type without a null check after a true result.
    /// </summary>
    public static bool TryGetValueType(this MemberInfo member, [NotNullWhen(true)] out Type? type)
    {
        type = member switch
        {
            FieldInfo field => field.FieldType,
            PropertyInfo property => property.PropertyType,
            _ => null
        };

        return type is not null;
    }
}
