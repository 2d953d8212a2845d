/*
 * Combines serializer lookup with injection access, and adds mutation. A target type's serializer
 * can be set from a serializer type, an instance or a factory. Named fallback factories can be
 * added or removed.
 */
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Serializing;

public interface ISerializationContext : ISerializationProvider, IInjectionProvider
{
    void UnsetSerializer(Type targetType);
    
    void SetSerializer(Type targetType, Type serializerType);
    void SetSerializer(Type targetType, ISnapshotSerializer serializer);
    void SetSerializer(Type targetType, Func<Type, IInjectionProvider, ISnapshotSerializer> factory);
    
    void AddSerializerFactory(Func<Type, IInjectionProvider, ISnapshotSerializer> factory, string name);
    void RemoveSerializerFactory(string name);
}
