/*
 * Plugs snapshot serializers into the MongoDB driver. BsonSerializationAdapter acts as a driver
 * serialization provider: for each requested type it asks the ISerializationProvider for a
 * snapshot serializer, wraps it in a BsonSerializerAdapter of that type, and caches the result per
 * type. Each adapter call wraps the driver's reader or writer in a new SnapshotReader or
 * SnapshotWriter.
 */
using System;
using System.Collections.Concurrent;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Bson.Serialization.Serializers;
using Veltedor.Modules.Serializing;

namespace Veltedor.Modules.Serializing.Utilities;

public class BsonSerializerAdapter<TValue> : SerializerBase<TValue>
{
    public BsonSerializerAdapter(ISnapshotSerializer<TValue> serializer) => _serializer = serializer;

    private readonly ISnapshotSerializer<TValue> _serializer;

    public override TValue Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // A fresh instance is created first, so LoadSnapshot fills that instance in place.
        _serializer.NewInstance(out TValue target);
        _serializer.LoadSnapshot(ref target, new SnapshotReader(context.Reader));
        return target;
    }

    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, TValue value)
    {
        _serializer.SaveSnapshot(value, new SnapshotWriter(context.Writer));
    }
}

public class BsonSerializationAdapter : IBsonSerializationProvider
{
    public BsonSerializationAdapter(ISerializationProvider provider)
    {
        _provider = provider;
        _cachedSerializers = new ConcurrentDictionary<Type, IBsonSerializer>();
    }

    private readonly ISerializationProvider _provider;
    private readonly ConcurrentDictionary<Type, IBsonSerializer> _cachedSerializers;
    
    public IBsonSerializer GetSerializer(Type type)
    {
        // A cache hit returns the same adapter instance for that type.
        if (_cachedSerializers.TryGetValue(type, out var value)) return value;
        ISnapshotSerializer snapshotSerializer = _provider.GetSerializer(type);
        // The adapter is closed over the requested type through reflection. The snapshot
        // serializer returned for that type must implement ISnapshotSerializer of the same type,
        // or construction fails.
        value = (IBsonSerializer)Activator.CreateInstance(typeof(BsonSerializerAdapter<>).MakeGenericType(type),
            snapshotSerializer);
        // If two threads build an adapter for the same type, TryAdd keeps whichever arrives first.
        _cachedSerializers.TryAdd(type, value);
        return value;
    }

    /// <summary>
    /// After clearing, the next GetSerializer call asks the provider again for each type.
    /// </summary>
    public void ClearCache() => _cachedSerializers.Clear();
}
