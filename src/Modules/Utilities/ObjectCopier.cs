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
    
    /// <summary>
    /// A class instance is cloned through object.MemberwiseClone, since copying its bytes would only
    /// copy the reference; a value is copied byte for byte.
    /// </summary>
    public static unsafe TObject ShallowClone<TObject>(ref TObject target)
    {
        if (target is not null && !typeof(TObject).IsValueType) return (TObject)MemberwiseClone(target);

        var instance = (TObject)RuntimeHelpers.GetUninitializedObject(typeof(TObject));
        
        Unsafe.Copy(ref instance, Unsafe.AsPointer(ref target));
        
        return instance;
    }

    /// <summary>
    /// Unsafely invokes the protected <see cref="object.MemberwiseClone"/> method on the specified object.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "MemberwiseClone")]
    private static extern object MemberwiseClone(object target);
}
