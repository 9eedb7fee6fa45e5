/*
 * Wraps the staff console's HTTP endpoints as one typed async method per call, all sending through
 * a single Wire built around the given HttpClient. Each method picks the HTTP verb, assembles the
 * path and passes a request body or null. The Get and Post helpers cover GET and POST, while the
 * PUT, PATCH and DELETE calls go to the Wire directly. Values placed inside a path go through S,
 * filter and paging values are handed to Wire.Path as name and value pairs, and the two exports
 * and the feedback image come back as a FileResponse from FileAsync. The client keeps no state of
 * its own beyond that Wire and its response-reading switch.
 */
namespace AlteTor.Contracts.Admin;

/// <summary>
/// The staff console's calls, under <c>/v1/admin</c>. Only a staff account's token reaches them, and every
/// heavy action carries its reason, case and second-factor code in its body.
/// </summary>
public sealed class AdminClient(HttpClient http)
{
    /// <summary>
    /// Created once per client, so every call below and the ReadResponseAsString switch share the
    /// same Wire and the same HttpClient.
    /// </summary>
    private readonly Wire _wire = new(http);

    /// <summary>
    /// Reads and writes the Wire's AsString flag directly; because the Wire is shared, a change
    /// applies to every later call made through this client, not only the next one.
    /// </summary>
    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    /// <summary>
    /// A GET with no body; the type argument is the shape the answer is read as.
    /// </summary>
    private Task<T> Get<T>(string path, CancellationToken cancel) => _wire.SendAsync<T>(HttpMethod.Get, path, null, cancel);

    /// <summary>
    /// A POST whose answer is read as T; body may be null, as the approve, publish, withdraw and
    /// token revoke calls pass.
    /// </summary>
    private Task<T> Post<T>(string path, object? body, CancellationToken cancel) => _wire.SendAsync<T>(HttpMethod.Post, path, body, cancel);

    /// <summary>
    /// A POST whose Task has no result value, used where the endpoint's answer is not read as a
    /// type.
    /// </summary>
    private Task Post(string path, object? body, CancellationToken cancel) => _wire.SendAsync(HttpMethod.Post, path, body, cancel);

    /// <summary>
    /// Every value interpolated into a path below goes through this, so an id, hash, month, version
    /// or position is handed to Wire.Segment before it joins the path rather than being pasted in
    /// raw.
    /// </summary>
    private static string S(object value) => Wire.Segment(value);

    // audit

    public Task<AuditChainDto> AdminAuditChainAsync(CancellationToken cancel) => Get<AuditChainDto>("/v1/admin/audit/chain", cancel);

    /// <summary>
    /// Paged by entry id: before and after bound the page and limit sizes it, while the other
    /// arguments filter. Each goes to Wire.Path paired with the query name the server reads.
    /// </summary>
    public Task<AuditPageDto> AdminAuditEntriesAsync(
        string? actorId, string? action, string? targetType, string? targetId, string? from, string? to, string? words,
        int? before, int? after, int limit, CancellationToken cancel) =>
        Get<AuditPageDto>(Wire.Path("/v1/admin/audit/entries", ("actorId", actorId), ("action", action), ("targetType", targetType),
            ("targetId", targetId), ("from", from), ("to", to), ("words", words), ("before", before), ("after", after), ("limit", limit)), cancel);

    /// <summary>
    /// Takes the same filters as the entries call but no paging arguments, and returns a
    /// FileResponse through FileAsync rather than a parsed page.
    /// </summary>
    public Task<FileResponse> AdminAuditExportAsync(
        string? actorId, string? action, string? targetType, string? targetId, string? from, string? to, string? words, CancellationToken cancel) =>
        _wire.FileAsync(Wire.Path("/v1/admin/audit/export", ("actorId", actorId), ("action", action), ("targetType", targetType),
            ("targetId", targetId), ("from", from), ("to", to), ("words", words)), cancel);

    // feedback inbox

