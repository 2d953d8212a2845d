using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Emit;
using MongoDB.Bson;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Utilities.EmitExtensions;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// Builds, once per target type, a runtime type that derives from the target type, implements
/// IRemoteCallClient and overrides the public virtual instance methods that the target's module
/// declares with remote calls.
/// </summary>
public static class RemoteCallClientGenerator
{
    public static Type GetClientType(Type targetType)
    {
        return CachedClientTypes.GetDynamicType(targetType);
    }

    /// <summary>
    /// RunAndCollect lets the runtime unload generated types once nothing references them.
    /// </summary>
    private static readonly DynamicTypeCache CachedClientTypes = new(
        GenerateClientType, AssemblyBuilderAccess.RunAndCollect
    );

    private static Type GenerateClientType(ModuleBuilder module, Type targetType)
    {
        var typeBuilder = module.DefineType(
            $"GeneratedRemoteClient_{targetType}",
            TypeAttributes.Public |
            TypeAttributes.AutoClass |
            TypeAttributes.AnsiClass |
            TypeAttributes.BeforeFieldInit,
            targetType
        );
        typeBuilder.AddInterfaceImplementation(typeof(IRemoteCallClient));

        var context = new ClassContext(targetType, typeBuilder);

        GeneratePropertyTarget(context);
        GeneratePropertyContext(context);

        // Only virtual methods that are not sealed can be overridden through DefineMethodOverride;
        // other public methods are left as they are on the generated type, as are methods of other
        // modules, such as object's, whose metadata tokens the server cannot tell from its own.
        foreach (var method in targetType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!method.IsVirtual || method.IsFinal || method.Module != targetType.Module) continue;
            GenerateRedirectorMethod(context, method);
        }

        GenerateConstructor(context);

        return typeBuilder.CreateType();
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

        // The target type's parameterless constructor runs before any field store, as verifiable IL
        // requires.
        code.LoadArgument0();
        code.Call(context.TargetType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                  ?? throw new ArgumentException($"Type \"{context.TargetType}\" has no parameterless constructor for a remote client."));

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
            $"Redirector_{targetMethod.Name}", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            targetMethod.ReturnType,
            targetMethod.GetParameters().Select(parameter => parameter.ParameterType).ToArray()
        );
        var code = methodBuilder.GetILGenerator();

        // The call document is written by the context, which leaves the writer inside the
        // Arguments array: call = new BsonDocument(); writer = Context.BeginCall(call, Target, token).
        var call = code.DeclareLocal(typeof(BsonDocument));
        var writer = code.DeclareLocal(typeof(SnapshotWriter));
        code.NewObject(typeof(BsonDocument).GetConstructor(Type.EmptyTypes)!);
        code.StoreLocal(call);

        code.LoadArgument0();
        code.LoadField(context.FieldContext);
        code.LoadLocal(call);
        code.LoadArgument0();
        code.LoadField(context.FieldTarget);
        // The metadata token is the method id that the generated server switches on.
        code.LoadLiteral(targetMethod.MetadataToken);
        code.CallVirtual(typeof(RemoteCallClientContext).GetMethod(nameof(RemoteCallClientContext.BeginCall))!);
        code.StoreLocal(writer);

        // Each argument is written in declaration order through its serializer field; argument 0 is
        // the client itself, so the parameters start at index 1.
        var parameters = targetMethod.GetParameters();
        for (var index = 0; index < parameters.Length; index++)
        {
            code.LoadArgument0();
            code.LoadField(context.GetSerializerField(parameters[index].ParameterType));
            code.Emit(OpCodes.Ldarga, (short)(index + 1));
            code.LoadLocal(writer);
            code.CallVirtual(typeof(ISnapshotSerializer<>)
                .MakeGenericType(parameters[index].ParameterType)
                .GetMethod("SaveSnapshot")!
            );
        }

        // EndCall sends the call and returns a reader on the Result of the reply.
        code.LoadArgument0();
        code.LoadField(context.FieldContext);
        code.LoadLocal(call);
        code.LoadLocal(writer);
        code.CallVirtual(typeof(RemoteCallClientContext).GetMethod(nameof(RemoteCallClientContext.EndCall))!);

        // For a void method the reply has no result to read, so the reader is dropped.
        if (targetMethod.ReturnType == typeof(void))
            code.Emit(OpCodes.Pop);
        else
        {
            var reader = code.DeclareLocal(typeof(SnapshotReader));
            var result = code.DeclareLocal(targetMethod.ReturnType);
            code.StoreLocal(reader);

            code.LoadArgument0();
            code.LoadField(context.GetSerializerField(targetMethod.ReturnType));
            code.LoadLocalAddress(result);
            code.LoadLocal(reader);
            code.Call(typeof(SnapshotSerializerExtensions).GetMethod("LoadSnapshot")!
                .MakeGenericMethod(targetMethod.ReturnType)
            );

            code.LoadLocal(result);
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

        var methodBuilder = context.TypeBuilder.DefineMethod(
            $"get_{propertyInfo.Name}",
            MethodAttributes.Public |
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
            MethodAttributes.Public |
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
