using System.Linq;
using AlteTor.Api.Auth;
using AlteTor.App;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>The gold band that marks Admin for talk: the role, pinned above the top line.</summary>
public partial class AdminBand : PanelContainer
{
    /// <summary>
    /// Set by Build; the band is not usable before it.
    /// </summary>
    AppHost _host = null!;
    AdminMode _admin = null!;
    StageShell _shell = null!;
    Effect? _follow;

    public Label Text { get; private set; } = null!;
    public KitButton CloseButton { get; private set; } = null!;

    /// <summary>The band and its close, built where the <see cref="AppHost"/> is the registry.</summary>
    public void Build(AppHost host, StageShell shell) => Build(host, shell, host.Admin);

    /// <summary>The band for one founding session's Admin, not the mode built in.</summary>
    public void Build(AppHost host, StageShell shell, AdminMode admin)
    {
        _host = host;
        _admin = admin;
        _shell = shell;
        Name = "AdminBand";
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop; // a gold bar over its top line's tabs and menu
        SetAnchorsPreset(LayoutPreset.TopWide);

        var theme = host.ThemeSpec;
        var band = new StyleBoxFlat { BgColor = GamePalette.AdminBand };
        band.ContentMarginLeft = band.ContentMarginRight = theme.Space(12);
        band.ContentMarginTop = band.ContentMarginBottom = theme.Space(4);
        AddThemeStyleboxOverride("panel", band);

        Text = KitText.Make(TextStyle.Label, BandText);
        Text.Name = "Text";
        Text.HorizontalAlignment = HorizontalAlignment.Center;
        Text.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.OnAdminBand);

        // A temporary window's band names the place and carries the way out, so nothing is behind it.
        string? place = shell.Window.Temporary;
        if (place is not null)
        {
            Text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var row = new HBoxContainer { Name = "Row", ThemeTypeVariation = Variations.GapSm };
            row.AddChild(Text);

            var placed = KitText.Make(TextStyle.Label, () => L.Admin.Feedback.Place.Band(place));
            placed.Name = "Place";
            placed.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.OnAdminBand);
            row.AddChild(placed);

            // The way out of a temporary window, spelled out where it is still present.
            CloseButton = new KitButton(ButtonKind.Ghost, () => L.Admin.Feedback.Place.Close) { Name = "Close", Small = true };
            // Captured once, so the close always targets the window this band was built in.
            var window = shell.Window.Id;
            CloseButton.Pressed += () => host.Workspace.CloseWindow(window);
            row.AddChild(CloseButton);
            AddChild(row);
        }
        else
        {
            // CloseButton stays unset here; only a temporary window's band has one.
            AddChild(Text);
        }

        // The band's height can change with its text, so the shell's top offset is recomputed on
        // each resize.
        Resized += Place;

        // Bound when shown: an instance on the closed floor follows nothing.
        NodeBindings.Bind(this, subscribe: () =>
        {
            // Sync reads Active and, through BandText, Role; while bound, visibility, text and the
            // shell offset follow them.
            _follow = admin.Reactor.Effect(Sync);
        }, unsubscribe: () =>
        {
            _follow?.Dispose();
            _follow = null;
            _shell.OffsetTop = 0; // the window goes back to its top
        });
    }

    /// <summary>
    /// No role gives the default text; a role's parts are joined with " · ", e.g. parts "A" and "B"
    /// give "A · B".
    /// </summary>
    AlteTor.Game.Kit.UiText BandText() => _admin.Role.Value is { } role
        ? AlteTor.Game.Kit.UiText.Verbatim(string.Join(" · ", AdminTexts.Band(role).Select(_host.Localizer.Text))) : default;

    void Sync()
    {
        bool on = _admin.Active.Value;
        StaffRole? role = _admin.Role.Value;
        Visible = on;
        Text.Text = BandText().Resolve(_host.Localizer);
        // After Visible is set, so a hidden band gives the shell back its room.
        Place();
    }

    /// <summary>The window under the band: nothing of what a person uses is hidden behind it.</summary>
    void Place()
    {
        // Hidden, the band takes no room: set an anchor offset only when its value changes.
        float height = Visible ? GetCombinedMinimumSize().Y : 0;
        if (!Mathf.IsEqualApprox(_shell.OffsetTop, height)) _shell.OffsetTop = height;
    }
}
