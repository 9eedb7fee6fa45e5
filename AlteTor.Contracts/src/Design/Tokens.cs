namespace AlteTor.Contracts.Design.Tokens;

/// <summary>
/// The colour tokens, by their design names (<c>--bg</c>, <c>--panel</c>, <c>--fg2</c> …). Every pair the
/// contrast gate measures clears it: text 4.5:1, a control's boundary 3:1, in both vision variants.
/// </summary>
public static class Color
{
    /// <summary>--bg</summary>
    public static readonly TokenColor Bg = new(10, 14, 20);

    /// <summary>--panel</summary>
    public static readonly TokenColor Panel = new(18, 24, 33);

    /// <summary>--panel-on-stage: the glass over the stage.</summary>
    public static readonly TokenColor PanelOverStage = new(14, 19, 27, 0.9);

    /// <summary>--fg</summary>
    public static readonly TokenColor Fg = new(232, 237, 242);

    /// <summary>--fg2</summary>
    public static readonly TokenColor Fg2 = new(180, 190, 201);

    /// <summary>--fg3</summary>
    public static readonly TokenColor Fg3 = new(140, 152, 166);

    /// <summary>--accent</summary>
    public static readonly TokenColor Accent = new(76, 194, 255);

    /// <summary>--ink: text on the accent and on the admin band.</summary>
    public static readonly TokenColor Ink = new(6, 18, 28);

    /// <summary>--info</summary>
    public static readonly TokenColor Cyan = new(94, 214, 230);

    /// <summary>--warn</summary>
    public static readonly TokenColor Amber = new(242, 184, 75);

    /// <summary>--pos</summary>
    public static readonly TokenColor Pos = new(74, 222, 128);

    /// <summary>--pos-blind</summary>
    public static readonly TokenColor PosColorBlind = new(90, 176, 255);

    /// <summary>--neg</summary>
    public static readonly TokenColor Neg = new(255, 107, 107);

    /// <summary>--neg-blind</summary>
    public static readonly TokenColor NegColorBlind = new(255, 169, 77);

    /// <summary>The lightest stage.</summary>
    public static readonly TokenColor White = new(255, 255, 255);

    /// <summary>--line</summary>
    public static readonly TokenColor Line = new(30, 40, 51);

    /// <summary>--line2</summary>
    public static readonly TokenColor Line2 = new(44, 58, 72);
}

/// <summary>The text tokens, largest first.</summary>
public static class Type
{
    public static readonly TokenType Display = new(32, 700);
    public static readonly TokenType Title = new(24, 600);
    public static readonly TokenType Heading = new(18, 600);
    public static readonly TokenType Body = new(14, 400);
    public static readonly TokenType Label = new(13, 500);
    public static readonly TokenType Mono = new(13, 400, Mono: true);
    public static readonly TokenType Caption = new(12, 400);
}

/// <summary>The glow a primary button carries: the accent at this opacity, spread this far.</summary>
public static class Glow
{
    public static readonly (double Alpha, float Radius) Button = (0.35, 8f);
}
