/*
 * Base for serializers of single values. LoadSnapshot consumes a stored null and sets the default,
 * and SaveSnapshot writes null for a null value, so subclasses implement OnLoadSnapshot and
 * OnSaveSnapshot only for present values. The non-generic LoadSnapshot unboxes and reboxes around
 * the typed one.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Utilities;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing.Serializers.Primitives
{
    public abstract class PrimitiveSerializerBase<TTarget> : ISnapshotSerializer<TTarget>
    {
        /// <summary>
        /// Because it is required and init-only, it must be set in the object initializer whenever
        /// a derived serializer is created.
        /// </summary>
        public required ISerializationProvider Context { get; init; }

        void ISnapshotSerializer.LoadSnapshot(ref object target, SnapshotReader reader)
        {
            if (target is TTarget typedTarget)
            {
                LoadSnapshot(ref typedTarget, reader);
                target = typedTarget;
            }
            else
            {
                // A null target or one of another type is discarded and the value is loaded
                // starting from the default, so an int serializer given null stores a boxed int
                // back.
                typedTarget = default!;
                LoadSnapshot(ref typedTarget, reader);
                target = typedTarget;
            }
        }

        public virtual void NewInstance(out TTarget target)
        {
            target = default!;
        }

        public abstract void GenerateJsonSchema(SchemaWriter schema);

        public void LoadSnapshot(ref TTarget target, SnapshotReader reader)
        {
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                target = default!;
                return;
            }

            OnLoadSnapshot(ref target, reader);
        }

        public void SaveSnapshot(in TTarget target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            OnSaveSnapshot(in target, writer);
        }

        protected abstract void OnLoadSnapshot(ref TTarget target, SnapshotReader reader);

        protected abstract void OnSaveSnapshot(in TTarget target, SnapshotWriter writer);

        void ISnapshotSerializer<TTarget>.SaveSnapshot(in TTarget target, SnapshotWriter writer) => SaveSnapshot(in target, writer);
    }
}
