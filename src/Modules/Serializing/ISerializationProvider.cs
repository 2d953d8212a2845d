/*
 * Lookup contract that returns the snapshot serializer for a target type.
 */
namespace Veltedor.Modules.Serializing;

public interface ISerializationProvider
{
    ISnapshotSerializer GetSerializer(Type targetType);
}
