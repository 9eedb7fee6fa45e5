/*
 * Fetches published transparency summaries through ApiCaller on the header-less HttpClient and
 * maps each DTO into a PublishedSummary record. LatestAsync and MonthAsync both go through
 * ReadAsync, which turns a 404 into null. ToSummary copies the item rows into a list and flattens
 * the counts and the bilingual text into plain fields.
 */
using AlteTor.Api.Admin;
using AlteTor.Contracts.Api;
using AlteTor.Core;

namespace AlteTor.Api.Transparency;

/// <summary>
/// A transparência pública em cima de <see cref="ApiCaller"/>: um resumo
/// que não existe (404) devolve <c>null</c>.
/// </summary>
/// <remarks>
/// O cliente desta correspondência é o que <b>não leva cabeçalho nenhum</b>.
/// </remarks>
public sealed class HttpPublicTransparencyGateway : IPublicTransparencyGateway
{
    private readonly TransparencyClient _client;
    private readonly ApiCaller _caller;

    /// <summary><paramref name="anonymous"/> é o cliente que não leva cabeçalho nenhum.</summary>
    public HttpPublicTransparencyGateway(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);

        _client = new TransparencyClient(anonymous) { ReadResponseAsString = true };
        _caller = caller;
    }

    public Task<PublishedSummary?> LatestAsync(CancellationToken cancel)
        => ReadAsync(token => _client.GetLatestTransparencySummaryAsync(token), cancel);

    public Task<PublishedSummary?> MonthAsync(string month, CancellationToken cancel)
    {
        // Only null is rejected here; an empty or malformed month string is passed to the client
        // unchanged.
        ArgumentNullException.ThrowIfNull(month);

        return ReadAsync(token => _client.GetTransparencySummaryAsync(month, token), cancel);
    }

    /// <summary>
    /// The exception filter catches only status 404, so any other ApiRequestException status, and
    /// any other exception type, reaches the caller.
    /// </summary>
    private async Task<PublishedSummary?> ReadAsync(Func<CancellationToken, Task<PublishedSummaryDto>> call, CancellationToken cancel)
    {
        try
        {
            // ToSummary runs inside the try, but the filter still lets its own exceptions through,
            // because only a 404 ApiRequestException is caught.
            return ToSummary(await _caller.CallAsync<PublishedSummaryDto>(call, cancel).ConfigureAwait(false));
        }
        catch (ApiRequestException failure) when (failure.Status == 404)
        {
            return null;
        }
    }

    private static PublishedSummary ToSummary(PublishedSummaryDto summary)
    {
        var month = summary.Month;

        // Items keep the order the server sent them in.
        var items = new List<SummaryItem>();
        items.AddRange(
            from item in summary.Numbers.Items
                select new SummaryItem(
                item.Item,
                item.Name.En,
                item.Name.PtBR,
                item.Unit,
                item.Quantum,
                item.Given,
                item.Taken,
                item.CorrectionAdded,
                item.CorrectionRemoved));

        // SummaryCounts is built positionally, so the order Corrections, Freezes, Bans,
        // Suspensions, Refunds must match its parameters; swapping two would compile and silently
        // mislabel the numbers.
        return new PublishedSummary(
            month,
            items,
            new SummaryCounts(
                summary.Numbers.Counts.Corrections,
                summary.Numbers.Counts.Freezes,
                summary.Numbers.Counts.Bans,
                summary.Numbers.Counts.Suspensions,
                summary.Numbers.Counts.Refunds),
            summary.Text.En,
            summary.Text.PtBR,
            summary.PublishedAt);
    }
}

/// <summary>Um resumo de transparência publicado, já <c>DateTimeOffset</c>.</summary>
public sealed record PublishedSummary(
    string Month,
    IReadOnlyList<SummaryItem> Items,
    SummaryCounts Counts,
    string TextEn,
    string TextPtBr,
    DateTimeOffset PublishedAt);
