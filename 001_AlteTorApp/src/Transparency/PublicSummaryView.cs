using AlteTor.Api.Transparency;
using AlteTor.Core;

namespace AlteTor.App.Transparency;

/// <summary>The banner's whole source of truth: the newest published month
/// and its summary, and the most recent failure, kept beside the cached
/// success so a retry never erases what was already loaded.</summary>
public sealed record PublicSummaryView(
    SummaryLoad Load,
    string? Month,
    PublishedSummary? Summary,
    AppError? Error)
{
    /// <summary>Loaded, but no month has been published yet.</summary>
    public bool NothingPublished => Load == SummaryLoad.Ready && Month is null;

    /// <summary>
    /// Idle is not Ready, so NothingPublished stays false until a load has actually finished.
    /// </summary>
    public static PublicSummaryView Idle { get; } = new(SummaryLoad.Idle, null, null, null);
}
