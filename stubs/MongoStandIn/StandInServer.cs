// Stand-in for a MongoDB server: accepts driver connections on loopback and speaks the wire protocol
// (OP_MSG, and OP_QUERY for the legacy handshake), handing every command to a StandInStore.

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

public sealed class StandInServer : IDisposable
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMessage = 2013;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();
    private int _lastRequestId;

    public StandInServer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptConnections();
    }

    public int Port { get; }

    public string ConnectionString => $"mongodb://{IPAddress.Loopback}:{Port}";

    public StandInStore Store { get; } = new();

    private async Task AcceptConnections()
    {
        var connectionId = 0;
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }
            _ = Serve(client, Interlocked.Increment(ref connectionId));
        }
    }

    private async Task Serve(TcpClient client, int connectionId)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (!_stopping.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, _stopping.Token);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body, _stopping.Token);

                var reply = opCode switch
                {
                    OpMessage => HandleMessage(body, requestId, connectionId),
                    OpQuery => HandleQuery(body, requestId, connectionId),
                    _ => throw new InvalidDataException($"Unsupported opcode {opCode}.")
                };
                if (reply is not null)
                    await stream.WriteAsync(reply, _stopping.Token);
            }
        }
        catch (Exception) when (_stopping.IsCancellationRequested || !client.Connected)
        {
            // The driver closed the connection, or the server is stopping.
        }
        catch (EndOfStreamException)
        {
        }
    }

    /// <summary>
    /// OP_MSG: flag bits, then a body section (kind 0) and document sequences (kind 1) whose
    /// documents become an array field of the command, named by the sequence identifier.
    /// </summary>
    private byte[]? HandleMessage(byte[] body, int requestId, int connectionId)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // The last four bytes are a checksum when the checksumPresent bit is set.
        var end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
        BsonDocument? command = null;
        var sequences = new List<(string Name, BsonArray Documents)>();

        // The checksum is skipped and never compared with the message, whereas a MongoDB server
        // checks it and rejects an OP_MSG whose checksum does not match.
        for (var position = 4; position < end;)
        {
            var kind = body[position++];
            if (kind == 0)
            {
                var size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
                command = ReadDocument(body, position, size);
                position += size;
                continue;
            }

            var sectionEnd = position + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
            var nameEnd = Array.IndexOf(body, (byte)0, position + 4);
            var name = System.Text.Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
            var documents = new BsonArray();
            for (position = nameEnd + 1; position < sectionEnd;)
            {
                var size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
                documents.Add(ReadDocument(body, position, size));
                position += size;
            }
            sequences.Add((name, documents));
        }

        if (command is null) throw new InvalidDataException("OP_MSG without a body section.");
        foreach (var (name, documents) in sequences) command[name] = documents;

        // A command without $db runs against admin here, whereas a MongoDB server refuses an
        // OP_MSG that lacks a $db field.
        var result = Store.Execute(command.GetValue("$db", "admin").AsString, command, connectionId);
        // With moreToCome set the driver expects no reply.
        if ((flags & 2) != 0) return null;

        var payload = result.ToBson();
        var reply = new byte[16 + 4 + 1 + payload.Length];
        WriteHeader(reply, requestId, OpMessage);
        reply[20] = 0;
        payload.CopyTo(reply, 21);
        return reply;
    }

    /// <summary>
    /// OP_QUERY, which the driver uses only for the first handshake: a command on "db.$cmd",
    /// answered with OP_REPLY.
    /// </summary>
    private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        var nameEnd = Array.IndexOf(body, (byte)0, 4);
        var collection = System.Text.Encoding.UTF8.GetString(body, 4, nameEnd - 4);
        var position = nameEnd + 1 + 8;
        var query = ReadDocument(body, position, BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position)));
        // A command with read preference arrives wrapped in $query.
        if (query.TryGetValue("$query", out var wrapped)) query = wrapped.AsBsonDocument;

        var payload = Store.Execute(collection[..collection.IndexOf('.')], query, connectionId).ToBson();
        var reply = new byte[16 + 20 + payload.Length];
        WriteHeader(reply, requestId, OpReply);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1);
        payload.CopyTo(reply, 36);
        return reply;
    }

    private void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _lastRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
    {
        using var reader = new BsonBinaryReader(new MemoryStream(buffer, offset, size));
        return BsonSerializer.Deserialize<BsonDocument>(reader);
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _listener.Stop();
    }
}