    public Task<TeamFeedbackPageDto> AdminFeedbackListAsync(
        string? type, string? status, string? gameVersion, string? os, string? gpuVendor, string? from, string? to, string? images,
        string? unreadComments, string? tag, string? assignee, string? account, string? cursor, CancellationToken token) =>
        Get<TeamFeedbackPageDto>(Wire.Path("/v1/admin/feedback", ("type", type), ("status", status), ("gameVersion", gameVersion),
            ("os", os), ("gpuVendor", gpuVendor), ("from", from), ("to", to), ("images", images), ("unreadComments", unreadComments),
            ("tag", tag), ("assignee", assignee), ("account", account), ("cursor", cursor)), token);

    public Task<TeamFeedbackDetailDto> AdminFeedbackOneAsync(string id, CancellationToken cancel) =>
        Get<TeamFeedbackDetailDto>($"/v1/admin/feedback/{S(id)}", cancel);

    /// <summary>
    /// The image is addressed by its integer position under the feedback and comes back through
    /// FileAsync as a file, not as JSON.
    /// </summary>
    public Task<FileResponse> AdminFeedbackImageAsync(string id, int position, CancellationToken cancel) =>
        _wire.FileAsync($"/v1/admin/feedback/{S(id)}/images/{S(position)}", cancel);

    /// <summary>
    /// Posts triage changes and answers with the feedback; see TriageFeedbackRequestDto for how an
    /// untouched field and a cleared one are told apart.
    /// </summary>
    public Task<TeamFeedbackDto> AdminFeedbackTriageAsync(string id, TriageFeedbackRequestDto body, CancellationToken cancel) =>
        Post<TeamFeedbackDto>($"/v1/admin/feedback/{S(id)}/triage", body, cancel);

    /// <summary>
    /// The answer wraps a whole TeamFeedbackDto rather than the reply alone.
    /// </summary>
    public Task<FeedbackReplyResultDto> AdminFeedbackReplyAsync(string id, FeedbackReplyRequestDto body, CancellationToken cancel) =>
        Post<FeedbackReplyResultDto>($"/v1/admin/feedback/{S(id)}/replies", body, cancel);

    /// <summary>
    /// dryRun travels as a query value beside a body whose title and text may both be null; the
    /// answer's Preview and Request fields carry what came back.
    /// </summary>
    public Task<GithubIssueAnswerDto> AdminFeedbackGithubIssueAsync(string id, bool dryRun, GithubIssueRequestDto body, CancellationToken cancel) =>
        Post<GithubIssueAnswerDto>(Wire.Path($"/v1/admin/feedback/{S(id)}/github-issue", ("dryRun", dryRun)), body, cancel);

    public Task<ReplyTemplateListDto> AdminFeedbackTemplatesListAsync(CancellationToken cancel) =>
        Get<ReplyTemplateListDto>("/v1/admin/feedback/templates", cancel);

