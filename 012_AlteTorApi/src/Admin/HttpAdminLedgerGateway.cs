/*
 * Adapts the admin ledger and grant endpoints to the contract types: each public method builds the
 * request, runs the generated-client call inside ApiCaller.CallAsync, and maps the response DTOs
 * into the contract records. Paged lists pass an optional `before` cursor and a limit through, and
 * hand back the server's next cursor. The static mappers at the bottom are shared by the list and
 * detail calls. Enum values are translated member by member, with a fixed fallback for anything
 * unmatched. The CSV export is read fully into memory, and its file name and truncation flag come
 * from the response headers.
 */
using System.Net.Http.Headers;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>
/// <see cref="IAdminLedgerGateway" /> and <see cref="IAdminGrantsGateway" /> backed by
/// the generated admin client, every call made through <see cref="ApiCaller" />:
/// a streamed <see cref="FileResponse" /> for the CSV export, standard calls for lists,
/// receipts and grants.
/// </summary>
public sealed class HttpAdminLedgerGateway : IAdminLedgerGateway, IAdminGrantsGateway
{
    /// <summary>
    /// Header name matched case-insensitively by TruncatedOf; only a value of "true", in any case,
    /// marks the export as cut short.
    /// </summary>
    private const string TruncatedHeader = "X-Export-Truncated";
    /// <summary>
    /// Sent as the kinds filter when a caller asks for on-demand runs too, so all three run kinds
    /// are listed.
    /// </summary>
    private const string EveryCheck = "incremental,full,on_demand";

    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    /// <summary>Builds the gateway over the pipeline's authenticated HTTP client.</summary>
    public HttpAdminLedgerGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        // A single client instance is reused by every call on this gateway, so it must be built
        // here before any method runs.
        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<LedgerPage> TransactionsAsync(
        LedgerFilter filter,
        long? before,
        int limit,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // Filter fields map one-to-one onto the query arguments. A World string that doesn't parse
        // is sent as null rather than failing.
        var page = await _caller
            .CallAsync(
                token => _client.AdminLedgerTransactionsAsync(
                    filter.Company,
                    WorldOf<World>(filter.World),
                    filter.Asset,
                    filter.Container,
                    filter.Kinds,
                    filter.FromUt,
                    filter.ToUt,
                    null,
                    filter.Command,
                    null,
                    filter.Parent,
                    before,
                    limit,
                    token),
                cancel)
            .ConfigureAwait(false);
        // The next cursor is copied through as is; null means the server reported no further page.
        return new LedgerPage(
            [.. page.Transactions.Select(ToTransaction)],
            page.NextBefore is { } next ? next : null);
    }

    /// <inheritdoc />
    public async Task<LedgerTransactionView> TransactionAsync(
        long id,
        Guid? company,
        CancellationToken cancel)
    {
        var view = await _caller
            .CallAsync(token => _client.AdminLedgerTransactionAsync(id, company, token), cancel)
            .ConfigureAwait(false);
        // Each pair's From and To sequences are copied into fresh arrays, giving the view its own
        // collections.
        var pairs = view.Pairs
            .Select(
                pair => new LedgerPair(
                    pair.Asset,
                    [.. pair.From],
                    [.. pair.To]))
            .ToArray();
        // Provenance is converted recursively by ToNode, so the whole parent tree returned by the
        // server ends up in the view.
        return new LedgerTransactionView(
            ToTransaction(view.Transaction),
            pairs,
            ToNode(view.Provenance));
    }

    /// <inheritdoc />
    public Task<LedgerExportFile> ExportAsync(LedgerFilter filter, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // The download and the copy both sit inside the CallAsync lambda, so whatever ApiCaller
        // does around a call covers reading the body as well as the request.
        return _caller.CallAsync(
            async token =>
            {
                using var file = await _client.AdminLedgerExportAsync(
                        filter.Company,
                        WorldOf<World>(filter.World),
                        filter.Asset,
                        filter.Container,
                        filter.Kinds,
                        filter.FromUt,
                        filter.ToUt,
                        null,
                        filter.Command,
                        null,
                        filter.Parent,
                        token)
                    .ConfigureAwait(false);
                // The whole CSV is buffered in memory, so a large export costs as many bytes of
                // memory as it has rows.
                using var bytes = new MemoryStream();
                // The copy has to finish before the lambda returns, because `file` is disposed at
                // the end of the lambda and its stream with it.
                await file.Stream.CopyToAsync(bytes, token).ConfigureAwait(false);
                // The header lookups read `file` after the copy but before its disposal.
                return new LedgerExportFile(
                    FileNameOf(file),
                    bytes.ToArray(),
                    TruncatedOf(file));
            },
            cancel);
    }

