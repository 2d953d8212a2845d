/*
 * Returns a token that becomes cancelled once the given delay, as a TimeSpan or in milliseconds,
 * has passed.
 */
namespace Veltedor.Modules.Utilities;

public static class AsyncTimeout
{
	public static CancellationToken CancelAfter(TimeSpan timeout)
	{
		CancellationTokenSource source = new();
		source.CancelAfter(timeout);
		return source.Token;
	}

	public static CancellationToken CancelAfter(int milliseconds)
	{
		CancellationTokenSource source = new();
		source.CancelAfter(milliseconds);
		return source.Token;
	}
}
