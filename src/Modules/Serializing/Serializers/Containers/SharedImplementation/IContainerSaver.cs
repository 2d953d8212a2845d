using Veltedor.Modules.Serializing.Utilities;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;

/// <summary>
/// Interface that enables <see cref="EnumerableSerializer{TElement,TTarget,TLoader,TSaver}"/> and
/// <see cref="DictionarySerializer{TKey,TValue,TTarget,TLoader,TSaver}"/> to be generic while still generating a
/// static-dispatch utilizing saver.
/// </summary>
/// <typeparam name="TElement">The element type that the container holds.</typeparam>
/// <typeparam name="TTarget">The container type being saved to.</typeparam>
public interface IContainerSaver<TElement, in TTarget>
{
    /// <summary>
    /// Perform a save of a container instance.
    /// </summary>
    /// <param name="target">The container to save to.</param>
    /// <param name="writer">The snapshot to save into.</param>
    /// <param name="elementSerializer">Element serializer to be used with the enumeration.</param>
    static abstract void Save(TTarget target, IBsonWriter writer, ISnapshotSerializer<TElement> elementSerializer);
}
