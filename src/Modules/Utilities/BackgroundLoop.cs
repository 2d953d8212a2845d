namespace Veltedor.Modules.Utilities;

/// <summary>
/// A loop that repeatedly runs an action on a background task until stopped
/// </summary>
public class BackgroundLoop(Func<CancellationToken, Task> action)
{
	private (Task Task, CancellationTokenSource Cancellation)? _worker;
	private readonly object _lock = new();

	public bool IsRunning => _worker.HasValue;
	/// <summary>
	/// Calls the action again each time it completes until cancellation; a cancellation exception
	/// ends the loop quietly.
	/// </summary>
	private async Task Execute(CancellationToken token)
	{
		try
		{
			while (!token.IsCancellationRequested)
				await action(token);
		}
		catch (OperationCanceledException) { }
	}

	public void Start()
	{
		// Checked and set under the lock, so two concurrent starts run one loop.
		lock (_lock)
		{
			if (_worker != null)
				return;

			CancellationTokenSource cancellation = new();

			Task task = Task.Factory.StartNew(
				async () => await Execute(cancellation.Token),
				cancellation.Token,
				TaskCreationOptions.LongRunning,
				TaskScheduler.Default
			).Unwrap();

			_worker = (task, cancellation);
		}
	}

	public async Task Stop()
	{
		(Task Task, CancellationTokenSource Cancellation)? worker;
		lock (_lock)
		{
			worker = _worker;
			_worker = null;
		}
		
		if (worker == null)
			return;

		// Only signals cancellation, then releases the source; the returned task does not wait for
		// the running action to finish.
		await worker.Value.Cancellation.CancelAsync();
		worker.Value.Cancellation.Dispose();
	}
}
