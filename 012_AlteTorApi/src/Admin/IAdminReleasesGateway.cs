namespace AlteTor.Api.Admin;

/// <summary>
/// The registry of client releases and their updates. Registering an entry is not, by itself,
/// publication.
/// </summary>
public interface IAdminReleasesGateway
{
    Task<IReadOnlyList<ReleaseInfo>> ListAsync(CancellationToken cancel);

    Task<OnlineClients> OnlineAsync(CancellationToken cancel);

    /// <summary>
    /// countdownSeconds is a whole number of seconds, and the version string is the key that
    /// CancelAsync takes.
    /// </summary>
    Task RegisterAsync(string version, string notes, int countdownSeconds, AdminReason reason, CancellationToken cancel);

    Task CancelAsync(string version, AdminReason reason, CancellationToken cancel);
}
