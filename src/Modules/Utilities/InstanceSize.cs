/*
 * Reads a 32-bit value at a fixed offset from a type's runtime handle and returns it as the type's
 * instance size; the generic overload forwards to the Type overload.
 */
using System.Runtime.InteropServices;

namespace Veltedor.Modules.Utilities;

public static class InstanceSize
{
    public static int Of(Type type) => Marshal.ReadInt32(type.TypeHandle.Value, 4);
    
    public static int Of<TType>() => Of(typeof(TType));
}
