/*
 * Serializes an IReadOnlyList<T> through ContainerRedirectorBase, with List<T> as the concrete
 * container and ListLoader filling it. A target that already is a List<T> is loaded in place; any
 * other is replaced.
 */
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using System.Collections.Generic;
using System.Linq;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class ReadOnlyListSerializer<TElement> : ContainerRedirectorBase<TElement, IReadOnlyList<TElement>, List<TElement>, ListLoader<TElement>>
    {
        public ReadOnlyListSerializer(ISnapshotSerializer<TElement> elementSerializer) : base(elementSerializer)
        {
        }

        protected override void NewInstance(out List<TElement> target, IEnumerable<TElement> elements)
        {
            target = elements.ToList();
        }
    }
}
