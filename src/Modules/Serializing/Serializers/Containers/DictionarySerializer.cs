/*
 * Serializes an IDictionary<TKey, TValue> as an array of objects, each holding the entry's key
 * under "!Key" and its value under "!Value", using the two serializers given to the constructor.
 * Loading treats both a stored null and the end of the enclosing document as a null dictionary,
 * creates a Dictionary when the target is null, and fills the target through DictionaryLoader.
 * Saving writes null or hands the entries to DictionarySaver.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class DictionarySerializer<TKey, TValue> : ISnapshotSerializer<IDictionary<TKey, TValue>>
    {
        public DictionarySerializer(ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer) 
        {
            this.keySerializer = keySerializer;
            this.valueSerializer = valueSerializer;
        }

        public void NewInstance(out IDictionary<TKey, TValue> target)
        {
            target = new Dictionary<TKey, TValue>();
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Array);

            // Each array item is an object schema with the two properties defined inside the item
            // scope, and both are marked required, so an entry missing either one does not match
            // the schema.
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

        public void LoadSnapshot(ref IDictionary<TKey, TValue> target, SnapshotReader reader)
        {
            // Reaching the end of the enclosing document means there is no value for the
            // dictionary, and a stored null is a null dictionary.
            if (reader.GetCurrentBsonType() is BsonType.EndOfDocument or BsonType.Null)
            {
                // Only a real null value is consumed; at the end of the document there is no value
                // to read, so the reader is left where it is.
                if (reader.GetCurrentBsonType() == BsonType.Null) reader.ReadNull();
                target = null!;
                return;
            }
            // A missing dictionary is created, so the loader always has one to fill.
            if (target == null) NewInstance(out target);

            DictionaryLoader<TKey, TValue>.Load(target, reader, keySerializer, valueSerializer);
        }

        public void SaveSnapshot(in IDictionary<TKey, TValue> target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            DictionarySaver<TKey, TValue>.Save(target, writer, keySerializer, valueSerializer);
        }

        void ISnapshotSerializer<IDictionary<TKey, TValue>>.SaveSnapshot(in IDictionary<TKey, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TKey> keySerializer;
        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
