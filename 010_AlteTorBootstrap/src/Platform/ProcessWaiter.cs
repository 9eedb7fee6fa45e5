using System.Diagnostics;

namespace AlteTor.Bootstrap.Platform;

/// <summary>Waits for a process to exit; the process handle, not the pid, is what
/// makes the liveness check immune to pid reuse.</summary>
public sealed class ProcessWaiter : IProcessWaiter
{
	/// <inheritdoc />
	public async Task<bool> WaitForExitAsync(int id, TimeSpan timeout, CancellationToken cancel)
	{
		Process process;
		try
		{
			// No such process: nothing to wait for.
			process = Process.GetProcessById(id);
		}
		catch (ArgumentException)
		{
			// GetProcessById throws ArgumentException when no process has that id. A game that is
			// already gone counts as exited.
			return true;
		}

		using (process)
		{
			using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
			// TimeSpan.Zero times out at once; Timeout.InfiniteTimeSpan never does.
			wait.CancelAfter(timeout);
			try
			{
				// WaitForExitAsync also returns when the process already exited; the filter lets the
				// caller's own cancellation propagate, so only the timeout reports a failed wait.
				await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
				return true;
			}
			catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
			{
				return false;
			}
		}
	}
}
