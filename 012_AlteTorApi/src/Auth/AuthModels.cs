using System.Globalization;

namespace AlteTor.Api.Auth;

public sealed record AccountSession(
    Guid Id, bool Current, string? UserAgent, DateTimeOffset CreatedAt,
    DateTimeOffset LastActiveAt, DateTimeOffset? ExpiresAt);

public sealed record TotpEnrolment(
    string Secret, string OtpauthUri)
{
    // The TOTP secret is a credential — keep it out of logs, traces and
    // exception text; the otpauth link is effectively the same secret.
    public override string ToString() => "TotpEnrolment { }";
}
/// <summary>
/// Invariant culture keeps the lifetime and the round-trip ("O") expiry text the same whatever the
/// current culture is.
/// </summary>
public sealed record AuthTokens(
    string AccessToken, TimeSpan AccessTokenLifetime,
    string RefreshToken, DateTimeOffset RefreshTokenExpiresAt)
{
    // Both tokens are credentials; only their lifetimes are printed.
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"AuthTokens {{ AccessTokenLifetime = {AccessTokenLifetime}, RefreshTokenExpiresAt = {RefreshTokenExpiresAt:O} }}");
}
/// <summary>
/// The default record text of this type prints Tokens through AuthTokens' own override, so both
/// tokens stay hidden here as well.
/// </summary>
public sealed record AuthSession(Account Account, AuthTokens Tokens);
public sealed record TermsVersion(TermsDocument Document, int Version);

public sealed record RegistrationTerms(
    IReadOnlyList<TermsVersion> Documents, bool OpenRegistration);

/// <summary>
/// Accepted terms are printed only as a count.
/// </summary>
public sealed record Registration(
    string Email, string Password,
    string Locale,
    IReadOnlyList<TermsVersion> AcceptedTerms, string? AccessCode)
{
    // The password and access code stay out of the printed form.
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"Registration {{ Email = {Email}, Locale = {Locale}, AcceptedTerms = {AcceptedTerms.Count} }}");
}