    /// <inheritdoc />
    public async Task<LedgerCheckPage> ChecksAsync(
        bool withOnDemand,
        long? before,
        int limit,
        CancellationToken cancel)
    {
        var page = await _caller
            .CallAsync(
                token => _client.AdminLedgerChecksAsync(
                    withOnDemand ? EveryCheck : null,
                    before,
                    limit,
                    token),
                cancel)
            .ConfigureAwait(false);
        return new LedgerCheckPage(
            [.. page.Runs.Select(ToRun)],
            page.NextBefore is { } next ? next : null);
    }

    /// <inheritdoc />
    public async Task<LedgerCheckRun> RunCheckAsync(
        LedgerCheckRequest request,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the asset, company and UT range are forwarded; the run's kind is not set here.
        var body = new RunLedgerCheckDto
        {
            Asset = request.Asset,
            Company = request.Company,
            FromUt = request.FromUt,
            ToUt = request.ToUt,
        };
        var run = await _caller
            .CallAsync(token => _client.AdminLedgerRunCheckAsync(body, token), cancel)
            .ConfigureAwait(false);
        return ToRun(run);
    }

    /// <inheritdoc />
    public async Task<GrantPage> ListAsync(
        Guid? company,
        long? before,
        int limit,
        CancellationToken cancel)
    {
        var page = await _caller
            .CallAsync(
                token => _client.AdminGrantsListAsync(company, before, limit, token),
                cancel)
            .ConfigureAwait(false);
        // Any direction other than Take becomes Give. A reason category outside the four known
        // values maps to null rather than throwing.
        return new GrantPage(
            page.Grants.Select(grant => new GrantRecord(
                grant.TransactionId,
                grant.Ut,
                grant.At,
                grant.Direction == GrantRecordDtoDirection.Take
                    ? GrantDirection.Take
                    : GrantDirection.Give,
                grant.CompanyId,
                grant.Container,
                grant.Item,
                grant.Quanta,
                grant.StaffAccountId,
                grant.ReasonCategory switch
                {
                    GrantRecordDtoReasonCategory.Compensation => GrantReasonCategory.Compensation,
                    GrantRecordDtoReasonCategory.Correction => GrantReasonCategory.Correction,
                    GrantRecordDtoReasonCategory.Test => GrantReasonCategory.Test,
                    GrantRecordDtoReasonCategory.Other => GrantReasonCategory.Other,
                    _ => null,
                },
                grant.CommandId)).ToArray(),
            page.NextBefore is { } next ? next : null);
    }

