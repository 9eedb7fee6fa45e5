using AlteTor.Api.Admin;
using AlteTor.Core.Reactive;
using AlteTor.Localization;

namespace AlteTor.App.Roadmap;

/// <summary>
/// How a roadmap value is spoken, as pure functions, kept free of the widget tree.
///
/// <para>
/// <b>Language.</b> A text carries both an English and a Brazilian Portuguese version.
/// The one in the player's language is spoken, falling back to the other rather than
/// showing nothing.
/// </para>
///
/// <para>
/// <b>Area.</b> What a phase belongs to, matched on its slug.
/// </para>
/// </summary>
public static class RoadmapTexts
{
    /// <summary>The text of <paramref name="text"/> in <paramref name="locale"/>.</summary>
    public static string In(Bilingual text, string locale)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(locale);

        // Any locale starting with "pt" in any case, such as "pt-BR" or "PT", prefers PtBr; every
        // other locale prefers En.
        var (preferred, other) = locale.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
            ? (text.PtBr, text.En)
            : (text.En, text.PtBr);

        // A whitespace-only version counts as missing. When both are missing, the other one is
        // returned as it stands.
        return string.IsNullOrWhiteSpace(preferred) ? other : preferred;
    }

    /// <summary>The words a status is spoken with.</summary>
    public static Msg Status(RoadmapStatus status) => status switch
    {
        RoadmapStatus.Done => L.Panels.Roadmap.Status.Done,
        RoadmapStatus.InProgress => L.Panels.Roadmap.Status.InProgress,
        RoadmapStatus.Next => L.Panels.Roadmap.Status.Next,
        _ => L.Panels.Roadmap.Status.Planned,
    };

    /// <summary>
    /// What an area is called. Matched on the slug rather than a converted enum: the
    /// vocabulary is open, and a slug this build has no sentence for is called Other.
    /// </summary>
    public static Msg Area(string area) => area switch
    {
        "platform" => L.Panels.Roadmap.Area.Platform,
        "infra" => L.Panels.Roadmap.Area.Infra,
        "players" => L.Panels.Roadmap.Area.Players,
        "interface" => L.Panels.Roadmap.Area.Interface,
        "community" => L.Panels.Roadmap.Area.Community,
        "universe" => L.Panels.Roadmap.Area.Universe,
        "economy" => L.Panels.Roadmap.Area.Economy,
        _ => L.Panels.Roadmap.Area.Other,
    };

    /// <summary>
    /// Whether a phase opens folded: only a finished one does.
    /// </summary>
    public static bool StartsFolded(RoadmapPhaseInfo phase)
    {
        ArgumentNullException.ThrowIfNull(phase);
        // Every status but Done, including unknown ones, opens unfolded.
        return phase.Status == RoadmapStatus.Done;
    }
}
