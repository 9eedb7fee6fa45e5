/*
 * Serves four admin contracts (releases, announcements, roadmap and server status) from one
 * generated HTTP client, mapping each DTO reply into a domain record. Every call is wrapped as a
 * token-taking delegate and handed to the shared ApiCaller; that client and caller are the only
 * state. Enum values cross between DTO and domain types by member name through By, so both enum
 * sets must keep matching names. Artifact kinds use a fixed string table instead. Write methods
 * copy the staff audit fields, or the announcement and roadmap edits, into request bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>
/// A comunicação operacional pelos endpoints de administração dos releases, anúncios, roadmap e do status.
/// </summary>
public sealed class HttpAdminOperationsGateway : IAdminReleasesGateway, IAdminAnnouncementsGateway, IAdminRoadmapGateway, IAdminStatusGateway
{
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminOperationsGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        // Both arguments are checked before the client is built on the authenticated pipeline.
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);

        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <summary>
    /// Implemented explicitly because IAdminAnnouncementsGateway also declares
    /// ListAsync(CancellationToken) with a different return type, and C# cannot tell the two apart
    /// by return type alone. Callers reach each one through its interface.
    /// </summary>
    async Task<IReadOnlyList<ReleaseInfo>> IAdminReleasesGateway.ListAsync(CancellationToken cancel)
    {
        ICollection<ClientReleaseListingDto> releases = await _caller.CallAsync(
            token => _client.AdminClientReleaseListAsync(token), cancel).ConfigureAwait(false);
        // Target and architecture become their lower-cased enum names, while the kind goes through
        // KindOf so that multiword names get hyphens.
        return [.. releases.Select(release => new ReleaseInfo(
            release.Version,
            release.Notes,
            release.EnforceAt,
            release.CreatedAt,
            release.CancelledAt,
            [.. release.Artifacts.Select(artifact => new ReleasePackage(
                artifact.Target.ToString().ToLowerInvariant(),
                artifact.Arch.ToString().ToLowerInvariant(),
                KindOf(artifact.Kind),
                artifact.FileName,
                artifact.SizeBytes,
                artifact.Signed))]))];
    }

    /// <summary>
    /// The per-version counts and the total are cast to int; the server time passes through
    /// unchanged.
    /// </summary>
    public async Task<OnlineClients> OnlineAsync(CancellationToken cancel)
    {
        OnlineClientsDto online = await _caller.CallAsync(
            token => _client.AdminOnlineClientsOnlineAsync(token), cancel).ConfigureAwait(false);
        return new OnlineClients(
            [.. online.Versions.Select(entry => new OnlineVersion(entry.Version, (int)entry.Count))],
            (int)online.Total,
            online.ServerTime);
    }

    /// <summary>
    /// Only reason is null-checked. Version and notes go into the body as given, and
    /// countdownSeconds is sent as the enforcement delay.
    /// </summary>
    public Task RegisterAsync(string version, string notes, int countdownSeconds, AdminReason reason, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(reason);

        var body = new RegisterClientReleaseRequestDto
        {
            Version = version,
            Notes = notes,
            EnforceDelaySeconds = countdownSeconds,
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        return _caller.CallAsync(
            token => _client.AdminClientReleaseRegisterAsync(body, token), cancel);
    }

    /// <summary>
    /// The version travels as a route argument, while the body carries only the audit fields.
    /// </summary>
    public Task CancelAsync(string version, AdminReason reason, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(reason);

        var body = new CancelClientReleaseRequestDto
        {
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        return _caller.CallAsync(
            token => _client.AdminClientReleaseCancelAsync(version, body, token), cancel);
    }

    /// <summary>
    /// The kind strings are written out by hand because lower-casing the enum name would give
    /// "gamepackage" instead of "game-package". Any member not named here maps to "game-archive".
    /// </summary>
    private static string KindOf(ListedReleaseArtifactDtoKind kind) => kind switch
    {
        ListedReleaseArtifactDtoKind.Updater => "updater",
        ListedReleaseArtifactDtoKind.Installer => "installer",
        ListedReleaseArtifactDtoKind.GamePackage => "game-package",
        _ => "game-archive",
    };

    async Task<IReadOnlyList<AnnouncementInfo>> IAdminAnnouncementsGateway.ListAsync(CancellationToken cancel)
    {
        AdminAnnouncementsDto list = await _caller.CallAsync(
            token => _client.AdminAnnouncementsLatestAsync(token), cancel).ConfigureAwait(false);
        return [.. list.Announcements.Select(ToAnnouncement)];
    }

    public async Task<AnnouncementInfo> CreateAsync(AnnouncementContent content, CancellationToken cancel)
    {
        // BodyOf runs inside the delegate, so a null content throws only once the delegate is run.
        AdminAnnouncementDto announcement = await _caller.CallAsync(
            token => _client.AdminAnnouncementsDraftAsync(BodyOf(content), token), cancel).ConfigureAwait(false);
        return ToAnnouncement(announcement);
    }

    public async Task<AnnouncementInfo> UpdateAsync(Guid id, AnnouncementContent content, CancellationToken cancel)
    {
        AdminAnnouncementDto announcement = await _caller.CallAsync(
            token => _client.AdminAnnouncementsEditAsync(id.ToString(), BodyOf(content), token), cancel).ConfigureAwait(false);
        return ToAnnouncement(announcement);
    }

    public async Task<AnnouncementInfo> PublishAsync(Guid id, CancellationToken cancel)
    {
        AdminAnnouncementDto announcement = await _caller.CallAsync(
            token => _client.AdminAnnouncementsPublishOneAsync(id.ToString(), token), cancel).ConfigureAwait(false);
        return ToAnnouncement(announcement);
    }

    public async Task<AnnouncementInfo> WithdrawAsync(Guid id, CancellationToken cancel)
    {
        AdminAnnouncementDto announcement = await _caller.CallAsync(
            token => _client.AdminAnnouncementsWithdrawOneAsync(id.ToString(), token), cancel).ConfigureAwait(false);
        return ToAnnouncement(announcement);
    }

    public async Task<RoadmapDocument> ExportAsync(CancellationToken cancel)
    {
        RoadmapExportDto document = await _caller.CallAsync(
            token => _client.AdminRoadmapExportAsync(token), cancel).ConfigureAwait(false);
        // Phases and their items are copied into lists. A status name missing from RoadmapStatus
        // makes By throw rather than fall back to a default.
        return new RoadmapDocument(
            document.SchemaVersion,
            [.. document.Phases.Select(phase => new RoadmapPhaseInfo(
                phase.Id,
                phase.Code,
                By<RoadmapStatus>(phase.Status),
                TextOf(phase.Title),
                TextOf(phase.Summary),
                [.. phase.Items.Select(ToItem)]))]);
    }

    public async Task<RoadmapPhaseInfo> UpdatePhaseAsync(string phaseId, RoadmapPhaseEdit edit, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(edit);

        var body = new UpdateRoadmapPhaseRequestDto
        {
            Status = edit.Status is { } status ? By<UpdateRoadmapPhaseRequestDtoStatus>(status) : null,
            Title = DtoOf(edit.Title),
            Summary = DtoOf(edit.Summary),
        };
        UpdateRoadmapPhaseResultDto result = await _caller.CallAsync(
            token => _client.AdminRoadmapUpdatePhaseAsync(phaseId, body, token), cancel).ConfigureAwait(false);
        RoadmapPhaseHeaderDto phase = result.Phase;
        // The result carries only the phase header, so the returned phase has an empty item list,
        // not the phase's real items.
        return new RoadmapPhaseInfo(phase.Id, phase.Code, By<RoadmapStatus>(phase.Status), TextOf(phase.Title), TextOf(phase.Summary), []);
    }

    public async Task<RoadmapItemInfo> UpdateItemAsync(string itemId, RoadmapItemEdit edit, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(edit);

        var body = new UpdateRoadmapItemRequestDto
        {
            Status = edit.Status is { } status ? By<UpdateRoadmapItemRequestDtoStatus>(status) : null,
            Design = edit.Design is { } design ? By<UpdateRoadmapItemRequestDtoDesign>(design) : null,
            Title = DtoOf(edit.Title),
            Description = DtoOf(edit.Description),
        };
        UpdateRoadmapItemResultDto result = await _caller.CallAsync(
            token => _client.AdminRoadmapUpdateItemAsync(itemId, body, token), cancel).ConfigureAwait(false);
        return ToItem(result.Item);
    }

    /// <summary>
    /// Converts between unrelated enum types by member name: a value named X becomes TTo.X.
    /// Enum.Parse here is case-sensitive and throws ArgumentException if TTo has no member with
    /// that name.
    /// </summary>
    private static TTo By<TTo>(Enum value) where TTo : struct, Enum =>
        Enum.Parse<TTo>(value.ToString());

    private static Bilingual TextOf(LocalizedTextDto text) => new(text.En, text.PtBR);

    /// <summary>
    /// Maps a missing text to null, so optional edit fields stay unset in the request body.
    /// </summary>
    private static LocalizedTextDto? DtoOf(Bilingual? text) => text is null
        ? null
        : new LocalizedTextDto { En = text.En, PtBR = text.PtBr };

    /// <summary>
    /// Area is lower-cased like the release targets. Refs are copied into a new array before the
    /// collection expression builds the list.
    /// </summary>
    private static RoadmapItemInfo ToItem(RoadmapItemDto item) => new(
        item.Id,
        By<RoadmapStatus>(item.Status),
        By<RoadmapDesign>(item.Design),
        item.Area.ToString().ToLowerInvariant(),
        TextOf(item.Title),
        TextOf(item.Description),
        [.. item.Refs.ToArray()]);

    public async Task<ServerStatus> StatusAsync(CancellationToken cancel)
    {
        AdminStatusDto status = await _caller.CallAsync(
            token => _client.AdminStatusStatusAsync(token), cancel).ConfigureAwait(false);
        // Each health flag is true only when its DTO value is Ok, so any other state reads as
        // false. The clock reason is passed through without the lower-casing that the maintenance
        // gateway applies.
        return new ServerStatus(
            status.Status == AdminStatusDtoStatus.Ok,
            status.Build,
            status.ServerTime,
            status.Database == AdminStatusDtoDatabase.Ok,
            status.Redis == AdminStatusDtoRedis.Ok,
            status.UniverseClock.Ut,
            status.UniverseClock.Paused,
            status.UniverseClock.Reason);
    }

    private static AnnouncementContentRequestDto BodyOf(AnnouncementContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // A non-null BelowVersion selects the BelowVersion audience with that version. Otherwise
        // the announcement targets everyone and no version is sent.
        return new AnnouncementContentRequestDto
        {
            Text = new() { En = content.En, PtBR = content.PtBr },
            Form = By<AnnouncementContentRequestDtoForm>(content.Form),
            StartsAt = content.StartsAt,
            EndsAt = content.EndsAt,
            Audience = content.BelowVersion is { } target
                ? new() { Kind = AnnouncementAudienceDtoKind.BelowVersion, Version = target }
                : new() { Kind = AnnouncementAudienceDtoKind.Everyone },
        };
    }

    /// <summary>
    /// Reverses the audience mapping in BodyOf: the version is kept only for a BelowVersion
    /// audience, so an Everyone audience comes back with a null BelowVersion.
    /// </summary>
    private static AnnouncementInfo ToAnnouncement(AdminAnnouncementDto announcement) => new(
        announcement.Id,
        By<AnnouncementState>(announcement.Status),
        new AnnouncementContent(
            announcement.Text.En,
            announcement.Text.PtBR,
            By<AnnouncementForm>(announcement.Form),
            announcement.StartsAt,
            announcement.EndsAt,
            announcement.Audience.Kind == AnnouncementAudienceDtoKind.BelowVersion ? announcement.Audience.Version : null),
        announcement.UpdatedAt);

}
