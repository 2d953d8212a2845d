/*
 * Wraps a serializer for a value type so that a nullable of that type can be saved and loaded. An
 * empty value is stored as BSON null. A present value goes straight to the element serializer and
 * is stored exactly as a non-nullable value would be. The schema is the element's schema,
 * unchanged.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class NullableValueSerializer<TElement>(
    ISnapshotSerializer<TElement> elementSerializer
) : ISnapshotSerializer<TElement?>
    where TElement : struct {
    [System.Diagnostics.DebuggerBrowsable(
        System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ISnapshotSerializer<TElement> elementSerializer =
        elementSerializer;

    public required ISerializationProvider Context { get; init; }

    public void NewInstance(out TElement? target) {
        target = new TElement?();
    }

    public void GenerateJsonSchema(SchemaWriter schema) {
        elementSerializer.GenerateJsonSchema(schema);
    }

    /// <summary>
    /// A stored null is turned back into an empty value; anything else goes through the element
    /// serializer.
    /// </summary>
    public void LoadSnapshot(ref TElement? target, SnapshotReader reader) {
        if (reader.GetCurrentBsonType() == MongoDB.Bson.BsonType.Null) {
            reader.ReadNull();
            target = null;
            return;
        }
        // A fresh element instance is filled, so nothing held in target before is passed to the
        // element serializer.
        elementSerializer.NewInstance(out var value);
        elementSerializer.LoadSnapshot(ref value, reader);
        target = value;
    }

    public void SaveSnapshot(in TElement? target, SnapshotWriter writer) {
        if (target.HasValue)
            elementSerializer.SaveSnapshot(target.Value, writer);
        else
            writer.WriteNull();
    }

    /// <summary>
    /// The explicit interface member forwards to the public SaveSnapshot, so calls through the
    /// interface and calls on the class behave the same.
    /// </summary>
    void ISnapshotSerializer<TElement?>.SaveSnapshot(
        in TElement? target,
        SnapshotWriter writer
    ) => SaveSnapshot(in target, writer);
}
