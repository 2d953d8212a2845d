/*
 * Serializes a value whose static type is object as a document with a "!Type" field for its
 * runtime type and a "!Value" field for its snapshot. On save the runtime type goes through the
 * injected type serializer and the value through whatever serializer the context returns for that
 * type. On load the type is read first and then picks the serializer for the value. A null type,
 * or a type for which the context returns no serializer, throws. The schema requires exactly these
 * two properties and allows no others.
 */
using System;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class ObjectSerializer(
    ISnapshotSerializer<Type> typeSerializer
) : PrimitiveSerializerBase<object> {
    [System.Diagnostics.DebuggerBrowsable(
        System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ISnapshotSerializer<Type> typeSerializer = typeSerializer;

    public override void GenerateJsonSchema(SchemaWriter schema) {
        schema.DefineType(SchemaType.Object);
        using (schema.DefinePropertiesScope()) {
            schema.DefinePrimitiveProperty(
                "!Type", SchemaType.String,
                "Assembly qualified type name of the object."
            );
            schema.DefinePrimitiveProperty(
                "!Value", SchemaType.Object,
                "Snapshot of the object."
            );
        }
        schema.DefineRequiredProperties(["!Type", "!Value"]);
        schema.DefineNoAdditionalPropertiesAllowed();
    }

    protected override void OnLoadSnapshot(
        ref object? target,
        SnapshotReader reader
    ) {
        reader.ReadStartDocument();
        Type targetType = null!;

        reader.Locate("!Type");
        typeSerializer.LoadSnapshot(ref targetType, reader);
        // If the type serializer leaves targetType null, loading stops here, before any serializer
        // lookup.
        if (targetType == null)
            throw new Exception("Type designated in the snapshot is invalid.");

        reader.Locate("!Value");
        var serializer =
            Context.GetSerializer(targetType) ??
            throw new Exception($"Cannot find serializer for type \"{targetType}\"."
            );
        // target is passed on as it is, so the chosen serializer receives whatever object the
        // caller already held.
        serializer.LoadSnapshot(ref target, reader);

        reader.ReadEndDocument();
    }

    protected override void OnSaveSnapshot(
        in object target,
        SnapshotWriter writer
    ) {
        writer.WriteStartDocument();
        // GetType gives the runtime type, so a boxed int records Int32 rather than object, and the
        // int's own serializer writes the value.
        var type = target.GetType();

        writer.WriteName("!Type");
        // Written by the same type serializer that loads it, so types of other assemblies are
        // stored with their assembly-qualified name.
        typeSerializer.SaveSnapshot(type, writer);

        writer.WriteName("!Value");
        var serializer =
            Context.GetSerializer(type) ??
            throw new Exception($"Cannot find serializer for type \"{type}\".");
        serializer.SaveSnapshot(in target, writer);

        writer.WriteEndDocument();
    }
}
