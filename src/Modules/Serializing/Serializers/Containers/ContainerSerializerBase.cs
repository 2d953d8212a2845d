/*
 * Base for container serializers that load into the container the caller already holds.
 * LoadSnapshot consumes a stored null and creates a container through NewInstance when the target
 * is null. Only then does it call the subclass's OnLoadSnapshot, so that call gets a non-null
 * target. SaveSnapshot writes null or passes the sequence, with ElementSerializer, to
 * EnumerableSaver.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public abstract class ContainerSerializerBase<TElement, TTarget> : ISnapshotSerializer<TTarget> where TTarget : IEnumerable<TElement>
    {
        protected abstract ISnapshotSerializer<TElement> ElementSerializer { get; }

        public abstract void NewInstance(out TTarget target);

        public virtual void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Array);
            schema.DefineArrayItems(ElementSerializer);
        }

        public void LoadSnapshot(ref TTarget target, SnapshotReader reader)
        {
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                target = default!;
                return;
            }

            if (target == null) NewInstance(out target);
            OnLoadSnapshot(ref target, reader);
        }

        public void SaveSnapshot(in TTarget target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            EnumerableSaver<TElement>.Save(target, writer, ElementSerializer);
        }

        /// <summary>
        /// LoadSnapshot calls this only after a stored null has been consumed and a null target
        /// replaced, so an implementation may fill target in place or assign a new container.
        /// </summary>
        protected abstract void OnLoadSnapshot(ref TTarget target, SnapshotReader reader);

        void ISnapshotSerializer<TTarget>.SaveSnapshot(in TTarget target, SnapshotWriter writer) => SaveSnapshot(in target, writer);
    }
}
