using System.Collections.Concurrent;
using MongoDB.Bson;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// Maps target ids to generated server wrappers and sends each decoded call to the right one.
/// </summary>
public class RemoteCallServerContext
{
    private readonly ConcurrentDictionary<Guid, IRemoteCallServer> _servers = [ ];

    public required IInjectionProvider    Injections    { get; init; }
    public required ISerializationProvider Serialization { get; init; }
    public LinkedList<Func<Guid, object?>> Providers    { get; } = [ ];

    private IRemoteCallServer? GetServer(Guid id)
    {
        if (_servers.TryGetValue(id, out var result)) return result;
        // When no server is registered for the id, providers are asked in list order; the first
        // non-null object wins and is cached under that id.
        var target = Providers.Select(provider => provider(id)).FirstOrDefault(result => result is not null);
        if (target is null) return null;

        var type = RemoteCallServerGenerator.GetServerType(target.GetType());
        // The indexer store lets a concurrent lookup for the same id overwrite an earlier wrapper,
        // so the last write wins. The wrapper's constructor takes the target it calls.
        _servers[id] = result = (IRemoteCallServer)Injections.NewObject(type, target);
        
        return result;
    }

    public void HandleRemoteCall(SnapshotReader inbound, SnapshotWriter outbound)
    {
        // The reading order must match the document layout: Target, then Method, then the
        // Arguments array.
        inbound.ReadStartDocument();

        inbound.Locate("Target");
        Serialization.RequireSerializer<Guid>().LoadSnapshot(out var targetGuid, inbound);

        var server = GetServer(targetGuid);
        if (server is null)
            throw new Exception($"Cannot find remote server with ID '{targetGuid}'.");

        inbound.Locate("Method");
        Serialization.RequireSerializer<int>().LoadSnapshot(out var methodId, inbound);

        inbound.Locate("Arguments");
        inbound.ReadStartArray();
        // The reply document is opened here and closed below, around what the server writes.
        outbound.WriteStartDocument();
        var result = server.HandleRemoteCall(methodId, inbound, outbound);
        // Arguments left unread, such as those of a method that was not found, are skipped.
        while (inbound.ReadBsonType() != BsonType.EndOfDocument) inbound.SkipValue();
        inbound.ReadEndArray();

        inbound.ReadEndDocument();

        // On failure, the error text is written and the outbound document is closed before the
        // throw, so the caller still gets a complete reply.
        if (!result)
        {
            outbound.WriteName("Error");
            outbound.WriteString("Cannot find the designated method.");
        }

        outbound.WriteEndDocument();

        if (!result)
            throw new Exception($"Remote server with ID '{targetGuid}' cannot find method with ID '{methodId}'.");
    }

    /// <summary>
    /// Adding an id that already exists replaces the earlier server.
    /// </summary>
    public void AddObject(Guid id, object target)
    {
        var type = RemoteCallServerGenerator.GetServerType(target.GetType());
        _servers[id] = (IRemoteCallServer)Injections.NewObject(type, target);
    }
    public bool RemoveObject(Guid id) => _servers.TryRemove(id, out _);
}
