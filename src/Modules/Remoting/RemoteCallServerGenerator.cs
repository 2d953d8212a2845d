/*
 * Builds, through a type cache in a collectible dynamic assembly, a server type per target type
 * that holds one target instance and dispatches remote calls to it by method metadata token.
 * GenerateServerType first builds one redirector per eligible method into
 * ClassContext.RedirectorMethods. It then emits HandleRemoteCall, which compares the incoming id
 * with each token in turn, and a constructor that stores the target and fills the
 * token-to-MethodInfo map exposed as RemoteMethods. Each redirector reads the arguments through
 * serializer fields, calls the target and writes any return value under "Result"; those fields are
 * created once per type and shared by all redirectors.
 */
using System.Reflection;
using System.Reflection.Emit;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Utilities.EmitExtensions;

namespace Veltedor.Modules.Remoting;

public static class RemoteCallServerGenerator
{
    private static readonly DynamicTypeCache CachedServerTypes = new(
        GenerateServerType, AssemblyBuilderAccess.RunAndCollect
    );

    public static Type GetServerType(Type targetType)
        => CachedServerTypes.GetDynamicType(targetType);

    private static Type GenerateServerType(ModuleBuilder module, Type targetType)
    {
        // No parent type is given, so the generated type derives from object, which is why the
        // constructor below calls object's constructor.
        var typeBuilder = module.DefineType(
            $"GeneratedRemoteServer_{targetType}",
            TypeAttributes.Public |
            TypeAttributes.AutoClass |
            TypeAttributes.AnsiClass |
            TypeAttributes.BeforeFieldInit
        );
        typeBuilder.AddInterfaceImplementation(typeof(IRemoteCallServer<>).MakeGenericType(targetType));
        var context = new ClassContext(targetType, typeBuilder);

        GenerateTargetProperty(context);

        foreach (var method in targetType.GetMethods())
        {
            // This pattern skips methods that are neither public nor protected internal, static
            // methods, which have no target to call, and methods of other modules, such as object's,
            // whose metadata tokens may equal the target's own.
            if (method is { IsPublic: false, IsFamilyOrAssembly: false } or { IsStatic: true }
                || method.Module != targetType.Module) continue;
            // The same dictionary is enumerated by both the handler and the constructor, so the
            // order of token checks and of map entries follows the order in which methods were
            // added here.
            context.RedirectorMethods[method] = BuildRedirectorMethod(context, method);
        }

        GenerateRemoteCallHandler(context);
        GenerateConstructor(context);

        return typeBuilder.CreateType();
    }

    private static void GenerateConstructor(ClassContext context)
    {
        // Holds the token-to-MethodInfo map that RemoteMethods returns; a new dictionary is built
        // for each server instance in the constructor.
        var remoteMethodsField = context
            .TypeBuilder
            .DefineField(
                "_Methods",
                typeof(IReadOnlyDictionary<int, MethodInfo>),
                FieldAttributes.Private
            );

        var propertyRemoteMethods = context
            .TypeBuilder
            .DefineMethod(
                $"get_{nameof(IRemoteCallServer.RemoteMethods)}",
                MethodAttributes.Public |
                MethodAttributes.Virtual |
                MethodAttributes.HideBySig |
                MethodAttributes.SpecialName,
                typeof(IReadOnlyDictionary<int, MethodInfo>), Type.EmptyTypes
            );


        var codePropertyRemoteMethods = propertyRemoteMethods.GetILGenerator();
        codePropertyRemoteMethods.LoadArgument0();
        codePropertyRemoteMethods.LoadField(remoteMethodsField);
        codePropertyRemoteMethods.MethodReturn();

        context.TypeBuilder.DefineMethodOverride(
            propertyRemoteMethods,
            typeof(IRemoteCallServer).GetProperty(nameof(IRemoteCallServer.RemoteMethods))!.GetMethod!
        );

        // The single constructor parameter is the target instance, matching the
        // Injections.NewObject(type, target) calls in RemoteCallServerContext; the serializer
        // fields are not set here.
        var constructor = context
            .TypeBuilder
            .DefineConstructor(
                MethodAttributes.Public,
                CallingConventions.Standard,
                [ context.TargetType ]
            );

        var code = constructor.GetILGenerator();

        code.LoadArgument0();
        code.Call(typeof(object).GetConstructor(Type.EmptyTypes)!);

        code.LoadArgument0();
        code.LoadArgument1();
        code.StoreField(context.FieldTarget);

        code.LoadArgument0();
        code.NewObject(typeof(Dictionary<int, MethodInfo>).GetConstructor(Type.EmptyTypes)!);
        code.StoreField(remoteMethodsField);

        var dictionaryAddMethod = typeof(IDictionary<int, MethodInfo>)
            .GetMethod(nameof(IDictionary<int, MethodInfo>.Add), [ typeof(int), typeof(MethodInfo) ]);

        foreach (var (methodInfo, redirectorMethod) in context.RedirectorMethods)
        {
            code.LoadArgument0();
            code.LoadField(remoteMethodsField);
            // Metadata tokens are unique only within a single module, which is why only the target
            // module's methods are listed.
            code.LoadLiteral(methodInfo.MetadataToken);
            code.EmitMethodInfo(methodInfo);
            code.CallVirtual(dictionaryAddMethod!);
        }

        code.MethodReturn();
    }

