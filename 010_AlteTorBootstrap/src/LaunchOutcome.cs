using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>What trying to open the game came to. Failure is null when the game introduced itself;
/// otherwise it names the last step that went wrong.</summary>
public sealed record LaunchOutcome(Hello? Hello, string? Failure)
{
	/// <summary>
	/// Exactly one of the two is set: Started has no failure, and Failed has no hello.
	/// </summary>
	public static LaunchOutcome Started(Hello hello) => new(hello, null);

	public static LaunchOutcome Failed(string why) => new(null, why);
}
