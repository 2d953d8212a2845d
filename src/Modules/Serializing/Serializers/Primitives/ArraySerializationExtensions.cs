using System;
using Veltedor.Kernel;
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Serializing.Serializers.Primitives;

public static class ArraySerializationExtensions
{
	public static TSerializationContext WithArraySupport<TSerializationContext>(this TSerializationContext context)
		where TSerializationContext : SerializationContext
	{
		context.AddSerializerFactory(GetSerializer<TSerializationContext>, "ArraySerialization");

		return context;
	}
	
	internal static ISnapshotSerializer? GetSerializer<TSerializationContext>(Type targetType, IInjectionProvider injections)
		where TSerializationContext : SerializationContext
	{
		// Non-array types return null so other factories can handle them.
		if (!targetType.IsArray) return null;

		// Built through the injection provider so the serializer's own dependencies are injected.
		// Rank-1 arrays get ArraySerializer over the element type; others get MatrixSerializer over
		// the array type and the element type.
		return (ISnapshotSerializer)injections.NewObject(targetType.GetArrayRank() == 1
														? typeof(ArraySerializer<>).MakeGenericType(targetType.GetElementType()!)
														: typeof(MatrixSerializer<,>).MakeGenericType(targetType, targetType.GetElementType()!))!;
	}
}
