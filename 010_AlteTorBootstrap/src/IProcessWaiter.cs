namespace AlteTor.Bootstrap;

/// <summary>Waits for a process, by its id, to exit. Also drives the update's "close the game" wait.
/// Bootstrap-only.</summary>
public interface IProcessWaiter
{
	/// <summary>
	/// True when the process exited, or when no process had that id. False only when the timeout
	/// elapsed first.
	/// </summary>
	Task<bool> WaitForExitAsync(int id, TimeSpan timeout, CancellationToken cancel);
}
