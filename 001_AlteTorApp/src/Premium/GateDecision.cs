using AlteTor.Localization;

namespace AlteTor.App.Premium;

/// <summary>
/// What a screen shows about a premium-gated action before the player reaches a wall: the action is
/// open, or it is closed with the one sentence that says why.
/// </summary>
public sealed record GateDecision(bool Enabled, Msg? Reason)
{
	/// <summary>
	/// One shared instance; an open decision never carries a reason.
	/// </summary>
	public static GateDecision Open { get; } = new(true, null);
}
