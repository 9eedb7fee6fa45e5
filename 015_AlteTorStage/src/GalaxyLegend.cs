using System;
using System.Collections.Generic;

namespace AlteTor.Stage;

/// <summary>One way the galaxy level can put something there, for the legend to name by key.</summary>
public readonly record struct GalaxyLegendEntry(GalaxyEncoding Encoding, string Key);

/// <summary>
/// One line per encoding, in draw order, so the reader can say what each thing is.
/// </summary>
public static class GalaxyLegend
{
    /// <summary>
    /// Each legend key is this prefix plus the entry's own name.
    /// </summary>
    private const string Prefix = "stage.galaxyLevel.legend.";

    /// <summary>The entry for one encoding, whether or not any of it is on screen.</summary>
    public static GalaxyLegendEntry EntryOf(GalaxyEncoding encoding)
    {
        foreach (GalaxyLegendEntry entry in Entries)
            if (entry.Encoding == encoding)
                return entry;

        // Thrown for any encoding Entries does not list.
        throw new ArgumentOutOfRangeException(nameof(encoding), encoding, "No legend entry.");
    }

    /// <summary>Which encodings to name, by each one's fade: a fully gone encoding has nothing to say about the screen.</summary>
    public static IReadOnlyList<GalaxyLegendEntry> InView(
        double localAlpha, double cloudAlpha, double impostorAlpha,
        double linkAlpha, double stalkAlpha, double coreAlpha)
    {
        var result = new List<GalaxyLegendEntry>(Entries.Count);
        foreach (GalaxyLegendEntry entry in Entries)
        {
            // Links and stalks are scaled by the local layer's fade, so they leave the legend with
            // the star field even at full alpha of their own.
            double alpha = entry.Encoding switch
            {
                GalaxyEncoding.StarField => localAlpha,
                GalaxyEncoding.SectorCloud => cloudAlpha,
                GalaxyEncoding.Impostor => impostorAlpha,
                GalaxyEncoding.JumpLink => localAlpha * linkAlpha,
                GalaxyEncoding.Stalk => localAlpha * stalkAlpha,
                GalaxyEncoding.CoreHalo => coreAlpha,
                _ => 0,
            };
            // Strictly above zero, so a zero, negative or NaN alpha leaves the entry out.
            if (alpha > 0)
                result.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// This order is both the draw order InView returns and the order EntryOf searches.
    /// </summary>
    public static IReadOnlyList<GalaxyLegendEntry> Entries { get; } =
    [
        new(GalaxyEncoding.StarField, Prefix + "starField"),
        new(GalaxyEncoding.SectorCloud, Prefix + "sectorCloud"),
        new(GalaxyEncoding.Impostor, Prefix + "impostor"),
        new(GalaxyEncoding.JumpLink, Prefix + "jumpLink"),
        new(GalaxyEncoding.Stalk, Prefix + "stalk"),
        new(GalaxyEncoding.CoreHalo, Prefix + "coreHalo"),
    ];
}
