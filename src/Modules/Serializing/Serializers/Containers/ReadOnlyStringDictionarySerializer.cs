/*
 * Serializes a string-keyed IReadOnlyDictionary with StringDictionaryLoader and
 * StringDictionarySaver, so only a value serializer is needed. Loading follows
 * ReadOnlyDictionarySerializer: a stored null or the end of the document yields null. A target
 * that is also an IDictionary is filled in place, and anything else is replaced by a new
 * Dictionary.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ReadOnlyStringDictionarySerializer<TValue> : ISnapshotSerializer<IReadOnlyDictionary<string, TValue>>
    {
        public ReadOnlyStringDictionarySerializer(ISnapshotSerializer<TValue> valueSerializer) => this.valueSerializer = valueSerializer;

        public void NewInstance(out IReadOnlyDictionary<string, TValue> target)
        {
            target = new Dictionary<string, TValue>();
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            // Only additionalProperties is set, to the value serializer's schema, so in JSON
            // Schema terms each key is a property name and every property value follows that
            // schema.
            schema.DefineEmbeddedSchema("additionalProperties", valueSerializer);
        }

        public void LoadSnapshot(ref IReadOnlyDictionary<string, TValue> target, SnapshotReader reader)
        {
            if (reader.GetCurrentBsonType() is BsonType.EndOfDocument or BsonType.Null)
            {
                if (reader.GetCurrentBsonType() == BsonType.Null) reader.ReadNull();
                target = null!;
                return;
            }

            IDictionary<string, TValue> loadTarget = target as IDictionary<string, TValue> ?? new Dictionary<string, TValue>();
            StringDictionaryLoader<TValue>.Load(loadTarget, reader, valueSerializer);
            // The loaded object is either the original target or a new Dictionary, and both are
            // read-only dictionaries, so target ends up as the filled one.
            if (loadTarget is IReadOnlyDictionary<string, TValue> loadedTarget) target = loadedTarget;
        }

        public void SaveSnapshot(in IReadOnlyDictionary<string, TValue> target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            StringDictionarySaver<TValue>.Save(target, writer, valueSerializer);
        }

        void ISnapshotSerializer<IReadOnlyDictionary<string, TValue>>.SaveSnapshot(in IReadOnlyDictionary<string, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
