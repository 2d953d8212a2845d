/*
 * Converts string-keyed dictionaries to and from snapshots. Each value is handed to the value
 * serializer given at construction. StringDictionaryLoader and StringDictionarySaver read and
 * write the entries, so this class handles only null, creating a missing dictionary and the
 * schema. A null dictionary is written as a stored null and read back as null.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class StringDictionarySerializer<TValue> : ISnapshotSerializer<IDictionary<string, TValue>>
    {
        public StringDictionarySerializer(ISnapshotSerializer<TValue> valueSerializer) => this.valueSerializer = valueSerializer;

        public void NewInstance(out IDictionary<string, TValue> target)
        {
            target = new Dictionary<string, TValue>();
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            // Every field name is a key, and each field's value must match the value serializer.
            schema.DefineType(SchemaType.Object);
            schema.DefineEmbeddedSchema("additionalProperties", valueSerializer);
        }

        public void LoadSnapshot(ref IDictionary<string, TValue> target, SnapshotReader reader)
        {
            // A stored null is a null dictionary.
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                target = null!;
                return;
            }
            // A missing dictionary is created, so the loader always has one to fill.
            if (target == null) NewInstance(out target);

            // An existing target is passed on rather than replaced, so the loader fills the
            // caller's own dictionary instance.
            StringDictionaryLoader<TValue>.Load(target, reader, valueSerializer);
        }

        public void SaveSnapshot(in IDictionary<string, TValue> target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            StringDictionarySaver<TValue>.Save(target, writer, valueSerializer);
        }

        /// <summary>
        /// The explicit interface member forwards to the public method, so calls through
        /// ISnapshotSerializer and calls on the class take the same path.
        /// </summary>
        void ISnapshotSerializer<IDictionary<string, TValue>>.SaveSnapshot(in IDictionary<string, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
