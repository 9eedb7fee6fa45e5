using AlteTor.App.Theming;

namespace AlteTor.Game.Dev;

/// <summary>What the gallery shows behind its page: a still stage frame, the live stage scene,
/// or neither (the flat background, which is also the default).</summary>
public readonly record struct GalleryBackdrop(StageFrame? Stage, bool IsLive = false)
{
    /// <summary>The flat background, with no stage behind the page.</summary>
    public static GalleryBackdrop Flat => default;

    /// <summary>The live stage scene.</summary>
    public static GalleryBackdrop Live => new(null, IsLive: true);

    /// <summary>Every backdrop the toolbar offers, in its order.</summary>
    public static IReadOnlyList<GalleryBackdrop> Choices { get; } =
    [
        Flat,
        Live,
        new(StageFrame.WhiteBlowOut),
        new(StageFrame.BrightStar),
        new(StageFrame.BattleFlash),
        new(StageFrame.DenseStarField),
    ];

    /// <summary>The key a choice is known by: "flat", "live" or the frame's name.</summary>
    public string Name => IsLive ? "live" : Stage?.ToString() ?? "flat";
}
