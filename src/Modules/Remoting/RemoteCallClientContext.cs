using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// What a generated client needs to make a call: the serialization of the call header, and a
/// transport that delivers the call document {Target, Method, Arguments: [...]} to a
/// RemoteCallServerContext and returns its reply document.
/// </summary>
public class RemoteCallClientContext
{
    public required ISerializationProvider Serialization { get; init; }

    /// <summary>
    /// Takes the call document and returns the reply, which holds either Result or Error.
    /// </summary>
    public required Func<BsonDocument, BsonDocument> Transport { get; init; }

    /// <summary>
    /// Writes the header of a call into the document and leaves the returned writer inside the
    /// Arguments array, so the arguments can be written in order.
    /// </summary>
    public SnapshotWriter BeginCall(BsonDocument call, Guid target, int method)
    {
        var writer = new SnapshotWriter(new BsonDocumentWriter(call));
        writer.WriteStartDocument();
        Serialization.SaveMember(target, writer, "Target");
        Serialization.SaveMember(method, writer, "Method");
        writer.WriteName("Arguments");
        writer.WriteStartArray();
        return writer;
    }

    /// <summary>
    /// Closes the call, sends it and returns a reader on the Result of the reply; a void call has
    /// none. An Error reply throws with its text.
    /// </summary>
    public SnapshotReader EndCall(BsonDocument call, SnapshotWriter writer)
    {
        writer.WriteEndArray();
        writer.WriteEndDocument();

        var reply = Transport(call);
        if (reply.TryGetValue("Error", out var error))
            throw new Exception($"Remote call failed: {error}");

        var reader = SnapshotReaderFactory.Create(reply);
        reader.ReadStartDocument();
        reader.TryLocate("Result");
        return reader;
    }
}
