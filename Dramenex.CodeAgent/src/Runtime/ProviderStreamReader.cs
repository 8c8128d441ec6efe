/*
 * Reads one line from a provider's streaming response under a deadline: 60 seconds before the
 * first event and 90 seconds between later ones.
 */
namespace Dramenex.CodeAgent.Runtime;

internal static class ProviderStreamReader
{
	internal static readonly TimeSpan FirstEventTimeout = TimeSpan.FromSeconds(60);
	internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(90);

	internal static async Task<string?> ReadLineAsync(
		StreamReader reader,
		bool awaitingFirstLine,
		CancellationToken cancellationToken)
	{
		var timeout = awaitingFirstLine ? FirstEventTimeout : IdleTimeout;
		using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutCts.CancelAfter(timeout);
		// The linked source cancels on either the caller's token or the timer. The filter lets
		// caller cancellation propagate and turns only a timer expiry into a TimeoutException.
		try
		{
			return await reader.ReadLineAsync(timeoutCts.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException(
				$"Provider stream timed out waiting for {(awaitingFirstLine ? "its first event" : "its next event")} after {timeout.TotalSeconds:0} seconds.",
				exception);
		}
	}
}
