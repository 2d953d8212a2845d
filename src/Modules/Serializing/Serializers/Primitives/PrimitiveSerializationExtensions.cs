/*
 * Registers the built-in serializers for numeric, boolean, binary, string, type, object, Guid and
 * DateTime values on a serialization context. It then adds open-generic Nullable support and the
 * enum and array extensions, and returns the same context so calls can be chained.
 */
using Veltedor.Modules.Serializing.Serializers.Containers;
using System;

namespace Veltedor.Modules.Serializing.Serializers.Primitives
{
    public static class PrimitiveSerializationExtensions
    {
        public static TSerializationContext WithPrimitiveSerializers<TSerializationContext>(this TSerializationContext context) where TSerializationContext : SerializationContext
        {
            context.WithSerializer<byte, IntegerUnsigned8Serializer>();
            context.WithSerializer<sbyte, Integer8Serializer>();
            context.WithSerializer<short, Integer16Serializer>();
            context.WithSerializer<ushort, IntegerUnsigned16Serializer>();
            context.WithSerializer<int, Integer32Serializer>();
            context.WithSerializer<uint, IntegerUnsigned32Serializer>();
            context.WithSerializer<long, Integer64Serializer>();
            context.WithSerializer<ulong, IntegerUnsigned64Serializer>();

            context.WithSerializer<float, FloatSerializer>();
            context.WithSerializer<double, DoubleSerializer>();

            context.WithSerializer<bool, BooleanSerializer>();

            // byte[] gets its own serializer here, registered as a closed type alongside the
            // general array support added below.
            context.WithSerializer<byte[], BytesSerializer>();
            context.WithSerializer<string, StringSerializer>();

            context.WithSerializer<Type, TypeSerializer>();
            context.WithSerializer<object, ObjectSerializer>();

            context.WithSerializer<Guid, GuidBinarySerializer>();
            context.WithSerializer<DateTime, DateTimeSerializer>();

            // This is registered as an open generic, so each Nullable<T> gets a
            // NullableValueSerializer<T> closed over its T.
            context.SetSerializer(typeof(Nullable<>), typeof(NullableValueSerializer<>));

            context.WithEnumSupport();
            context.WithArraySupport();

            return context;
        }
    }
}
