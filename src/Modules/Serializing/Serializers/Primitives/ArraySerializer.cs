/*
 * Serializes arrays of TElement as one BSON array and hands every element to the supplied element
 * serializer. The JSON schema is an array whose items use the element's schema. Loading reads the
 * array twice: one pass counts the elements from a bookmark, then the reader returns to it and
 * each element is read into an array of exactly that length.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class ArraySerializer<TElement>(
    ISnapshotSerializer<TElement> elementSerializer
) : SnapshotSerializerBase<TElement[]> {
    [System.Diagnostics.DebuggerBrowsable(
        System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ISnapshotSerializer<TElement> elementSerializer = elementSerializer;

    public override void GenerateJsonSchema(SchemaWriter schema) {
        schema.DefineType(SchemaType.Array);
        using (schema.DefineArrayItemsScope())
            elementSerializer.GenerateJsonSchema(schema);
    }

    public override void NewInstance(out TElement[]? target) {
        target = [];
    }

    protected override void OnLoadSnapshot(
        ref TElement[]? target,
        SnapshotReader reader
    ) {
        reader.ReadStartArray();

        var bookmark = reader.GetBookmark();
        var length = 0;
        while (reader.ReadBsonType() != MongoDB.Bson.BsonType.EndOfDocument) {
            reader.SkipValue();
            length++;
        }

        // An existing array of the right length is reused, and each element serializer receives
        // its old element by ref. Any other length gets a fresh array of default elements, for
        // example 3 stored elements and a target of length 5.
        if (target == null || target.Length != length)
            target = new TElement[length];
        reader.ReturnToBookmark(bookmark);
        for (var i = 0; i < length; i++)
            elementSerializer.LoadSnapshot(ref target[i], reader);

        reader.ReadEndArray();
    }

    protected override void OnSaveSnapshot(
        in TElement[] target,
        MongoDB.Bson.IO.IBsonWriter writer
    ) {
        writer.WriteStartArray();

        foreach (var current in target)
            elementSerializer.SaveSnapshot(in current, (SnapshotWriter)writer);

        writer.WriteEndArray();
    }
}
