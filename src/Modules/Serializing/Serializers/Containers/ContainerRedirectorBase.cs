/*
 * Base for serializers of read-only or interface-typed containers that load into one concrete
 * mutable type, TUnderlying, using the loader named by the TLoader type argument. Loading handles
 * a stored null, then fills the target if it already is a TUnderlying, or otherwise a fresh one
 * from the subclass's NewInstance, and assigns it back. Saving writes null or hands the sequence
 * to EnumerableSaver.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public abstract class ContainerRedirectorBase<TElement, TTarget, TUnderlying, TLoader> : ISnapshotSerializer<TTarget> where TTarget : IEnumerable<TElement> where TUnderlying : TTarget where TLoader : IContainerLoader<TElement, TUnderlying>
    {
        protected ContainerRedirectorBase(ISnapshotSerializer<TElement> elementSerializer) => this.elementSerializer = elementSerializer;

        void ISnapshotSerializer<TTarget>.NewInstance(out TTarget target)
        {
            // Asks the subclass for a TUnderlying built from an empty element sequence and returns
            // it as TTarget, which the constraint TUnderlying : TTarget allows.
            NewInstance(out TUnderlying value, []);
            target = value;
        }

        protected abstract void NewInstance(out TUnderlying target, IEnumerable<TElement> elements);

        public void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.Array);
            schema.DefineArrayItems(elementSerializer);
        }

        public void LoadSnapshot(ref TTarget target, SnapshotReader reader)
        {
            // A stored null leaves the target null, as it does for the mutable containers.
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                target = default!;
                return;
            }

            // A target that already is the underlying container is filled in place; any other is
            // replaced by a new one.
            if (target is not TUnderlying underlying) NewInstance(out underlying, []);
            // Load is called on the type parameter itself, so the loader is a static member fixed
            // by the type argument rather than an instance held by the serializer.
            TLoader.Load(underlying, reader, elementSerializer);
            target = underlying;
        }

        public void SaveSnapshot(in TTarget target, SnapshotWriter writer)
        {
            if (target == null)
            {
                writer.WriteNull();
                return;
            }

            EnumerableSaver<TElement>.Save(target, writer, elementSerializer);
        }

        void ISnapshotSerializer<TTarget>.SaveSnapshot(in TTarget target, SnapshotWriter writer) => SaveSnapshot(in target, writer);

        private readonly ISnapshotSerializer<TElement> elementSerializer;
    }
}
