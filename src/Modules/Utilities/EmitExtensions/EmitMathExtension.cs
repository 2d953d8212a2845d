/*
 * Each method emits one arithmetic opcode that pops two values and pushes the result. Divide uses
 * signed div, which truncates toward zero, for example -7 / 2 gives -3.
 */
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

using static OpCodes;

// !!! Validate presence of the values !!!
public static class EmitMathExtension {
    public static void Add(this ILGenerator code) =>
        code.Emit(OpCodes.Add);
    
    public static void Subtract(this ILGenerator code) =>
        code.Emit(Sub);

    public static void Multiply(this ILGenerator code) =>
        code.Emit(Mul);

    public static void Divide(this ILGenerator code) =>
        code.Emit(Div);
}
