/*
 * Emits IL for a foreach over an IEnumerable<T> that keeps the enumerator on the evaluation stack
 * instead of in a local. The first callback pushes the sequence, and GetEnumerator replaces it
 * with the enumerator. On each pass the enumerator is duplicated for MoveNext and again for
 * Current. The second callback consumes the element, and the enumerator is popped once the loop
 * ends.
 */
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

public static class EmitEnumerableExtensions {
    /// <summary>
    /// The enumerator stays on the stack for the whole loop. emitIteration receives Current on
    /// top and must consume it, leaving only the enumerator.
    /// </summary>
    public static void EmitForEach(this ILGenerator code, Type elementType,
        Action<ILGenerator> emitEnumerable, Action<ILGenerator> emitIteration) {
        emitEnumerable(code);
        {
            var method = typeof(IEnumerable<>).MakeGenericType(elementType).GetMethod(nameof(IEnumerable<object>.GetEnumerator))!;
            EmitExtension.CallVirtual(code, method);
        }
        // MoveNext comes from the non-generic IEnumerator because IEnumerator<T> does not declare
        // it. Current comes from the generic interface, so it yields T without a cast.
        var moveNextMethod =
            typeof(IEnumerator).GetMethod(nameof(IEnumerator.MoveNext))!;
        var getCurrentMethod =
            typeof(IEnumerator<>).MakeGenericType(elementType).GetProperty(nameof(IEnumerator<object>.Current))!.GetMethod!;

        var cycleStart = code.DefineLabel();
        var cycleEnd = code.DefineLabel();

        code.MarkLabel(cycleStart);

        // moveNextMethod(enumerator)
        code.Emit(OpCodes.Dup);
        EmitExtension.CallVirtual(code, moveNextMethod);
        // MoveNext consumed the duplicate, so on false only the enumerator remains for the final
        // pop.
        code.BreakIfFalse(cycleEnd);

        code.Emit(OpCodes.Dup);
        EmitExtension.CallVirtual(code, getCurrentMethod);

        emitIteration(code);

        code.Break(cycleStart);

        code.MarkLabel(cycleEnd);
        
        // Removes the enumerator, so the whole loop leaves the stack as it found it.
        code.Emit(OpCodes.Pop);
    }
}
