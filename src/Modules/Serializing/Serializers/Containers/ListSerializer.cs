/*
 * Serializes an IList<T> by handing the target list to ListLoader. Null handling and saving come
 * from ContainerSerializerBase, and a List<T> is made when no list exists.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ListSerializer<TElement> : ContainerSerializerBase<TElement, IList<TElement>>
    {
        public ListSerializer(ISnapshotSerializer<TElement> elementSerializer) => ElementSerializer = elementSerializer;

        protected override ISnapshotSerializer<TElement> ElementSerializer { get; }

        public override void NewInstance(out IList<TElement> target)
        {
            target = new List<TElement>();
        }

        protected override void OnLoadSnapshot(ref IList<TElement> target, SnapshotReader reader)
        {
            if (target == null) target = new List<TElement>();
            // An existing list, including a fixed-size one such as an array, is passed to the
            // loader as it is.
            ListLoader<TElement>.Load(target, reader, ElementSerializer);
        }
    }
}
