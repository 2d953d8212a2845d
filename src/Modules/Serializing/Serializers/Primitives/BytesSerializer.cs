/*
 * Stores a byte array as one BSON binary value, read and written whole. The JSON schema instead
 * declares a string, described as a Base64 encoded byte array.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class BytesSerializer : PrimitiveSerializerBase<byte[]> {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.String);
        schema.DefineDescription("Base64 encoded byte array");
    }

    protected override void OnLoadSnapshot(
        ref byte[] target,
        SnapshotReader reader
    ) {
        target = reader.ReadBytes();
    }

    protected override void OnSaveSnapshot(
        in byte[] target,
        SnapshotWriter writer
    ) {
        writer.WriteBytes(target);
    }
}
