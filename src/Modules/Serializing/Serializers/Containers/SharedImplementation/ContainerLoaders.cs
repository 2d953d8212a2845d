using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;

/// <summary>
/// Loads a BSON array into a list. Elements that already exist are loaded in place, the way
/// ArraySerializer reuses an array, so loading the same snapshot twice leaves the same list.
/// </summary>
public class ListLoader<TElement> : IContainerLoader<TElement, IList<TElement>>
{
    public static void Load(IList<TElement> target, SnapshotReader reader, ISnapshotSerializer<TElement> elementSerializer)
    {
        reader.ReadStartArray();

        var index = 0;
        for (; reader.ReadBsonType() != BsonType.EndOfDocument; index++)
        {
            var element = index < target.Count ? target[index] : default!;
            elementSerializer.LoadSnapshot(ref element, reader);
            if (index < target.Count) target[index] = element;
            else target.Add(element);
        }

        // Elements beyond the stored length are left over from before and are dropped.
        while (target.Count > index)
            target.RemoveAt(target.Count - 1);

        reader.ReadEndArray();
    }
}

/// <summary>
/// Loads a BSON array into a collection that has no positions, such as a set: the collection is
/// cleared and every element is added as a new value.
/// </summary>
public class CollectionOfValueLoader<TElement> : IContainerLoader<TElement, ICollection<TElement>>
{
    public static void Load(ICollection<TElement> target, SnapshotReader reader, ISnapshotSerializer<TElement> elementSerializer)
    {
        target.Clear();
        reader.ReadStartArray();

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            elementSerializer.NewInstance(out var element);
            elementSerializer.LoadSnapshot(ref element, reader);
            target.Add(element);
        }

        reader.ReadEndArray();
    }
}

/// <summary>
/// Loads a BSON array into a collection of reference elements. Elements cannot be matched to stored
/// ones without positions, so they are created anew, as values are.
/// </summary>
public class CollectionOfReferenceLoader<TElement> : IContainerLoader<TElement, ICollection<TElement>>
{
    public static void Load(ICollection<TElement> target, SnapshotReader reader, ISnapshotSerializer<TElement> elementSerializer)
        => CollectionOfValueLoader<TElement>.Load(target, reader, elementSerializer);
}

/// <summary>
/// Loads a {"!Key", "!Value"} document into a pair; a stored null gives the default pair.
/// </summary>
public static class KeyValuePairLoader<TKey, TValue>
{
    public static void Load(out KeyValuePair<TKey, TValue> target, SnapshotReader reader,
        ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer)
    {
        if (reader.GetCurrentBsonType() == BsonType.Null)
        {
            reader.ReadNull();
            target = default;
            return;
        }

        reader.ReadStartDocument();

        reader.Locate("!Key");
        keySerializer.NewInstance(out var key);
        keySerializer.LoadSnapshot(ref key, reader);

        reader.Locate("!Value");
        valueSerializer.NewInstance(out var value);
        valueSerializer.LoadSnapshot(ref value, reader);

        reader.ReadEndDocument();
        target = new KeyValuePair<TKey, TValue>(key, value);
    }
}

/// <summary>
/// Loads an array of {"!Key", "!Value"} documents into a dictionary, replacing its entries. A stored
/// null leaves the dictionary as it is.
/// </summary>
public static class DictionaryLoader<TKey, TValue>
{
    public static void Load(IDictionary<TKey, TValue> target, SnapshotReader reader,
        ISnapshotSerializer<TKey> keySerializer, ISnapshotSerializer<TValue> valueSerializer)
    {
        if (reader.GetCurrentBsonType() == BsonType.Null)
        {
            reader.ReadNull();
            return;
        }

        target.Clear();
        reader.ReadStartArray();

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            KeyValuePairLoader<TKey, TValue>.Load(out var pair, reader, keySerializer, valueSerializer);
            target[pair.Key] = pair.Value;
        }

        reader.ReadEndArray();
    }
}

/// <summary>
/// Loads one document, whose field names are the keys, into a dictionary, replacing its entries. A
/// stored null leaves the dictionary as it is.
/// </summary>
public static class StringDictionaryLoader<TValue>
{
    public static void Load(IDictionary<string, TValue> target, SnapshotReader reader, ISnapshotSerializer<TValue> valueSerializer)
    {
        if (reader.GetCurrentBsonType() == BsonType.Null)
        {
            reader.ReadNull();
            return;
        }

        target.Clear();
        reader.ReadStartDocument();

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            var key = reader.ReadName(Utf8NameDecoder.Instance);
            valueSerializer.NewInstance(out var value);
            valueSerializer.LoadSnapshot(ref value, reader);
            target[key] = value;
        }

        reader.ReadEndDocument();
    }
}
