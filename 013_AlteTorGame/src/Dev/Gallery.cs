using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>The development gallery scene: shows one kit component page at a
/// time, under a toolbar of page, language, theme and backdrop choices.</summary>
public partial class Gallery : Control
{
    private readonly string _requested;
    private readonly TextureRect _stage = new()
    {
        Name = "Stage",
        MouseFilter = MouseFilterEnum.Ignore,
        StretchMode = TextureRect.StretchModeEnum.Scale,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
    };
    private readonly CenterContainer _host = new()
    {
        Name = "Page",
        MouseFilter = MouseFilterEnum.Pass,
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
        SizeFlagsVertical = SizeFlags.ExpandFill,
    };
    private GalleryPage _page;
    private GalleryBackdrop _backdrop;
    private Control? _shown;
    private AppHost? _app;
    private StageHost? _live;
    private LabelLayer? _liveLabels;

    /// <summary>Creates the gallery for the requested page: an unknown
    /// identifier falls back to the first page and says so once the host is ready.</summary>
    public Gallery(string requested, GalleryBackdrop backdrop = default)
    {
        ArgumentNullException.ThrowIfNull(requested);
        _requested = requested;
        _backdrop = backdrop;
        var page = GalleryPlan.Find(requested, GalleryPages.All.Select(page => page.Entry));
        Known = page is not null;
        // An unknown request shows the first page, and _Ready logs a warning.
        _page = GalleryPages.Get(page ?? GalleryPages.All[0].Id);
        Name = "Gallery";
    }

    /// <summary>Creates the gallery with no page requested, for the engine's
    /// own instancing.</summary>
    public Gallery() : this("")
    {
    }

    /// <summary>Whether the requested page exists.</summary>
    public bool Known { get; }

    /// <summary>The page now shown.</summary>
    public GalleryPage Page => _page;

    /// <summary>The control now shown for the page, or null while none is.</summary>
    public Control? Shown => _shown;

    /// <summary>The backdrop now shown behind the page.</summary>
    public GalleryBackdrop Backdrop => _backdrop;

    /// <summary>The live stage scene once a live backdrop has been chosen.</summary>
    public StageHost? LiveStage => _live;

    /// <inheritdoc />
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        _app = AppHost.Of(this);
        if (!Known)
            _app.Log.Warning("gallery",
                $"--gallery={_requested}: no page shows that component; showing '{_page.Id}'.");

