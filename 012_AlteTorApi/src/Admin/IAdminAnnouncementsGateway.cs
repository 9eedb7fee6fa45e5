/*
 * Declares the office's announcement calls: list all, create from content, update content by id,
 * and publish or withdraw by id, each write answering with the announcement's resulting info.
 */
namespace AlteTor.Api.Admin;

/// <summary>
/// Announcing what the office says.
/// </summary>
public interface IAdminAnnouncementsGateway
{
    Task<IReadOnlyList<AnnouncementInfo>> ListAsync(CancellationToken cancel);
    Task<AnnouncementInfo> CreateAsync(AnnouncementContent content, CancellationToken cancel);
    Task<AnnouncementInfo> UpdateAsync(Guid id, AnnouncementContent content, CancellationToken cancel);
    Task<AnnouncementInfo> PublishAsync(Guid id, CancellationToken cancel);
    Task<AnnouncementInfo> WithdrawAsync(Guid id, CancellationToken cancel);
}
