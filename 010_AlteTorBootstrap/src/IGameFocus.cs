namespace AlteTor.Bootstrap;

/// <summary>Asks the running game to take the foreground. Asynchronous: the caller waits only for the
/// game's one-line answer, never for the window. Bootstrap-only, as the other seams: the answer rides the
/// named pipe the game's hello named.</summary>
public interface IGameFocus
{
	/// <returns>True when the game answered. A closed pipe, a timeout, or a refusal is false.</returns>
	Task<bool> FocusAsync(string pipe, TimeSpan timeout, CancellationToken cancel);
}
