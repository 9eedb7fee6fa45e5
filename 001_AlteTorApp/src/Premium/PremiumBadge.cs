namespace AlteTor.App.Premium;

using AlteTor.Contracts.Api;

/// <summary>
/// What the badge shows: the plan believed for the followed
/// account, with the end of a timed plan where the server gave one.
/// </summary>
/// <param name="Plan">
/// The plan believed current for the account it last read or was
/// told about; an account not read yet is
/// <see cref="PremiumPlan.Free"/>.
/// </param>
/// <param name="EndsAt">
/// When the plan lapses, as the server last gave it; null is a free
/// account, or a plan read without an end.
/// </param>
public sealed record PremiumBadge(PremiumPlan Plan, DateTimeOffset? EndsAt)
{
    /// <summary>
    /// A free plan with no end: what a newly followed account shows
    /// until its plan has been read.
    /// </summary>
    public static PremiumBadge Free { get; } = new(PremiumPlan.Free, EndsAt: null);
}
