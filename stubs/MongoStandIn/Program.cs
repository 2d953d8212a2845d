// Stand-in for a MongoDB server: starts the in-memory wire-protocol server on loopback.
// Usage: dotnet run --project stubs/MongoStandIn -- [port]   (0 or none picks a free port)

using MongoStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = new StandInServer(port);
Console.WriteLine($"MongoDB stand-in listening on {server.ConnectionString}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, cancel) =>
{
    cancel.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
