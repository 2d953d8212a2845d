/*
 * Converts a DateTime to and from a count of milliseconds since the Unix epoch, stored as a BSON
 * datetime and declared in the schema as an integer.
 */
using System;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class DateTimeSerializer : PrimitiveSerializerBase<DateTime> {
    public override void GenerateJsonSchema(
        SchemaWriter schema
    ) {
        schema.DefineType(SchemaType.Integer);
        schema.DefineDescription("Unix timestamp in milliseconds.");
    }

    protected override void OnLoadSnapshot(
        ref DateTime target,
        SnapshotReader reader
    ) {
        target = DateTime.UnixEpoch +
                 TimeSpan.FromMilliseconds(reader.ReadDateTime());
    }

    protected override void OnSaveSnapshot(
        in DateTime target,
        SnapshotWriter writer
    ) {
        // The cast truncates any fractional millisecond, so 1.5 ms past the epoch saves as 1. A
        // loaded value is built from UnixEpoch and so has Kind Utc.
        writer.WriteDateTime((long)(target - DateTime.UnixEpoch).
            TotalMilliseconds);
    }
}
