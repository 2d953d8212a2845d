using System.Reflection;
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

using static OpCodes;

/// <summary>
/// Named forms of the plain IL instructions the emitters use: arguments, locals, fields, literals,
/// calls and returns.
/// </summary>
public static class EmitExtension {
    public static void LoadArgument0(this ILGenerator code) =>
        code.Emit(Ldarg_0);

    public static void LoadArgument1(this ILGenerator code) =>
        code.Emit(Ldarg_1);

    public static void LoadArgument2(this ILGenerator code) =>
        code.Emit(Ldarg_2);

    public static void LoadArgument3(this ILGenerator code) =>
        code.Emit(Ldarg_3);

    public static void LoadArgument(this ILGenerator code, int index) =>
        code.Emit(Ldarg, (short)index);

    /// <summary>
    /// In an instance method argument 0 is the instance itself.
    /// </summary>
    public static void LoadThis(this ILGenerator code) =>
        code.Emit(Ldarg_0);

    public static void LoadField(this ILGenerator code, FieldInfo field) =>
        code.Emit(Ldfld, field);

    public static void LoadFieldAddress(this ILGenerator code, FieldInfo field) =>
        code.Emit(Ldflda, field);

    /// <summary>
    /// Expects the instance and then the value on the stack.
    /// </summary>
    public static void StoreField(this ILGenerator code, FieldInfo field) =>
        code.Emit(Stfld, field);

    public static void LoadLocal(this ILGenerator code, LocalBuilder local) =>
        code.Emit(Ldloc, local);

    public static void LoadLocalAddress(this ILGenerator code, LocalBuilder local) =>
        code.Emit(Ldloca, local);

    public static void StoreLocal(this ILGenerator code, LocalBuilder local) =>
        code.Emit(Stloc, local);

    public static void LoadLiteral(this ILGenerator code, int value) =>
        code.Emit(Ldc_I4, value);

    public static void LoadLiteral(this ILGenerator code, bool value) =>
        code.Emit(value ? Ldc_I4_1 : Ldc_I4_0);

    public static void LoadLiteral(this ILGenerator code, string value) =>
        code.Emit(Ldstr, value);

    public static void Call(this ILGenerator code, MethodInfo method) =>
        code.Emit(OpCodes.Call, method);

    public static void Call(this ILGenerator code, ConstructorInfo constructor) =>
        code.Emit(OpCodes.Call, constructor);

    public static void CallVirtual(this ILGenerator code, MethodInfo method) =>
        code.Emit(Callvirt, method);

    public static void NewObject(this ILGenerator code, ConstructorInfo constructor) =>
        code.Emit(Newobj, constructor);

    /// <summary>
    /// Leaves the MethodInfo of the method on the stack. The declaring type's handle is passed too, so
    /// methods of generic types resolve to their closed form.
    /// </summary>
    public static void EmitMethodInfo(this ILGenerator code, MethodInfo method) {
        code.Emit(Ldtoken, method);
        code.Emit(Ldtoken, method.DeclaringType!);
        code.Emit(OpCodes.Call, typeof(MethodBase).GetMethod(nameof(MethodBase.GetMethodFromHandle),
            [typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle)])!);
        code.Emit(Castclass, typeof(MethodInfo));
    }

    public static void MethodReturn(this ILGenerator code) =>
        code.Emit(Ret);
}
