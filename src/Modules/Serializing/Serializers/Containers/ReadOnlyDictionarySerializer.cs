/*
 * Serializes an IReadOnlyDictionary<TKey, TValue> in the same array-of-entries form as
 * DictionarySerializer, with "!Key" and "!Value" objects. The loader needs a mutable IDictionary,
 * so loading fills the target when it also implements IDictionary and otherwise fills a new
 * Dictionary. The filled dictionary is then stored back in target. Saving writes null or passes
 * the read-only dictionary to DictionarySaver.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ReadOnlyDictionarySerializer<TKey, TValue> : ISnapshotSerializer<IReadOnlyDictionary<TKey, TValue>>
    {
        public ReadOnlyDictionarySerializer(ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer) 
        {
            this.keySerializer = keySerializer;
            this.valueSerializer = valueSerializer;
        }

        public void NewInstance(out IReadOnlyDictionary<TKey, TValue> target)
        {
            target = new Dictionary<TKey, TValue>();
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Array);

            using (schema.DefineArrayItemsScope())
            {
                schema.DefineType(SchemaType.Object);
                using (schema.DefinePropertiesScope())
                {
                    schema.DefineEmbeddedSchema("!Key", keySerializer);
                    schema.DefineEmbeddedSchema("!Value", valueSerializer);
                }
                schema.DefineRequiredProperties("!Key", "!Value");
            }
        }

        public void LoadSnapshot(ref IReadOnlyDictionary<TKey, TValue> target, SnapshotReader reader)
        {
            // Reaching the end of the enclosing document means there is no value for the
            // dictionary, and a stored null is a null dictionary.
            if (reader.GetCurrentBsonType() is BsonType.EndOfDocument or BsonType.Null)
            {
                // Only a real null is read off; at the end of the document nothing is consumed.
                if (reader.GetCurrentBsonType() == BsonType.Null) reader.ReadNull();
                target = null!;
                return;
            }

            // A Dictionary<TKey, TValue> target implements both interfaces and is filled in place;
            // a target that implements only IReadOnlyDictionary is left untouched and replaced.
            IDictionary<TKey, TValue> loadTarget = target as IDictionary<TKey, TValue> ?? new Dictionary<TKey, TValue>();
            DictionaryLoader<TKey, TValue>.Load(loadTarget, reader, keySerializer, valueSerializer);
            // Both possible load targets, the original object and a new Dictionary, implement
            // IReadOnlyDictionary, so this match succeeds and target becomes the filled
            // dictionary.
            if (loadTarget is IReadOnlyDictionary<TKey, TValue> loadedTarget) target = loadedTarget;
        }

        public void SaveSnapshot(in IReadOnlyDictionary<TKey, TValue> target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            DictionarySaver<TKey, TValue>.Save(target, writer, keySerializer, valueSerializer);
        }

        void ISnapshotSerializer<IReadOnlyDictionary<TKey, TValue>>.SaveSnapshot(in IReadOnlyDictionary<TKey, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TKey> keySerializer;
        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
