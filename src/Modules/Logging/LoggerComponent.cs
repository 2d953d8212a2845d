/*
 * Entity-attached logger that turns ILogger calls into pooled LogItems and submits them to the
 * LogCenter, with the entity's identifier as author. Open scopes are kept in a list whose last
 * node becomes each entry's scope. Entries at or above MinimumEmergencyLevel are submitted as
 * emergent.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Veltedor.Framework;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Logging;

public class LoggerComponent : Component, ILogger
{
    public Guid AuthorId => Entity.Identifier;
    public required LogCenter LogCenter { get; init; }
    public string? AuthorName { get; set; }

    public LogLevel MinimumSubmissionLevel { get; set; } = LogLevel.Information;
    public LogLevel MinimumEmergencyLevel { get; set; } = LogLevel.Critical;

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
        // The begin entry is logged before the scope is added, and the end entry after it is
        // removed, so both belong to the enclosing scope. With the default Information threshold
        // these Trace entries are dropped.
        this.LogTrace("Scope Begin: \"{Message}\".", scope.Message);
        _scopes.AddLast(scope);

        return scope;
    }

    private void OnScopeDisposed(LogScope scope)
    {
        // Remove finds the scope by value, so scopes disposed out of order are still taken out.
        _scopes.Remove(scope);
        TimeSpan elapsedTime = scope.EndingTime - scope.BeginningTime;
        this.LogTrace("Scope End: \"{Message}\". Elapsed Time: {Duration}", scope.Message, elapsedTime.ToSmartString());
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;
        
        // The formatter receives null for the exception, which travels separately in the entry for
        // handlers to render.
        var log = LogItem.Allocate(logLevel, formatter(state, null), DateTime.Now, AuthorId, AuthorName, _scopes.Last?.Value, exception);
        // Emergent entries are handled on the caller's thread instead of being queued; by default
        // this means Critical and above.
        LogCenter.SubmitLog(log, log.Level >= MinimumEmergencyLevel);
    }
    
    public void LogException(Exception exception, string? description = null, LogLevel level = LogLevel.Error, Action<dynamic>? details = null)
    {
        if (!IsEnabled(level))
            return;
        
        var log = LogItem.Allocate(level, description ?? "Exception Occurred.", DateTime.Now, AuthorId, AuthorName, _scopes.Last?.Value, exception);
        // The callback fills Details before submission; once submitted, the item may be handled
        // and recycled, so it must not be kept.
        details?.Invoke(log.Details);
        LogCenter.SubmitLog(log, log.Level >= MinimumEmergencyLevel);
    }

    public void LogDetails(LogLevel logLevel, string description, Action<dynamic> details)
    {
        if (!IsEnabled(logLevel))
            return;
        
        var log = LogItem.Allocate(logLevel, description, DateTime.Now, AuthorId, AuthorName, _scopes.Last?.Value, null);
        details.Invoke(log.Details);
        LogCenter.SubmitLog(log, log.Level >= MinimumEmergencyLevel);
    }
}

public static class LoggerComponentExtensions
{
    public static LoggerComponent? GetLogger(this Entity entity) => entity.GetComponent<LoggerComponent>();
    public static LoggerComponent RequireLogger(this Entity entity) => entity.RequireComponent<LoggerComponent>();
    public static LoggerComponent EnsureLogger(this Entity entity) => entity.EnsureComponent<LoggerComponent>();

    /// <summary>
    /// Returns the exception it was given so the call can sit inside a throw expression; a null
    /// logger logs nothing.
    /// </summary>
    public static TException Exception<TException>(this LoggerComponent? logger, TException exception, string? description = null, LogLevel level = LogLevel.Error, Action<dynamic>? details = null)
        where TException : Exception
    {
        logger?.LogException(exception, description, level, details);
        
        return exception;
    }
}
