/*
 * Emits branching and comparison IL. If builds an if/else from callbacks, and the Break methods
 * each wrap one branch opcode to a caller-defined label. IsTrue and IsFalse replace the top value
 * with a 0/1 result.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

using static OpCodes;

public static class EmitLogicExtension {
    // https://en.wikipedia.org/wiki/NOP
    public static void EmitNoOperation(this ILGenerator code) =>
        code.Emit(Nop);

    // if ... { ... } 
    public static void If(
        this ILGenerator code,
        Action<ILGenerator> predicate,
        Action<ILGenerator>? whenTrue = null,
        Action<ILGenerator>? whenFalse = null
    ) {
        // A missing branch becomes a single nop, so the label layout is the same whether or not a
        // branch was given.
        whenTrue ??= EmitNoOperation;
        whenFalse ??= EmitNoOperation;
        predicate(code);

        var elseLabel = code.DefineLabel();
        var finLabel = code.DefineLabel();
        // The predicate must leave one value. Brfalse pops it, and both branches should leave
        // equal stack heights because they meet at finLabel.
        code.Emit(Brfalse, elseLabel); // if false jump to else
        whenTrue(code);
        code.Emit(Br, finLabel); // if true jump to an end
        code.MarkLabel(elseLabel);
        whenFalse(code);
        code.MarkLabel(finLabel);
    }

    // В
    //   [true]
    // Вых
    //   [true, false]
    //   [false, false]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void IsTrue(this ILGenerator code) {
        // Compares the top value with 1: 1 gives 1, and any other value, for example 2, gives 0.
        code.Emit(Ldc_I4_1);
        code.Emit(Ceq);
    }

    // В
    //   [false]
    // Вых
    //   [true, false]
    //   [false, false]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void IsFalse(this ILGenerator code) {
        // Gives 1 only when the top value is 0, which acts as logical not for a bool.
        code.Emit(Ldc_I4_0);
        code.Emit(Ceq);
    }

    /// <summary>
    /// Jmp transfers control to the method with the current arguments, and it requires an empty
    /// evaluation stack and a matching signature.
    /// </summary>
    public static void Jump(this ILGenerator code, MethodInfo method) =>
        code.Emit(Jmp, method);

    public static void Break(this ILGenerator code, Label label) =>
        code.Emit(Br, label);

    public static void BreakIfTrue(this ILGenerator code, Label label) =>
        code.Emit(Brtrue, label);

    public static void BreakIfFalse(this ILGenerator code, Label label) =>
        code.Emit(Brfalse, label);

    public static void BreakIfEqual(this ILGenerator code, Label label) =>
        code.Emit(Beq, label);

    /// <summary>
    /// Bne.un also branches on unordered floats, for example when either value is NaN.
    /// </summary>
    public static void BreakIfNotEqual(this ILGenerator code, Label label) =>
        code.Emit(Bne_Un, label);

    /// <summary>
    /// The value pushed first is the left operand, so this jumps when first &gt; second.
    /// </summary>
    public static void BreakIfGreater(this ILGenerator code, Label label) =>
        code.Emit(Bgt, label);

    public static void BreakIfGreaterOrEqual(this ILGenerator code, Label label) =>
        code.Emit(Bge, label);

    public static void BreakIfLess(this ILGenerator code, Label label) =>
        code.Emit(Blt, label);

    public static void BreakIfLessOrEqual(this ILGenerator code, Label label) =>
        code.Emit(Ble, label);
}
