/*
 * Serializes multi-dimensional arrays of any rank. Each becomes a BSON document with a "!Shape"
 * array holding every dimension's length and a "!Values" field holding the elements as nested
 * arrays, one level per dimension. Saving and loading both recurse one dimension at a time and
 * share one index array. The slot for the current dimension is set before going deeper, so the
 * innermost level addresses a single cell. Loading reads the shape, creates the array from it and
 * then fills it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public class MatrixSerializer<TMatrix, TElement>(
    ISnapshotSerializer<TElement> elementSerializer
) : SnapshotSerializerBase<TMatrix>
    where TMatrix : class {
    [System.Diagnostics.DebuggerBrowsable(
        System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly ISnapshotSerializer<TElement> elementSerializer =
        elementSerializer;

    public override void GenerateJsonSchema(SchemaWriter schema) {
        schema.DefineType(SchemaType.Object);
        using (schema.DefinePropertiesScope()) {
            schema.WriteName("!Shape");
            using (schema.DocumentScope()) {
                schema.DefineType(SchemaType.Array);
                schema.WriteName("items");
                using (schema.DocumentScope()) {
                    schema.DefineType(SchemaType.Integer);
                }
            }
            schema.WriteName("!Values");
            schema.WriteStartDocument();
            // The rank sets the nesting depth, for example 2 for int[,], so "!Values" is described
            // as an array of arrays whose innermost items use the element schema. Because the
            // number of levels depends on the rank, documents are opened and closed in two
            // matching loops that must stay balanced.
            var shapeDimension = typeof(TMatrix).GetArrayRank();
            for (var i = 0; i < shapeDimension; i++) {
                schema.DefineType(SchemaType.Array);
                schema.WriteName("items");
                schema.WriteStartDocument();
            }
            elementSerializer.GenerateJsonSchema(schema);
            for (var i = 0; i < shapeDimension; i++)
                schema.WriteEndDocument();
            schema.WriteEndDocument();
        }
    }

    /// <summary>
    /// Gives null rather than an empty array, because loading always replaces target with a newly
    /// created array.
    /// </summary>
    public override void NewInstance(out TMatrix target) {
        target = null!;
    }

    protected override void OnLoadSnapshot(
        ref TMatrix target,
        SnapshotReader reader
    ) {
        reader.ReadStartDocument();

        List<int> size = [];
        reader.Locate("!Shape");
        reader.ReadStartArray();
        // Lengths are read as Int32s, one per dimension, so a 2x3 matrix gives [2, 3].
        while (reader.ReadBsonType() != MongoDB.Bson.BsonType.EndOfDocument)
            size.Add(reader.ReadInt32());
        reader.ReadEndArray();

        var shape = size.ToArray();
        var array = System.Array.CreateInstance(typeof(TElement), shape);
        // Once the array exists, the shape array is zeroed and then serves as the index array for
        // ReadMatrix, which overwrites each slot as it goes.
        System.Array.Clear(shape);

        reader.Locate("!Values");
        ReadMatrix(ref reader, array, 0, shape);
        reader.ReadEndDocument();
        // Unsafe.As does no type check, so TMatrix has to be the array type of TElement with this
        // rank.
        target = Unsafe.As<TMatrix>(array);
    }

    protected override void OnSaveSnapshot(
        in TMatrix target,
        IBsonWriter writer
    ) {
        // The same unchecked reinterpretation as on load, so target must be a System.Array.
        var array = Unsafe.As<System.Array>(target);
        var shapeDimension = array.Rank;

        writer.WriteStartDocument();
        writer.WriteName("!Shape");
        writer.WriteStartArray();
        for (var i = 0; i < shapeDimension; i++)
            writer.WriteInt32(array.GetLength(i));
        writer.WriteEndArray();

        writer.WriteName("!Values");
        // A fresh index array with one slot per dimension is shared through the whole recursion.
        WriteMatrix(writer, array, 0, new int[array.Rank]);
        writer.WriteEndDocument();
    }

    private void WriteMatrix(
        IBsonWriter writer,
        System.Array array,
        int dimension,
        int[] indices
    ) {
        var size = array.GetLength(dimension);

        // Only an empty first dimension is written as null. An empty inner dimension still writes
        // an array, so a 0x3 matrix saves as null while a 2x0 matrix saves as [[], []].
        if (size == 0 && dimension == 0) {
            writer.WriteNull();
        } else {
            writer.WriteStartArray();
            for (var i = 0; i < array.GetLength(dimension); i++) {
                indices[dimension] = i;
                // dimension == rank - 1, reached at the bottom.
                if (dimension == indices.Length - 1) {
                    // Null cells are written as BSON null and never reach the element serializer.
                    var value = (TElement?)array.GetValue(indices);
                    if (value == null)
                        writer.WriteNull();
                    else
                        elementSerializer.SaveSnapshot(in value, (SnapshotWriter)writer);
                } else {
                    WriteMatrix(writer, array, dimension + 1, indices);
                }
            }
            writer.WriteEndArray();
        }
    }

    private void ReadMatrix(
        ref SnapshotReader reader,
        System.Array array,
        int dimension,
        int[] indices
    ) {
        // An empty first dimension was written as null, and leaves the array empty.
        if (dimension == 0 && reader.GetCurrentBsonType() == MongoDB.Bson.BsonType.Null) {
            reader.ReadNull();
            return;
        }
        reader.ReadStartArray();
        // The loop is bounded by the shape, not by the stored array, so the stored nesting has to
        // match "!Shape".
        for (var i = 0; i < array.GetLength(dimension); i++) {
            indices[dimension] = i;
            // dimension == rank - 1, reached at the bottom.
            if (dimension == indices.Length - 1) {
                // A null cell is read past and keeps its default value, which mirrors the way null
                // elements are written.
                if (reader.ReadBsonType() == MongoDB.Bson.BsonType.Null) {
                    reader.ReadNull();
                    continue;
                }
                // Each cell loads into a default value rather than a NewInstance result. SetValue
                // then copies it into the array, which boxes value types.
                TElement value = default!;
                elementSerializer.LoadSnapshot(ref value, reader);
                array.SetValue(value, indices);
            } else {
                ReadMatrix(ref reader, array, dimension + 1, indices);
            }
        }
        reader.ReadEndArray();
    }
}
