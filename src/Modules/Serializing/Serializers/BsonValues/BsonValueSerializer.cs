using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.BsonValues;

/// <summary>
/// Writes and reads a BSON value as it is, through the driver's own serializer for that value type.
/// </summary>
public class BsonValueSerializer<TValue> : ISnapshotSerializer<TValue>
    where TValue : BsonValue {
    private static readonly IBsonSerializer<TValue> ValueSerializer =
        BsonSerializer.LookupSerializer<TValue>();

    public void NewInstance(out TValue target) {
        // The value is always read whole, so there is nothing to load into.
        target = null!;
    }

    public void GenerateJsonSchema(SchemaWriter schema) {
        // Any value of the BSON type is accepted, so no JSON type is declared.
        schema.DefineDescription($"BSON value of type {typeof(TValue).Name}.");
    }

    public void LoadSnapshot(ref TValue target, SnapshotReader reader) {
        target = ValueSerializer.Deserialize(BsonDeserializationContext.CreateRoot(reader));
    }

    public void SaveSnapshot(in TValue target, SnapshotWriter writer) {
        if (target is null)
            writer.WriteNull();
        else
            ValueSerializer.Serialize(BsonSerializationContext.CreateRoot(writer), target);
    }
}

public static class BsonValueSerializationExtensions {
    public static TSerializationContext WithBsonValueSerializers
        <TSerializationContext>(this TSerializationContext context)
        where TSerializationContext : SerializationContext {
        // BsonValue and every subclass of it are served; other types are left to other factories.
        context.AddSerializerFactory(
            static (type, provider) => {
                if (!type.IsAssignableTo(typeof(BsonValue)))
                    return null;
                return (ISnapshotSerializer)provider.NewObject(
                    typeof(BsonValueSerializer<>).MakeGenericType(type));
            }, "BsonValueSerialization"
        );
        return context;
    }
}
