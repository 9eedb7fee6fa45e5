/*
 * Fetches a published transparency summary, either the latest or one month's, through one Wire
 * over the given HttpClient; month goes through Wire.Segment into the path. Both calls answer the
 * same PublishedSummaryDto, with per-item figures, counts of actions and text in both languages.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The published transparency summaries, under <c>/v1/transparency</c>; a month with none is a 404.</summary>
public sealed class TransparencyClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<PublishedSummaryDto> GetLatestTransparencySummaryAsync(CancellationToken cancel) =>
        _wire.SendAsync<PublishedSummaryDto>(HttpMethod.Get, "/v1/transparency/latest", null, cancel);

    public Task<PublishedSummaryDto> GetTransparencySummaryAsync(string month, CancellationToken cancel) =>
        _wire.SendAsync<PublishedSummaryDto>(HttpMethod.Get, $"/v1/transparency/{Wire.Segment(month)}", null, cancel);
}

public sealed class PublishedSummaryDto
{
    public string Month { get; set; } = "";
    public SummaryNumbersDto Numbers { get; set; } = new();
    public LocalizedTextDto Text { get; set; } = new();
    public DateTimeOffset PublishedAt { get; set; }
}

public sealed class SummaryNumbersDto
{
    public ICollection<SummaryItemDto> Items { get; set; } = [];
    public SummaryCountsDto Counts { get; set; } = new();
}

/// <summary>
/// Given, Taken and both correction fields are whole longs, with Quantum a double alongside them;
/// Unit is a free string, not an enum like ItemUnit.
/// </summary>
public sealed class SummaryItemDto
{
    public string Item { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
    public string Unit { get; set; } = "";
    public double Quantum { get; set; }
    public long Given { get; set; }
    public long Taken { get; set; }
    public long CorrectionAdded { get; set; }
    public long CorrectionRemoved { get; set; }
}

/// <summary>
/// Five plain int counts; each reads 0 when the answer omits it.
/// </summary>
public sealed class SummaryCountsDto
{
    public int Corrections { get; set; }
    public int Freezes { get; set; }
    public int Bans { get; set; }
    public int Suspensions { get; set; }
    public int Refunds { get; set; }
}
