// Example: a Workspace on MongoDB that logs through ConsolePrinter, saves its objects on shutdown and
// restores them in a second Workspace on the same database.
// Usage: dotnet run --project examples/WorkspaceExample -- <MongoDB connection string>

using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Veltedor.Framework;
using Veltedor.Kernel;
using Veltedor.Modules.Logging;
using Veltedor.Modules.Logging.Handlers;

var database = new MongoClient(args[0]).GetDatabase("VeltedorExample");

var workspace = new Workspace(database);
var logCenter = (LogCenter)workspace.InstallWorkspaceService(typeof(LogCenter));
logCenter.LogHandlers[typeof(ConsolePrinter)] = new ConsolePrinter();
await workspace.Startup();

var note = workspace.CreateObject<Note>();
note.Title = "Shopping";
note.Priority = 2;
note.Items.AddRange(["milk", "bread"]);

var logger = note.EnsureLogger();
logger.AuthorName = "Example";
logger.LogInformation("Created note \"{Title}\".", note.Title);
logger.LogDetails(LogLevel.Information, "Note contents.", details =>
{
    details.Priority = note.Priority;
    details.Items = string.Join(", ", note.Items);
});
using (logger.BeginScope("Saving"))
    logger.LogWarning("Shutting the workspace down.");
await workspace.Shutdown();

var restored = new Workspace(database);
await restored.Startup();
var loaded = restored.GetObject<Note>(note.Identifier)!;
Console.WriteLine($"Restored note {loaded.Identifier}: \"{loaded.Title}\", priority {loaded.Priority}, items {string.Join(", ", loaded.Items)}.");
await restored.Shutdown();

/// <summary>
/// An entity with a few data values, saved as a snapshot.
/// </summary>
public class Note : Entity
{
    public string Title = "";
    public int Priority;
    public List<string> Items { get; set; } = [];
}
