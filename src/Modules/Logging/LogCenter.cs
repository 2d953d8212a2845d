using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Veltedor.Kernel;

namespace Veltedor.Modules.Logging
{
    public class LogCenter : WorkspaceService
    {
        public IDictionary<System.Type, ILogHandler> LogHandlers { get; } = new ConcurrentDictionary<System.Type, ILogHandler>();

        public void SubmitLog(LogItem log, bool emergent = false)
        {
            // Emergent entries, and any the channel refuses, are handled at once on the caller's
            // thread. An unbounded channel refuses writes only after Shutdown completes the
            // writer.
            if (emergent || !_channel.Writer.TryWrite(log))
                HandleLog(log);
        }

        private void HandleLog(LogItem log)
        {
            // A handler that throws, such as an upload to an unreachable database, loses only its
            // own handling of this entry; the other handlers and later entries still run.
            foreach (var (_, handler) in LogHandlers)
                try { handler.HandleLog(log); } catch (Exception) { }
            
            // Recycled only after every handler has run, so no handler may keep the item after
            // HandleLog returns.
            LogItem.Recycle(log);
        }

        private readonly Channel<LogItem> _channel = Channel.CreateUnbounded<LogItem>();
        private Task? _distributor;


        protected override Task Startup()
        {
            _distributor = Task.Factory.StartNew(
                async () =>
                {
                    await foreach (var log in _channel.Reader.ReadAllAsync())
                        HandleLog(log);
                },
                TaskCreationOptions.LongRunning
            ).Unwrap();
            
            return Task.CompletedTask;
        }

        protected override async Task Shutdown()
        {
            // The exchange makes a second Shutdown await a completed task, and TryComplete leaves a
            // completed writer as it is. Completing the writer lets ReadAllAsync drain the queued
            // entries and then end.
            Task distributor = Interlocked.Exchange(ref _distributor, null) ?? Task.CompletedTask;
            _channel.Writer.TryComplete();
            await distributor;
        }
    }
}
