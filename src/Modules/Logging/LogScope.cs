/*
 * A timed scope for log entries. Dispose acts only once and stamps EndingTime before invoking the
 * callback, so the callback can compute the elapsed time.
 */
using System;

namespace Veltedor.Modules.Logging
{
    public class LogScope(Action<LogScope>? onDisposed = null) : IDisposable
    {
        public required string   Message       { get; init; }
        public required DateTime BeginningTime { get; init; }
        public          DateTime EndingTime    { get; private set; }
        /// <summary>
        /// Links to the enclosing scope, forming the chain that ConsolePrinter walks.
        /// </summary>
        public LogScope?         UpperScope    { get; init; }

        public bool IsOngoing { get; private set; } = true;

        public void Dispose()
        {
            if (!IsOngoing)
                return;

            IsOngoing = false;
            EndingTime = DateTime.Now;
            onDisposed?.Invoke(this);
        }
    }
}
