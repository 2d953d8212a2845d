using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Emit;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Utilities.EmitExtensions;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// Builds, once per target type, a runtime type that implements IRemoteCallClient and overrides the
/// target's public virtual instance methods.
/// </summary>
public static class RemoteCallClientGenerator
{
    public static Type GetClientType(Type targetType)
    {
        return CachedServerTypes.GetDynamicType(targetType);
    }

    /// <summary>
    /// RunAndCollect lets the runtime unload generated types once nothing references them.
    /// </summary>
    private static readonly DynamicTypeCache CachedServerTypes = new(
        GenerateClientType, AssemblyBuilderAccess.RunAndCollect
    );

    private static Type GenerateClientType(ModuleBuilder module, Type targetType)
    {
        var targetTypeBuilder = module.DefineType(
            $"GeneratedRemoteClient_{targetType}",
            TypeAttributes.Public |
            TypeAttributes.AutoClass |
            TypeAttributes.AnsiClass |
            TypeAttributes.BeforeFieldInit
        );
        targetTypeBuilder.AddInterfaceImplementation(typeof(IRemoteCallClient));

        var context = new ClassContext(targetType, targetTypeBuilder);

        GeneratePropertyTarget(context);
        GeneratePropertyContext(context);

        // Only virtual methods can be overridden through DefineMethodOverride; non-virtual public
        // methods are left as they are on the generated type.
        foreach (var method in targetType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!method.IsVirtual) continue;
            GenerateRedirectorMethod(context, method);
        }

        GenerateConstructor(context);

