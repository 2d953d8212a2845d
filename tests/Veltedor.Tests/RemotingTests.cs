/*
 * Tests remote calls inside one process: a generated client type stands in for a Calculator, each
 * call goes out as a BSON document, and the transport lambda hands that document to the server
 * context, which finds the target object by Guid, calls the method and writes a reply. One
 * SerializationContext serializes both sides, serves as the server's injection provider and builds
 * the client instances.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Remoting;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Tests;

/// <summary>
/// The client type is cast to Calculator, and these virtual methods are what its calls are
/// forwarded for; Total is a field, which no call reaches.
/// </summary>
public class Calculator
{
    public int Total;

    public virtual int Add(int left, int right) => left + right;

    public virtual string Greet(string name) => $"Hello, {name}!";

    public virtual List<int> Twice(List<int> values) => values.Select(value => value * 2).ToList();

    /// <summary>
    /// Through a client the shape comes back as a copy loaded from the reply, so the name and
    /// corners checked are those the server returned.
    /// </summary>
    public virtual Shape Rename(Shape shape, string name)
    {
        shape.Name = name;
        return shape;
    }

    public virtual void Record(int amount) => Total += amount;
}

/// <summary>
/// Never registered; a client of this type aimed at a Calculator id reaches a target that has no
/// matching method.
/// </summary>
public class Stranger
{
    public virtual int Unknown(int value) => value;
}

public class RemotingTests
{
    private readonly SerializationContext _context = SerializationTests.NewContext();
    private readonly RemoteCallServerContext _server;
    private readonly RemoteCallClientContext _client;

    public RemotingTests()
    {
        // The server resolves and serializes through the same context as the client.
        _server = new RemoteCallServerContext { Injections = _context, Serialization = _context };
        // The transport hands the call document to the server and returns whatever reply it wrote.
        _client = new RemoteCallClientContext
        {
            Serialization = _context,
            Transport = call =>
            {
                var reply = new BsonDocument();
                // An exception raised after the server has written an Error field is swallowed so
                // the reply carries it back to the client; any other exception escapes the
                // transport.
                try
                {
                    _server.HandleRemoteCall(SnapshotReaderFactory.Create(call), new SnapshotWriter(new BsonDocumentWriter(reply)));
                }
                catch (Exception) when (reply.Contains("Error"))
                {
                }
                return reply;
            }
        };
    }

    /// <summary>
    /// The generated type's constructor takes the target id and the client context.
    /// </summary>
    private T NewClient<T>(Guid target) => (T)_context.NewObject(RemoteCallClientGenerator.GetClientType(typeof(T)), target, _client);

    [Fact]
    public void ClientCallsReturnWhatTheObjectReturns()
    {
        var target = new Calculator();
        var id = Guid.NewGuid();
        _server.AddObject(id, target);
        var client = NewClient<Calculator>(id);

        Assert.Equal(id, ((IRemoteCallClient)client).Target);
        Assert.Equal(target.Add(2, 3), client.Add(2, 3));
        Assert.Equal(target.Greet("remote"), client.Greet("remote"));
        Assert.Equal(target.Twice([1, 2, 3]), client.Twice([1, 2, 3]));
        var renamed = client.Rename(new Shape { Name = "old", Corners = [4] }, "new");
        Assert.Equal(("new", 4), (renamed.Name, Assert.Single(renamed.Corners)));

        client.Record(5);
        client.Record(2);
        Assert.Equal(7, target.Total);
        // Record changed only the server's target; the field on the client was never touched.
        Assert.Equal(0, client.Total);
    }

    [Fact]
    public void UnknownTargetsAndMethodsThrow()
    {
        var id = Guid.NewGuid();
        // Objects can also come from providers, asked when an id has no server yet.
        _server.Providers.AddLast(requested => requested == id ? new Calculator() : null);

        Assert.Equal(4, NewClient<Calculator>(id).Add(2, 2));

        var missing = Guid.NewGuid();
        // No object and no provider answers for this id, so the call throws with this message.
        var error = Assert.Throws<Exception>(() => NewClient<Calculator>(missing).Add(1, 1));
        Assert.Equal($"Cannot find remote server with ID '{missing}'.", error.Message);

        // The id now finds a Calculator, but Stranger's method does not exist on it.
        error = Assert.Throws<Exception>(() => NewClient<Stranger>(id).Unknown(1));
        Assert.Contains("Cannot find the designated method.", error.Message);
    }
}
