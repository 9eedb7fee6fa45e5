using System.Collections.Generic;
using AlteTor.App.Theming;
using AlteTor.Contracts.Design;
using Godot;

namespace AlteTor.Game.Theme;

/// <summary>
/// The game's typefaces as engine fonts: Space Grotesk at four weights, each
/// a Latin face with an extended-Latin fallback and a tabular-figure twin,
/// and Space Mono in regular and bold.
/// </summary>
public sealed class GameFonts
{
    const string Folder = "res://assets/fonts/";
    public static IReadOnlyList<int> Weights { get; } = [400, 500, 600, 700];

    readonly Dictionary<int, FontVariation> _sans = [];
    readonly Dictionary<int, FontVariation> _sansTabular = [];
    readonly FontVariation _mono;
    readonly FontVariation _monoBold;

    /// <summary>
    /// Every face is loaded here at construction. Any missing file throws right away rather than at
    /// first use.
    /// </summary>
    GameFonts()
    {
        foreach (int weight in Weights)
        {
            FontFile latin = Load($"SpaceGrotesk-{weight}-latin.woff2");
            FontFile extended = Load($"SpaceGrotesk-{weight}-latin-ext.woff2");
            // The plain and tabular variations share the same two font files and differ only in
            // the OpenType features.
            _sans[weight] = Variation(latin, extended, tabular: false);
            _sansTabular[weight] = Variation(latin, extended, tabular: true);
        }

        // Space Mono has no extended-Latin fallback.
        _mono = Variation(Load("SpaceMono-Regular.ttf"), null, false);
        _monoBold = Variation(Load("SpaceMono-Bold.ttf"), null, false);
    }

    /// <summary>
    /// This is the only way to get an instance, and each call loads the fonts again.
    /// </summary>
    public static GameFonts Load() => new();

    /// <summary>The sans face at the nearest available weight.</summary>
    public Font Sans(int weight, bool tabular = false)
    {
        int nearest = Nearest(weight);
        return tabular ? _sansTabular[nearest] : _sans[nearest];
    }

    /// <summary>Mono: regular below 600, bold at or above.</summary>
    public Font Mono(int weight = 400) => weight >= 600 ? _monoBold : _mono;

    public Font For(TextStyle style)
    {
        TokenType token = ThemeSpec.Token(style);
        return token.Mono ? Mono(token.Weight) : Sans(token.Weight);
    }

    /// <summary>
    /// Ties keep the lighter weight because the comparison is strict. So 450 gives 400, 650 gives
    /// 600, and anything from 700 up gives 700.
    /// </summary>
    static int Nearest(int weight)
    {
        int nearest = Weights[0];
        foreach (int candidate in Weights)
        {
            if (Math.Abs(candidate - weight) < Math.Abs(nearest - weight))
            {
                nearest = candidate;
            }
        }

        return nearest;
    }

    /// <summary>
    /// A null load is turned into an exception that names the file.
    /// </summary>
    static FontFile Load(string file) =>
        GD.Load<FontFile>(Folder + file)
            ?? throw new InvalidOperationException($"Font {file} is missing (run the import).");

    static FontVariation Variation(FontFile file, FontFile? fallback, bool tabular)
    {
        var variation = new FontVariation { BaseFont = file };
        if (fallback is not null)
        {
            variation.Fallbacks = [fallback];
        }

        if (tabular)
        {
            // "tnum" turns on tabular figures, so digits share one advance width and numbers line
            // up in columns.
            variation.OpentypeFeatures = new Godot.Collections.Dictionary { ["tnum"] = 1 };
        }

        return variation;
    }
}
