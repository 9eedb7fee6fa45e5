/*
 * Carries authenticator-app (TOTP) two-factor management over an AuthClient on the authenticated
 * pipeline. Enrolment starts with a password and returns a secret and an otpauth URI. Confirming
 * with a code returns recovery codes. Step-up and disabling each take a current code. Every call
 * goes through the shared ApiCaller, and each response is reduced to the one value the caller
 * uses.
 */
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Auth;

/// <summary>
/// The two-factor gateway against the account API.
/// <para>
/// It carries enrolment, its confirmation, step-up and disabling of the factor, all over the
/// authenticated pipeline.
/// </para>
/// </summary>
public sealed class HttpTwoFactorGateway : ITwoFactorGateway
{
    private readonly AuthClient _client;
    private readonly ApiCaller _caller;

    public HttpTwoFactorGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);

        // This uses the same AuthClient type as HttpAuthGateway, but only with the authenticated
        // pipeline, because every operation here acts on a signed-in account.
        _client = new AuthClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async Task<TotpEnrolment> EnrolAsync(string password, CancellationToken cancellationToken)
    {
        TotpEnrolmentResponseDto answer = await _caller.CallAsync(
            token => _client.BeginTotpEnrolmentAsync(new PasswordConfirmationRequestDto { Password = password }, token),
            cancellationToken).ConfigureAwait(false);
        // The secret and URI are returned together so the caller can offer both a scannable URI
        // and a typed secret.
        return new TotpEnrolment(answer.Secret, answer.OtpauthUri);
    }

    public async Task<IReadOnlyList<string>> ConfirmAsync(string code, CancellationToken cancellationToken)
    {
        TotpConfirmationResponseDto answer = await _caller.CallAsync(
            token => _client.ConfirmTotpEnrolmentAsync(new TwoFactorCodeRequestDto { Code = code }, token),
            cancellationToken).ConfigureAwait(false);
        // The recovery codes are copied into a new list in the order the API returned them.
        return [.. answer.RecoveryCodes];
    }

    public async Task<DateTimeOffset> StepUpAsync(string code, CancellationToken cancellationToken)
    {
        StepUpResponseDto answer = await _caller.CallAsync(
            token => _client.StepUpAsync(new TwoFactorCodeRequestDto { Code = code }, token),
            cancellationToken).ConfigureAwait(false);
        // Only the step-up expiry is returned; the caller decides what to do before that time.
        return answer.StepUpExpiresAt;
    }

    public Task DisableAsync(string code, CancellationToken cancellationToken) =>
        _caller.CallAsync(token => _client.DisableTotpAsync(new TwoFactorCodeRequestDto { Code = code }, token), cancellationToken);
}
