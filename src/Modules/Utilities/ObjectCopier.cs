using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities;

public static class ObjectCopier
{
    /// <summary>
    /// Copies the raw bytes of source over destination; for reference types that copies the
    /// reference, not the object.
    /// </summary>
    public static unsafe void ShallowCopy<TObject>(ref TObject destination, ref TObject source)
    {
        Unsafe.Copy(ref destination, Unsafe.AsPointer(ref source));
    }
    
    public static unsafe TObject ShallowClone<TObject>(ref TObject target)
    {
        var instance = (TObject)RuntimeHelpers.GetUninitializedObject(typeof(TObject));
        
        Unsafe.Copy(ref instance, Unsafe.AsPointer(ref target));
        
        return instance;
    }
}
