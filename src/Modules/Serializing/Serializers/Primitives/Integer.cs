/*
 * Holds one integer serializer for each signed and unsigned width from 8 to 64 bits. On load each
 * accepts a BSON double, Int32 or Int64 and converts it to its own type with a plain C# cast, so
 * wider or fractional values are narrowed rather than rejected. Any other BSON type throws
 * InvalidCastException. On save sbyte, byte, short, ushort and int are written as Int32, while
 * uint, long and ulong are written as Int64. Every one declares the schema type integer.
 */
using System;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class Integer8Serializer : PrimitiveSerializerBase<sbyte> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref sbyte target,
        SnapshotReader reader
    ) {
        // The casts narrow without range checks in C#'s default unchecked context: an Int32 of 300
        // loads as 44, and a double of 2.9 truncates toward zero to 2.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (sbyte)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (sbyte)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (sbyte)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(sbyte)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in sbyte target,
        SnapshotWriter writer
    ) {
        // Widening to Int32 is exact, so a value this serializer wrote always reads back
        // unchanged.
        writer.WriteInt32(target);
    }
}

public class IntegerUnsigned8Serializer : PrimitiveSerializerBase<byte> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref byte target,
        SnapshotReader reader
    ) {
        // Values wrap modulo 256, so a stored 300 loads as 44 and a stored -1 as 255.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (byte)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (byte)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (byte)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(byte)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in byte target,
        SnapshotWriter writer
    ) {
        writer.WriteInt32(target);
    }
}

public class Integer16Serializer : PrimitiveSerializerBase<short> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref short target,
        SnapshotReader reader
    ) {
        // An Int32 of 40000 narrows to -25536 here.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (short)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (short)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (short)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(short)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in short target,
        SnapshotWriter writer
    ) {
        writer.WriteInt32(target);
    }
}

public class IntegerUnsigned16Serializer : PrimitiveSerializerBase<ushort> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref ushort target,
        SnapshotReader reader
    ) {
        // A stored -1 comes back as 65535.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (ushort)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (ushort)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (ushort)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(ushort)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in ushort target,
        SnapshotWriter writer
    ) {
        writer.WriteInt32(target);
    }
}

public class Integer32Serializer : PrimitiveSerializerBase<int> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref int target,
        SnapshotReader reader
    ) {
        // An Int64 keeps only its low 32 bits, so 2147483648 loads as -2147483648. A double is
        // truncated toward zero.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (int)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (int)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(int)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in int target,
        SnapshotWriter writer
    ) {
        writer.WriteInt32(target);
    }
}

public class IntegerUnsigned32Serializer : PrimitiveSerializerBase<uint> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref uint target,
        SnapshotReader reader
    ) {
        // The cast keeps the bits, so an Int32 of -1 becomes 4294967295 and an Int64 of 4294967296
        // becomes 0.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (uint)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (uint)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (uint)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(uint)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in uint target,
        SnapshotWriter writer
    ) {
        // Widened as it is, so values above int.MaxValue stay positive; the load cast also restores
        // the negative numbers that such values were once stored as.
        writer.WriteInt64(target);
    }
}

public class Integer64Serializer : PrimitiveSerializerBase<long> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref long target,
        SnapshotReader reader
    ) {
        // Int32 widens without loss, while a double is truncated toward zero, so -2.7 becomes -2.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (long)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(long)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in long target,
        SnapshotWriter writer
    ) {
        writer.WriteInt64(target);
    }
}

public class IntegerUnsigned64Serializer : PrimitiveSerializerBase<ulong> {
    public override void
        GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Integer);
    }

    protected override void OnLoadSnapshot(
        ref ulong target,
        SnapshotReader reader
    ) {
        // The Int64 cast reverses the save, so a stored -1 reads back as ulong.MaxValue,
        // 18446744073709551615.
        target = reader.CurrentBsonType switch {
            MongoDB.Bson.BsonType.Double => (ulong)reader.ReadDouble(),
            MongoDB.Bson.BsonType.Int32 => (ulong)reader.ReadInt32(),
            MongoDB.Bson.BsonType.Int64 => (ulong)reader.ReadInt64(),
            _ => throw new InvalidCastException(
                $"Cannot deserialize {reader.CurrentBsonType} to {typeof(ulong)}"
            )
        };
    }

    protected override void OnSaveSnapshot(
        in ulong target,
        SnapshotWriter writer
    ) {
        // Values above long.MaxValue keep their bits and are stored as negative Int64s, so
        // ulong.MaxValue is written as -1.
        writer.WriteInt64((long)target);
    }
}
