namespace AlteTor.Api.Auth;

/// <summary>
/// What only the signed-in account can do to itself. Every call here is authenticated.
/// </summary>
public interface IAccountGateway
{
    /// <summary>
    /// Needs the current password and, when 2FA is on, a code; every other session this
    /// account holds is ended for safety.
    /// </summary>
    Task ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        string? twoFactorCode,
        CancellationToken cancellationToken);

    /// <summary>
    /// Starts an email change: the code arrives at the new address, not the old one. Needs a
    /// fresh 2FA when 2FA is turned on.
    /// </summary>
    Task RequestEmailChangeAsync(string newEmail, string? twoFactorCode, CancellationToken cancellationToken);

    /// <summary>
    /// Finishes it, ending every other session.
    /// </summary>
    Task ConfirmEmailChangeAsync(string code, CancellationToken cancellationToken);

    /// <summary>
    /// Lists this account's sessions, and their ids are what EndSessionAsync takes.
    /// </summary>
    Task<IReadOnlyList<AccountSession>> ListSessionsAsync(CancellationToken cancellationToken);

    /// <summary>Ends one session.</summary>
    Task EndSessionAsync(Guid id, CancellationToken cancellationToken);

    /// <summary>
    /// Ends every session, including this one, so the caller discards its own tokens.
    /// </summary>
    Task EndAllSessionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The account is scheduled for deletion, not removed.
    /// </summary>
    Task<DateTimeOffset> RequestDeletionAsync(string password, string? twoFactorCode, CancellationToken cancellationToken);

    /// <summary>
    /// Undoes a deletion that RequestDeletionAsync only scheduled; unlike the request, cancelling
    /// needs no password or two-factor code.
    /// </summary>
    Task CancelDeletionAsync(CancellationToken cancellationToken);
}
