/*
 * Tests DevelopmentWorkspace. A LogCenter workspace service is installed, started and stopped
 * across two runs, and must deliver a queued entry once. Entities and components are attached,
 * detached and injected through dependency and injection attributes. Async create and delete hooks
 * finish before the call returns. BatchOperationContext waits end on Complete, and a user service
 * starts and stops only while the workspace runs. The nested Car, Engine, Journal and Garage types
 * are fixtures for these tests, and ListHandler collects delivered log text.
 */
using Veltedor.Framework;
using Veltedor.Kernel;
using Veltedor.Modules.Developing;
using Veltedor.Modules.Logging;

namespace Veltedor.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// Records its attach hook and asks for an ensured Spark injection, so attaching an Engine also
    /// provides a Spark.
    /// </summary>
    public class Engine : Component
    {
        public bool Attached;
        protected override void OnAttach() => Attached = true;

        [ComponentInjection(IsEnsured = true)]
        public Spark? Spark;
    }

    public class Wheel : Component;

    public class Spark : Component;

    public class Seat : Component;

    public class Car : Entity
    {
        /// <summary>
        /// A plain dependency stays null until an Engine is attached.
        /// </summary>
        [ComponentDependency]
        public Engine? Engine { get; set; }

        /// <summary>
        /// IsEnsuring makes a Wheel attach when the Car is created.
        /// </summary>
        [ComponentDependency(IsEnsuring = true)]
        public Wheel? Wheel { get; set; }

        /// <summary>
        /// The test checks only that this matches the Seat returned by RequireComponent.
        /// </summary>
        [ComponentInjection(IsEnsured = true)]
        public Seat? Seat { get; set; }
    }

    /// <summary>
    /// Hooks that finish only after awaiting, and note whether the workspace was still bound.
    /// </summary>
    public class Journal : Entity
    {
        public readonly List<string> Steps = [];

        protected override async Task OnCreate()
        {
            await Task.Delay(10);
            Steps.Add("created");
        }

        protected override async Task OnStop(IBatchOperationContext context)
        {
            await Task.Delay(10);
            Steps.Add($"stopped {Workspace is not null}");
        }

        protected override async Task OnDelete()
        {
            await Task.Delay(10);
            Steps.Add($"deleted {Workspace is not null}");
        }
    }

    public class Garage : Service
    {
        /// <summary>
        /// Counted so the test can see how often the start and stop hooks ran.
        /// </summary>
        public int Starts, Stops;

        protected override Task OnStart(IBatchOperationContext context)
        {
            Starts++;
            return Task.CompletedTask;
        }

        protected override Task OnStop(IBatchOperationContext context)
        {
            Stops++;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task WorkspaceServiceIsStartedByStartup()
    {
        var workspace = new DevelopmentWorkspace();
        // Returns the installed instance as a plain object, which is cast to LogCenter.
        var center = (LogCenter)workspace.InstallWorkspaceService(typeof(LogCenter))!;
        Assert.Same(center, workspace.GetService<LogCenter>());

        await workspace.Startup();
        var handler = new ListHandler();
        // Registered after Startup, keyed by the handler's own type.
        center.LogHandlers[typeof(ListHandler)] = handler;
        // Queued entries reach handlers only through the distributor that Startup starts.
        center.SubmitLog(LogItem.Allocate(Microsoft.Extensions.Logging.LogLevel.Information, "queued", DateTime.Now, Guid.Empty, null, null, null));
        await workspace.Shutdown();
        // A second run starts and stops LogCenter again.
        await workspace.Startup();
        await workspace.Shutdown();

        // The entry reaches the handler once, even over two start and stop runs.
        Assert.Equal(["queued"], handler.Messages);
        Assert.True(workspace.UninstallWorkspaceService(typeof(LogCenter)));
        Assert.Null(workspace.GetService<LogCenter>());
    }

    [Fact]
    public void ComponentsAreAttachedDetachedAndInjected()
    {
        var workspace = new DevelopmentWorkspace();
        var car = workspace.CreateObject<Car>();
        var other = workspace.CreateObject<Car>();

        // Each created object gets its own identifier.
        Assert.NotEqual(car.Identifier, other.Identifier);
        Assert.Same(car, workspace.GetObject<Car>(car.Identifier));
        Assert.Same(workspace, car.Workspace);
        // The ensuring dependency was attached while the entity was created.
        Assert.NotNull(car.Wheel);
        Assert.Same(car.Wheel, car.GetComponent<Wheel>());
        Assert.Null(car.Engine);

        var engine = car.AttachComponent<Engine>();
        Assert.True(engine.Attached);
        // Ensured component injections, of the entity and of a component, attach what is missing.
        Assert.Same(car.RequireComponent<Seat>(), car.Seat);
        Assert.Same(car.RequireComponent<Spark>(), engine.Spark);
        Assert.Same(car, engine.Entity);
        Assert.Same(engine, car.Engine);
        Assert.Same(engine, car.RequireComponent<Engine>());
        Assert.Same(engine, car.EnsureComponent<Engine>());
        // Components are workspace objects too and can be found by identifier.
        Assert.Same(engine, workspace.GetObject(engine.Identifier));

        Assert.True(car.DetachComponent<Engine>());
        // A second detach finds nothing and returns false.
        Assert.False(car.DetachComponent<Engine>());
        Assert.Null(car.Engine);
        // Detaching also removes the component from the workspace's object lookup.
        Assert.Null(workspace.GetObject(engine.Identifier));
        // RequireComponent throws a plain Exception when the component is missing.
        Assert.Throws<Exception>(() => car.RequireComponent<Engine>());
        // EnsureComponent attaches a new Engine rather than reviving the detached one.
        Assert.NotSame(engine, car.EnsureComponent<Engine>());
    }

    [Fact]
    public void AsynchronousHooksFinishBeforeCreateAndDeleteReturn()
    {
        var workspace = new DevelopmentWorkspace();
        var journal = workspace.CreateObject<Journal>();
        Assert.Equal(["created"], journal.Steps);
        // OnDelete records "deleted True", so the Workspace is still set during the hook and is
        // cleared only afterward.
        Assert.True(workspace.DeleteObject(journal.Identifier));
        Assert.Equal(["created", "deleted True"], journal.Steps);
        Assert.Null(journal.Workspace);
    }

    [Fact]
    public void CompletingTheWholeBatchEndsTheWaitsOnEachObject()
    {
        var workspace = new DevelopmentWorkspace();
        var context = new BatchOperationContext();
        // Wait returns a task tied to this object within the batch.
        var before = context.Wait(workspace.CreateObject<Entity>());
        context.Complete();

        Assert.True(before.IsCompleted);
        // A wait started after Complete is already finished.
        Assert.True(context.Wait(workspace.CreateObject<Entity>()).IsCompleted);
    }

    [Fact]
    public async Task UserServiceIsInstalledEnabledAndUninstalled()
    {
        var workspace = new DevelopmentWorkspace();
        var garage = workspace.InstallService<Garage>()!;
        Assert.Same(garage, workspace.GetService<Garage>());
        Assert.Same(garage, workspace.GetObject(garage.Identifier));

        // While the workspace is stopped only the flag changes.
        garage.Enable = true;
        // Toggling Enable before Startup never calls OnStart.
        garage.Enable = false;
        Assert.Equal(0, garage.Starts);

        // Enable is false here, so Startup leaves the Garage stopped.
        await workspace.Startup();
        garage.Enable = true;
        // Setting true a second time does not start it again, which is why Starts stays 1.
        garage.Enable = true;
        garage.Enable = false;
        Assert.Equal((1, 1), (garage.Starts, garage.Stops));

        // Car is an entity, not a service, so installing it throws.
        Assert.Throws<ArgumentException>(() => workspace.InstallService(typeof(Car)));
        // An array type cannot be created as an object.
        Assert.Throws<ArgumentException>(() => workspace.CreateObject(typeof(Garage[])));

        // The second uninstall finds nothing and returns false.
        Assert.True(workspace.UninstallService<Garage>());
        Assert.False(workspace.UninstallService<Garage>());
        Assert.Null(workspace.GetService<Garage>());
        // Uninstalling also removes the service from the object lookup.
        Assert.Null(workspace.GetObject(garage.Identifier));
    }
}

/// <summary>
/// Keeps every entry's text, since handled items go back to the pool.
/// </summary>
public class ListHandler : ILogHandler
{
    /// <summary>
    /// Message text only, in delivery order.
    /// </summary>
    public readonly List<string> Messages = [];
    /// <summary>
    /// One pipe-separated line per entry holding every field, for comparing full output.
    /// </summary>
    public readonly List<string> Lines = [];

    public void HandleLog(LogItem log)
    {
        // One lock guards appends to both lists.
        lock (Messages)
        {
            Messages.Add(log.Message);
            var scopes = new List<string>();
            // Walks up the UpperScope chain, inserting at the front so the outermost scope comes
            // first; an entry in scope B inside A gives "A>B".
            for (var scope = log.Scope; scope is not null; scope = scope.UpperScope) scopes.Insert(0, scope.Message);
            // Details become key=value pairs joined by commas, and the last field is empty when
            // there is no exception.
            Lines.Add($"{log.Level}|{log.AuthorId}|{log.AuthorName}|{string.Join(">", scopes)}|{log.Message}|{string.Join(",", log.Details.Select(pair => $"{pair.Key}={pair.Value}"))}|{log.Exception?.Message}");
        }
    }
}
