namespace AlteTor.Api.Admin;

/// <summary>The charge refunded by staff, the account it belongs to, the premium time that came
/// off it and the resulting premium end.</summary>
public sealed record StaffRefunded(string ChargeId, Guid AccountId, long RemovedMs, DateTimeOffset? PremiumEndsAt, bool Late);
