using AlteTor.App;
using AlteTor.App.Theming;

namespace AlteTor.Game.Dev;

/// <summary>A gallery page as the plan knows it: its identifier, the components it shows and the
/// frame it sits in.</summary>
public sealed record GalleryEntry(string Id, IReadOnlyList<string> Components, StageFrame Stage);

/// <summary>Which page a request opens, and the scales the gallery offers.</summary>
public static class GalleryPlan
{
    /// <summary>The interface scales as whole percentages: the settings' own steps.</summary>
    public static IReadOnlyList<int> Scales { get; } =
        ClientSettings.Scales.Select(scale => (int)Math.Round(scale * 100)).ToList();

    /// <summary>The identifier of the page a <c>--gallery</c> request names: the page with that
    /// identifier, else the first page that shows that component, both compared without case. An
    /// empty request names the first page; null when no page matches.</summary>
    public static string? Find(string requested, IEnumerable<GalleryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(requested);
        ArgumentNullException.ThrowIfNull(entries);
        var all = entries.ToList();
        if (requested.Length == 0) return all.FirstOrDefault()?.Id;
        return (all.FirstOrDefault(entry => string.Equals(entry.Id, requested, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(entry => entry.Components.Contains(requested, StringComparer.OrdinalIgnoreCase)))?.Id;
    }
}
