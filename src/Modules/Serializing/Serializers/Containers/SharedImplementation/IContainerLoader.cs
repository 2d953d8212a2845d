using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;

/// <summary>
/// Interface that enables <see cref="EnumerableSerializer{TElement,TTarget,TLoader,TSaver}"/> and
/// <see cref="DictionarySerializer{TKey,TValue,TTarget,TLoader,TSaver}"/> to be generic while still generating a
/// static-dispatch utilizing loader.
/// </summary>
/// <typeparam name="TElement">The element type that the container holds.</typeparam>
/// <typeparam name="TTarget">The container type being loaded into.</typeparam>
public interface IContainerLoader<TElement, in TTarget>
{
    /// <summary>
    /// Perform a load of a container into the target instance.
    /// </summary>
    /// <param name="target">The container to load into.</param>
    /// <param name="reader">The snapshot to load from.</param>
    /// <param name="elementSerializer">Element serializer to be used with the enumeration.</param>
    static abstract void Load(TTarget target, SnapshotReader reader, ISnapshotSerializer<TElement> elementSerializer);
}
