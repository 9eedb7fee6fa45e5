using AlteTor.Api.Auth;

namespace AlteTor.Api.Admin;

/// <summary>
/// The filters the interface offers, no more: who did it, what did they do, to what, between
/// which dates, or what did they type.
/// </summary>
public sealed record AuditFilter(
    string? ActorId = null,
    string? Action = null,
    string? TargetType = null,
    string? TargetId = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    string? Words = null)
{
    /// <summary>A filter with nothing set.</summary>
    public static AuditFilter None { get; } = new();
}

/// <summary>
/// Who wrote a row, resolved for display only.
/// </summary>
public sealed record AuditActor(string StaffAccountId, StaffRole? Role, string? Email);

/// <summary>
/// What an audit row was done to, as the pair the filter's TargetType and TargetId match against;
/// being a record, equal pairs compare equal.
/// </summary>
public sealed record AuditTarget(string Type, string Id);
