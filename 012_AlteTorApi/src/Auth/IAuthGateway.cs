namespace AlteTor.Api.Auth;

/// <summary>
/// The public sign-up, login and password calls. A refusal is raised as an exception; the
/// caller never reads a response body or a status code itself.
/// </summary>
public interface IAuthGateway
{
    Task<RegistrationTerms> GetTermsAsync(CancellationToken cancellationToken);

    Task RegisterAsync(Registration registration, CancellationToken cancellationToken);

    Task ResendVerificationAsync(string email, CancellationToken cancellationToken);

    /// <summary>
    /// Verifying the email returns a session, so no separate login has to follow sign-up.
    /// </summary>
    Task<AuthSession> VerifyEmailAsync(string email, string code, CancellationToken cancellationToken);

    Task<AuthSession> LoginAsync(string email, string password, string? twoFactorCode, CancellationToken cancellationToken);

    Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// Logout names the refresh token to end, not the access token.
    /// </summary>
    Task LogoutAsync(string refreshToken, CancellationToken cancellationToken);

    Task ForgotPasswordAsync(string email, CancellationToken cancellationToken);

    /// <summary>
    /// The code is the one ForgotPasswordAsync sent, matched with that same email.
    /// </summary>
    Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken);

    Task<Account> GetAccountAsync(CancellationToken cancellationToken);
}
