/*
 * Tests logging in a development workspace, where an installed LogCenter passes entries to every
 * registered handler and ListHandler records each one as a line of pipe-separated fields. Entries
 * come from a logger component on an entity, from loggers a LogSource hands out, and from
 * PlatformException converted into a log item. Most lines are checked only after Shutdown, by
 * which point queued entries have reached the handler.
 */
using Microsoft.Extensions.Logging;
using Veltedor.Framework;
using Veltedor.Kernel;
using Veltedor.Modules.Developing;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Logging;

namespace Veltedor.Tests;

public class LoggingTests
{
    /// <summary>
    /// Handlers are registered before Startup and keyed by their type, so setting one type again
    /// replaces its handler.
    /// </summary>
    private static async Task<(DevelopmentWorkspace, LogCenter, ListHandler)> StartWorkspace()
    {
        var workspace = new DevelopmentWorkspace();
        var center = (LogCenter)workspace.InstallWorkspaceService(typeof(LogCenter))!;
        var handler = new ListHandler();
        center.LogHandlers[typeof(ListHandler)] = handler;
        // A handler that always fails keeps neither the others nor later entries from being handled.
        center.LogHandlers[typeof(FailingHandler)] = new FailingHandler();
        await workspace.Startup();
        return (workspace, center, handler);
    }

    [Fact]
    public async Task LoggerComponentSubmitsEntriesToTheLogCenter()
    {
        var (workspace, _, handler) = await StartWorkspace();
        var entity = workspace.CreateObject<Entity>();
        var logger = entity.EnsureLogger();
        // The author name fills the third field of every line, after the entity's identifier.
        logger.AuthorName = "Tester";

        // Debug entries are below the level that gets through, so this line never appears.
        logger.LogDebug("dropped");
        // Nested scopes are joined outermost first, giving "Outer>Inner" in the scope field.
        using (logger.BeginScope("Outer"))
        using (logger.BeginScope("Inner"))
            logger.LogWarning("inside {Count}", 3);
        // The details callback sets Size, which the handler writes as "Size=5" in the details
        // field.
        logger.LogDetails(LogLevel.Information, "details", details => details.Size = 5);
        logger.LogException(new InvalidOperationException("broken"), "failed");
        // Critical entries skip the queue and reach the handlers before the call returns.
        logger.LogCritical("urgent");
        // Checked before Shutdown while other entries may still be queued, so only the critical
        // entry is sure to be there.
        lock (handler.Messages) Assert.Contains("urgent", handler.Messages);
        await workspace.Shutdown();

        var author = $"|{entity.Identifier}|Tester|";
        // Fields are level, author id, author name, scopes, message, details and exception
        // message; the urgent line is left out because it reached the handler earlier than the
        // queued ones.
        Assert.Equal([
            $"Warning{author}Outer>Inner|inside 3||",
            $"Information{author}|details|Size=5|",
            $"Error{author}|failed||broken"
        ], handler.Lines.Where(line => !line.Contains("urgent")));
    }

    [Fact]
    public async Task LogSourceHandsOutRecordersNamedByKeyOrRequester()
    {
        var (workspace, _, handler) = await StartWorkspace();
        var entity = workspace.CreateObject<Entity>();
        var source = entity.AttachComponent<LogSource>();

        // The key "Named" becomes the author name of the logger handed out.
        var named = (ILogger)((IInjectionProvider)source).GetInjection(typeof(ILogger), "Named")!;
        // Without a key, the requester's type name, here LoggingTests, becomes the author name.
        var unnamed = source.GetInjection(null, new InjectionRequester(this));
        using (named.BeginScope("Work"))
            named.LogInformation("from key");
        named.LogTrace("dropped");
        unnamed.LogWarning("from requester");
        await workspace.Shutdown();

        Assert.Equal([
            $"Information|{entity.Identifier}|Named|Work|from key||",
            $"Warning|{entity.Identifier}|{nameof(LoggingTests)}||from requester||"
        ], handler.Lines);
        // Any type other than ILogger is refused with a plain Exception.
        Assert.Throws<Exception>(() => ((IInjectionProvider)source).GetInjection(typeof(string)));
    }

    /// <summary>
    /// Throws on every entry, so every line above is handled in spite of it.
    /// </summary>
    private class FailingHandler : ILogHandler
    {
        public void HandleLog(LogItem log) => throw new InvalidOperationException("unreachable");
    }

    [Fact]
    public void PlatformExceptionBecomesAnErrorEntry()
    {
        var author = Guid.NewGuid();
        // The details callback sets Code through dynamic, and it is read back from the log's
        // Details under the same name.
        var exception = new PlatformException("failed", details => ((dynamic)details).Code = 7) { AuthorId = author, AuthorName = "Core" };
        var critical = new PlatformException("fatal") { IsCritical = true };

        var log = exception.ToLog();
        // Converting twice returns the same log instance.
        Assert.Same(log, exception.ToLog());
        Assert.Equal((LogLevel.Error, "failed", author, "Core", (object?)7), (log.Level, log.Message, log.AuthorId, log.AuthorName, log.Details["Code"]));
        // IsCritical raises the level from Error to Critical.
        Assert.Equal(LogLevel.Critical, critical.ToLog().Level);
    }
}
