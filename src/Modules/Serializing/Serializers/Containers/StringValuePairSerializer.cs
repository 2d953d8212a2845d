/*
 * Stores a string-keyed pair as a document with one field, named by the key, whose value the value
 * serializer given at construction writes and reads. Saving writes the document start, the key as
 * field name, the value and the document end. Loading reads them back in that same order, so the
 * two methods must stay in step. A stored null loads as the default pair, whose key is null.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    /// <summary>
    /// A pair with a string key is stored as a document with one field, named by the key, as each
    /// entry of a string-keyed dictionary is.
    /// </summary>
    public class StringValuePairSerializer<TValue> : ISnapshotSerializer<KeyValuePair<string, TValue>>
    {
        public StringValuePairSerializer(ISnapshotSerializer<TValue> valueSerializer) => this.valueSerializer = valueSerializer;

        public void NewInstance(out KeyValuePair<string, TValue> target)
        {
            target = default;
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Object);
            schema.DefineEmbeddedSchema("additionalProperties", valueSerializer);
        }

        public void LoadSnapshot(ref KeyValuePair<string, TValue> target, SnapshotReader reader)
        {
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                target = default;
                return;
            }

            reader.ReadStartDocument();
            // The reader is moved onto the single field first, so that ReadName can then read the
            // key.
            reader.ReadBsonType();
            var key = reader.ReadName(Utf8NameDecoder.Instance);
            // The value starts as the value serializer's new instance, because LoadSnapshot takes
            // it by ref and fills what it is given.
            valueSerializer.NewInstance(out var value);
            valueSerializer.LoadSnapshot(ref value, reader);
            reader.ReadEndDocument();

            target = new KeyValuePair<string, TValue>(key, value);
        }

        public void SaveSnapshot(in KeyValuePair<string, TValue> target, SnapshotWriter writer)
        {
            // For example, the pair ("chess", 3) becomes { "chess": 3 } when the value serializer
            // writes 3 as an integer.
            writer.WriteStartDocument();
            writer.WriteName(target.Key);
            valueSerializer.SaveSnapshot(target.Value, writer);
            writer.WriteEndDocument();
        }

        void ISnapshotSerializer<KeyValuePair<string, TValue>>.SaveSnapshot(in KeyValuePair<string, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