        // Drawn beneath everything, so it is what shows when the backdrop has no stage frame.
        var background = new ColorRect { Color = GamePalette.Background, MouseFilter = MouseFilterEnum.Ignore };
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(background);
        _stage.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_stage);
        var layout = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        layout.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        layout.AddChild(Toolbar(_app));
        var scroll = new ScrollContainer
        {
            Name = "Scroll",
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        scroll.AddChild(_host);
        layout.AddChild(scroll);
        AddChild(layout);

        // The backdrop is generated at the size actually shown, and that
        // size changes with the window, so the stage follows it.
        var window = GetViewport();
        // The unbind must detach from the same host and viewport it attached to, so both are
        // captured here.
        var app = _app;
        NodeBindings.Bind(this,
            () =>
            {
                // Every size change generates a whole new frame.
                window.SizeChanged += PaintStage;
                // A theme change rebuilds the page so it picks up the new theme. The toolbar is
                // built once and is not rebuilt.
                app.ThemeChanged += Rebuild;
            },
            () =>
            {
                window.SizeChanged -= PaintStage;
                app.ThemeChanged -= Rebuild;
            });
        // Runs after the bindings and toolbar exist, so the first page and backdrop are painted
        // right away.
        Rebuild();
    }

    /// <summary>Shows another page by its identifier.</summary>
    public void ShowPage(string id)
    {
        _page = GalleryPages.Get(id);
        Rebuild();
    }

    /// <summary>Replaces the backdrop: a stage frame, the live stage scene,
    /// or none.</summary>
    public void ShowBackdrop(GalleryBackdrop backdrop)
    {
        _backdrop = backdrop;
        PaintStage();
    }

    private void Rebuild()
    {
        if (_shown is not null)
        {
            var overlay = KitOverlay.Find(this);
            if (overlay is not null)
            {
                // The floating layer belongs to the gallery, not the page:
                // a page with an open menu must not be rebuilt underneath it.
                foreach (var opened in overlay.Open.ToList()) overlay.Close(opened);
                overlay.Tooltips.Pin(null, Vector2.Zero);
            }
            // The old page is freed at the end of the frame, so for a moment it shares the host
            // with the new one.
            _shown.QueueFree();
        }

        var context = new GalleryPageContext();
        _shown = GalleryPages.OnSurface(_page, context);
        _host.AddChild(_shown);
        // The page is reported as shown once a frame has passed, so its
        // layout has run. The handler removes itself, since pages are
        // rebuilt and a fixed one would pile up on every rebuild.
        var tree = GetTree();
        var page = _shown;
        void Shown()
        {
            // The handler unsubscribes first so it runs exactly once. By the next frame a later
            // rebuild may already have freed this page, so it is only reported while still valid
            // and in the tree.
            tree.ProcessFrame -= Shown;
            if (GodotObject.IsInstanceValid(page) && page.IsInsideTree()) context.Shown(page);
        }

        tree.ProcessFrame += Shown;
        PaintStage();
    }

    /// <summary>Paints the chosen stage frame at the viewport's size, or
    /// clears it when the backdrop has none.</summary>
    private void PaintStage()
    {
        ShowLiveStage(_backdrop.IsLive);
        // The old texture is detached before it is disposed, so the stage never holds a disposed
        // texture. This also runs for the live and plain choices, so a previous frame never stays
        // behind them.
        var previous = _stage.Texture;
        _stage.Texture = null;
        previous?.Dispose();
        if (_backdrop.Stage is not { } frame) return;

        // Rounds up so a fractional viewport still gets full coverage. For example, 1280.5 × 720.2
        // is painted at 1281 × 721.
        var size = (Vector2I)GetViewportRect().Size.Ceil();
        using var image = Image.CreateFromData(size.X, size.Y, false, Image.Format.Rgba8,
            StageFrames.Pixels(frame, size.X, size.Y));
        _stage.Texture = ImageTexture.CreateFromImage(image);
    }

    /// <summary>Shows or removes the live stage scene behind the page.</summary>
    private void ShowLiveStage(bool show)
    {
        // Before _Ready there is no host, so no live scene can be built yet.
        if (show && _live is null && _app is not null)
        {
            _live = new StageHost();
            _live.Build(_app);
            AddChild(_live);
            // Children draw in order, so the live scene sits just above the stage frame and below
            // the page layout. Its labels go directly above it.
            MoveChild(_live, _stage.GetIndex() + 1);
            _liveLabels = new LabelLayer();
            _liveLabels.Build(_live, _app);
            AddChild(_liveLabels);
            MoveChild(_liveLabels, _live.GetIndex() + 1);
        }

        // Once built, the live scene is kept and only hidden and marked covered when another
        // backdrop is chosen, so switching back does not build it again.
        if (_live is not null)
        {
            _live.Visible = show;
            _live.Covered = !show;
        }
        if (_liveLabels is not null) _liveLabels.Visible = show;
    }

    /// <summary>The choices: the page, the language, the density, its
    /// adjustment, the scale, and the backdrop.</summary>
    private Control Toolbar(AppHost app)
    {
        var bar = new PanelContainer
        {
            Name = "Toolbar",
            ThemeTypeVariation = Variations.PanelPlate,
            MouseFilter = MouseFilterEnum.Stop,
        };
        var row = new HFlowContainer { ThemeTypeVariation = Variations.FlowGap, MouseFilter = MouseFilterEnum.Pass };
        row.AddChild(GalleryPages.Text(TextStyle.Label, () => L.Gallery.Title));
        var pages = new KitSelect(GalleryPages.All
            .Select(page => new ChoiceOption(page.Id, () => page.Title())).ToList(), _page.Id);
        pages.Changed += () =>
        {
            // A selection cleared to null leaves the current page in place.
            if (pages.Selected is { } chosen) ShowPage(chosen);
        };
        row.AddChild(Labelled(() => L.Gallery.Toolbar.Page, pages));

        var language = new LanguageChoice();
        language.Build(app.Localizer, app.Localizer.Languages, BoxContainer.AlignmentMode.Begin);
        row.AddChild(language);

        var chosenDensity = new KitSelect(
            new ChoiceOption[]
            {
                new(nameof(Density.Comfortable), () => L.Gallery.Density.Comfortable),
                new(nameof(Density.Compact), () => L.Gallery.Density.Compact),
            },
            app.ThemeOptions.Density.ToString());
        // Option keys come from the enum's own names, so parsing them round-trips. A null
        // selection falls back to Comfortable.
        chosenDensity.Changed += () => app.ApplyTheme(app.ThemeOptions with
        {
            Density = Enum.Parse<Density>(chosenDensity.Selected ?? nameof(Density.Comfortable)),
        });
        row.AddChild(Labelled(() => L.Gallery.Toolbar.Density, chosenDensity));

        var chosenAdjustment = new KitSelect(
            new ChoiceOption[]
            {
                new(nameof(DensityAdjustment.Standard), () => L.Gallery.Adjustment.Standard),
                new(nameof(DensityAdjustment.Looser), () => L.Gallery.Adjustment.Looser),
                new(nameof(DensityAdjustment.Tighter), () => L.Gallery.Adjustment.Tighter),
            },
            app.ThemeOptions.Adjustment.ToString());
        // A null selection falls back to Standard.
        chosenAdjustment.Changed += () => app.ApplyTheme(app.ThemeOptions with
        {
            Adjustment = Enum.Parse<DensityAdjustment>(chosenAdjustment.Selected ?? nameof(DensityAdjustment.Standard)),
        });
        row.AddChild(Labelled(() => L.Gallery.Toolbar.Adjustment, chosenAdjustment));

        // Whole percentages, from the gallery plan's own set.
        var scales = new KitSelect(
            GalleryPlan.Scales.Select(percent => new ChoiceOption(
                percent.ToString(System.Globalization.CultureInfo.InvariantCulture),
                () => UiText.Verbatim(app.Localizer.Language.Numbers.Percent(percent / 100.0, 0)))).ToList(),
            ((int)Math.Round(app.ThemeOptions.Scale * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        scales.Changed += () => app.ApplyTheme(app.ThemeOptions with
        {
            Scale = int.Parse(scales.Selected ?? "100",
                System.Globalization.CultureInfo.InvariantCulture) / 100.0,
        });
        row.AddChild(Labelled(() => L.Gallery.Toolbar.Scale, scales));

        var backdrops = new KitSelect(
            GalleryBackdrop.Choices.Select(backdrop =>
                new ChoiceOption(backdrop.Name, () => BackdropName(backdrop))).ToList(), _backdrop.Name);
        // Names serve as keys, so the first backdrop with the chosen name is applied.
        backdrops.Changed += () => ShowBackdrop(GalleryBackdrop.Choices
            .First(backdrop => backdrop.Name == backdrops.Selected));
        row.AddChild(Labelled(() => L.Gallery.Toolbar.Backdrop, backdrops));
        bar.AddChild(row);

        return bar;
    }

    /// <summary>A backdrop choice's name.</summary>
    private static Msg BackdropName(GalleryBackdrop backdrop) => backdrop switch
    {
        _ when backdrop.IsLive => L.Gallery.Backdrop.Live,
        _ => backdrop.Stage switch
        {
            AlteTor.App.Theming.StageFrame.WhiteBlowOut => L.Gallery.Backdrop.White,
            AlteTor.App.Theming.StageFrame.BrightStar => L.Gallery.Backdrop.Star,
            AlteTor.App.Theming.StageFrame.BattleFlash => L.Gallery.Backdrop.Flash,
            null => L.Gallery.Backdrop.Flat,
            _ => L.Gallery.Backdrop.Stars,
        },
    };

    /// <summary>Pairs a small caption with a choice.</summary>
    private static HBoxContainer Labelled(Func<Msg> label, Control control)
    {
        var row = new HBoxContainer { ThemeTypeVariation = Variations.GapSm, MouseFilter = MouseFilterEnum.Pass };
        row.AddChild(GalleryPages.Text(TextStyle.Label, () => label()));
        // Every choice gets the same 220-pixel minimum width so the toolbar columns line up.
        control.CustomMinimumSize = new Vector2(220, 0);
        row.AddChild(control);
        return row;
    }
}