    /// <summary>
    /// The reader arrives positioned inside the call's Arguments array and the writer inside the
    /// open reply document, as RemoteCallServerContext arranges before calling HandleRemoteCall.
    /// </summary>
    private static MethodBuilder BuildRedirectorMethod(ClassContext context, MethodInfo targetMethod)
    {
        var typeBuilder = context.TypeBuilder;
        var methodBuilder = typeBuilder.DefineMethod(
            $"Redirector_{targetMethod.Name}",
            MethodAttributes.Public,
            typeof(void),
            [
                typeof(SnapshotReader),
                typeof(SnapshotWriter)
            ]
        );

        methodBuilder.DefineParameter(1, ParameterAttributes.None, "arguments");
        methodBuilder.DefineParameter(2, ParameterAttributes.None, "result");

        var code = methodBuilder.GetILGenerator();

        // The target goes onto the stack first so that it sits beneath the arguments for the call;
        // for a value type the field's address is pushed, so the method runs on the stored value
        // rather than on a copy.
        context.EmitLoadTarget(code);


        // Arguments are read in declaration order, which must match the order the client writes
        // them. Each pass calls LoadSnapshot(serializer, out local, reader) to fill a fresh local,
        // then pushes that local as the next call argument.
        foreach (var parameter in targetMethod.GetParameters())
        {
            code.LoadArgument0();
            code.LoadField(context.GetSerializerField(parameter.ParameterType));

            var local = code.DeclareLocal(parameter.ParameterType);
            code.LoadLocalAddress(local);
            code.LoadArgument1();

            code.Call(typeof(SnapshotSerializerExtensions)
                .GetMethod(nameof(SnapshotSerializerExtensions.LoadSnapshot))!
                .MakeGenericMethod(parameter.ParameterType)
            );

            code.LoadLocal(local);
        }

        code.CallVirtual(targetMethod);
        // A void method writes nothing, so its reply document ends up with no Result entry.
        if (targetMethod.ReturnType == typeof(void))
        {
            code.MethodReturn();
            return methodBuilder;
        }


        var returnValueLocal = code.DeclareLocal(targetMethod.ReturnType);
        code.StoreLocal(returnValueLocal);

        // The value is written under the name "Result", which is where the client's EndCall reader
        // looks for the return value.
        code.LoadArgument2();
        code.LoadLiteral("Result");
        code.CallVirtual(typeof(SnapshotWriter).GetMethod(nameof(SnapshotWriter.WriteName))!);

        code.LoadArgument0();
        code.LoadField(context.GetSerializerField(targetMethod.ReturnType));
        code.LoadLocalAddress(returnValueLocal);
        code.LoadArgument2();

        code.CallVirtual(typeof(ISnapshotSerializer<>)
            .MakeGenericType(targetMethod.ReturnType)
            .GetMethod("SaveSnapshot")!
        );

        code.MethodReturn();

        return methodBuilder;
    }

