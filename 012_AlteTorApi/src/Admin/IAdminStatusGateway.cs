namespace AlteTor.Api.Admin;

/// <summary>
/// The status screen's one call.
/// </summary>
public interface IAdminStatusGateway
{
    /// <summary>
    /// Everything the status screen shows comes from this single call.
    /// </summary>
    Task<ServerStatus> StatusAsync(CancellationToken cancel);
}
