/*
 * Wraps the account endpoints under /v1/auth, one thin method each over a private Wire, and
 * declares the request and answer shapes they carry. Each method passes an HTTP verb, a fixed path
 * and a body, or null where there is none; the ones typed Task<T> read the answer into that type.
 * Data moves between calls through these types: the terms answer supplies the Document and Version
 * pairs that a registration sends back as AcceptedTerms, and the RefreshToken inside AuthTokensDto
 * is what RefreshAsync and LogoutAsync send back.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Api;

/// <summary>Sign-up, sign-in, tokens and the account's second factor, under <c>/v1/auth</c>.</summary>
public sealed class AuthClient(HttpClient http)
{
    /// <summary>
    /// One Wire per client, built on the HttpClient handed in; every method below sends through it,
    /// so its settings hold for all of them.
    /// </summary>
    private readonly Wire _wire = new(http);

    /// <summary>
    /// Forwards to the shared Wire instead of keeping a flag of its own, so a change applies to
    /// every later call on this client.
    /// </summary>
    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<CurrentTermsResponseDto> GetCurrentTermsAsync(CancellationToken cancel) =>
        _wire.SendAsync<CurrentTermsResponseDto>(HttpMethod.Get, "/v1/auth/terms", null, cancel);

    public Task RegisterAsync(RegisterRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/register", body, cancel);

    public Task ResendVerificationAsync(EmailRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/verification/resend", body, cancel);

    public Task<AuthSessionResponseDto> VerifyEmailAsync(VerifyEmailRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<AuthSessionResponseDto>(HttpMethod.Post, "/v1/auth/verification", body, cancel);

    public Task<AuthSessionResponseDto> LoginAsync(LoginRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<AuthSessionResponseDto>(HttpMethod.Post, "/v1/auth/login", body, cancel);

    public Task<AuthTokensDto> RefreshAsync(RefreshTokenRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<AuthTokensDto>(HttpMethod.Post, "/v1/auth/refresh", body, cancel);

    public Task LogoutAsync(RefreshTokenRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/logout", body, cancel);

    public Task ForgotPasswordAsync(EmailRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/password/forgot", body, cancel);

    public Task ResetPasswordAsync(ResetPasswordRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/password/reset", body, cancel);

    public Task<AccountDto> GetCurrentAccountAsync(CancellationToken cancel) =>
        _wire.SendAsync<AccountDto>(HttpMethod.Get, "/v1/auth/me", null, cancel);

    /// <summary>
    /// Sends the password and answers a Secret with its OtpauthUri; the confirmation, step-up and
    /// disable calls below each take a Code string that the caller supplies.
    /// </summary>
    public Task<TotpEnrolmentResponseDto> BeginTotpEnrolmentAsync(PasswordConfirmationRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<TotpEnrolmentResponseDto>(HttpMethod.Post, "/v1/auth/totp/enrolment", body, cancel);

    public Task<TotpConfirmationResponseDto> ConfirmTotpEnrolmentAsync(TwoFactorCodeRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<TotpConfirmationResponseDto>(HttpMethod.Post, "/v1/auth/totp/confirmation", body, cancel);

    public Task<StepUpResponseDto> StepUpAsync(TwoFactorCodeRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<StepUpResponseDto>(HttpMethod.Post, "/v1/auth/step-up", body, cancel);

    public Task DisableTotpAsync(TwoFactorCodeRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/auth/totp/disable", body, cancel);
}

public enum TermsDocument { TermsOfUse, PrivacyPolicy }

/// <summary>
/// Under a converter that honours JsonStringEnumMemberNameAttribute, such as TolerantEnumConverter,
/// PtBR travels as pt-BR and En as en; no converter is attached here, so the serializer options in
/// use decide.
/// </summary>
public enum RegisterRequestDtoLocale { En, [JsonStringEnumMemberName("pt-BR")] PtBR }

public enum AccountDtoLocale { En, [JsonStringEnumMemberName("pt-BR")] PtBR }

public enum AccountKind { Player, Admin }

public enum StaffRole { Owner, Admin, Moderator, Support }

public sealed class CurrentTermsResponseDto
{
    public ICollection<CurrentTermsDto> Documents { get; set; } = [];
    public bool OpenRegistration { get; set; }
}

public sealed class CurrentTermsDto
{
    public TermsDocument Document { get; set; }
    public int Version { get; set; }
}

/// <summary>
/// Same shape as CurrentTermsDto; RegisterRequestDto lists these to say which document versions the
/// new account accepts, so a caller copies Document and Version across from the terms answer.
/// </summary>
public sealed class TermsVersionDto
{
    public TermsDocument Document { get; set; }
    public int Version { get; set; }
}

public sealed class RegisterRequestDto
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public RegisterRequestDtoLocale Locale { get; set; }
    public ICollection<TermsVersionDto> AcceptedTerms { get; set; } = [];
    public string? AccessCode { get; set; }
}

public sealed class EmailRequestDto
{
    public string Email { get; set; } = "";
}

public sealed class VerifyEmailRequestDto
{
    public string Email { get; set; } = "";
    public string Code { get; set; } = "";
}

public sealed class LoginRequestDto
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? TwoFactorCode { get; set; }
}

public sealed class RefreshTokenRequestDto
{
    public string RefreshToken { get; set; } = "";
}

public sealed class ResetPasswordRequestDto
{
    public string Email { get; set; } = "";
    public string Code { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

/// <summary>
/// Both parts start as new objects, so an answer that omits one still gives an empty, non-null
/// value; an explicit JSON null would still set null.
/// </summary>
public sealed class AuthSessionResponseDto
{
    public AccountDto Account { get; set; } = new();
    public AuthTokensDto Tokens { get; set; } = new();
}

/// <summary>
/// Each token carries its own expiry; RefreshAsync sends RefreshToken back and answers a new
/// AuthTokensDto, and LogoutAsync sends the same field.
/// </summary>
public sealed class AuthTokensDto
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset RefreshTokenExpiresAt { get; set; }
}

/// <summary>
/// StaffRole, PendingEmail and DeletionEffectiveAt are nullable and stay null when the answer omits
/// them; Kind and Locale are non-null enums that fall to their first members, Player and En, when
/// omitted.
/// </summary>
public sealed class AccountDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public AccountDtoLocale Locale { get; set; }
    public bool EmailVerified { get; set; }
    public AccountKind Kind { get; set; }
    public StaffRole? StaffRole { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public string? PendingEmail { get; set; }
    public DateTimeOffset? DeletionEffectiveAt { get; set; }
}

public sealed class PasswordConfirmationRequestDto
{
    public string Password { get; set; } = "";
}

public sealed class TwoFactorCodeRequestDto
{
    public string Code { get; set; } = "";
}

public sealed class TotpEnrolmentResponseDto
{
    public string Secret { get; set; } = "";
    public string OtpauthUri { get; set; } = "";
}

public sealed class TotpConfirmationResponseDto
{
    public ICollection<string> RecoveryCodes { get; set; } = [];
}

public sealed class StepUpResponseDto
{
    public DateTimeOffset StepUpExpiresAt { get; set; }
}