    /// <summary>
    /// A PUT to the template's own id, so the caller chooses the id; the request body carries only
    /// titles and texts.
    /// </summary>
    public Task<ReplyTemplateDto> AdminFeedbackTemplatesSaveAsync(string id, ReplyTemplateRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<ReplyTemplateDto>(HttpMethod.Put, $"/v1/admin/feedback/templates/{S(id)}", body, cancel);

    /// <summary>
    /// A DELETE with no body and no typed answer.
    /// </summary>
    public Task AdminFeedbackTemplatesRemoveAsync(string id, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Delete, $"/v1/admin/feedback/templates/{S(id)}", null, cancel);

    // game data

    public Task<GameDataBundleListDto> AdminGameDataListAsync(CancellationToken cancel) =>
        Get<GameDataBundleListDto>("/v1/admin/gamedata", cancel);

    public Task<GameDataBundleDetailDto> AdminGameDataShowAsync(string hash, CancellationToken cancel) =>
        Get<GameDataBundleDetailDto>($"/v1/admin/gamedata/{S(hash)}", cancel);

    /// <summary>
    /// Compares two bundles by hash: the first goes in the path, the one it is compared against as
    /// the against query value.
    /// </summary>
    public Task<GameDataDiffDto> AdminGameDataDiffAsync(string hash, string against, CancellationToken cancel) =>
        Get<GameDataDiffDto>(Wire.Path($"/v1/admin/gamedata/{S(hash)}/diff", ("against", against)), cancel);

    /// <summary>
    /// Scheduling and cancelling both POST under the bundle's activation path with a typed body and
    /// read no answer; cancelling uses the /cancel sub-path rather than DELETE.
    /// </summary>
    public Task AdminGameDataActivationScheduleAsync(string hash, ScheduleGameDataActivationDto body, CancellationToken cancel) =>
        Post($"/v1/admin/gamedata/{S(hash)}/activation", body, cancel);

    public Task AdminGameDataActivationCancelAsync(string hash, CancelGameDataActivationDto body, CancellationToken cancel) =>
        Post($"/v1/admin/gamedata/{S(hash)}/activation/cancel", body, cancel);

    // staff

    public Task<StaffListDto> AdminStaffListAsync(CancellationToken cancel) => Get<StaffListDto>("/v1/admin/staff", cancel);

    public Task<StaffDetailDto> AdminStaffDetailAsync(string id, CancellationToken cancel) =>
        Get<StaffDetailDto>($"/v1/admin/staff/{S(id)}", cancel);

    /// <summary>
    /// An invitation POSTs to the staff collection itself and answers with an invitation, not an
    /// account.
    /// </summary>
    public Task<StaffInvitationDto> AdminStaffInviteAsync(InviteStaffDto body, CancellationToken cancel) =>
        Post<StaffInvitationDto>("/v1/admin/staff", body, cancel);

    /// <summary>
    /// The role change and deactivation below both answer with a StaffAccountDto.
    /// </summary>
    public Task<StaffAccountDto> AdminStaffChangeRoleAsync(string id, ChangeStaffRoleDto body, CancellationToken cancel) =>
        Post<StaffAccountDto>($"/v1/admin/staff/{S(id)}/role", body, cancel);

    public Task<StaffAccountDto> AdminStaffDeactivateAsync(string id, DeactivateStaffDto body, CancellationToken cancel) =>
        Post<StaffAccountDto>($"/v1/admin/staff/{S(id)}/deactivate", body, cancel);

    /// <summary>
    /// Ends one session of the account. The next call ends all of them by dropping the session id
    /// from the path, and both read a StaffSessionsEndedDto.
    /// </summary>
    public Task<StaffSessionsEndedDto> AdminStaffEndSessionAsync(string id, string sessionId, CancellationToken cancel) =>
        _wire.SendAsync<StaffSessionsEndedDto>(HttpMethod.Delete, $"/v1/admin/staff/{S(id)}/sessions/{S(sessionId)}", null, cancel);

    public Task<StaffSessionsEndedDto> AdminStaffEndSessionsAsync(string id, CancellationToken cancel) =>
        _wire.SendAsync<StaffSessionsEndedDto>(HttpMethod.Delete, $"/v1/admin/staff/{S(id)}/sessions", null, cancel);

    /// <summary>
    /// Revoking is a POST with no body to the token's revoke path; the answer is the token record.
    /// </summary>
    public Task<ScriptTokenDto> AdminStaffRevokeTokenAsync(string id, string tokenId, CancellationToken cancel) =>
        Post<ScriptTokenDto>($"/v1/admin/staff/{S(id)}/tokens/{S(tokenId)}/revoke", null, cancel);

    // transparency

    public Task<MonthlySummaryListDto> AdminTransparencyMonthsAsync(CancellationToken cancel) =>
        Get<MonthlySummaryListDto>("/v1/admin/transparency", cancel);

    /// <summary>
    /// The month is a path segment: its text is replaced with PUT, while publishing is a separate
    /// POST with its own body.
    /// </summary>
    public Task<MonthlySummaryDto> AdminTransparencyTextAsync(string month, SummaryTextRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<MonthlySummaryDto>(HttpMethod.Put, $"/v1/admin/transparency/{S(month)}/text", body, cancel);

    public Task<MonthlySummaryDto> AdminTransparencyPublishOneAsync(string month, PublishSummaryRequestDto body, CancellationToken cancel) =>
        Post<MonthlySummaryDto>($"/v1/admin/transparency/{S(month)}/publish", body, cancel);

    // home

    public Task<AdminHomeDto> AdminHomeHomeAsync(CancellationToken cancel) => Get<AdminHomeDto>("/v1/admin/home", cancel);

    // ledger and grants

    public Task<LedgerPageDto> AdminLedgerTransactionsAsync(
        Guid? company, World? world, string? asset, Guid? container, string? kinds, long? fromUt, long? toUt, string? actor,
        string? command, string? cause, long? parent, long? before, int limit, CancellationToken cancel) =>
        Get<LedgerPageDto>(Wire.Path("/v1/admin/ledger/transactions", ("company", company), ("world", world), ("asset", asset),
            ("container", container), ("kinds", kinds), ("fromUt", fromUt), ("toUt", toUt), ("actor", actor), ("command", command),
            ("cause", cause), ("parent", parent), ("before", before), ("limit", limit)), cancel);

    /// <summary>
    /// A single transaction by numeric id, with company as an optional query value next to it.
    /// </summary>
    public Task<LedgerTransactionViewDto> AdminLedgerTransactionAsync(long id, Guid? company, CancellationToken cancel) =>
        Get<LedgerTransactionViewDto>(Wire.Path($"/v1/admin/ledger/transactions/{S(id)}", ("company", company)), cancel);

    /// <summary>
    /// Same filters as the transactions page without before and limit, returned as a file.
    /// </summary>
    public Task<FileResponse> AdminLedgerExportAsync(
        Guid? company, World? world, string? asset, Guid? container, string? kinds, long? fromUt, long? toUt, string? actor,
        string? command, string? cause, long? parent, CancellationToken cancel) =>
        _wire.FileAsync(Wire.Path("/v1/admin/ledger/export", ("company", company), ("world", world), ("asset", asset),
            ("container", container), ("kinds", kinds), ("fromUt", fromUt), ("toUt", toUt), ("actor", actor), ("command", command),
            ("cause", cause), ("parent", parent)), cancel);

    /// <summary>
    /// Check runs are paged like the ledger: before is a numeric bound, limit the page size, and
    /// kind narrows the list.
    /// </summary>
    public Task<LedgerCheckPageDto> AdminLedgerChecksAsync(string? kind, long? before, int limit, CancellationToken cancel) =>
        Get<LedgerCheckPageDto>(Wire.Path("/v1/admin/ledger/checks", ("kind", kind), ("before", before), ("limit", limit)), cancel);

    /// <summary>
    /// Starting a check POSTs to the same path the list reads from and answers with the run.
    /// </summary>
    public Task<LedgerCheckRunDto> AdminLedgerRunCheckAsync(RunLedgerCheckDto body, CancellationToken cancel) =>
        Post<LedgerCheckRunDto>("/v1/admin/ledger/checks", body, cancel);

    /// <summary>
    /// Listing and granting share one path: GET pages the grants, and POST with GrantItemsDto makes
    /// a new one.
    /// </summary>
    public Task<GrantPageDto> AdminGrantsListAsync(Guid? company, long? before, int limit, CancellationToken cancel) =>
        Get<GrantPageDto>(Wire.Path("/v1/admin/grants", ("company", company), ("before", before), ("limit", limit)), cancel);

    public Task<ItemGrantDto> AdminGrantsGrantAsync(GrantItemsDto body, CancellationToken cancel) =>
        Post<ItemGrantDto>("/v1/admin/grants", body, cancel);

    // maintenance

    public Task<MaintenanceOverviewDto> AdminMaintenanceOverviewAsync(CancellationToken cancel) =>
        Get<MaintenanceOverviewDto>("/v1/admin/maintenance", cancel);

    /// <summary>
    /// Scheduling reads no answer; the start, end and cancel calls below address a window by its
    /// id, each sending its own StaffActionRequestDto.
    /// </summary>
    public Task AdminMaintenanceScheduleWindowAsync(ScheduleMaintenanceRequestDto body, CancellationToken cancel) =>
        Post("/v1/admin/maintenance/windows", body, cancel);

    public Task AdminMaintenanceStartWindowAsync(string id, StaffActionRequestDto body, CancellationToken cancel) =>
        Post($"/v1/admin/maintenance/windows/{S(id)}/start", body, cancel);

    public Task AdminMaintenanceEndWindowAsync(string id, StaffActionRequestDto body, CancellationToken cancel) =>
        Post($"/v1/admin/maintenance/windows/{S(id)}/end", body, cancel);

    public Task AdminMaintenanceCancelWindowAsync(string id, StaffActionRequestDto body, CancellationToken cancel) =>
        Post($"/v1/admin/maintenance/windows/{S(id)}/cancel", body, cancel);

    /// <summary>
    /// Pause and resume act on the whole universe rather than on a window, and take the same action
    /// body.
    /// </summary>
    public Task AdminMaintenancePauseUniverseAsync(StaffActionRequestDto body, CancellationToken cancel) =>
        Post("/v1/admin/maintenance/pause", body, cancel);

    public Task AdminMaintenanceResumeUniverseAsync(StaffActionRequestDto body, CancellationToken cancel) =>
        Post("/v1/admin/maintenance/resume", body, cancel);

    // client releases

    public Task<ICollection<ClientReleaseListingDto>> AdminClientReleaseListAsync(CancellationToken cancel) =>
        Get<ICollection<ClientReleaseListingDto>>("/v1/admin/client-releases", cancel);

    /// <summary>
    /// Sits with the release calls but reads its own online-clients path, not one under
    /// client-releases.
    /// </summary>
    public Task<OnlineClientsDto> AdminOnlineClientsOnlineAsync(CancellationToken cancel) =>
        Get<OnlineClientsDto>("/v1/admin/online-clients", cancel);

    /// <summary>
    /// Registering POSTs to the listing path, while cancelling names the release by its version
    /// string in the path.
    /// </summary>
    public Task AdminClientReleaseRegisterAsync(RegisterClientReleaseRequestDto body, CancellationToken cancel) =>
        Post("/v1/admin/client-releases", body, cancel);

    public Task AdminClientReleaseCancelAsync(string version, CancelClientReleaseRequestDto body, CancellationToken cancel) =>
        Post($"/v1/admin/client-releases/{S(version)}/cancel", body, cancel);

    // announcements

    public Task<AdminAnnouncementsDto> AdminAnnouncementsLatestAsync(CancellationToken cancel) =>
        Get<AdminAnnouncementsDto>("/v1/admin/announcements", cancel);

    /// <summary>
    /// Drafting POSTs new content, editing PUTs the whole content to an id, and publishing and
    /// withdrawing POST with no body; each answers with the announcement, whose Status is Draft,
    /// Published or Withdrawn.
    /// </summary>
    public Task<AdminAnnouncementDto> AdminAnnouncementsDraftAsync(AnnouncementContentRequestDto body, CancellationToken cancel) =>
        Post<AdminAnnouncementDto>("/v1/admin/announcements", body, cancel);

    public Task<AdminAnnouncementDto> AdminAnnouncementsEditAsync(string id, AnnouncementContentRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<AdminAnnouncementDto>(HttpMethod.Put, $"/v1/admin/announcements/{S(id)}", body, cancel);

    public Task<AdminAnnouncementDto> AdminAnnouncementsPublishOneAsync(string id, CancellationToken cancel) =>
        Post<AdminAnnouncementDto>($"/v1/admin/announcements/{S(id)}/publish", null, cancel);

    public Task<AdminAnnouncementDto> AdminAnnouncementsWithdrawOneAsync(string id, CancellationToken cancel) =>
        Post<AdminAnnouncementDto>($"/v1/admin/announcements/{S(id)}/withdraw", null, cancel);

    // roadmap

    public Task<RoadmapExportDto> AdminRoadmapExportAsync(CancellationToken cancel) => Get<RoadmapExportDto>("/v1/admin/roadmap", cancel);

    /// <summary>
    /// Roadmap phases and items are changed with PATCH, each at its own id path and with its own
    /// typed result.
    /// </summary>
    public Task<UpdateRoadmapPhaseResultDto> AdminRoadmapUpdatePhaseAsync(string phaseId, UpdateRoadmapPhaseRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<UpdateRoadmapPhaseResultDto>(HttpMethod.Patch, $"/v1/admin/roadmap/phases/{S(phaseId)}", body, cancel);

    public Task<UpdateRoadmapItemResultDto> AdminRoadmapUpdateItemAsync(string itemId, UpdateRoadmapItemRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<UpdateRoadmapItemResultDto>(HttpMethod.Patch, $"/v1/admin/roadmap/items/{S(itemId)}", body, cancel);

    // status

    public Task<AdminStatusDto> AdminStatusStatusAsync(CancellationToken cancel) => Get<AdminStatusDto>("/v1/admin/status", cancel);

    // payments

    public Task<AccountPaymentsDto> AdminPaymentsAccountAsync(string accountId, CancellationToken cancel) =>
        Get<AccountPaymentsDto>($"/v1/admin/payments/accounts/{S(accountId)}", cancel);

    public Task<RefundQueueDto> AdminPaymentsRefundRequestsAsync(CancellationToken cancel) =>
        Get<RefundQueueDto>("/v1/admin/payments/refund-requests", cancel);

    /// <summary>
    /// Approving needs no body, while refusing below sends a RefuseRefundRequestDto; both answer
    /// with the refund request.
    /// </summary>
    public Task<RefundRequestDto> AdminPaymentsApproveAsync(string requestId, CancellationToken cancel) =>
        Post<RefundRequestDto>($"/v1/admin/payments/refund-requests/{S(requestId)}/approve", null, cancel);

    public Task<RefundRequestDto> AdminPaymentsRefuseAsync(string requestId, RefuseRefundRequestDto body, CancellationToken cancel) =>
        Post<RefundRequestDto>($"/v1/admin/payments/refund-requests/{S(requestId)}/refuse", body, cancel);

    /// <summary>
    /// A staff-started refund, posted without any refund request id in the path.
    /// </summary>
    public Task<StaffRefundedDto> AdminPaymentsRefundAsync(StaffRefundDto body, CancellationToken cancel) =>
        Post<StaffRefundedDto>("/v1/admin/payments/refunds", body, cancel);

    /// <summary>
    /// status is an optional Failing value handed to Wire.Path as the status query value.
    /// </summary>
    public Task<StripeEventsDto> AdminPaymentsEventsAsync(Failing? status, CancellationToken cancel) =>
        Get<StripeEventsDto>(Wire.Path("/v1/admin/payments/events", ("status", status)), cancel);

    /// <summary>
    /// Retrying is a body-less POST naming the event by id, with no typed answer.
    /// </summary>
    public Task AdminPaymentsRetryAsync(string eventId, CancellationToken cancel) =>
        Post($"/v1/admin/payments/events/{S(eventId)}/retry", null, cancel);

    public Task<ReconciliationDto> AdminPaymentsReconciliationAsync(CancellationToken cancel) =>
        Get<ReconciliationDto>("/v1/admin/payments/reconciliation", cancel);
}
