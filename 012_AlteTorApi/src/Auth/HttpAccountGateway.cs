/*
 * Carries account maintenance to the API: password and email changes, listing and ending sessions,
 * and requesting or cancelling deletion. Each method builds a request DTO from its arguments,
 * sends it through an AccountClient bound to the authenticated pipeline, and wraps that call in
 * the shared ApiCaller together with the caller's cancellation token. Responses are turned into
 * the app's own types, or cut down to the single value the caller needs. The constructor is the
 * only place that sets up the client and caller; after that, each call is independent of the
 * others.
 */
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Auth;

/// <summary>
/// The account-management gateway, over the typed <see cref="AccountClient"/>.
/// Every operation is authenticated; the API holds whatever state must survive a restart,
/// so nothing here does.
/// </summary>
public sealed class HttpAccountGateway : IAccountGateway
{
    private readonly AccountClient _client;
    private readonly ApiCaller _caller;

    public HttpAccountGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);

        // Every account call uses the authenticated pipeline. Reading responses as strings is
        // configured the same way in all three gateways.
        _client = new AccountClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <summary>
    /// The lambda hands the client whatever token CallAsync gives it. The outer cancellationToken
    /// only goes to CallAsync, so any cancellation that CallAsync adds reaches the HTTP call.
    /// </summary>
    public Task ChangePasswordAsync(string currentPassword, string newPassword, string? twoFactorCode, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _client.ChangePasswordAsync(
                new ChangePasswordRequestDto { CurrentPassword = currentPassword, NewPassword = newPassword, TwoFactorCode = twoFactorCode }, token),
            cancellationToken);

    public Task RequestEmailChangeAsync(string newEmail, string? twoFactorCode, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _client.RequestEmailChangeAsync(
                new ChangeEmailRequestDto { NewEmail = newEmail, TwoFactorCode = twoFactorCode }, token),
            cancellationToken);

    public Task ConfirmEmailChangeAsync(string code, CancellationToken cancellationToken) =>
        _caller.CallAsync(
            token => _client.ConfirmEmailChangeAsync(new ConfirmEmailChangeRequestDto { Code = code }, token),
            cancellationToken);

    public async Task<IReadOnlyList<AccountSession>> ListSessionsAsync(CancellationToken cancellationToken)
    {
        SessionListResponseDto answer = await _caller.CallAsync(token => _client.ListSessionsAsync(token), cancellationToken).ConfigureAwait(false);
        // The collection expression builds a fresh list, mapping each session DTO field by field.
        // An empty Sessions array gives an empty list.
        return [.. answer.Sessions.Select(session => new AccountSession(
            session.Id, session.Current, session.UserAgent, session.CreatedAt, session.LastActiveAt, session.ExpiresAt))];
    }

    public Task EndSessionAsync(Guid id, CancellationToken cancellationToken) =>
        _caller.CallAsync(token => _client.EndSessionAsync(id.ToString("D", System.Globalization.CultureInfo.InvariantCulture), token), cancellationToken);

    public Task EndAllSessionsAsync(CancellationToken cancellationToken) =>
        _caller.CallAsync(token => _client.EndAllSessionsAsync(token), cancellationToken);

    public async Task<DateTimeOffset> RequestDeletionAsync(string password, string? twoFactorCode, CancellationToken cancellationToken)
    {
        AccountDeletionDto answer = await _caller.CallAsync(
            token => _client.RequestAccountDeletionAsync(
                new RequestAccountDeletionDto { Password = password, TwoFactorCode = twoFactorCode }, token),
            cancellationToken).ConfigureAwait(false);
        // Only the time the deletion takes effect is kept; the rest of the DTO is dropped.
        return answer.EffectiveAt;
    }

    public Task CancelDeletionAsync(CancellationToken cancellationToken) =>
        _caller.CallAsync(token => _client.CancelAccountDeletionAsync(token), cancellationToken);
}
