/*
 * Reads grants page by page, optionally per company, and runs one grant with a reason.
 */
namespace AlteTor.Api.Admin;

/// <summary>
/// Gives and takes.
/// </summary>
public interface IAdminGrantsGateway
{
    Task<GrantPage> ListAsync(Guid? company, long? before, int limit, CancellationToken cancel);

    Task<GrantResult> GrantAsync(GrantRequest request, AdminReason reason, CancellationToken cancel);
}
