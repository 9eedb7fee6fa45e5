namespace AlteTor.Api.Auth;

/// <summary>
/// The one wire call behind every sensitive action that needs a fresh code. Callers hold what
/// they were doing while they ask, retry with the same inputs plus the answer, and must never
/// be told the original action failed while waiting.
/// </summary>
public interface ITwoFactorGateway
{
    /// <summary>
    /// Starting enrolment needs the password rather than a code.
    /// </summary>
    Task<TotpEnrolment> EnrolAsync(string password, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> ConfirmAsync(string code, CancellationToken cancellationToken);

    Task<DateTimeOffset> StepUpAsync(string code, CancellationToken cancellationToken);

    /// <summary>
    /// Turning two-factor off needs a current code, not the password.
    /// </summary>
    Task DisableAsync(string code, CancellationToken cancellationToken);
}
