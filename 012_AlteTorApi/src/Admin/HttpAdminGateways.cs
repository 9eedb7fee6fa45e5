/*
 * Two gateways adapt the generated AdminClient to the admin staff and transparency contracts. Each
 * gateway builds its own client over the pipeline's authenticated handler and sends every request
 * through the shared ApiCaller, passing it a lambda that takes a cancellation token. Outgoing
 * contract values are mapped into request DTOs. Responses are mapped back by private converters
 * into contract records, with any lists wrapped as read-only collections. Enum mappings end in a
 * fallback arm, so an unlisted wire value becomes the last case: Support, Deactivated, Revoked,
 * "?" or Draft.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using AlteTor.Api.Auth;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>The staff gateway over the generated client.</summary>
public sealed class HttpAdminStaffGateway : IAdminStaffGateway
{
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminStaffGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        // Each gateway creates a separate AdminClient on pipeline.Authenticated, so staff and
        // transparency calls both carry the authenticated handler's setup.
        _client = new AdminClient(pipeline.Authenticated);
        _client.ReadResponseAsString = true;
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StaffMember>> ListAsync(CancellationToken cancel)
    {
        // The lambda uses the token that ApiCaller hands it, not cancel directly. Whatever token
        // the caller supplies is the one the client call observes.
        var list = await _caller.CallAsync(token => _client.AdminStaffListAsync(token), cancel)
            .ConfigureAwait(false);
        var members = new List<StaffMember>();
        // Accounts keep the server's order. Each one is converted by ToMember before the list is
        // frozen into a read-only collection.
        members.AddRange(list.Accounts.Select(ToMember));
        return new ReadOnlyCollection<StaffMember>(members);
    }

    /// <inheritdoc />
    public async Task<StaffMemberDetail> DetailAsync(Guid id, CancellationToken cancel)
    {
        var detail = await _caller
            .CallAsync(token => _client.AdminStaffDetailAsync(IdOf(id), token), cancel)
            .ConfigureAwait(false);
        var sessions = new List<StaffSession>();
        // Session fields are copied one-to-one into StaffSession. Tokens go through ToToken, the
        // same converter RevokeTokenAsync uses, so both paths map scopes and status identically.
        sessions.AddRange(detail.Sessions.Select(session => new StaffSession(
            session.Id, session.UserAgent, session.CreatedAt, session.LastActiveAt, session.ExpiresAt)));
        var tokens = new List<StaffToken>();
        tokens.AddRange(detail.Tokens.Select(ToToken));
        return new StaffMemberDetail(
            ToMember(detail.Account),
            new ReadOnlyCollection<StaffSession>(sessions),
            new ReadOnlyCollection<StaffToken>(tokens));
    }

    /// <inheritdoc />
    public async Task<StaffMember> InviteAsync(
        string email, StaffRole role, string locale, StaffStepUp stepUp, CancellationToken cancel)
    {
        // Only email and stepUp are null-checked. A null locale is allowed and falls through to
        // English below.
        ArgumentNullException.ThrowIfNull(email);
        ArgumentNullException.ThrowIfNull(stepUp);
        // Any role not listed maps to Support. For locale, only the exact, case-sensitive string
        // "pt-BR" selects Pt_BR; "pt-br", "pt" or null all become En.
        var body = new InviteStaffDto
        {
            Email = email,
            Role = role switch
            {
                StaffRole.Owner => InviteStaffDtoRole.Owner,
                StaffRole.Admin => InviteStaffDtoRole.Admin,
                StaffRole.Moderator => InviteStaffDtoRole.Moderator,
                _ => InviteStaffDtoRole.Support,
            },
            Locale = locale == "pt-BR"
                ? InviteStaffDtoLocale.Pt_BR
                : InviteStaffDtoLocale.En,
            Reason = stepUp.Reason,
            TwoFactorCode = stepUp.TwoFactorCode,
        };
        // The invite response wraps the new account, and only that account is returned, converted
        // as in ListAsync.
        var invitation = await _caller
            .CallAsync(token => _client.AdminStaffInviteAsync(body, token), cancel)
            .ConfigureAwait(false);
        return ToMember(invitation.Account);
    }

    /// <inheritdoc />
    public async Task<StaffMember> ChangeRoleAsync(
        Guid id, StaffRole role, StaffStepUp stepUp, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(stepUp);
        // This role mapping mirrors the one in InviteAsync but targets ChangeStaffRoleDtoRole, so
        // an unlisted role again becomes Support.
        var body = new ChangeStaffRoleDto
        {
            Role = role switch
            {
                StaffRole.Owner => ChangeStaffRoleDtoRole.Owner,
                StaffRole.Admin => ChangeStaffRoleDtoRole.Admin,
                StaffRole.Moderator => ChangeStaffRoleDtoRole.Moderator,
                _ => ChangeStaffRoleDtoRole.Support,
            },
            Reason = stepUp.Reason,
            TwoFactorCode = stepUp.TwoFactorCode,
        };
        var account = await _caller
            .CallAsync(token => _client.AdminStaffChangeRoleAsync(IdOf(id), body, token), cancel)
            .ConfigureAwait(false);
        return ToMember(account);
    }

    /// <inheritdoc />
    public async Task<StaffMember> DeactivateAsync(Guid id, StaffStepUp stepUp, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(stepUp);
        // Deactivation sends only the step-up reason and two-factor code. The account to
        // deactivate is identified by id in the path.
        var body = new DeactivateStaffDto
        {
            Reason = stepUp.Reason,
            TwoFactorCode = stepUp.TwoFactorCode,
        };
        var account = await _caller
            .CallAsync(token => _client.AdminStaffDeactivateAsync(IdOf(id), body, token), cancel)
            .ConfigureAwait(false);
        return ToMember(account);
    }

    /// <inheritdoc />
    public async Task<int> EndSessionsAsync(Guid id, Guid? session, CancellationToken cancel)
    {
        // If session has a value, only that one session is ended through
        // AdminStaffEndSessionAsync. If it is null, all of the member's sessions are ended through
        // AdminStaffEndSessionsAsync. Both paths return the server's Ended count: for example, 1
        // for a single session, or the number closed when ending all.
        var ended = await _caller
            .CallAsync(token => session is { } one
                ? _client.AdminStaffEndSessionAsync(IdOf(id), IdOf(one), token)
                : _client.AdminStaffEndSessionsAsync(IdOf(id), token), cancel)
            .ConfigureAwait(false);
        return ended.Ended;
    }

    /// <inheritdoc />
    public async Task<StaffToken> RevokeTokenAsync(Guid id, Guid token, CancellationToken cancel)
    {
        // The lambda parameter is named call because token is already the Guid of the script token
        // being revoked.
        var row = await _caller
            .CallAsync(call => _client.AdminStaffRevokeTokenAsync(IdOf(id), IdOf(token), call), cancel)
            .ConfigureAwait(false);
        return ToToken(row);
    }

    /// <summary>
    /// "D" gives the hyphenated 8-4-4-4-12 hex form. Every id placed in a route is formatted this
    /// way, independent of the current culture.
    /// </summary>
    private static string IdOf(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// Role and status map back with fallbacks: an unknown role reads as Support and an unknown
    /// status as Deactivated. The timestamps and the TwoFactorEnabled flag are passed through
    /// unchanged.
    /// </summary>
    private static StaffMember ToMember(StaffAccountDto account) => new(
        account.Id,
        account.Email,
        account.Role switch
        {
            StaffAccountDtoRole.Owner => StaffRole.Owner,
            StaffAccountDtoRole.Admin => StaffRole.Admin,
            StaffAccountDtoRole.Moderator => StaffRole.Moderator,
            _ => StaffRole.Support,
        },
        account.Status switch
        {
            StaffAccountDtoStatus.Invited => StaffStatus.Invited,
            StaffAccountDtoStatus.Active => StaffStatus.Active,
            _ => StaffStatus.Deactivated,
        },
        account.CreatedAt,
        account.DeactivatedAt,
        account.TwoFactorEnabled,
        account.LastSignInAt);

    private static StaffToken ToToken(ScriptTokenDto token)
    {
        var scopes = new List<string>();
        // An unrecognised scope becomes "?" rather than being dropped, so the scope list always
        // has as many entries as token.Scopes.
        scopes.AddRange(token.Scopes.Select(scope => scope switch
        {
            Scopes.Releases_write => "releases:write",
            Scopes.Roadmap_write => "roadmap:write",
            Scopes.GamedataUpload => "gamedata:upload",
            _ => "?",
        }));
        // Only Valid and Expired are matched explicitly. Every other token status is reported as
        // Revoked.
        return new StaffToken(
            token.Id,
            token.Name,
            new ReadOnlyCollection<string>(scopes),
            token.CreatedAt,
            token.ExpiresAt,
            token.RevokedAt,
            token.Status switch
            {
                ScriptTokenDtoStatus.Valid => ScriptTokenState.Valid,
                ScriptTokenDtoStatus.Expired => ScriptTokenState.Expired,
                _ => ScriptTokenState.Revoked,
            });
    }
}

/// <summary>The transparency gateway over the generated client.</summary>
public sealed class HttpAdminTransparencyGateway : IAdminTransparencyGateway
{
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminTransparencyGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new AdminClient(pipeline.Authenticated);
        _client.ReadResponseAsString = true;
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MonthlySummary>> MonthsAsync(CancellationToken cancel)
    {
        // Summaries keep the server's order and are converted by ToSummary, the same converter
        // used by TextAsync and PublishAsync.
        var list = await _caller
            .CallAsync(token => _client.AdminTransparencyMonthsAsync(token), cancel)
            .ConfigureAwait(false);
        var summaries = new List<MonthlySummary>();
        summaries.AddRange(list.Summaries.Select(ToSummary));
        return new ReadOnlyCollection<MonthlySummary>(summaries);
    }

    /// <inheritdoc />
    public async Task<MonthlySummary> TextAsync(string month, string en, string ptBr, CancellationToken cancel)
    {
        // Only month is null-checked. The en and ptBr arguments go into the body as given,
        // including when they are null.
        ArgumentNullException.ThrowIfNull(month);
        var body = new SummaryTextRequestDto
        {
            Text = new SummaryTextDto { En = en, PtBR = ptBr },
        };
        var summary = await _caller
            .CallAsync(token => _client.AdminTransparencyTextAsync(month, body, token), cancel)
            .ConfigureAwait(false);
        return ToSummary(summary);
    }

    /// <inheritdoc />
    public async Task<MonthlySummary> PublishAsync(string month, AdminReason reason, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(month);
        ArgumentNullException.ThrowIfNull(reason);
        // All three AdminReason fields are copied, so CaseRef reaches the server alongside the
        // reason and the two-factor code.
        var body = new PublishSummaryRequestDto
        {
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        var summary = await _caller
            .CallAsync(token => _client.AdminTransparencyPublishOneAsync(month, body, token), cancel)
            .ConfigureAwait(false);
        return ToSummary(summary);
    }

    /// <summary>
    /// Status is Published only for the Published wire value; anything else reads as Draft. Each
    /// item's localized name is split into separate En and PtBR strings. The five counts are copied
    /// in a fixed order, so that order must match SummaryCounts' constructor.
    /// </summary>
    private static MonthlySummary ToSummary(MonthlySummaryDto summary)
    {
        var items = new List<SummaryItem>();
        items.AddRange(summary.Numbers.Items.Select(item => new SummaryItem(
            item.Item, item.Name.En, item.Name.PtBR, item.Unit, item.Quantum,
            item.Given, item.Taken, item.CorrectionAdded, item.CorrectionRemoved)));
        return new MonthlySummary(
            summary.Month,
            summary.Status == MonthlySummaryDtoStatus.Published ? SummaryStatus.Published : SummaryStatus.Draft,
            new ReadOnlyCollection<SummaryItem>(items),
            new SummaryCounts(
                summary.Numbers.Counts.Corrections,
                summary.Numbers.Counts.Freezes,
                summary.Numbers.Counts.Bans,
                summary.Numbers.Counts.Suspensions,
                summary.Numbers.Counts.Refunds),
            summary.Text.En,
            summary.Text.PtBR,
            summary.DraftedAt,
            summary.UpdatedAt,
            summary.PublishedAt);
    }
}
