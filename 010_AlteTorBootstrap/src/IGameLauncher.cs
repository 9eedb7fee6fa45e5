using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>Bootstrap only: starts the game and collects its hello from the named pipe. The outcome names
/// the failure when the game never introduced itself.</summary>
public interface IGameLauncher
{
	/// <summary>
	/// helloPipe names the pipe the game must introduce itself on. Failure is null only when that
	/// hello arrived.
	/// </summary>
	Task<LaunchOutcome> LaunchAsync(string executable, IReadOnlyList<string> arguments, string workingDirectory, string helloPipe, CancellationToken cancel);
}
