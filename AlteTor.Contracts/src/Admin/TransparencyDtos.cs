/*
 * Shapes of the monthly transparency summaries: each month carries a status, per-item numbers,
 * counts and text in two languages. The request body sets only the text.
 */
namespace AlteTor.Contracts.Admin;

public enum MonthlySummaryDtoStatus { Draft, Published }

public sealed class MonthlySummaryListDto
{
    public ICollection<MonthlySummaryDto> Summaries { get; set; } = [];
}

public sealed class MonthlySummaryDto
{
    /// <summary>
    /// Month is a string, so its format is whatever the server writes.
    /// </summary>
    public string Month { get; set; } = "";
    public MonthlySummaryDtoStatus Status { get; set; }
    public SummaryNumbersDto Numbers { get; set; } = new();
    public SummaryTextDto Text { get; set; } = new();
    public DateTimeOffset DraftedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
}

public sealed class SummaryNumbersDto
{
    public ICollection<SummaryItemDto> Items { get; set; } = [];
    public SummaryCountsDto Counts { get; set; } = new();
}

public sealed class SummaryItemDto
{
    public string Item { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
    public string Unit { get; set; } = "";
    /// <summary>
    /// Quantum is a double carried with Unit, while the four amounts below are longs.
    /// </summary>
    public double Quantum { get; set; }
    public long Given { get; set; }
    public long Taken { get; set; }
    public long CorrectionAdded { get; set; }
    public long CorrectionRemoved { get; set; }
}

public sealed class SummaryCountsDto
{
    public int Corrections { get; set; }
    public int Freezes { get; set; }
    public int Bans { get; set; }
    public int Suspensions { get; set; }
    public int Refunds { get; set; }
}

public sealed class SummaryTextRequestDto
{
    public SummaryTextDto Text { get; set; } = new();
}

public sealed class SummaryTextDto
{
    /// <summary>
    /// En and PtBR are nullable here, unlike LocalizedTextDto, so summary text can be missing in
    /// one language.
    /// </summary>
    public string? En { get; set; }
    public string? PtBR { get; set; }
}
