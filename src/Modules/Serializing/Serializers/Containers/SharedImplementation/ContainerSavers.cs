using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;

/// <summary>
/// Saves any sequence as a BSON array of its elements, in enumeration order.
/// </summary>
public class EnumerableSaver<TElement> : IContainerSaver<TElement, IEnumerable<TElement>>
{
    public static void Save(IEnumerable<TElement> target, IBsonWriter writer, ISnapshotSerializer<TElement> elementSerializer)
    {
        writer.WriteStartArray();

        // Element serializers take the snapshot writer, which the containers are always given.
        foreach (var element in target)
            elementSerializer.SaveSnapshot(in element, (SnapshotWriter)writer);

        writer.WriteEndArray();
    }
}

/// <summary>
/// Saves a pair as a {"!Key", "!Value"} document.
/// </summary>
public static class KeyValuePairSaver<TKey, TValue>
{
    public static void Save(in KeyValuePair<TKey, TValue> target, IBsonWriter writer,
        ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer)
    {
        writer.WriteStartDocument();

        writer.WriteName("!Key");
        keySerializer.SaveSnapshot(target.Key, (SnapshotWriter)writer);

        writer.WriteName("!Value");
        valueSerializer.SaveSnapshot(target.Value, (SnapshotWriter)writer);

        writer.WriteEndDocument();
    }
}

/// <summary>
/// Saves the entries of a dictionary as an array of {"!Key", "!Value"} documents.
/// </summary>
public static class DictionarySaver<TKey, TValue>
{
    public static void Save(IEnumerable<KeyValuePair<TKey, TValue>> target, IBsonWriter writer,
        ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer)
    {
        writer.WriteStartArray();

        foreach (var pair in target)
            KeyValuePairSaver<TKey, TValue>.Save(in pair, writer, keySerializer, valueSerializer);

        writer.WriteEndArray();
    }
}

/// <summary>
/// Saves the entries of a string-keyed dictionary as one document whose field names are the keys.
/// </summary>
public static class StringDictionarySaver<TValue>
{
    public static void Save(IEnumerable<KeyValuePair<string, TValue>> target, IBsonWriter writer,
        ISnapshotSerializer<TValue> valueSerializer)
    {
        writer.WriteStartDocument();

        foreach (var (key, value) in target)
        {
            writer.WriteName(key);
            valueSerializer.SaveSnapshot(value, (SnapshotWriter)writer);
        }

        writer.WriteEndDocument();
    }
}
