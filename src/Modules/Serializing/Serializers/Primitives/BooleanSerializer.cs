/*
 * Maps a bool directly onto a BSON boolean when saving and loading, with no conversion of its own,
 * and declares the JSON schema type boolean.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class BooleanSerializer : PrimitiveSerializerBase<bool> {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.Boolean);
    }

    protected override void OnLoadSnapshot(
        ref bool target,
        SnapshotReader reader
    ) {
        target = reader.ReadBoolean();
    }

    protected override void OnSaveSnapshot(
        in bool target,
        SnapshotWriter writer
    ) {
        writer.WriteBoolean(target);
    }
}
