/*
 * Builds a serializer type for any target type at run time by emitting IL into a subclass of
 * SnapshotSerializerBase<T>, obtained through a DynamicTypeCache keyed by the target type.
 * GenerateSerializerType selects the target's eligible fields and properties and passes each one,
 * in reflection order, to three method builders that share one ClassContext. One builder emits
 * OnLoadSnapshot, which reads through SnapshotReader; one emits OnSaveSnapshot, which writes
 * through IBsonWriter; and one emits GenerateJsonSchema. Each builder emits its prologue in its
 * constructor, appends IL for each member as the member arrives, and emits its epilogue and
 * override binding in Build. Build must therefore follow every member and come before CreateType.
 * Each member's value is handled by a per-type serializer field, or by the generated instance
 * itself when the member has the target's own type.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Documenting;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Utilities;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Utilities.EmitExtensions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Veltedor.Modules.Serializing;

public static class SerializerGenerator
{
    /// <summary>
    /// Generated types go into assemblies created with RunAndCollect, so they can be unloaded once
    /// nothing references them. GenerateSerializerType is the factory handed to the cache.
    /// </summary>
    private static readonly DynamicTypeCache CachedSerializerTypes =
        new(GenerateSerializerType, AssemblyBuilderAccess.RunAndCollect, "GeneratedSerializers_", "");
    private static readonly CustomAttributeBuilder AttributeRequiredMember = new(
        typeof(RequiredMemberAttribute).GetConstructor(Type.EmptyTypes)!,
        []
    );
    /// <summary>
    /// Built with one null constructor argument for its Type parameter. Applied to the
    /// DocumentationProvider field of every generated type.
    /// </summary>
    private static readonly CustomAttributeBuilder AttributeInjection = new(
        typeof(InjectionAttribute).GetConstructor([typeof(Type)])!,
        new object[1]
    );
    /// <summary>
    /// Together with the InAttribute modreq, this and AttributeReadOnly reproduce how C# encodes an
    /// `in` parameter on OnSaveSnapshot's target.
    /// </summary>
    private static readonly CustomAttributeBuilder AttributeIn = new(
        typeof(InAttribute).GetConstructor(Type.EmptyTypes)!,
        []
    );
    private static readonly CustomAttributeBuilder AttributeReadOnly = new(
        typeof(IsReadOnlyAttribute).GetConstructor(Type.EmptyTypes)!,
        []
    );

    public static Type GetSerializerType(Type targetType) => CachedSerializerTypes.GetDynamicType(targetType);

    private static Type GenerateSerializerType(ModuleBuilder module, Type targetType)
    {
        var baseType = typeof(SnapshotSerializerBase<>).MakeGenericType(targetType);
        // The type name embeds targetType.ToString(). For example, a class Order in namespace
        // My.App gives GeneratedSerializerMy.App.Order.
        var typeBuilder = module.DefineType($"GeneratedSerializer{targetType}",
            TypeAttributes.Public | TypeAttributes.AutoClass | TypeAttributes.BeforeFieldInit, baseType);

        var classContext = new ClassContext(targetType, typeBuilder);
        var builders = new List<ISerializerMethodBuilder>
        {
            new LoaderMethodBuilder(classContext),
            new SaverMethodBuilder(classContext),
            new SchemaMethodBuilder(classContext)
        };

        // Both public and non-public instance members are visited. Methods, events and other
        // member kinds match no case in the switch and are skipped.
        foreach (var member in targetType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // The attribute is looked up with inherit set to true. Its mere presence opts in
            // non-public members, while Ignored = true excludes any member before the switch runs.
            var attribute = member.GetCustomAttribute<SnapshotOptionsAttribute>(true);
            if (attribute?.Ignored ?? false) continue;

            switch (member)
            {
                // Readonly fields are skipped even when they carry the attribute. The loader
                // writes into fields through their address.
                case FieldInfo { IsInitOnly: true }: continue;
                case FieldInfo { IsLiteral: true }: continue;
                // For example, a private int _count needs [SnapshotOptions] to be included, while
                // a public int Count field is included without it.
                case FieldInfo { IsPublic: false } when attribute is null: continue;
                case FieldInfo field:
                    builders.ForEach(builder => builder.GenerateForField(field));
                    continue;
                // Properties need both accessors because loading reads the current value through
                // the getter and stores the result back through the setter.
                case PropertyInfo { CanRead: false }: continue;
                case PropertyInfo { CanWrite: false }: continue;
                case PropertyInfo property:
                    // A property with a non-public accessor, such as public get with private set,
                    // is included only when it carries the attribute.
                    if (property.GetMethod?.IsPublic != true || property.SetMethod?.IsPublic != true)
                        if (attribute == null) continue;
                    builders.ForEach(builder => builder.GenerateForProperty(property));
                    continue;
            }
        }

        // Each Build emits its epilogue, which ends with ret, and binds the method override. Any
        // GenerateFor call made after this point would append IL after the return.
        builders.ForEach(builder => builder.Build());
        return typeBuilder.CreateType()!;
    }

    private sealed class ClassContext
    {
        /// <summary>
        /// Maps each member type to the one serializer field created for it, so members that share
        /// a type also share a field.
        /// </summary>
        private readonly Dictionary<Type, FieldBuilder> _serializers;

        public readonly Type BaseType;
        public readonly Type TargetType;

        public ClassContext(Type targetType, TypeBuilder typeBuilder)
        {
            _serializers = new Dictionary<Type, FieldBuilder>();
            BaseType = typeof(SnapshotSerializerBase<>).MakeGenericType(targetType);
            TargetType = targetType;
            TypeBuilder = typeBuilder;
        }

        public TypeBuilder TypeBuilder { get; }

        private FieldBuilder GetSerializerField(Type type)
        {
            if (_serializers.TryGetValue(type, out var field))
                return field;

            // The field name comes from Type.Name with dots replaced, such as Serializer_Int32 for
            // int. The field is typed ISnapshotSerializer<T> for the member type.
            field = TypeBuilder.DefineField($"Serializer_{type.Name.Replace('.', '_')}",
                typeof(ISnapshotSerializer<>).MakeGenericType(type), FieldAttributes.Public);
            // Carries RequiredMemberAttribute, the marker C# uses for `required` members.
            field.SetCustomAttribute(AttributeRequiredMember);

            _serializers[type] = field;
            return field;
        }

        /// <summary>
        /// Leaves the serializer for targetType on the evaluation stack. A member of the target's
        /// own type, such as a Node field inside Node, uses the generated instance itself, so no
        /// field is defined for it.
        /// </summary>
        public void EmitLoadSerializer(ILGenerator code, Type targetType)
        {
            if (targetType == TargetType)
            {
                code.Emit(OpCodes.Ldarg_0);
                return;
            }

            code.Emit(OpCodes.Ldarg_0);
            code.Emit(OpCodes.Ldfld, GetSerializerField(targetType));
        }
    }

    private interface ISerializerMethodBuilder
    {
        void Build();
        public void GenerateForField(FieldInfo field);
        void GenerateForProperty(PropertyInfo property);
    }

    /// <summary>
    /// Emits OnLoadSnapshot. Argument 1 is a byref to the target and argument 2 is the
    /// SnapshotReader.
    /// </summary>
    private class LoaderMethodBuilder : ISerializerMethodBuilder
    {
        private readonly ILGenerator _code;
        private readonly ClassContext _context;
        private readonly MethodBuilder _method;

        public LoaderMethodBuilder(ClassContext context)
        {
            _context = context;
            _method = _context.TypeBuilder.DefineMethod("OnLoadSnapshot", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                CallingConventions.Standard, typeof(void), null, null, [_context.TargetType.MakeByRefType(), typeof(SnapshotReader)],
                [[], []], [[], []]);
            _method.DefineParameter(1, ParameterAttributes.None, "target");
            _method.DefineParameter(2, ParameterAttributes.None, "reader");

            _code = _method.GetILGenerator();

            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(SnapshotReader).GetMethod("ReadStartDocument")!);
        }

        public void Build()
        {
            // For targets that implement ICustomizedSerialization, the hook runs after all member
            // entries are read and before ReadEndDocument. It receives the reader and the base
            // class's Provider.
            if (_context.TargetType.IsAssignableTo(typeof(ICustomizedSerialization)))
            {
                EmitLoadTarget();
                _code.Emit(OpCodes.Ldarg_2);
                _code.Emit(OpCodes.Ldarg_0);
                _code.Emit(OpCodes.Callvirt, typeof(SnapshotSerializerBase<>).MakeGenericType(_context.TargetType)
                    .GetProperty("Provider")!.GetMethod!);
                // A struct is reached through its address, which the interface call takes only with
                // the constrained prefix.
                if (_context.TargetType.IsValueType) _code.Emit(OpCodes.Constrained, _context.TargetType);
                _code.Emit(OpCodes.Callvirt, typeof(ICustomizedSerialization).GetMethod("OnLoadSnapshot")!);
            }

            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(SnapshotReader).GetMethod("ReadEndDocument")!);

            _code.Emit(OpCodes.Ret);

            // Binds to the base's protected OnLoadSnapshot, which is found with a NonPublic
            // lookup.
            _context.TypeBuilder.DefineMethodOverride(_method,
                _context.BaseType.GetMethod("OnLoadSnapshot", BindingFlags.Instance | BindingFlags.NonPublic)!);
        }

        public void GenerateForField(FieldInfo field)
        {
            // An absent entry leaves the field untouched, because the load call is emitted only in
            // the branch taken when TryLocate(name) returns true.
            _code.If(_ => EmitTryLocateEntry(field.Name), _ =>
            {
                _context.EmitLoadSerializer(_code, field.FieldType);
                EmitLoadTarget();
                // Ldflda passes the field's address, so the member serializer's LoadSnapshot
                // writes straight into the field.
                _code.Emit(OpCodes.Ldflda, field);
                _code.Emit(OpCodes.Ldarg_2);
                _code.Emit(OpCodes.Callvirt, typeof(ISnapshotSerializer<>).MakeGenericType(field.FieldType)
                    .GetMethod("LoadSnapshot")!);
            }, _ => { });
        }

        public void GenerateForProperty(PropertyInfo property)
        {
            _code.If(_ => EmitTryLocateEntry(property.Name), _ =>
            {
                // A fresh local is declared for each property to hold its value, since a property
                // has no address to pass by ref.
                var local = _code.DeclareLocal(property.PropertyType);

                EmitLoadTarget();
                // The current value is read first, so the serializer receives the existing value
                // by ref before the setter stores the result back.
                _code.Emit(OpCodes.Callvirt, property.GetMethod!);
                _code.Emit(OpCodes.Stloc, local);

                _context.EmitLoadSerializer(_code, property.PropertyType);
                _code.Emit(OpCodes.Ldloca, local);
                _code.Emit(OpCodes.Ldarg_2);
                _code.Emit(OpCodes.Callvirt, typeof(ISnapshotSerializer<>).MakeGenericType(property.PropertyType)
                    .GetMethod("LoadSnapshot")!);

                EmitLoadTarget();
                _code.Emit(OpCodes.Ldloc, local);
                _code.Emit(OpCodes.Callvirt, property.SetMethod!);
            }, _ => { });
        }

        /// <summary>
        /// For a reference type, argument 1 is a ref to the reference and Ldind_Ref loads the
        /// object. For a struct, the byref itself is what Ldflda and the calls use.
        /// </summary>
        private void EmitLoadTarget()
        {
            _code.Emit(OpCodes.Ldarg_1);
            if (!_context.TargetType.IsValueType)
                _code.Emit(OpCodes.Ldind_Ref);
        }

        /// <summary>
        /// Leaves TryLocate's result on the stack as the condition for the enclosing If.
        /// </summary>
        private void EmitTryLocateEntry(string name)
        {
            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Ldstr, name);
            _code.Emit(OpCodes.Callvirt, typeof(SnapshotReader).GetMethod("TryLocate")!);
        }
    }

    /// <summary>
    /// Emits OnSaveSnapshot, which writes one named element per member, in member order, inside a
    /// single BSON document.
    /// </summary>
    private class SaverMethodBuilder : ISerializerMethodBuilder
    {
        private readonly ILGenerator _code;
        private readonly ClassContext _context;
        private readonly MethodBuilder _method;

        public SaverMethodBuilder(ClassContext context)
        {
            _context = context;
            _method = _context.TypeBuilder.DefineMethod("OnSaveSnapshot", MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                CallingConventions.Standard, typeof(void), null, null, [_context.TargetType.MakeByRefType(), typeof(IBsonWriter)],
                [[typeof(InAttribute)], []], null);
            var parameterTarget = _method.DefineParameter(1, ParameterAttributes.In, "target");
            parameterTarget.SetCustomAttribute(AttributeIn);
            parameterTarget.SetCustomAttribute(AttributeReadOnly);
            _method.DefineParameter(2, ParameterAttributes.None, "writer");

            _code = _method.GetILGenerator();

            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(IBsonWriter).GetMethod("WriteStartDocument")!);
        }

        public void Build()
        {
            // The custom save hook runs after all members are written, so anything it writes
            // follows the member elements inside the same document.
            if (_context.TargetType.IsAssignableTo(typeof(ICustomizedSerialization)))
            {
                EmitLoadTarget();
                _code.Emit(OpCodes.Ldarg_2);
                _code.Emit(OpCodes.Ldarg_0);
                _code.Emit(OpCodes.Callvirt, typeof(SnapshotSerializerBase<>).MakeGenericType(_context.TargetType)
                    .GetProperty("Provider")!.GetMethod!);
                if (_context.TargetType.IsValueType) _code.Emit(OpCodes.Constrained, _context.TargetType);
                _code.Emit(OpCodes.Callvirt, typeof(ICustomizedSerialization).GetMethod("OnSaveSnapshot")!);
            }

            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(IBsonWriter).GetMethod("WriteEndDocument")!);

            _code.Emit(OpCodes.Ret);

            _context.TypeBuilder.DefineMethodOverride(_method,
                _context.BaseType.GetMethod("OnSaveSnapshot", BindingFlags.Instance | BindingFlags.NonPublic)!);
        }

        public void GenerateForField(FieldInfo field)
        {
            // The element name is the member's CLR name. The loader looks up the same name with
            // TryLocate, so saved and loaded names match only while the member keeps its name.
            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Ldstr, field.Name);
            _code.Emit(OpCodes.Callvirt, typeof(IBsonWriter).GetMethod("WriteName")!);

            _context.EmitLoadSerializer(_code, field.FieldType);
            EmitLoadTarget();
            // The field's address is passed for the serializer's by-ref parameter, so the field
            // itself is not copied onto the stack.
            _code.Emit(OpCodes.Ldflda, field);
            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(ISnapshotSerializer<>).MakeGenericType(field.FieldType)
                .GetMethod("SaveSnapshot")!);
        }

        public void GenerateForProperty(PropertyInfo property)
        {
            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Ldstr, property.Name);
            _code.Emit(OpCodes.Callvirt, typeof(IBsonWriter).GetMethod("WriteName")!);

            // The property value is copied into a local, and the local's address is passed,
            // because a getter returns a value rather than an address.
            var local = _code.DeclareLocal(property.PropertyType);
            EmitLoadTarget();
            _code.Emit(OpCodes.Callvirt, property.GetMethod!);
            _code.Emit(OpCodes.Stloc, local);

            _context.EmitLoadSerializer(_code, property.PropertyType);
            _code.Emit(OpCodes.Ldloca, local);
            _code.Emit(OpCodes.Ldarg_2);
            _code.Emit(OpCodes.Callvirt, typeof(ISnapshotSerializer<>).MakeGenericType(property.PropertyType)
                .GetMethod("SaveSnapshot")!);
        }

        private void EmitLoadTarget()
        {
            _code.Emit(OpCodes.Ldarg_1);
            if (!_context.TargetType.IsValueType) _code.Emit(OpCodes.Ldind_Ref);
        }
    }

    /// <summary>
    /// Emits GenerateJsonSchema(SchemaWriter). It writes an object type with one sub-document
    /// per member under "properties", marks every member as required and allows no additional
    /// properties.
    /// </summary>
    private class SchemaMethodBuilder : ISerializerMethodBuilder
    {
        private readonly ILGenerator _code;
        private readonly ClassContext _context;
        /// <summary>
        /// A public field carrying InjectionAttribute. When it is null at run time, no descriptions
        /// are written.
        /// </summary>
        private readonly FieldBuilder _fieldDocumentationProvider;
        private readonly MethodBuilder _method;
        private readonly LocalBuilder _variableDocumentationEntry;

        /// <summary>
        /// Collected at generation time in member order, then baked into the method as string
        /// literals in Build.
        /// </summary>
        public readonly List<string> RequiredProperties = new();

        public SchemaMethodBuilder(ClassContext context)
        {
            _context = context;
            _fieldDocumentationProvider = context.TypeBuilder.DefineField("DocumentationProvider", typeof(IDocumentationProvider), FieldAttributes.Public);
            _fieldDocumentationProvider.SetCustomAttribute(AttributeInjection);

            _method = _context.TypeBuilder.DefineMethod("GenerateJsonSchema",
                MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                CallingConventions.Standard, typeof(void), new[] { typeof(SchemaWriter) });

            _code = _method.GetILGenerator();
            // One IEntry local is reused by the description lookup of every member.
            _variableDocumentationEntry = _code.DeclareLocal(typeof(IEntry));

            // The schema opens as an object type whose "properties" sub-document stays open until
            // Build closes it.
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Ldc_I4, (int)SchemaType.Object);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("DefineType")!);

            EmitWriteName("properties");
            EmitWriteStartDocument();
        }

        public void Build()
        {
            EmitWriteEndDocument();

            // Builds the required list inline. For members A and B it emits newarr string[2], then
            // dup, index 0, "A", stelem, and the same for index 1, leaving the filled array above
            // the writer argument. With no members, the array has zero length.
            _code.LoadArgument1();
            _code.Emit(OpCodes.Ldc_I4, RequiredProperties.Count);
            _code.Emit(OpCodes.Newarr, typeof(string));
            for (var i = 0; i < RequiredProperties.Count; i++)
            {
                _code.Emit(OpCodes.Dup);
                _code.Emit(OpCodes.Ldc_I4, i);
                _code.Emit(OpCodes.Ldstr, RequiredProperties[i]);
                _code.Emit(OpCodes.Stelem_Ref);
            }
            _code.CallVirtual(typeof(SchemaWriter).GetMethod("DefineRequiredProperties")!);
            _code.LoadArgument1();
            _code.CallVirtual(typeof(SchemaWriter).GetMethod("DefineNoAdditionalPropertiesAllowed")!);

            _code.MethodReturn();

            _context.TypeBuilder.DefineMethodOverride(_method,
                _context.BaseType.GetMethod("GenerateJsonSchema")!);
        }

        public void GenerateForField(FieldInfo field)
        {
            // Required names use field.Name, while the description key comes from
            // EntryName.Get(field).
            RequiredProperties.Add(field.Name);

            EmitWriteName(field.Name);
            EmitWriteStartDocument();

            WriteDescriptionByEntryName(EntryName.Get(field));
            _context.EmitLoadSerializer(_code, field.FieldType);
            _code.LoadArgument1();
            // The nested schema for the member's type is written by that type's serializer, inside
            // the member's sub-document.
            _code.CallVirtual(typeof(ISnapshotSerializer).GetMethod("GenerateJsonSchema")!);

            EmitWriteEndDocument();
        }

        public void GenerateForProperty(PropertyInfo property)
        {
            // Required names use property.Name, while the description key comes from
            // EntryName.Get(property).
            RequiredProperties.Add(property.Name);

            EmitWriteName(property.Name);
            EmitWriteStartDocument();

            WriteDescriptionByEntryName(EntryName.Get(property));
            _context.EmitLoadSerializer(_code, property.PropertyType);
            _code.LoadArgument1();
            _code.CallVirtual(typeof(ISnapshotSerializer).GetMethod("GenerateJsonSchema")!);

            EmitWriteEndDocument();
        }

        private void WriteDescriptionByEntryName(string entryName)
        {
            // The generated code checks the provider field for null at run time. Both a null
            // provider and a null entry skip to labelEnding, so no description is written.
            var labelEnding = _code.DefineLabel();
            _code.LoadThis();
            _code.LoadField(_fieldDocumentationProvider);
            _code.BreakIfFalse(labelEnding);

            _code.LoadThis();
            _code.LoadField(_fieldDocumentationProvider);
            // The entry name is fixed as a string literal when the type is generated, not looked
            // up from the member at run time.
            _code.LoadLiteral(entryName);
            _code.CallVirtual(typeof(IDocumentationProvider).GetMethod("GetEntry")!);
            _code.StoreLocal(_variableDocumentationEntry);

            _code.If(code => code.LoadLocal(_variableDocumentationEntry), code =>
            {
                _code.Emit(OpCodes.Ldarg_1);
                code.LoadLocal(_variableDocumentationEntry);
                code.Call(typeof(SchemaHelper).GetMethod(nameof(SchemaHelper.CreateDescription))!);
                _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("DefineDescription")!);
            }, null);

            _code.MarkLabel(labelEnding);
        }

        public void EmitWriteStartDocument()
        {
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("WriteStartDocument")!);
        }

        public void EmitWriteEndDocument()
        {
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("WriteEndDocument")!);
        }

        public void EmitWriteName(string name)
        {
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Ldstr, name);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("WriteName")!);
        }

        public void EmitWriteDescription(string description)
        {
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Ldstr, description);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("DefineDescription")!);
        }

        public void EmitWriteString(string text)
        {
            _code.Emit(OpCodes.Ldarg_1);
            _code.Emit(OpCodes.Ldstr, text);
            _code.Emit(OpCodes.Callvirt, typeof(SchemaWriter).GetMethod("WriteString")!);
        }
    }

    public static class SchemaHelper
    {
        /// <summary>
        /// Joins the documentation parts. For example, Summary "Item count.", Remarks null and
        /// Example "3" give "Item count. Example:3". Returns an empty string when all three parts
        /// are null.
        /// </summary>
        public static string CreateDescription(IEntry entry)
        {
            var builder = new StringBuilder();
            if (entry.Summary is not null) builder.Append(entry.Summary);
            if (entry.Remarks is not null)
            {
                builder.Append(" Remarks:");
                builder.Append(entry.Remarks);
            }
            if (entry.Example is not null)
            {
                builder.Append(" Example:");
                builder.Append(entry.Example);
            }
            return builder.ToString();
        }
    }
}
