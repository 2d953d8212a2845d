/*
 * Pooled log entries. Allocate takes an item from a shared bag, or creates one, and sets every
 * field; Recycle clears it and returns it to the bag up to MaxPooledCount. LogCenter recycles an
 * entry after its handlers run, so a handler must not keep the LogItem after HandleLog returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Logging
{
    public class LogItem
    {
        private bool _isRecycled = false;
        private string _message = string.Empty;
        private Guid _authorId;
        private string? _authorName;
        private Exception? _exception;
        private LogLevel _level;
        private LogScope? _scope;
        private DateTime _time;
        public ExpandoDictionary Details { get; init; } = new ();

        /// <summary>
        /// Init accessors only work in object initializers, so Allocate and Recycle write the
        /// backing fields to reuse pooled items.
        /// </summary>
        public LogLevel Level   { get => _level;     init => _level     = value; }
        public string   Message { get => _message;   init => _message   = value; }
        public DateTime Time    { get => _time;      init => _time      = value; }
        public Guid   AuthorId  { get => _authorId;  init => _authorId  = value; }
        public string? AuthorName { get => _authorName; init => _authorName = value; }
        public LogScope? Scope  { get => _scope;     init => _scope     = value; }
        public Exception? Exception { get => _exception; init => _exception = value; }

        /// <summary>
        /// Defaults to twice the processor count, e.g. 16 on an 8-core machine; recycled items
        /// beyond that are left to the garbage collector.
        /// </summary>
        public static int MaxPooledCount { get; set; } = Environment.ProcessorCount * 2;
        
        private static readonly List<KeyValuePair<string, object>> EmptyData = [];
        private static readonly ConcurrentBag<LogItem> LogPool = [];

        /// <summary>
        /// Details is not reset here: it is empty on new items and cleared by Recycle on pooled
        /// ones.
        /// </summary>
        public static LogItem Allocate(LogLevel level, string message, DateTime time, Guid authorId, string? authorName, LogScope? scope, Exception? exception)
        {
            if (!LogPool.TryTake(out LogItem? log))
                log = new LogItem();

            log._level = level;
            log._message = message;
            log._time = time;
            log._authorId = authorId;
            log._authorName = authorName;
            log._isRecycled = false;
            log._scope = scope;
            log._exception = exception;
            return log;
        }

        public static void Recycle(LogItem log)
        {
            // A second Recycle of the same item returns here, so it is never pooled twice and
            // handed to two callers.
            if (log._isRecycled)
                return;

            log._isRecycled = true;
            log._level      = LogLevel.Information;
            log._message    = string.Empty;
            log._time       = default;
            log._authorId   = Guid.Empty;
            log._authorName = null;
            log._scope      = null;
            log._exception  = null;
            log.Details.Clear();

            if (LogPool.Count < MaxPooledCount)
                LogPool.Add(log);
        }
    }
}
