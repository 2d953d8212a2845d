/*
 * Adds extension members to Type. TryMatchInterface tells whether a type is, or implements, a
 * given interface, where a generic type definition also matches any constructed form of it.
 * GetDefaultValue returns default(T) for a runtime Type by closing a private generic helper over
 * it through reflection and invoking it, so a value type yields a boxed zero-filled instance and a
 * reference type yields null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Veltedor.Modules.Utilities;

public static class TypeExtensions
{
    extension(Type type)
    {
        // When a type implements several constructed forms of a requested definition, say
        // IEquatable<int> and IEquatable<string>, the one returned is whichever GetInterfaces
        // lists first, and that order is not fixed.
        public bool TryMatchInterface(Type interfaceType, [NotNullWhen(true)] out Type? matchedInterfaceType)
        {
            var isGeneric = interfaceType.IsGenericTypeDefinition;
            
            // The type itself counts: IEnumerable<int> checked against IEnumerable<> returns true
            // with itself, before any interface lookup.
            if (type == interfaceType || isGeneric && type.IsGenericType
                                      && type.GetGenericTypeDefinition() == interfaceType)
            {
                matchedInterfaceType = type;
                
                return true;
            }

            // The first implemented interface that is the requested one or, for a generic
            // definition, one of its constructed forms, whatever namespace other interfaces of the
            // same name come from.
            matchedInterfaceType = type.GetInterfaces().FirstOrDefault(candidate => candidate == interfaceType
                || isGeneric && candidate.IsGenericType && candidate.GetGenericTypeDefinition() == interfaceType);
            // Nothing matched, so matchedInterfaceType is already null for the false result.
            if (matchedInterfaceType == null)
                return false;
            
            if (matchedInterfaceType == interfaceType)
                return true;

            // A constructed form of the requested definition is accepted.
            if (matchedInterfaceType.IsGenericType == isGeneric)
                return true;
            
            foreach (var candidate in type.GetInterfaces())
            {
                if (isGeneric)
                {
                    if (!candidate.IsGenericType)
                        continue;

                    if (candidate.GetGenericTypeDefinition() != interfaceType)
                        continue;
                    
                    matchedInterfaceType = candidate;
                    
                    return true;
                }
                
                if (candidate != interfaceType)
                    continue;
                
                matchedInterfaceType = candidate;
                    
                return true;
            }
            
            matchedInterfaceType = null;
            
            return false;
        }
    }

    /// <summary>
    /// Target of the reflection call below; default(TObject) is null for reference types and
    /// zero-filled for structs.
    /// </summary>
    private static TObject? GenericGetDefaultValue<TObject>() => default(TObject);
    
    extension(Type type)
    {
        // MakeGenericMethod throws for types that cannot be generic arguments, such as pointer or
        // by-ref types.
        public object? GetDefaultValue() => typeof(TypeExtensions)
            .GetMethod(nameof(GenericGetDefaultValue), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(type)
            .Invoke(null, null);
    }
}
