/*
 * Provides serializers for double and float that always write a BSON double. On load they accept a
 * double, a 32-bit integer or a 64-bit integer, so numbers stored as integers still read back. Any
 * other BSON type throws InvalidCastException naming that type. Both declare the schema type
 * number.
 */
using System;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class DoubleSerializer : PrimitiveSerializerBase<double> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Number);
    }

    protected override void OnLoadSnapshot(
        ref double target,
        SnapshotReader reader
    ) {
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(double)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in double target,
        SnapshotWriter writer
    ) {
        writer.WriteDouble(target);
    }
}

public class FloatSerializer : PrimitiveSerializerBase<float> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Number);
    }

    protected override void OnLoadSnapshot(
        ref float target,
        SnapshotReader reader
    ) {
        // A stored double is rounded to the nearest float. Large Int64 values convert implicitly
        // and can lose precision, for example 16777217 becomes 16777216.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (float)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(float)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in float target,
        SnapshotWriter writer
    ) {
        // Widening a float to double is exact, so the cast on load returns the same float that was
        // saved.
        writer.WriteDouble(target);
    }
}
