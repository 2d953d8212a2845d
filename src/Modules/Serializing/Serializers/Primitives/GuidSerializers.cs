/*
 * Offers two serializers for Guid. One stores the value as text and parses it back. The other
 * stores it as BSON binary data in the Standard Guid representation and decodes the raw bytes with
 * that same representation. Both declare the value in the schema as a string.
 */
using System;
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class GuidTextSerializer : PrimitiveSerializerBase<Guid> {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.String);
    }

    protected override void OnLoadSnapshot(
        ref Guid target,
        SnapshotReader reader
    ) {
        target = Guid.Parse(reader.ReadString());
    }

    protected override void OnSaveSnapshot(
        in Guid target,
        SnapshotWriter writer
    ) {
        // ToString gives the hyphenated default format, which Guid.Parse reads back.
        writer.WriteString(target.ToString());
    }
}

public class GuidBinarySerializer : PrimitiveSerializerBase<Guid> {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.String);
    }

    protected override void OnLoadSnapshot(
        ref Guid target,
        SnapshotReader reader
    ) {
        var bytes = reader.ReadBinaryData();
        // Decoding with Standard matches the representation used on save, so the byte order
        // round-trips.
        target = GuidConverter.FromBytes(
            bytes.Bytes,
            GuidRepresentation.Standard
        );
    }

    protected override void OnSaveSnapshot(
        in Guid target,
        SnapshotWriter writer
    ) {
        // Built from the Guid so the value carries its Standard representation, which the driver
        // checks when it writes the value to the server.
        writer.WriteBinaryData(new BsonBinaryData(
            target,
            GuidRepresentation.Standard
        ));
    }
}
