using System;
using System.Collections.Generic;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
///     A chip showing the link group's colour; a menu changes it.
/// </summary>
public partial class LinkChip : Button
{
    private readonly PopupMenu _menu = new();

    /// <summary>
    /// Build must run before Refresh, Choose or Fill.
    /// </summary>
    private Func<LinkGroup> _current = null!;
    private Action<LinkGroup> _set = null!;
    private ShellContext _shell = null!;
    private bool _stage;

    /// <summary>The link shown last.</summary>
    public LinkGroup Shown { get; private set; }

    /// <summary>Wires the chip.</summary>
    /// <param name="stage">
    ///     Tooltip only: selects the stage wording.
    /// </param>
    public void Build(ShellContext shell, Func<LinkGroup> current, Action<LinkGroup> set,
        bool stage = false)
    {
        ArgumentNullException.ThrowIfNull(shell);
        _shell = shell;
        _current = current;
        _set = set;
        _stage = stage;

        Name = "LinkChip";
        ThemeTypeVariation = Variations.ButtonChip;
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        CustomMinimumSize = new Vector2(0f, 28f);

        _menu.Name = "LinkMenu";
        AddChild(_menu);
        _menu.IdPressed += id =>
        {
            // Ids outside the five groups are ignored.
            if (LinkItems.Of((int)id, 0) is { } link)
                Choose(link);
        };

        Pressed += OpenMenu;
        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Refresh,
            () => shell.Localizer.LocaleChanged -= Refresh);
        Refresh();
    }

    /// <summary>Reads the link back and redraws the chip.</summary>
    public void Refresh()
    {
        Shown = _current();
        Icon = LinkItems.Swatch(Shown);
        Text = Shown == LinkGroup.None ? _shell.Text(L.Link.None) : Shown.ToString();
        TooltipText = _shell.Text((Shown, _stage) switch
        {
            (LinkGroup.None, true) => L.Link.StageHintNone,
            (LinkGroup.None, false) => L.Link.HintNone,
            (_, true) => L.Link.StageHint(Shown.ToString()),
            _ => L.Link.Hint(Shown.ToString())
        });
        AddThemeColorOverride("font_color", Shown == LinkGroup.None
            ? GamePalette.TextMuted
            : GamePalette.Text);
    }

    /// <summary>The menu's item texts, in order.</summary>
    public IReadOnlyList<string> ItemTexts()
    {
        List<string> texts = [];
        for (var i = 0; i < _menu.ItemCount; i++)
            texts.Add(_menu.GetItemText(i));
        return texts;
    }

    /// <summary>Sets the link.</summary>
    public void Choose(LinkGroup link)
    {
        // Refresh reads the value back through the getter, so the chip shows what the store holds,
        // not what was asked for.
        _set(link);
        Refresh();
    }

    /// <summary>
    ///     Fills the menu, marking the link in force. Rebuilt on every popup.
    /// </summary>
    public void Fill() => LinkItems.Fill(_menu, _shell, first: 0, _current());

    private void OpenMenu()
    {
        // Rebuilt on every open so item texts follow the current language and the check mark
        // follows the current link.
        Fill();

        var scale = GetWindow().ContentScaleFactor;
        // Size is in canvas units but the popup rect is in screen pixels, so the height is scaled:
        // a 28-high chip at scale 1.5 opens the menu 42 pixels below its top. A zero size lets the
        // menu size itself.
        _menu.Popup(new Rect2I(
            (Vector2I)(GetScreenPosition() + new Vector2(0f, Size.Y * scale)),
            Vector2I.Zero));
    }
}

/// <summary>The link menu's shared shape and the swatches it offers.</summary>
public static class LinkItems
{
    private const int SwatchSize = 10;

    private static readonly Dictionary<LinkGroup, Texture2D> Swatches = [];

    /// <summary>Fills a menu with the groups a thing can join, marking the one in force.</summary>
    public static void Fill(PopupMenu menu, ShellContext shell, int first, LinkGroup current)
    {
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(shell);

        menu.Clear();
        foreach (var link in new[]
                 { LinkGroup.A, LinkGroup.B, LinkGroup.C, LinkGroup.D })
            Add(menu, first, link, shell.Text(L.Link.Letter(link.ToString())), current);

        menu.AddSeparator();
        Add(menu, first, LinkGroup.None, shell.Text(L.Link.None), current);
    }

    /// <summary>The link a menu id stands for, or none of them.</summary>
    public static LinkGroup? Of(int id, int first) =>
        id < first || id > first + 4 ? null : (LinkGroup)(id - first);

    /// <summary>
    ///     One colour each; no group is drawn muted.
    /// </summary>
    private static Color ColorOf(LinkGroup link) => link switch
    {
        LinkGroup.A => GamePalette.Accent,
        LinkGroup.B => GamePalette.Info,
        LinkGroup.C => GamePalette.Warning,
        LinkGroup.D => GamePalette.ToGodot(
            AlteTor.App.Theming.Rgba.From(AlteTor.Contracts.Design.Tokens.Color.Pos)),
        _ => GamePalette.TextMuted
    };

    /// <summary>
    ///     A square swatch in the colour the group stands for, an outline where there is none.
    /// </summary>
    public static Texture2D Swatch(LinkGroup link)
    {
        // One texture per group, shared by every chip and menu and kept for the process.
        if (Swatches.TryGetValue(link, out var cached))
            return cached;

        var color = ColorOf(link);
        var image = Image.CreateEmpty(SwatchSize, SwatchSize, false, Image.Format.Rgba8);
        for (var y = 0; y < SwatchSize; y++)
        for (var x = 0; x < SwatchSize; x++)
        {
            // The notch clears the six top-left pixels where x + y < 3; a group fills the rest,
            // None keeps only the outline.
            var edge = x is 0 or (SwatchSize - 1) || y is 0 or (SwatchSize - 1);
            var notch = x + y < 3;
            var filled = link != LinkGroup.None ? !notch : edge && !notch;
            image.SetPixel(x, y, filled ? color : GamePalette.Transparent);
        }

        var swatch = ImageTexture.CreateFromImage(image);
        Swatches[link] = swatch;
        return swatch;
    }

    private static void Add(PopupMenu menu, int first, LinkGroup link, string text,
        LinkGroup current)
    {
        var id = first + (int)link;
        menu.AddIconRadioCheckItem(Swatch(link), text, id);
        // Looked up by id because the separator makes item indexes differ from ids.
        menu.SetItemChecked(menu.GetItemIndex(id), link == current);
    }
}
