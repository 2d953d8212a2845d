/*
 * Serializes an ISet<T> through ContainerRedirectorBase, loading into a HashSet<T> with
 * CollectionOfValueLoader. A target that already is a HashSet<T> is filled in place; any other set
 * is replaced by a new, empty one.
 */
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public class SetSerializer<TElement> : ContainerRedirectorBase<TElement, ISet<TElement>, HashSet<TElement>, CollectionOfValueLoader<TElement>>
    {
        public SetSerializer(ISnapshotSerializer<TElement> elementSerializer) : base(elementSerializer)
        {
        }

        protected override void NewInstance(out HashSet<TElement> target, IEnumerable<TElement> elements)
        {
            target = new HashSet<TElement>();
        }
    }
}
