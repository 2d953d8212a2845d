using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;
using Veltedor.Framework;
using Veltedor.Kernel;
using Veltedor.Modules.Logging;
using Veltedor.Modules.Logging.Handlers;

namespace Veltedor.Tests;

/// <summary>
/// A plain nested object held in Profile.Home, so that the restore check also covers fields of a
/// class that is not an entity.
/// </summary>
public class Address
{
    public string City = "";
}

public class Profile : Entity
{
    public string Name = "";
    public double Rating;
    public List<string> Tags { get; set; } = [];
    public Dictionary<string, int> Scores { get; set; } = [];
    public DayOfWeek Day;
    public Address Home { get; set; } = new();
}

/// <summary>
/// Starts counts OnStart calls; the tests read it to tell whether the workspace started the
/// service.
/// </summary>
public class Registry : Service
{
    public int Count { get; set; }
    internal int Starts;

    protected override Task OnStart(IBatchOperationContext context)
    {
        Starts++;
        return Task.CompletedTask;
    }
}

/// <summary>
/// One stand-in server for the tests of a class; each test takes a database of its own.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    /// <summary>
    /// The constructor's port defaults to 0, so the listener gets a free loopback port, and the
    /// client connects through the connection string the server reports.
    /// </summary>
    public readonly StandInServer Server = new();
    public readonly MongoClient Client;

    public StandInFixture() => Client = new MongoClient(Server.ConnectionString);

    /// <summary>
    /// The N format gives 32 hex digits with no dashes, so each database name is unique and
    /// contains only letters and digits.
    /// </summary>
    public IMongoDatabase NewDatabase() => Client.GetDatabase("test" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Server.Dispose();
}

public class DatabaseTests(StandInFixture fixture) : IClassFixture<StandInFixture>
{
    [Fact]
    public async Task WorkspaceSavesAndRestoresItsObjects()
    {
        var database = fixture.NewDatabase();
        var workspace = new Workspace(database);
        var center = (LogCenter)workspace.InstallWorkspaceService(typeof(LogCenter));
        var handler = new ListHandler();
        // ListHandler keeps messages in memory; after Shutdown the test expects exactly the one
        // message logged below.
        center.LogHandlers[typeof(ListHandler)] = handler;
        await workspace.Startup();
        Assert.Same(center, workspace.GetService<LogCenter>());

        var profile = workspace.CreateObject<Profile>();
        profile.Name = "Ada";
        profile.Rating = 4.5;
        profile.Tags.AddRange(["first", "second"]);
        profile.Scores["chess"] = 3;
        profile.Day = DayOfWeek.Tuesday;
        profile.Home.City = "London";
        var entity = workspace.CreateObject<Entity>();
        var logger = entity.EnsureLogger();
        logger.AuthorName = "Keeper";
        logger.LogInformation("running");
        await workspace.Shutdown();

        Assert.Equal(["running"], handler.Messages);
        var records = await new SnapshotCollection(database, "Objects").ListSnapshots().ToListAsync();
        // Exactly three records are expected: the profile, the entity and the entity's logger. The
        // installed LogCenter is not among them. Both sides are sorted, so the order of the
        // listing does not matter.
        Assert.Equal(new[] { profile.Identifier, entity.Identifier, logger.Identifier }.Order(), records.Select(record => record.Identifier).Order());

        // A second Workspace on the same database is expected to have the saved objects after
        // Startup, as new instances attached to it.
        var restored = new Workspace(database);
        await restored.Startup();
        var loaded = restored.GetObject<Profile>(profile.Identifier)!;
        Assert.NotSame(profile, loaded);
        Assert.Same(restored, loaded.Workspace);
        // One tuple assertion covers every kind of member. Tags is joined into a string because a
        // List compares by reference, so two equal lists would not be equal inside the tuple.
        Assert.Equal(("Ada", 4.5, "first,second", 3, DayOfWeek.Tuesday, "London"),
            (loaded.Name, loaded.Rating, string.Join(",", loaded.Tags), loaded.Scores["chess"], loaded.Day, loaded.Home.City));
        Assert.IsType<Entity>(restored.GetObject(entity.Identifier));
        Assert.Equal("Keeper", restored.GetObject<LoggerComponent>(logger.Identifier)!.AuthorName);

        // Asynchronous hooks of a running workspace finish, in order, before the call returns.
        var journal = restored.CreateObject<WorkspaceTests.Journal>();
        Assert.Equal(["created"], journal.Steps);
        Assert.True(restored.DeleteObject(journal.Identifier));
        Assert.Equal(["created", "stopped True", "deleted True"], journal.Steps);
        await restored.Shutdown();
    }

