using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap.Platform;

/// <summary>The take-to-front on the client pipe the game's hello answer named. A refusal and a silence read
/// the same from here: the game was somewhere else when asked.</summary>
public sealed class PipeGameFocus : IGameFocus
{
	/// <inheritdoc />
	public Task<bool> FocusAsync(string pipe, TimeSpan timeout, CancellationToken cancel)
		=> LocalPipe.SendAsync(pipe, "focus", timeout, cancel);
}