    /// <inheritdoc />
    public async Task<GrantResult> GrantAsync(
        GrantRequest request,
        AdminReason reason,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(reason);
        // Any category not matched above, null included, is sent as Other. Any direction other
        // than Take is sent as Give.
        var body = new GrantItemsDto
        {
            Direction = request.Direction == GrantDirection.Take
                ? GrantItemsDtoDirection.Take
                : GrantItemsDtoDirection.Give,
            CompanyId = request.CompanyId,
            Container = request.Container,
            Item = request.Item,
            Quanta = request.Quanta,
            ReasonCategory = request.Category switch
            {
                GrantReasonCategory.Compensation => GrantItemsDtoReasonCategory.Compensation,
                GrantReasonCategory.Correction => GrantItemsDtoReasonCategory.Correction,
                GrantReasonCategory.Test => GrantItemsDtoReasonCategory.Test,
                _ => GrantItemsDtoReasonCategory.Other,
            },
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        var result = await _caller
            .CallAsync(token => _client.AdminGrantsGrantAsync(body, token), cancel)
            .ConfigureAwait(false);
        // Before and After are the quantities the server reports around the grant; they are passed
        // through without being checked here.
        return new GrantResult(
            result.Direction == ItemGrantDtoDirection.Take
                ? GrantDirection.Take
                : GrantDirection.Give,
            result.CompanyId,
            result.Container,
            result.Place,
            result.Item,
            result.Quanta,
            result.Before,
            result.After,
            result.TransactionId);
    }

    /// <summary>
    /// Parses a world name case-insensitively into enum T. A null string or a name that doesn't
    /// parse yields null, so that filter argument is passed as null.
    /// </summary>
    private static T? WorldOf<T>(string? process)
        where T : struct, Enum =>
        process is not null && Enum.TryParse(process, ignoreCase: true, out T world)
            ? world
            : null;

    /// <summary>The lower-cased enum name used as the wire token.</summary>
    private static string Wire<T>(T value)
        where T : struct, Enum =>
        value.ToString().ToLowerInvariant();

    /// <summary>
    /// Actor and cause become "type:id" strings, with the type lower-cased by Wire; a type member
    /// named Player with Id 42 gives "player:42". The account kind gets the same lower-casing.
    /// </summary>
    private static LedgerTransaction ToTransaction(LedgerTransactionDto transaction) =>
        new(
            transaction.Id,
            transaction.Kind,
            transaction.Ut,
            transaction.At,
            Wire(transaction.Actor.Type) + ":" + transaction.Actor.Id,
            Wire(transaction.Cause.Type) + ":" + transaction.Cause.Id,
            [.. transaction.Parents],
            transaction.Metadata,
            transaction.Lines
                .Select(line => new LedgerLine(
                    line.LineNo,
                    new LedgerAccount(
                        line.Account.Owner,
                        line.Account.Asset,
                        line.Account.Container,
                        Wire(line.Account.Kind)),
                    line.Quanta))
                .ToArray());

    /// <summary>
    /// Recurses through Parents, so the depth of the result equals the depth of the tree the server
    /// sent. Repeated and Truncated are copied from the node unchanged.
    /// </summary>
    private static ProvenanceNode ToNode(LedgerProvenanceNodeDto node) =>
        new(
            node.Id,
            node.Ut is { } ut ? ut : null,
            node.Kind,
            node.Parents.Select(ToNode).ToArray(),
            node.Repeated,
            node.Truncated);

    /// <summary>
    /// An unknown or unmatched run kind falls back to Incremental. Finding rules become kebab-case
    /// tokens, with "unknown" for anything unmatched. A missing scope gives a null scope.
    /// </summary>
    private static LedgerCheckRun ToRun(LedgerCheckRunDto run) =>
        new(
            run.Id is { } id ? id : null,
            run.Kind switch
            {
                LedgerCheckRunDtoKind.Full => LedgerCheckKind.Full,
                LedgerCheckRunDtoKind.OnDemand => LedgerCheckKind.OnDemand,
                _ => LedgerCheckKind.Incremental,
            },
            run.CheckedAt,
            run.Ut,
            run.Transactions,
            run.Accounts,
            run.FindingCount,
            run.Findings.Select(
                finding => new LedgerCheckFinding(
                    finding.Rule switch
                    {
                        LedgerCheckFindingDtoRule.Unbalanced => "unbalanced",
                        LedgerCheckFindingDtoRule.BalanceDrift => "balance-drift",
                        LedgerCheckFindingDtoRule.Negative => "negative",
                        LedgerCheckFindingDtoRule.AssetSum => "asset-sum",
                        _ => "unknown",
                    },
                    finding.Asset,
                    finding.TxId is { } tx ? tx : null,
                    finding.AccountId is { } account ? account : null,
                    finding.Expected,
                    finding.Found)).ToArray(),
            run.Scope is { } scope
                ? new LedgerCheckScope(
                    scope.Asset,
                    scope.Owner,
                    scope.FromUt is { } from ? from : null,
                    scope.ToUt is { } through ? through : null)
                : null);

    /// <summary>True when the response carries X-Export-Truncated: true.</summary>
    private static bool TruncatedOf(FileResponse file) =>
        file.Headers.Any(
            pair => string.Equals(pair.Key, TruncatedHeader, StringComparison.OrdinalIgnoreCase)
                && pair.Value.Any(
                    value => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Resolves the download name from Content-Disposition, falling back to a fixed default.
    /// </summary>
    private static string FileNameOf(FileResponse file)
    {
        // If the header is absent, FirstOrDefault yields a default pair whose Value is null. The
        // null-conditional then leaves `disposition` null.
        var disposition = file.Headers
            .FirstOrDefault(
                pair => string.Equals(pair.Key, "Content-Disposition", StringComparison.OrdinalIgnoreCase))
            .Value?
            .FirstOrDefault();
        if (disposition is not null
            && ContentDispositionHeaderValue.TryParse(disposition, out var parsed)
            && parsed.FileName is { } name)
        {
            // Surrounding quotes are trimmed, and then any directory part is dropped, so a quoted
            // "exports/ledger.csv" yields "ledger.csv".
            var leaf = Path.GetFileName(name.Trim('"'));
            // A name that is empty after trimming, or that ends in a separator, leaves an empty
            // leaf and falls through to the default.
            if (leaf.Length > 0)
            {
                return leaf;
            }
        }

        // Used when the header is missing or unparsable, has no filename, or leaves an empty name.
        return "ledger.csv";
    }
}
