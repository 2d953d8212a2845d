/*
 * Names the snapshot serializer type for a class, struct or interface; the generic form takes it
 * as a type argument constrained to ISnapshotSerializer.
 */
using System;

namespace Veltedor.Modules.Serializing;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public class UsingSnapshotSerializerAttribute(Type serializerType) : Attribute
{
    public readonly Type SerializerType = serializerType;
}

public class UsingSnapshotSerializerAttribute<TSerializer> : UsingSnapshotSerializerAttribute
    where TSerializer : ISnapshotSerializer
{
    public UsingSnapshotSerializerAttribute() : base(typeof(TSerializer)) { }
}
