using MongoDB.Bson;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Utilities;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    /// <summary>
    /// Serves IEnumerable&lt;T&gt;; new instances are List&lt;T&gt;, so loading always needs a list
    /// underneath.
    /// </summary>
    public class EnumerableSerializer<TElement> : ContainerSerializerBase<TElement, IEnumerable<TElement>>
    {
        public EnumerableSerializer(ISnapshotSerializer<TElement> elementSerializer) => ElementSerializer = elementSerializer;

        protected override ISnapshotSerializer<TElement> ElementSerializer { get; }

        public override void NewInstance(out IEnumerable<TElement> target)
        {
            target = new List<TElement>();
        }

        protected override void OnLoadSnapshot(ref IEnumerable<TElement> target, SnapshotReader reader)
        {
            // Targets that are already lists, and not fixed ones such as arrays, are loaded in place.
            var loadTarget = target as IList<TElement>;
            if (loadTarget == null || loadTarget.IsReadOnly)
            {
                // Any other sequence is copied into a new list with its existing elements first,
                // and that list is loaded and becomes the target.
                var newTarget = new List<TElement>();
                newTarget.AddRange(target);

                loadTarget = newTarget;
                target = newTarget;
            }

            ListLoader<TElement>.Load(loadTarget, reader, ElementSerializer);
        }
    }
}
