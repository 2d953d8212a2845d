/*
 * Creates an instance of a runtime Type without running any constructor or field initializer, so
 * every field holds its zero value.
 */
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities;

public static class UninitializedInstanceExtension
{
    extension(Type type)
    {
        public object CreateUninitializedInstance() => RuntimeHelpers.GetUninitializedObject(type);
    }
}
