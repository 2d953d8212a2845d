/*
 * Writes enum values by their member name and reads them back by parsing that name, and the schema
 * lists every member name as the allowed strings. The extension method adds a named factory to a
 * serialization context. That factory answers only for enum types, creating the matching closed
 * EnumSerializer through the provider, and returns null for any other type.
 */
using System;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class EnumSerializer<TEnum> : PrimitiveSerializerBase<TEnum>
    where TEnum : Enum {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.String);
        using (schema.DefineEnum())
            foreach (var value in Enum.GetNames(typeof(TEnum)))
                schema.WriteString(value);
    }

    protected override void OnLoadSnapshot(
        ref TEnum target,
        SnapshotReader reader
    ) {
        // Enum.Parse here is case-sensitive, accepts numeric strings as well, and throws for a
        // name the enum does not define.
        target = (TEnum)Enum.Parse(typeof(TEnum), reader.ReadString());
    }

    protected override void OnSaveSnapshot(
        in TEnum target,
        SnapshotWriter writer
    ) {
        // A value with no named member is written as its number, for example "7", which Parse
        // reads back.
        writer.WriteString(target.ToString());
    }
}

public static class EnumSerializationExtensions {
    public static TSerializationContext WithEnumSupport
        <TSerializationContext
        >(
            this TSerializationContext context
        ) where TSerializationContext : SerializationContext {
        context.AddSerializerFactory(
            static (type, provider) => {
                if (!type.IsEnum)
                    return null;
                return (ISnapshotSerializer)provider.NewObject(
                    typeof(EnumSerializer<>).MakeGenericType(type));
            }, "EnumSerialization"
        );
        return context;
    }
}