        return targetTypeBuilder.CreateType();
    }

    private static void GenerateConstructor(ClassContext context)
    {
        // The constructor takes (Guid target, RemoteCallClientContext context); argument 0 is the
        // instance, so these arrive as arguments 1 and 2.
        var code = context
            .TypeBuilder
            .DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                [
                    typeof(Guid),
                    typeof(RemoteCallClientContext)
                ]
            )
            .GetILGenerator();

        // The base object constructor runs before any field store, as verifiable IL requires.
        code.LoadArgument0();
        code.Call(typeof(object).GetConstructor(Type.EmptyTypes)!);

        code.LoadArgument0();
        code.LoadArgument1();
        code.StoreField(context.FieldTarget);

        code.LoadArgument0();
        code.LoadArgument2();
        code.StoreField(context.FieldContext);

        code.MethodReturn();
    }

    private static void GenerateRedirectorMethod(ClassContext context, MethodInfo targetMethod)
    {
        var typeBuilder = context.TypeBuilder;
        // The override keeps the target's exact return and parameter types, which
        // DefineMethodOverride needs to accept it as an implementation.
        var methodBuilder = typeBuilder.DefineMethod(
            $"Redirector_{targetMethod.Name}", MethodAttributes.Public,
            targetMethod.ReturnType,
            targetMethod.GetParameters().Select(parameter => parameter.ParameterType).ToArray()
        );
        var code = methodBuilder.GetILGenerator();

        // The target is pushed first so it sits beneath the decoded arguments when the virtual
        // call is made.
        context.EmitLoadTarget(code);

        // Each parameter is decoded through its serializer field into a fresh local, which is then
        // pushed as the call argument; argument 1 is passed as the snapshot source on every
        // iteration.
        foreach (var parameter in targetMethod.GetParameters())
        {
            code.LoadArgument0();
            code.LoadField(context.GetSerializerField(parameter.ParameterType));

            // A local is declared for every parameter, even when two parameters share a type,
            // because each value must stay separate until the call.
            var local = code.DeclareLocal(parameter.ParameterType);
            code.LoadLocalAddress(local);
            code.LoadArgument1();
            code.Call(typeof(SnapshotSerializerExtensions).GetMethod("LoadSnapshot")!
                .MakeGenericMethod(parameter.ParameterType)
            );

            code.LoadLocal(local);
        }

        code.CallVirtual(targetMethod);
        // For a void method nothing is left on the stack, so the method returns without saving
        // anything.
        if (targetMethod.ReturnType != typeof(void))
        {
            var local = code.DeclareLocal(targetMethod.ReturnType);
            code.StoreLocal(local);

            code.LoadArgument0();
            code.LoadField(context.GetSerializerField(targetMethod.ReturnType));
            code.LoadLocalAddress(local);
            // Argument 2 is passed as the snapshot destination for SaveSnapshot.
            code.LoadArgument2();

            code.CallVirtual(typeof(ISnapshotSerializer<>)
                .MakeGenericType(targetMethod.ReturnType)
                .GetMethod("SaveSnapshot")!
            );
        }

        code.MethodReturn();

        // This override binds the generated method to the target method even though their names
        // differ.
        typeBuilder.DefineMethodOverride(methodBuilder, targetMethod);
    }

    /// <summary>
    /// Marks serializer fields as required members so that an injector can see that each one must
    /// be filled in.
    /// </summary>
    private static readonly CustomAttributeBuilder AttributeRequiredMember = new(
        typeof(System.Runtime.CompilerServices.RequiredMemberAttribute).GetConstructor(Type.EmptyTypes)!,
        [ ]
    );

    private static void GeneratePropertyTarget(ClassContext context)
    {
        var propertyInfo = typeof(IRemoteCallClient).GetProperty(nameof(IRemoteCallClient.Target))!;

        // Family | FamANDAssem together give FamORAssem, the protected internal accessibility, on
        // the explicit getter.
        var methodBuilder = context.TypeBuilder.DefineMethod(
            $"get_{propertyInfo.Name}",
            MethodAttributes.Family |
            MethodAttributes.FamANDAssem |
            MethodAttributes.Virtual |
            MethodAttributes.HideBySig |
            MethodAttributes.SpecialName,
            typeof(Guid), Type.EmptyTypes
        );

        var code = methodBuilder.GetILGenerator();

        code.LoadArgument0();
        code.LoadField(context.FieldTarget);
        code.MethodReturn();

        context.TypeBuilder.DefineMethodOverride(methodBuilder, propertyInfo.GetMethod!);
    }

    private static void GeneratePropertyContext(ClassContext context)
    {
        var propertyInfo = typeof(IRemoteCallClient).GetProperty(nameof(IRemoteCallClient.Context))!;

        var methodBuilder = context.TypeBuilder.DefineMethod(
            $"get_{propertyInfo.Name}",
            MethodAttributes.Family |
            MethodAttributes.FamANDAssem |
            MethodAttributes.Virtual |
            MethodAttributes.HideBySig |
            MethodAttributes.SpecialName,
            typeof(RemoteCallClientContext), Type.EmptyTypes
        );

        var code = methodBuilder.GetILGenerator();

        code.LoadArgument0();
        code.LoadField(context.FieldContext);
        code.MethodReturn();

        context.TypeBuilder.DefineMethodOverride(methodBuilder, propertyInfo.GetMethod!);
    }

    private class ClassContext(
        Type targetType,
        TypeBuilder typeBuilder
    )
    {
        public Type TargetType { get; } = targetType;
        public TypeBuilder TypeBuilder { get; } = typeBuilder;

        public FieldBuilder FieldTarget { get; }
            = typeBuilder.DefineField("_Target", typeof(Guid), FieldAttributes.Private);
        public FieldBuilder FieldContext { get; }
            = typeBuilder.DefineField("_Context", typeof(RemoteCallClientContext), FieldAttributes.Private);

        private readonly Dictionary<Type, FieldBuilder> _serializerFields = [];

        /// <summary>
        /// Returns one field per type, so parameters and return values of the same type share a
        /// single serializer field.
        /// </summary>
        public FieldBuilder GetSerializerField(Type type)
        {
            if (_serializerFields.TryGetValue(type, out var result)) return result;
            // The field name uses the short type name, so two distinct types with the same Name,
            // such as two generic instantiations, would ask for the same field name.
            result = TypeBuilder.DefineField(
                $"Serializer_{type.Name.Replace('.', '_')}",
                typeof(Modules.Serializing.ISnapshotSerializer<>).MakeGenericType(type),
                FieldAttributes.Public
            );
            result.SetCustomAttribute(AttributeRequiredMember);

            _serializerFields[type] = result;
            return result;
        }

        public void EmitLoadTarget(ILGenerator code)
        {
            code.LoadArgument0();
            // For a value-type target the field address is loaded instead of the field value, so
            // the instance call receives a managed pointer.
            if (!TargetType.IsValueType) code.LoadField(FieldTarget);
            else code.LoadFieldAddress(FieldTarget);
        }
    }
}
