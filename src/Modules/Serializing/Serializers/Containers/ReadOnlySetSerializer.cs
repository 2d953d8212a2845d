/*
 * Serializes an IReadOnlySet<T> through ContainerRedirectorBase, loading into a HashSet<T> with
 * CollectionOfValueLoader whatever the element type.
 */
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ReadOnlySetSerializer<TElement> : ContainerRedirectorBase<TElement, IReadOnlySet<TElement>, HashSet<TElement>, CollectionOfValueLoader<TElement>>
    {
        public ReadOnlySetSerializer(ISnapshotSerializer<TElement> elementSerializer) : base(elementSerializer)
        {
        }

        protected override void NewInstance(out HashSet<TElement> target, IEnumerable<TElement> elements)
        {
            // The elements argument is not read here, so a new set is always empty.
            target = new HashSet<TElement>();
        }
    }
}
