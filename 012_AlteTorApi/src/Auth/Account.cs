namespace AlteTor.Api.Auth;

/// <summary>
/// The account the session is for — only what a screen may show, never a
/// credential (invariant 23).
/// </summary>
public sealed record Account(
    string Id,
    string Email,
    string Locale,
    bool EmailVerified,
    AccountKind Kind = AccountKind.Player,
    StaffRole? StaffRole = null,
    bool TwoFactorEnabled = false,
    string? PendingEmail = null,
    DateTimeOffset? DeletionEffectiveAt = null)
{
    /// <summary>Whether the console should open — the RULE mirrored for navigation, never the authorization.</summary>
    public bool IsStaff => Kind == AccountKind.Staff;
}
