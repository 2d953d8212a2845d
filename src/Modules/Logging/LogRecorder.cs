using Microsoft.Extensions.Logging;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Logging;

/// <summary>
/// ILogger handed out by a LogSource. Entries carry the source entity's identifier and the
/// recorder's own author name, and the innermost open scope is the last node of _scopes.
/// </summary>
public partial class LogRecorder : ILogger
{
    public LogRecorder(LogCenter logCenter, Guid authorId, string? authorName)
    {
        _logCenter = logCenter;
        AuthorId = authorId;
        AuthorName = authorName;
    }

    public Guid AuthorId { get; }
    public string? AuthorName { get; }

    public LogLevel MinimumSubmissionLevel { get; set; } = LogLevel.Information;
    public LogLevel MinimumEmergencyLevel { get; set; } = LogLevel.Critical;

    private readonly LogCenter _logCenter;
    private readonly LinkedList<LogScope> _scopes = new ();

    public bool IsEnabled(LogLevel logLevel) => logLevel >= MinimumSubmissionLevel;

    public IDisposable BeginScope<TState>(TState state) where TState : notnull
    {
        var scope = new LogScope(OnScopeDisposed)
        {
            BeginningTime = DateTime.Now,
            Message = state.ToString() ?? "Unknown",
            UpperScope = _scopes.Last?.Value
        };
        // As in LoggerComponent, the begin and end entries belong to the enclosing scope.
        this.LogTrace("Scope Begin: \"{Message}\".", scope.Message);
        _scopes.AddLast(scope);

        return scope;
    }

    private void OnScopeDisposed(LogScope scope)
    {
        _scopes.Remove(scope);
        TimeSpan elapsedTime = scope.EndingTime - scope.BeginningTime;
        this.LogTrace("Scope End: \"{Message}\". Elapsed Time: {Duration}", scope.Message, elapsedTime.ToSmartString());
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var log = LogItem.Allocate(logLevel, formatter(state, null), DateTime.Now, AuthorId, AuthorName, _scopes.Last?.Value, exception);
        _logCenter.SubmitLog(log, log.Level >= MinimumEmergencyLevel);
    }
}
