/*
 * Thin ILGenerator helpers that emit box, unbox or unbox.any for a runtime Type or a type
 * argument. Each emits exactly one opcode and does not check what is on the evaluation stack.
 */
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

using static OpCodes;

// !!! Validate presence of the values !!!
public static class EmitBoxExtensions {
    public static void Box(this ILGenerator code, Type type) {
        code.Emit(OpCodes.Box, type);
    }

    public static void Box<TType>(this ILGenerator code) {
        code.Emit(OpCodes.Box, typeof(TType));
    }

    /// <summary>
    /// Unbox leaves a managed pointer to the boxed value, whereas UnboxAny leaves the value itself
    /// and acts as a cast for reference types.
    /// </summary>
    public static void Unbox(this ILGenerator code, Type type) {
        code.Emit(OpCodes.Unbox, type);
    }

    public static void UnboxAny(this ILGenerator code, Type type) {
        code.Emit(Unbox_Any, type);
    }

    public static void Unbox<TType>(this ILGenerator code) {
        code.Emit(OpCodes.Unbox, typeof(TType));
    }

    public static void UnboxAny<TType>(this ILGenerator code) {
        code.Emit(Unbox_Any, typeof(TType));
    }
}