    [Fact]
    public async Task UserServiceStartsOnlyWhenEnabledAndIsRestored()
    {
        var database = fixture.NewDatabase();
        var workspace = new Workspace(database);
        await workspace.Startup();
        var registry = workspace.InstallService<Registry>()!;
        registry.Count = 12;
        registry.Enable = true;
        // A disabled service is neither started when installed nor stopped when uninstalled.
        var garage = workspace.InstallService<WorkspaceTests.Garage>()!;
        Assert.True(workspace.UninstallService<WorkspaceTests.Garage>());
        // One start for the registry, with Garage's counters at zero, is the test's evidence that
        // only the enabled service started.
        Assert.Equal((1, 0, 0), (registry.Starts, garage.Starts, garage.Stops));
        await workspace.Shutdown();

        var restored = new Workspace(database);
        await restored.Startup();
        var loaded = restored.GetObject<Registry>(registry.Identifier)!;
        Assert.Equal((12, true, 1), (loaded.Count, loaded.Enable, loaded.Starts));
        // The restored Registry is expected to be both the loaded object and the installed
        // service, so user services come back on restore.
        Assert.Same(loaded, restored.GetService<Registry>());
    }

    [Fact]
    public async Task SnapshotCollectionListsDownloadsReplacesAndDrops()
    {
        var snapshots = new SnapshotCollection(fixture.NewDatabase(), "Snapshots");
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        await snapshots.UploadSnapshot(new SnapshotCollection.SnapshotRecord { Identifier = first, Timestamp = DateTime.UtcNow, Document = new BsonDocument("Version", 1) });
        await snapshots.UploadSnapshot(new SnapshotCollection.SnapshotRecord { Identifier = second, Timestamp = DateTime.UtcNow, Document = new BsonDocument("Version", 1) });
        // The third upload reuses first's identifier, so the test expects a replacement: two
        // records remain, and first holds Version 2.
        await snapshots.UploadSnapshot(new SnapshotCollection.SnapshotRecord { Identifier = first, Timestamp = DateTime.UtcNow, Document = new BsonDocument("Version", 2) });

        Assert.Equal(2, (await snapshots.ListSnapshots().ToListAsync()).Count);
        Assert.Equal(2, (await snapshots.DownloadSnapshot(first))!.Document["Version"].AsInt32);
        await snapshots.DropSnapshot(first);
        // Dropping twice checks that dropping a snapshot that is already gone does not throw.
        await snapshots.DropSnapshot(first);
        Assert.Null(await snapshots.DownloadSnapshot(first));
        Assert.Equal(second, Assert.Single(await snapshots.ListSnapshots().ToListAsync()).Identifier);
    }

    [Fact]
    public async Task DatabaseUploaderStoresLoggedEntries()
    {
        // The log collection and the workspace use two different databases, so every entry read
        // back comes from the uploader alone.
        var collection = fixture.NewDatabase().GetCollection<BsonDocument>("Logs");
        var workspace = new Workspace(fixture.NewDatabase());
        var center = (LogCenter)workspace.InstallWorkspaceService(typeof(LogCenter));
        center.LogHandlers[typeof(DatabaseUploader)] = new DatabaseUploader(collection, SerializationTests.NewContext());
        await workspace.Startup();
        var entity = workspace.CreateObject<Entity>();
        var logger = entity.EnsureLogger();
        logger.AuthorName = "Uploader";
        logger.LogWarning("stored {Number}", 1);
        logger.LogDetails(LogLevel.Error, "with details", details => details.Code = 5);
        await workspace.Shutdown();

        var entries = await collection.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync();
        Assert.Equal(["Warning|stored 1|Uploader", "Error|with details|Uploader"],
            entries.Select(entry => $"{entry["Level"]}|{entry["Message"]}|{entry["AuthorName"]}"));
        Assert.All(entries, entry => Assert.Equal(entity.Identifier, entry["AuthorId"].AsGuid));
        // The details are expected as a nested document, with Code stored under a "!Value" field.
        Assert.Equal(5, entries[1]["Details"]["Code"]["!Value"].AsInt32);
    }
}
