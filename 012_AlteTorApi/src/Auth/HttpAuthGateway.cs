/*
 * Carries sign-up and sign-in traffic between the app's auth types and the API's wire DTOs. It
 * holds two AuthClient instances over one pipeline. The anonymous one serves terms, registration,
 * verification, login, refresh, logout and password reset. The authenticated one serves only
 * account lookup. Mapping is strict on the way out: an unknown locale or terms document throws
 * ArgumentException before any request is sent. On the way back it is lenient: unknown documents
 * are skipped, and unknown locales or roles fall back to a default. Token lifetimes are computed
 * against the injected TimeProvider when each response is mapped.
 */
using System.Globalization;
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Auth;

/// <summary>
/// The authentication gateway, over the typed <see cref="AuthClient"/>.
/// There is no session to keep, so none of it is stored here.
/// </summary>
public sealed class HttpAuthGateway : IAuthGateway
{
    /// <summary>
    /// Used by every call made before a session exists, and by refresh and logout, where the
    /// refresh token in the body is the credential.
    /// </summary>
    private readonly AuthClient _anonymous;
    /// <summary>
    /// Used only by GetAccountAsync.
    /// </summary>
    private readonly AuthClient _authenticated;
    private readonly ApiCaller _caller;
    /// <summary>
    /// Read only in ToTokens, so a test clock fixes what "now" means when lifetimes are computed.
    /// </summary>
    private readonly TimeProvider _time;

    public HttpAuthGateway(ApiPipeline pipeline, ApiCaller caller, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(time);

        _anonymous = new AuthClient(pipeline.Anonymous) { ReadResponseAsString = true };
        _authenticated = new AuthClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
        _time = time;
    }

    /// <summary>
    /// Unrecognised document kinds are dropped, not failed. For example, a reply listing terms of
    /// use, a privacy policy and some newer kind yields two TermsVersion entries. OpenRegistration
    /// is passed through unchanged.
    /// </summary>
    public async Task<RegistrationTerms> GetTermsAsync(CancellationToken cancellationToken)
    {
        TermsDocument document;
        CurrentTermsResponseDto answer = await _caller
            .CallAsync(token => _anonymous.GetCurrentTermsAsync(token), cancellationToken)
            .ConfigureAwait(false);

        var terms = new List<TermsVersion>();
        foreach (CurrentTermsDto current in answer.Documents)
        {
            if (ToDocument(current.Document) is { } known)
            {
                document = known;
                terms.Add(new TermsVersion(document, current.Version));
            }
        }

        return new RegistrationTerms(terms, answer.OpenRegistration);
    }

    public Task RegisterAsync(Registration registration, CancellationToken cancellationToken)
    {
        // The method is not async, so this check and the ArgumentExceptions thrown while building
        // the body surface directly to the caller, not as a faulted task.
        ArgumentNullException.ThrowIfNull(registration);

        // Locale matching is exact and case-sensitive: "pt-BR" maps, but "pt-br" or "EN" throws.
        var body = new RegisterRequestDto
        {
            Email = registration.Email,
            Password = registration.Password,
            Locale = registration.Locale switch
            {
                "en" => RegisterRequestDtoLocale.En,
                "pt-BR" => RegisterRequestDtoLocale.PtBR,

                // The wire enum has no fallback; an unknown code is a bug the view must not
                // have handed over, not one this layer should paper over with a guess.
                _ => throw new ArgumentException($"The API has no locale '{registration.Locale}'.", nameof(registration)),
            },
            AcceptedTerms =
            [
                .. registration.AcceptedTerms.Select(accepted => new TermsVersionDto
                {
                    Document = accepted.Document switch
                    {
                        TermsDocument.TermsOfUse => Contracts.Api.TermsDocument.TermsOfUse,
                        TermsDocument.PrivacyPolicy => Contracts.Api.TermsDocument.PrivacyPolicy,
                        _ => throw new ArgumentException($"Unknown document {accepted.Document}.", nameof(registration)),
                    },
                    Version = accepted.Version,
                }),
            ],
            AccessCode = registration.AccessCode,
        };

        // The lambda captures one prebuilt body, so the same DTO instance is sent each time
        // CallAsync invokes it.
        return _caller.CallAsync(token => _anonymous.RegisterAsync(body, token), cancellationToken);
    }

    public Task ResendVerificationAsync(string email, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _anonymous.ResendVerificationAsync(new EmailRequestDto { Email = email }, token),
            cancellationToken);

