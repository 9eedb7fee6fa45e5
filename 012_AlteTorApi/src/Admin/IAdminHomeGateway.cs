namespace AlteTor.Api.Admin;

/// <summary>
/// The home page's opening summary. Deliberately one call covering all three blocks, with
/// per-block failure separateness on the result rather than three round-trips.
/// </summary>
public interface IAdminHomeGateway
{
    /// <summary>
    /// A failed block is reported on the result, so it should not fail the whole screen.
    /// </summary>
    Task<AdminHomeSnapshot> HomeAsync(CancellationToken cancel);
}
