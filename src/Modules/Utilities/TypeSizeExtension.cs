/*
 * Extension form of the same read as InstanceSize.Of: a 32-bit value at a fixed offset from the
 * type's runtime handle.
 */
using System.Runtime.InteropServices;

namespace Veltedor.Modules.Utilities;

public static class TypeSizeExtension
{
    extension(Type type)
    {
        public int InstanceSize() => Marshal.ReadInt32(type.TypeHandle.Value, 4);
    }
}
