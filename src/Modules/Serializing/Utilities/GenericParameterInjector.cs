using System;

namespace Veltedor.Modules.Serializing.Utilities;

public class GenericParameterInjector
{
    /// <summary>
    /// Matches a concrete type against a definition that contains generic parameters. It writes
    /// each parameter's bound type into arguments at its GenericParameterPosition. For example,
    /// Dictionary&lt;string, List&lt;int&gt;&gt; against Dictionary&lt;T0, List&lt;T1&gt;&gt; gives
    /// [string, int]. If a parameter appears twice, the last match wins.
    /// </summary>
    public static void Inject(Type type, Type definition, Type[] arguments)
    {
        if (definition.IsGenericTypeParameter)
        {
            arguments[definition.GenericParameterPosition] = type;
        }
        else
        {
            var genericArguments1 = type.GetGenericArguments();
            var genericArguments2 = definition.GetGenericArguments();
            // Only the counts are compared. Two non-generic types pass, and nothing is injected.
            if (!(genericArguments1.Length == genericArguments2.Length))
                throw new Exception("Generic arguments of target type and serializer interface do not match.");
            for (int index = 0; index < genericArguments1.Length; ++index)
            {
                Type type1 = genericArguments1[index];
                Type definition1 = genericArguments2[index];
                if (definition1.IsGenericTypeParameter)
                    arguments[definition1.GenericParameterPosition] = type1;
                else
                    Inject(type1, definition1, arguments);
            }
        }
    }
}
