/*
 * Serializes an IReadOnlyCollection<T> through ContainerRedirectorBase, loading with ListLoader
 * into a List<T>; a target that already is a List<T> is filled in place.
 */
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using System.Collections.Generic;
using System.Linq;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ReadOnlyCollectionSerializer<TElement> : ContainerRedirectorBase<TElement, IReadOnlyCollection<TElement>, List<TElement>, ListLoader<TElement>>
    {
        public ReadOnlyCollectionSerializer(ISnapshotSerializer<TElement> elementSerializer) : base(elementSerializer)
        {
        }

        protected override void NewInstance(out List<TElement> target, IEnumerable<TElement> elements)
        {
            // Copies the given elements; the base passes an empty sequence, so the new list starts
            // empty.
            target = elements.ToList();
        }
    }
}