    /// <summary>
    /// Emits a linear chain of comparisons, one per redirector. For example, if the method id
    /// equals a listed token, the chain pushes this, the reader and the writer, calls that
    /// redirector and returns true. If no token matches, it returns false, which
    /// RemoteCallServerContext turns into an Error entry and an exception.
    /// </summary>
    private static void GenerateRemoteCallHandler(ClassContext context)
    {
        var handler = context.TypeBuilder
            .DefineMethod(
                nameof(IRemoteCallServer.HandleRemoteCall),
                MethodAttributes.Public |
                MethodAttributes.Virtual,
                typeof(bool),
                [
                    typeof(int),
                    typeof(SnapshotReader),
                    typeof(SnapshotWriter)
                ]
            );

        handler.DefineParameter(1, ParameterAttributes.None, "method");
        handler.DefineParameter(2, ParameterAttributes.None, "arguments");
        handler.DefineParameter(3, ParameterAttributes.None, "result");

        var code = handler.GetILGenerator();

        foreach (var (methodInfo, redirectorMethod) in context.RedirectorMethods)
        {
            var tokenMismatch = code.DefineLabel();

            code.LoadArgument1();
            code.LoadLiteral(methodInfo.MetadataToken);
            // On a mismatch, control jumps to the label marked at the end of this case, so the
            // next token comparison runs.
            code.BreakIfNotEqual(tokenMismatch);


            code.LoadArgument0();
            code.LoadArgument2();
            code.LoadArgument3();


            code.Call(redirectorMethod);
            code.LoadLiteral(true);
            code.MethodReturn();

            code.MarkLabel(tokenMismatch);
        }

        code.LoadLiteral(false);
        code.MethodReturn();

        context.TypeBuilder.DefineMethodOverride(
            handler, typeof(IRemoteCallServer)
                .GetMethod(nameof(IRemoteCallServer.HandleRemoteCall))!
        );
    }

    private static readonly CustomAttributeBuilder AttributeRequiredMember = new(
        typeof(System.Runtime.CompilerServices.RequiredMemberAttribute).GetConstructor(Type.EmptyTypes)!,
        [ ]
    );
    /// <summary>
    /// The getter returns the stored target typed as the target type itself and overrides the
    /// Target getter of the closed IRemoteCallServer&lt;T&gt; interface.
    /// </summary>
    private static void GenerateTargetProperty(ClassContext context)
    {
        var interfaceType = context.InterfaceType;
        var targetType = context.TargetType;

        var getter = context.TypeBuilder.DefineMethod(
            "get_Target",
            MethodAttributes.Public |
            MethodAttributes.Virtual |
            MethodAttributes.HideBySig |
            MethodAttributes.SpecialName,
            targetType, Type.EmptyTypes
        );

        var code = getter.GetILGenerator();

        code.LoadArgument0();
        code.LoadField(context.FieldTarget);
        code.MethodReturn();

        context.TypeBuilder.DefineMethodOverride(
            getter,
            interfaceType.GetProperty("Target")!.GetMethod!
        );
    }


    private class ClassContext(
        Type targetType,
        TypeBuilder typeBuilder
    )
    {
        public Type TargetType { get; } = targetType;

        /// <summary>
        /// The generic interface is closed over the target type so that GenerateTargetProperty can
        /// find the Target getter it overrides.
        /// </summary>
        public Type InterfaceType { get; }
            = typeof(IRemoteCallServer<>).MakeGenericType(targetType);

        public TypeBuilder TypeBuilder { get; } = typeBuilder;

        public FieldBuilder FieldTarget { get; }
            = typeBuilder.DefineField("_Target", targetType, FieldAttributes.Private);

        private readonly Dictionary<Type, FieldBuilder> _serializerFields = [ ];

        /// <summary>
        /// Each distinct type gets one field, which every redirector and return value reuses. For
        /// example, two int parameters and an int return value all load a single Serializer_Int32
        /// field. The field is public and marked with RequiredMemberAttribute.
        /// </summary>
        public FieldBuilder GetSerializerField(Type type)
        {
            if (_serializerFields.TryGetValue(type, out var result)) return result;
            result = TypeBuilder.DefineField(
                $"Serializer_{type.Name.Replace('.', '_')}",
                typeof(ISnapshotSerializer<>).MakeGenericType(type),
                FieldAttributes.Public
            );
            result.SetCustomAttribute(AttributeRequiredMember);

            _serializerFields[type] = result;
            return result;
        }

        /// <summary>
        /// Maps each eligible target method to the redirector built for it; this map is filled
        /// before the handler and constructor are emitted.
        /// </summary>
        public Dictionary<MethodInfo, MethodBuilder> RedirectorMethods { get; } = [ ];

        public void EmitLoadTarget(ILGenerator code)
        {
            code.LoadArgument0();
            if (!TargetType.IsValueType) code.LoadField(FieldTarget);
            else code.LoadFieldAddress(FieldTarget);
        }
    }
}
