/*
 * Registers serializers for the standard collection interfaces, plus a factory that picks a
 * serializer for other container types. Each registration maps an open interface definition to an
 * open serializer type. The factory covers key-value pairs and concrete or derived types by
 * inspecting their generic definition and implemented interfaces, and creates the chosen
 * serializer through the injection provider.
 */
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Utilities;
using System;
using System.Collections.Generic;

namespace Veltedor.Modules.Serializing.Serializers.Containers
{
    public static class ContainerSerializerExtensions
    {
        static ISnapshotSerializer ContainerSerializationSupport(Type targetType, IInjectionProvider injections)
        {
            Type? definition = targetType.IsGenericType ? targetType.GetGenericTypeDefinition() : null;
            // KeyValuePair is checked before the IEnumerable test because it is not enumerable. A
            // string key selects the one-parameter string variant: KeyValuePair<string, int> gives
            // StringValuePairSerializer<int>, while KeyValuePair<int, string> gives
            // KeyValuePairSerializer<int, string>.
            if (definition == typeof(KeyValuePair<,>))
            {
                var arguments = targetType.GetGenericArguments();
                return (ISnapshotSerializer)injections.NewObject(arguments[0] == typeof(string) ? typeof(StringValuePairSerializer<>).MakeGenericType([arguments[1]]) : typeof(KeyValuePairSerializer<,>).MakeGenericType(arguments));
            }

            // Any other type that implements no IEnumerable<T> gets no serializer from this
            // factory.
            if (!targetType.TryMatchInterface(typeof(IEnumerable<>), out _)) return null;

            if (definition == typeof(IReadOnlyDictionary<,>))
            {
                var arguments = targetType.GetGenericArguments();
                return (ISnapshotSerializer)injections.NewObject(arguments[0] == typeof(string) ? typeof(ReadOnlyStringDictionarySerializer<>).MakeGenericType([arguments[1]]) : typeof(ReadOnlyDictionarySerializer<,>).MakeGenericType(arguments));
            }

            if (definition == typeof(IDictionary<,>))
            {
                var arguments = targetType.GetGenericArguments();
                return (ISnapshotSerializer)injections.NewObject(arguments[0] == typeof(string) ? typeof(StringDictionarySerializer<>).MakeGenericType([arguments[1]]) : typeof(DictionarySerializer<,>).MakeGenericType(arguments));
            }

            // A type that is not itself IDictionary<,> but implements it, such as Dictionary<int,
            // string>, gets an adapter built by SerializerAdapter.Wrap from the matched interface
            // and the target type.
            if (targetType.TryMatchInterface(typeof(IDictionary<,>), out Type interfaceType))
            {
                return (ISnapshotSerializer)injections.NewObject(SerializerAdapter.Wrap(interfaceType, targetType));
            }

            // The first interface in the set's enumeration order that the type implements decides
            // the adapter.
            foreach (Type serializableType in SerializableInterfaces)
            {
                if (targetType.TryMatchInterface(serializableType, out var matchingType))
                {
                    return (ISnapshotSerializer)injections.NewObject(SerializerAdapter.Wrap(matchingType, targetType));
                }
            }

            return null;
        }

        /// <summary>
        /// These are the interfaces the fallback adapter may wrap; IDictionary is handled before
        /// this set is consulted.
        /// </summary>
        private static readonly IReadOnlySet<Type> SerializableInterfaces = new HashSet<Type>()
        {
            typeof(IList<>),
            typeof(ISet<>),
            typeof (ICollection<>),
        };

        public static TSerializationContext WithContainerSerializers<TSerializationContext>(this TSerializationContext context) where TSerializationContext : SerializationContext
        {
            context.SetSerializer(typeof(IEnumerable<>), typeof(EnumerableSerializer<>));
            context.SetSerializer(typeof(ICollection<>), typeof(CollectionSerializer<>));
            context.SetSerializer(typeof(IReadOnlyCollection<>), typeof(ReadOnlyCollectionSerializer<>));

            context.SetSerializer(typeof(IList<>), typeof(ListSerializer<>));
            context.SetSerializer(typeof(IReadOnlyList<>), typeof(ReadOnlyListSerializer<>));

            context.SetSerializer(typeof(ISet<>), typeof(SetSerializer<>));
            context.SetSerializer(typeof(IReadOnlySet<>), typeof(ReadOnlySetSerializer<>));

            context.AddSerializerFactory(ContainerSerializationSupport, "ContainerSerializationSupport");

            return context;
        }
    }
}
