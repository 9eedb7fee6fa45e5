using AlteTor.Api.Premium;
using AlteTor.Contracts.Api;
using AlteTor.Core;
using AlteTor.Localization;

namespace AlteTor.App.Premium;

/// <summary>
/// Whether an action gated by a numeric plan limit may open, and why not. The limits themselves are
/// server configuration; this only compares a count the screen already holds against the limit the
/// server handed out, so a screen can grey a button before the player spends a press learning the
/// answer.
/// </summary>
public static class PlanGate
{
	/// <summary>
	/// <paramref name="limit"/> for the player's plan with <paramref name="used"/> already counted.
	/// A null maximum is unlimited; a maximum of zero means the plan has none, in which case the
	/// reason says premium rather than "reached your limit of 0", which tells the free player
	/// nothing about how to get further.
	/// </summary>
	public static GateDecision Decide(PremiumPlan plan, PlanLimit limit, int used)
	{
		ArgumentNullException.ThrowIfNull(limit);
		// Any plan other than Premium is held to the free limit.
		var premium = plan == PremiumPlan.Premium;
		var max = premium ? limit.Premium : limit.Free;
		// Checked before the unlimited case, and for either plan: with Free = 0 and Premium = 5, a
		// free player is told premium is required rather than "0 of 0".
		if (max == 0)
		{
			return new GateDecision(false, L.Premium.Gate.RequiresPremium);
		}
		// Open while strictly below the limit: with max 3, used 2 opens and used 3 closes as "3 of
		// 3"; a count already past the limit, such as 4, is closed too.
		return max is null || used < max.Value
			? GateDecision.Open
			: new GateDecision(false, Reached(limit.Limited, premium, used, max.Value));
	}

	/// <summary>
	/// Closed for every free player, with the one sentence that says premium is what it is about --
	/// for the actions no limit count describes, which is a different question to <see cref="Decide"/>'s.
	/// </summary>
	public static GateDecision PremiumOnly(PremiumPlan plan) =>
		plan == PremiumPlan.Premium ? GateDecision.Open : new GateDecision(false, L.Premium.Gate.RequiresPremium);

	/// <summary>
	/// Whether a refused request was refused for the player's plan -- either its capability, or one
	/// of its limits -- and so whether someone is entitled to be asked how to get past the refusal.
	/// A screen whose endpoint answers both an administrator and a player offers that choice only for
	/// a refusal this names; every other refusal is the question of having no such right at all.
	/// </summary>
	public static bool IsPlanRefusal(AppError error)
	{
		ArgumentNullException.ThrowIfNull(error);
		// Exact, case-sensitive codes; any other refusal is not about the plan.
		return error.Code is "PREMIUM_REQUIRED" or "PLAN_LIMIT_REACHED";
	}

	// one sentence per limit, varied by who holds the plan -- a free player is shown what premium
	// would lift and a premium player is shown simply that the number is their ceiling.
	private static Msg Reached(PlanLimited limited, bool premium, int used, int max) =>
		limited switch
		{
			PlanLimited.ProductiveBuildings when premium => L.Premium.Gate.Premium.ProductiveBuildings(used, max),
			PlanLimited.ProductiveBuildings => L.Premium.Gate.Free.ProductiveBuildings(used, max),
			PlanLimited.Bases when premium => L.Premium.Gate.Premium.Bases(used, max),
			PlanLimited.Bases => L.Premium.Gate.Free.Bases(used, max),
			PlanLimited.OpenContracts when premium => L.Premium.Gate.Premium.OpenContracts(used, max),
			PlanLimited.OpenContracts => L.Premium.Gate.Free.OpenContracts(used, max),
			_ when premium => L.Premium.Gate.Premium.OpenOrders(used, max),
			_ => L.Premium.Gate.Free.OpenOrders(used, max),
		};
}
