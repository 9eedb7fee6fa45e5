/*
 * Declares the office's staff calls: reading the list or one member's detail, inviting by email,
 * changing a role and deactivating, each of those three writes demanding a step-up, plus ending a
 * member's sessions and revoking one of a member's tokens by its id.
 */
using AlteTor.Api.Auth;

namespace AlteTor.Api.Admin;

/// <summary>
/// The staff of the office.
/// </summary>
public interface IAdminStaffGateway
{
    Task<IReadOnlyList<StaffMember>> ListAsync(CancellationToken cancel);

    Task<StaffMemberDetail> DetailAsync(Guid id, CancellationToken cancel);

    Task<StaffMember> InviteAsync(string email, StaffRole role, string? locale, StaffStepUp stepUp, CancellationToken cancel);

    Task<StaffMember> ChangeRoleAsync(Guid id, StaffRole role, StaffStepUp stepUp, CancellationToken cancel);

    Task<StaffMember> DeactivateAsync(Guid id, StaffStepUp stepUp, CancellationToken cancel);

    /// <returns>How many of that member's sessions were ended.</returns>
    Task<int> EndSessionsAsync(Guid id, Guid? session, CancellationToken cancel);

    Task<StaffToken> RevokeTokenAsync(Guid id, Guid token, CancellationToken cancel);
}
