/*
 * Serializes any ICollection<T> as an array of elements and creates a List<T> when there is no
 * target. ContainerSerializerBase supplies saving and null handling. Loading picks a loader from
 * the target: a list goes to ListLoader, and any other collection goes to a loader chosen by
 * whether TElement is a value type.
 */
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
#pragma warning disable

    public class CollectionSerializer<TElement> : ContainerSerializerBase<TElement, ICollection<TElement>>
    {
        public CollectionSerializer(ISnapshotSerializer<TElement> elementSerializer) => ElementSerializer = elementSerializer;

        protected override ISnapshotSerializer<TElement> ElementSerializer { get; }

        public override void NewInstance(out ICollection<TElement> target)
        {
            target = new List<TElement>();
        }

        protected override void OnLoadSnapshot(ref ICollection<TElement> target, SnapshotReader reader)
        {
            // When the base has just created the target it is a List<T>, so this branch is taken.
            if (target is IList<TElement> asList)
            {
                ListLoader<TElement>.Load(asList, reader, ElementSerializer);
                return;
            }

            if (IsValueType)
            {
                CollectionOfValueLoader<TElement>.Load(target, reader, ElementSerializer);
                return;
            }

            CollectionOfReferenceLoader<TElement>.Load(target, reader, ElementSerializer);
        }

        /// <summary>
        /// This is computed once per closed generic type, so each load reads a stored flag instead
        /// of reflecting on TElement.
        /// </summary>
        private static readonly bool IsValueType = typeof(TElement).IsValueType;
    }
}