    /// <summary>
    /// A successful verification returns a full session, account plus tokens, through ToSession,
    /// just as LoginAsync does.
    /// </summary>
    public async Task<AuthSession> VerifyEmailAsync(string email, string code, CancellationToken cancellationToken) =>
        ToSession(await _caller.CallAsync(
            token => _anonymous.VerifyEmailAsync(new VerifyEmailRequestDto { Email = email, Code = code }, token),
            cancellationToken).ConfigureAwait(false));

    public async Task<AuthSession> LoginAsync(string email, string password, string? twoFactorCode, CancellationToken cancellationToken) =>
        ToSession(await _caller.CallAsync(
            token => _anonymous.LoginAsync(
                new LoginRequestDto { Email = email, Password = password, TwoFactorCode = twoFactorCode }, token),
            cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Only the token pair comes back here, not the account. The lifetime is worked out from the
    /// new access token and the moment this response is mapped.
    /// </summary>
    public async Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        ToTokens(await _caller.CallAsync(
            token => _anonymous.RefreshAsync(new RefreshTokenRequestDto { RefreshToken = refreshToken }, token),
            cancellationToken).ConfigureAwait(false));

    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _anonymous.LogoutAsync(new RefreshTokenRequestDto { RefreshToken = refreshToken }, token),
            cancellationToken);

    public Task ForgotPasswordAsync(string email, CancellationToken cancellationToken) =>
        _caller.CallAsync(token => _anonymous.ForgotPasswordAsync(new EmailRequestDto { Email = email }, token), cancellationToken);

    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _anonymous.ResetPasswordAsync(
                new ResetPasswordRequestDto { Email = email, Code = code, NewPassword = newPassword }, token),
            cancellationToken);

    /// <summary>
    /// ToAccount maps the wire Admin kind to Staff and every other kind to Player. An empty
    /// PendingEmail becomes null, and a role it does not recognise becomes null.
    /// </summary>
    public async Task<Account> GetAccountAsync(CancellationToken cancellationToken) =>
        ToAccount(await _caller.CallAsync(token => _authenticated.GetCurrentAccountAsync(token), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Used only by GetTermsAsync. Its null result is the signal to skip an entry.
    /// </summary>
    private static TermsDocument? ToDocument(Contracts.Api.TermsDocument document) => document switch
    {
        Contracts.Api.TermsDocument.TermsOfUse => TermsDocument.TermsOfUse,
        Contracts.Api.TermsDocument.PrivacyPolicy => TermsDocument.PrivacyPolicy,
        _ => null,
    };

    // An unknown locale reads back as English rather than refusing.
    internal static Account ToAccount(AccountDto dto) => new(
        Id: dto.Id.ToString("D", CultureInfo.InvariantCulture),
        Email: dto.Email,
        Locale: dto.Locale switch
        {
            AccountDtoLocale.PtBR => "pt-BR",
            _ => "en",
        },
        EmailVerified: dto.EmailVerified,
        Kind: dto.Kind == Contracts.Api.AccountKind.Admin ? AccountKind.Staff : AccountKind.Player,
        StaffRole: dto.StaffRole switch
        {
            Contracts.Api.StaffRole.Owner => StaffRole.Owner,
            Contracts.Api.StaffRole.Admin => StaffRole.Admin,
            Contracts.Api.StaffRole.Moderator => StaffRole.Moderator,
            Contracts.Api.StaffRole.Support => StaffRole.Support,
            _ => null, // A future role reads as "no role".
        },
        TwoFactorEnabled: dto.TwoFactorEnabled,
        PendingEmail: string.IsNullOrEmpty(dto.PendingEmail) ? null : dto.PendingEmail,
        DeletionEffectiveAt: dto.DeletionEffectiveAt);

    /// <summary>
    /// AccessTokenLifetime.Of receives the raw token, the server's stated expiry and the current
    /// UTC time from _time. The refresh expiry is copied as given.
    /// </summary>
    private AuthTokens ToTokens(AuthTokensDto dto) => new(
        AccessToken: dto.AccessToken,
        AccessTokenLifetime: AccessTokenLifetime.Of(dto.AccessToken, dto.AccessTokenExpiresAt, _time.GetUtcNow()),
        RefreshToken: dto.RefreshToken,
        RefreshTokenExpiresAt: dto.RefreshTokenExpiresAt);

    /// <summary>
    /// Shared by VerifyEmailAsync and LoginAsync. The account is mapped before the tokens, so the
    /// clock is read last.
    /// </summary>
    private AuthSession ToSession(AuthSessionResponseDto dto) =>
        new(ToAccount(dto.Account), ToTokens(dto.Tokens));
}
