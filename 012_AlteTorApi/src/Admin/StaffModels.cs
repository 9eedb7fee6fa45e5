using AlteTor.Api.Auth;

namespace AlteTor.Api.Admin;

/// <summary>
/// A row in the Staff list (GET /admin/staff). We expose `status` rather than the
/// `is_active` column so this shape carries the deactivation grace period
/// (banned = deep-revoked, pending_deletion = within it, active otherwise) — the
/// account list surfaces it and the deactivate dialog's irreversibility copy keys off it.
/// `deactivated_at` is the raw column: pending_deletion is derived from it, so we can't
/// reconstruct "when deactivated" from `status` alone.
/// `last_sign_in_at` comes from auth.users.last_sign_in_at across the service-role
/// boundary (a NULL means never signed in).
/// </summary>
public sealed record StaffMember(
    Guid Id,
    string Email,
    StaffRole Role,
    StaffStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DeactivatedAt,
    bool TwoFactorEnabled,
    DateTimeOffset? LastSignInAt);

/// <summary>
/// One of a StaffMemberDetail's sessions — every non-soft-deleted staff_sessions row
/// for the member, live and already-revoked alike (the detail drawer shows both).
/// `IpAddress` is deliberately absent: the support-safe shape must not carry it.
/// `ExpiresAt` is the same effective-expiry we gate on (revoked_at || expires_at),
/// so the drawer never has to compare against the current time itself.
/// </summary>
public sealed record StaffSession(
    Guid Id,
    string? UserAgent,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastActiveAt,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// One of a StaffMemberDetail's API tokens — every non-soft-deleted staff_tokens row for
/// the member, live, expired, and revoked alike (the detail drawer shows all three).
/// `TokenHash` is deliberately absent: the support-safe shape must not carry it. The
/// plaintext token is only ever in the create response (body.token); it's never
/// persisted or returned again — only the hash is stored.
/// `RevokedAt` and `State` are the same effective-revoked/state we gate on, so the
/// drawer never has to compare against the current time itself.
/// </summary>
public sealed record StaffToken(
    Guid Id,
    string Name,
    IReadOnlyList<string> Scopes,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? RevokedAt,
    ScriptTokenState State);

/// <summary>
/// The staff_member detail drawer's payload (GET /admin/staff/{id}): the member plus
/// their sessions and API tokens — matching the Dashboard's staff drawer, which lists
/// sessions with a revoke action and API tokens with a revoke action too.
/// Sessions are ordered most-recently-active first; tokens are ordered most-recently-
/// created first.
/// </summary>
public sealed record StaffMemberDetail(StaffMember Member, IReadOnlyList<StaffSession> Sessions, IReadOnlyList<StaffToken> Tokens);

/// <summary>
/// The body a mutating admin endpoint (POST /admin/cancel, POST /admin/staff) accepts
/// alongside its X-Step-Up header (docs/backend/02-api.md §8) — the reason for the
/// action and the two-factor code that confirms it.
/// ToString prints only the reason's length, so the code never reaches a log line.
/// </summary>
public sealed record StaffStepUp(string Reason, string TwoFactorCode)
{
    /// <summary>
    /// Replaces the record's compiler-generated ToString, which would list every property including
    /// TwoFactorCode, so any log or string interpolation of this body shows only the reason's
    /// length. The doubled braces are escapes for literal braces in the interpolated string, so a
    /// Reason of "refund" prints as StaffStepUp { Reason = 6 chars }. Reason.Length is read
    /// directly, so a null Reason throws here rather than printing. Equality and with-copies still
    /// carry the code; only the text form hides it.
    /// </summary>
    public override string ToString() => $"StaffStepUp {{ Reason = {Reason.Length} chars }}";
}
