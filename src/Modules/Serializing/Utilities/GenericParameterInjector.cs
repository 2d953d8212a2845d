/*
 * Matches a concrete type against a pattern type that contains generic parameters, storing each
 * bound type in arguments at that parameter's GenericParameterPosition. For example,
 * Dictionary<string, List<int>> matched against Dictionary<T0, List<T1>> sets arguments[0] to
 * string and arguments[1] to int.
 */
using System;

namespace Veltedor.Modules.Serializing.Utilities;

public class GenericParameterInjector
{
    public static void Inject(Type type, Type definition, Type[] arguments)
    {
        if (definition.IsGenericTypeParameter)
        {
            // The arguments array must be long enough to hold every parameter position that the
            // pattern uses.
            arguments[definition.GenericParameterPosition] = type;
        }
        else
        {
            var typeArguments = type.GetGenericArguments();
            var definitionArguments = definition.GetGenericArguments();
            // Only the argument counts are compared here, not the generic type definitions
            // themselves.
            if (typeArguments.Length != definitionArguments.Length)
                throw new Exception("Generic arguments of target type and serializer interface do not match.");
            for (int index = 0; index < typeArguments.Length; ++index)
            {
                Type typeArgument = typeArguments[index];
                Type definitionArgument = definitionArguments[index];
                // A parameter binds directly; any other argument, such as List<T1>, is matched
                // recursively against the corresponding concrete argument.
                if (definitionArgument.IsGenericTypeParameter)
                    arguments[definitionArgument.GenericParameterPosition] = typeArgument;
                else
                    Inject(typeArgument, definitionArgument, arguments);
            }
        }
    }
}
