/*
 * Serializes one KeyValuePair<TKey, TValue> as an object with "!Key" and "!Value" properties.
 * KeyValuePairLoader and KeyValuePairSaver do the reading and writing, using the key and value
 * serializers from the constructor. A pair is a struct, so NewInstance returns the default pair
 * and SaveSnapshot has no null case.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class KeyValuePairSerializer<TKey, TValue> : ISnapshotSerializer<KeyValuePair<TKey, TValue>>
    {
        public KeyValuePairSerializer(ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer)
        {
            this.keySerializer = keySerializer;
            this.valueSerializer = valueSerializer;
        }

        public void NewInstance(out KeyValuePair<TKey, TValue> target)
        {
            target = default;
        }

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Object);
            using (schema.DefinePropertiesScope())
            {
                schema.DefineEmbeddedSchema("!Key", keySerializer);
                schema.DefineEmbeddedSchema("!Value", valueSerializer);
            }
            // Both properties are listed as required, so the schema rejects an object lacking
            // either one.
            schema.DefineRequiredProperties("!Key", "!Value");
        }

        public void LoadSnapshot(ref KeyValuePair<TKey, TValue> target, SnapshotReader reader)
        {
            if (reader.GetCurrentBsonType() == BsonType.Null) target = default;

            // The loader gets target as an out argument, so the pair it produces replaces whatever
            // the caller passed in.
            KeyValuePairLoader<TKey, TValue>.Load(out target, reader, keySerializer, valueSerializer);
        }

        public void SaveSnapshot(in KeyValuePair<TKey, TValue> target, SnapshotWriter writer)
        {
            KeyValuePairSaver<TKey, TValue>.Save(in target, writer, keySerializer, valueSerializer);
        }

        void ISnapshotSerializer<KeyValuePair<TKey, TValue>>.SaveSnapshot(in KeyValuePair<TKey, TValue> target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TKey> keySerializer;
        private readonly ISnapshotSerializer<TValue> valueSerializer;
    }
}
