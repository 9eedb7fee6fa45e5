using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using AlteTor.Api.Companies;
using AlteTor.App;
using AlteTor.App.Entry;
using AlteTor.App.Feedback;
using AlteTor.App.Layouts;
using AlteTor.App.Shell;
using AlteTor.Core.Reactive;
using AlteTor.Game.Art;
using AlteTor.Game.Identity;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell;
using AlteTor.Game.Shell.Entry;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Shell.Panels;
using AlteTor.Game.Shell.Settings;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Realtime;
using AlteTor.Stage;
using AlteTor.Stage.Art;
using AlteTor.Stage.Placeholder;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>
/// Runs inside the app: the shell builds, the tabs behave, the stage
/// shares the window, and nothing is left orphaned. Acceptance and
/// durable — not throwaway.
/// </summary>
public partial class SelfTest : Node
{
    /// <summary>
    /// Each step gets its own frame: effects wait for the frame's flush
    /// (architecture 6.2), so a click may change the layout THIS frame
    /// and the shell may close a window only when none of its events
    /// runs this one — either would make a later step look at state the
    /// game has not reached yet.
    /// </summary>
    private const int StartFrame = 30;

    /// <summary>Frames between two steps.</summary>
    private const int FramesPerStep = 4;

    /// <summary>
    /// How long the app may stay on the entry screen before the check
    /// gives up. The self-test needs a session waiting in the store —
    /// run.ts signs in against the local fixture for it.
    /// </summary>
    private const double EntryPatienceSeconds = 30;

    /// <summary>The main menu's layout item ids the layout steps press.</summary>
    private const int RestoreDefaultLayoutItem = 3;
    /// <summary>
    /// These must equal the main menu's item ids. Presets are numbered from 200 in preset order,
    /// and saved layouts from 300 in list order.
    /// </summary>
    private const int LastLayoutItem = 15;
    private const int SaveLayoutItem = 16;
    private const int ShareLayoutItem = 18;
    private const int ImportLayoutItem = 19;
    private const int FirstPresetItem = 200;
    private const int FirstNamedLayoutItem = 300;

    private readonly List<string> _failures = [];
    private int _frame;
    /// <summary>
    /// The -1 marks an effect that never ran. The write step passes only when the effect has
    /// already run once on creation, reading the initial 0, and the write of 1 has not reached it
    /// yet.
    /// </summary>
    private int _probeSeen = -1;
    private bool _entered;
    private int _passed;
    private int _skipped;

    /// <summary>The main window's layout.</summary>
    private WindowLayout Layout => _shell!.Layout;

    private int _next;
    private AppHost? _host;
    private StageShell? _shell;
    private readonly List<(string Name, Action Step)> _steps = [];

    /// <summary>
    /// Written by the collapse step and read by the restore step that follows it.
    /// </summary>
    private LayoutGeometry? _before;
    /// <summary>
    /// Holds the locale from before the pseudo-locale, so the next step can put it back.
    /// </summary>
    private string? _localeBeforePseudo;
    /// <summary>
    /// The popped-out panel's address, shared by the four pop-out steps.
    /// </summary>
    private PanelAddress? _poppedOut;
    private Effect? _probeEffect;
    /// <summary>
    /// The General settings tab opened by the settings step; the language and close steps reuse it.
    /// </summary>
    private PanelId? _settings;

    public override void _Ready()
    {
        // Always keeps this node processing while the tree is paused, so the run cannot stall on a
        // paused game.
        ProcessMode = ProcessModeEnum.Always;
        _host = AppHost.Of(this);

        // The order is load-bearing. "identity" sets `_shell`, which `Layout` and every later step
        // dereference. Each close is followed by its reopen, the pseudo-locale switch precedes its
        // check, and the sign-out precedes the steps that need the entry screen. "leaks" runs
        // last, after everything is disposed.
        _steps.AddRange([
            ("identity", CheckIdentity),
            ("entry", CheckTheEntry),
            ("fonts", CheckFonts),
            ("art", CheckTheArt),
            ("reactive write", WriteReactiveState),
            ("reactive flush", CheckTheFrameFlushed),
            ("default layout", CheckDefaultLayout),
            ("status bar", CheckTheStatusBar),
            ("hud in the open", CheckTheHudStaysInTheOpen),
            ("first run", OpenTheFirstRun),
            ("first run language", PickALanguageOnTheFirstRun),
            ("first run continue", ContinueFromTheFirstRun),
            ("tab X", CheckEveryTabShowsItsX),
            ("close by X", CloseByX),
            ("reopen", ReopenWithShortcut),
            ("middle click", CloseByMiddleClick),
            ("reopen again", ReopenAfterMiddleClick),
            ("ctrl+w", CloseWithCtrlW),
            ("squeeze", SqueezeTheStrip),
            ("squeeze cleanup", CleanUpSqueeze),
            ("pick on stage", PickAPlanet),
            ("escape", EscapeClearsTheSelection),
            ("collapse all", CollapseAll),
            ("restore all", RestoreAll),
            ("z on stage", CollapseWithZ),
            ("z restore", RestoreWithZ),
            ("sash", DragTheSash),
            ("floating move", MoveTheFloatingGroup),
            ("maximize", MaximizeByDoubleClick),
            ("maximize restore", RestoreMaximizeWithEscape),
            ("tab menu", MoveATabWithItsMenu),
            ("pop out", PopOutATab),
            ("pop-out window", CheckThePopOut),
            ("pop-out close", CloseThePopOut),
            ("pop-out reopen", ReopenThePopOut),
            ("pop-out return", ReturnThePopOut),
            ("settings open", OpenTheSettings),
            ("settings language", PickALanguageInTheSettings),
            ("settings close", CloseTheSettings),
            ("pseudo-locale", SwitchToThePseudoLocale),
            ("pseudo-locale texts", CheckEveryTextIsTranslated),
            ("no-break space", CheckNoBreakSpacesHold),
            ("all closed", CloseEverything),
            ("restore layout", RestoreTheDefaultLayout),
            ("layout presets", ApplyEveryPreset),
            ("layouts menu", CheckTheLayoutsMenu),
            ("named layout", SaveAndSwitchANamedLayout),
            ("share layout", ShareAndImportTheLayout),
            ("default layout undo", RestoreTheDefaultAndUndo),
            ("window", CheckWindow),
            ("feedback", OpenTheFeedbackForm),
            ("feedback escape", CloseTheFeedbackForm),
            ("account", OpenTheAccount),
            ("sign out", SignOutFromTheAccount),
            ("signed out", CheckTheSignInCameBack),
            ("feedback before sign-in", OpenTheFeedbackBeforeSignIn),
            ("feedback before sign-in escape", CloseTheFeedbackBeforeSignIn),
            ("leaks", CheckOrphans),
        ]);
    }

    public override void _Process(double delta)
    {
        // Until the workspace appears no frames are counted, so a slow sign-in only delays the
        // steps; it never shortens the gaps between them.
        if (!_entered)
        {
            // The stored-session start must land on the workspace every
            // time — sitting on the entry screen past the
            // patience period fails the run instead of burning frames
            // against an absent session.
            if (_host!.Entry.Screen.Value == EntryScreen.SignedIn)
            {
                _entered = true;
            }
            else if (_host.UiClock.Seconds > EntryPatienceSeconds)
            {
                GD.PrintErr("[self-test] FAIL the start stayed on the entry screen " +
                    $"'{_host.Entry.Screen.Value}': the self-test needs a stored session " +
                    "(run.ts runs it on the signed-in fixture)");
                _host.Quit(exitCode: 1);
                // Processing stops here, so the quit request is sent once and no step runs during
                // shutdown.
                SetProcess(false);
            }

            return;
        }

        _frame++;
        // Steps start once the workspace is reached, because `_frame` only counts from then: step
        // k runs on frame 30 + 4k. Step 0 runs on frame 30, step 1 on 34, and the summary comes
        // one interval after the last step.
        if (_frame < StartFrame || (_frame - StartFrame) % FramesPerStep != 0)
        {
            return;
        }

        if (_next < _steps.Count)
        {
            (string name, Action step) = _steps[_next++];
            try
            {
                step();
            }
            catch (Exception exception)
            {
                // A throwing step adds one failure under its own name. Checks it already recorded
                // stay counted. The `!` lookups on missing panels throw and end up here.
                _failures.Add(name);
                GD.PrintErr($"[self-test] FAIL {name} threw: {exception}");
            }

            return;
        }

        // The failure count is the number of failed checks plus thrown steps, not the number of
        // failed steps.
        GD.Print($"[self-test] {(_failures.Count == 0 ? "PASSED" : "FAILED")}: " +
                 $"{_passed} passed, {_failures.Count} failed, {_skipped} skipped");
        // Skips never affect the exit code; only recorded failures make it 1.
        _host!.Quit(exitCode: _failures.Count == 0 ? 0 : 1);
        SetProcess(false);
    }

    /// <summary>Each install has its own window title, user data and local store.</summary>
    private void CheckIdentity()
    {
        Window window = GetTree().Root;
        BuildChannel channel = AppIdentity.Channel;

        _shell = window.GetNode<Main>("Main").Shell;
        // The title is accepted either exactly or as the title followed by " · " and more. The
        // ordinal comparison keeps culture rules out of the match.
        Check("window title", window.Title == AppIdentity.WindowTitle(channel)
            // The taskbar groups windows by their root's title, so a sheet
            // carries its parent's title plus its own program name: the
            // windows fall together, each still naming the app first and
            // the program last (architecture 7.13), and the pop-outs stay
            // apart for being different roots.
            || window.Title.StartsWith(AppIdentity.WindowTitle(channel) + " · ",
                StringComparison.Ordinal), window.Title);
        // The data and the logs are segregated per channel; the test
        // checks the directory by name so it passes in the editor and in the
        // exported build alike.
        string userData = OS.GetUserDataDir().Replace('\\', '/').TrimEnd('/');
        Check("user data dir per channel", userData.EndsWith("/" + AppIdentity.UserDirName(channel),
            StringComparison.Ordinal), userData);

        // The boot screen is the logo image on the theme's background, never
        // Godot's (architecture 7.1).
        const string splashSetting = "application/boot_splash/image";
        const string splashColor = "application/boot_splash/bg_color";
        bool splashed = (string?)ProjectSettings.GetSetting(splashSetting) == "res://assets/brand/altetor-splash.png"
            && Near((Color)ProjectSettings.GetSetting(splashColor), GamePalette.Background);
        Check("boot splash is the logo on the theme's background, never Godot's",
            splashed, ProjectSettings.GetSetting(splashColor).ToString()!);

        // The UI font and its spacing come from the tokens.
        Check("theme built from the tokens", window.Theme?.DefaultFont is FontVariation,
            window.Theme?.DefaultFont?.GetType().Name ?? "no theme");

        // An engine feature must never expose text to a locale that never
        // saw it (architecture 5.6): the root opts out, and
        // every translatable control below it inherits the mode.
        Check("engine auto-translation off",
            window.AutoTranslateMode == Node.AutoTranslateModeEnum.Disabled, window.AutoTranslateMode.ToString());

        // The minimum size is the logical minimum times the content scale, rounded to whole
        // pixels. At scale 1.5, 1024×640 logical becomes 1536×960.
        Vector2I minimum = new(Mathf.RoundToInt(WindowSetup.MinimumLogicalSize.X * _host!.ContentScale),
            Mathf.RoundToInt(WindowSetup.MinimumLogicalSize.Y * _host.ContentScale));
        Check("minimum window size 1024x640 logical", window.MinSize == minimum, $"{window.MinSize} at scale {_host.ContentScale}");

        // Architecture 7.2: the stage renders into its own full-window
        // SubViewport — its camera and picking live on the world and are
        // kept deliberately — and the tier's scale decides at what share
        // of the window it renders, never dropping below half.
        StageHost stage = _shell!.Stage;
        Check("the stage is a full-window SubViewport at the window's physical pixels, with its own world and no input of its own",
            stage.Viewport3D.OwnWorld3D && stage.Viewport3D.GuiDisableInput
            && stage.Viewport3D.Size == stage.PhysicalSize,
            $"own world {stage.Viewport3D.OwnWorld3D}, gui input disabled {stage.Viewport3D.GuiDisableInput}, viewport {stage.Viewport3D.Size} for {stage.PhysicalSize} physical pixels");
        // Both bounds are inclusive, so a scale of exactly 0.5 or 1.0 passes.
        Check("the stage renders at the tier's 3D scale",
            stage.Scale3D is >= 0.5f and <= 1.0f,
            $"{stage.Scale3D:0.00} for {stage.Viewport3D.Size}");
    }

    /// <summary>
    /// The first screen after the boot is the stage, and a stored
    /// session goes straight there, without the sign-in screen ever
    /// showing.
    /// </summary>
    private void CheckTheEntry()
    {
        EntryLayer entry = _shell!.Entry;
        Check("a stored session goes from the boot screen to the workspace without showing sign-in (AUT-08)",
            !entry.Visible && entry.View is null && !entry.HasShown(EntryScreen.SignIn),
            $"entry visible {entry.Visible}, sign-in shown {entry.HasShown(EntryScreen.SignIn)}");
        Check("signing in ends the stage's drift and shows the workspace and the status bar",
            !_shell.Stage.Drift.Active && _shell.Workspace.Visible && _shell.StatusBar.Visible,
            $"drift {_shell.Stage.Drift.Active}, workspace {_shell.Workspace.Visible}, status bar {_shell.StatusBar.Visible}");
    }

    /// <summary>Every weight the theme uses covers Portuguese.</summary>
    private void CheckFonts()
    {
        foreach (int weight in GameFonts.Weights)
        {
            Font font = _host!.Fonts.Sans(weight);
            Check($"Space Grotesk {weight} has Portuguese accents", font.HasChar('ã') && font.HasChar('ç'), "ã ç");
        }

        Check("Space Mono has Portuguese accents", _host!.Fonts.Mono(400).HasChar('ã'), "ã");
    }

    /// <summary>
    /// Architecture 7.8/9.10.4: the catalogue's assets expose three levels
    /// with the import's triangle counts, and every surface wears the
    /// palette's material — so nothing carries the import's look or keeps
    /// its PBR.
    /// </summary>
    private void CheckTheArt()
    {
        ArtLibrary library = ArtLibrary.Load();
        Check("art list", library.Catalog.Assets.Count > 0, $"{library.Catalog.Assets.Count} assets");
        foreach (ArtAsset asset in library.Catalog.Assets)
        {
            ArtModel model = library.Model(asset.Name);
            // Comparing the whole sequence checks the number of levels as well as each level's
            // count.
            int[] triangles = model.Levels.Select(ArtModel.Triangles).ToArray();
            Check($"{asset.Name}: three levels with the import's triangles",
                triangles.SequenceEqual(asset.Triangles), string.Join(" / ", triangles));

            Material[] materials = model.Levels.SelectMany(mesh => Enumerable.Range(0, mesh.GetSurfaceCount())
                .Select(mesh.SurfaceGetMaterial)).ToArray();
            Check($"{asset.Name}: every surface wears a palette material",
                materials.All(m => m is not null && library.Palette.Materials.ContainsKey(m.ResourceName)),
                string.Join(", ", materials.Select(m => m?.ResourceName).Distinct()));

            Texture2D? impostor = ArtLibrary.Impostor(asset.Name);
            Check($"{asset.Name}: impostor sheet", impostor is not null
                && impostor.GetWidth() == 512
                && impostor.GetHeight() == 512,
                $"{impostor?.GetWidth()} × {impostor?.GetHeight()}");
        }
    }

    /// <summary>Workspace §3.14: the default opens with an Explorar set and the stage floor.</summary>
    private void CheckDefaultLayout()
    {
        LayoutGeometry geometry = Layout!.Geometry;
        TabGroup inspector = Layout.Inspector!;
        // DefaultLayouts: the width follows the window's, capped at 380.
        double expectedRight = DefaultLayouts.InspectorWidth(Layout.WindowSize);
        // The 0.5 px tolerance absorbs rounding between the computed and laid-out widths.
        Check("Explorar: a 380 px right zone with the inspector, the stage list and Atenção",
            geometry.Zones.TryGetValue(ZoneSide.Right, out LogicalRect right)
            && Math.Abs(right.Width - expectedRight) < 0.5
            && inspector.Tabs.Select(tab => tab.Address.ToString()).Take(2).SequenceEqual(
                ["stage.list", "attention"]),
            $"right {right.Width:0}, tabs {string.Join(", ", inspector?.Tabs.Select(tab => tab.Address.ToString()) ?? [])}");
        Check("the stage keeps at least half of the window (Q366)",
            geometry.VisibleStageShare >= 0.5, $"{geometry.VisibleStageShare:P1}");

        // The shortcuts panel floats over the stage when there is room for
        // it, and waits as a tab otherwise (WorkspaceWindow's rule).
        bool wide = geometry.Unobstructed.Width >= DefaultLayouts.FloatingMinimumWidth;
        Check("the shortcuts float over the stage when it has room for them, and wait as a tab otherwise",
            Layout.FindOpen(PanelAddress.Create("help.shortcuts")) is not null
            && (wide ? Layout.Floating.Count == 1
                && Layout.Floating[0].Group.Active?.Address.Type == "help.shortcuts"
                : Layout.Floating.Count == 0),
            $"{Layout.Floating.Count} floating, free width {geometry.Unobstructed.Width:0}");

        // Every group has its view where the layout says it is,
        // and the camera keeps away from the open area.
        IReadOnlyDictionary<GroupId, GroupView> views = _shell!.Workspace.Groups;
        Check("every group has its view where the layout puts it",
            Layout.Groups.All(group => views.TryGetValue(group.Id, out GroupView? view)
                && view.Visible && view.Size.X > 100),
            $"{views.Count} views for {Layout.Groups.Count} groups");
        Check("the camera frames its focus in the unobstructed area",
            _shell.Stage.Unobstructed == geometry.Unobstructed, $"{geometry.Unobstructed}");
    }

    /// <summary>
    /// The bar's right side holds no language switch — it reads
    /// Feedback, the update, the connection, the universe clock and the
    /// real clock, and its menu starts with Settings.
    /// </summary>
    private void CheckTheStatusBar()
    {
        StatusBar bar = _shell!.StatusBar;
        // `owned: false` also returns nodes created in code without an owner.
        int switches = bar.FindChildren("*", "", true, false).OfType<LanguageChoice>().Count();
        Check("the status bar holds no language switch (Q555)", switches == 0, $"{switches} language switches");

        // The two clocks are what the status bar reads for real:
        // the universe clock from the simulation's projection, the
        // real one from the server's time and the machine's offset from
        // it — which the settings don't edit, so the figure on the
        // bar is the server's clock as this machine sees it.
        bar.Refresh();
        string expectedUniverse = _host!.UniverseClock.NowUt is { } nowUt
            ? _host.Localizer.Text(L.StatusBar.Universe(DateTimeOffset.FromUnixTimeMilliseconds(nowUt)))
            : "unknown";
        Check("on the fixture the status bar is online with the universe clock and the real clock (EST-07, Q110)",
            bar.Connection.Status == RealtimeStatus.Connected && !bar.RetryIn.Visible
            && bar.UniverseClock.Text == expectedUniverse
            && bar.RealClock.Text == _host.Localizer.Text(L.StatusBar.Real(_host.ServerClock.Now)),
            $"{bar.Connection.Status}, universe \"{bar.UniverseClock.Text}\" (expected \"{expectedUniverse}\"), real \"{bar.RealClock.Text}\"");

        // The two things only the test build shows: Feedback and
        // the channel's mark. The production preset keeps both hidden.
        BuildChannel channel = AppIdentity.Channel;
        bool test = StatusLine.AsksForFeedback(channel);
        Check("a test build shows Feedback and its channel's tag; production shows neither (ATU-08)",
            (bar.FeedbackButton?.IsVisibleInTree() ?? false) == test
            && (bar.ChannelTag?.IsVisibleInTree() ?? false) == test,
            $"{channel}: feedback {bar.FeedbackButton is not null}, tag \"{bar.ChannelTag?.Shown}\"");
    }

    /// <summary>
    /// The stage HUD shares the window's logic: its three plates sit
    /// inside the unobstructed area — never under the floating groups,
    /// and clear of the zone handles when the zones are collapsed
    /// (architecture 6.5, kit §5).
    /// </summary>
    private void CheckTheHudStaysInTheOpen()
    {
        StageHud hud = _shell!.Hud;
        List<Control> plates = new[] { hud.BreadcrumbPlate, hud.ControlsPlate, hud.HintPlate }
            .Where(plate => plate.IsVisibleInTree()).ToList();
        LogicalRect open = Layout!.Geometry.Unobstructed;
        Rect2 openRect = new((float)open.X, (float)open.Y, (float)open.Width, (float)open.Height);
        List<Rect2> floating = Layout.Floating
            .Select(group => _shell!.Workspace.Groups.TryGetValue(group.Group.Id, out GroupView? view) && view.IsVisibleInTree()
                ? (Rect2?)view.GetGlobalRect() : null)
            .OfType<Rect2>().ToList();

        List<string> problems = [];
        foreach (Control plate in plates)
        {
            // HUD plates are not obstacles for one another, so the list of plates passed here is
            // empty.
            ReportWhereOutOfTheOpen(plate.Name, plate.GetGlobalRect(), openRect, floating, [], problems);
        }

        Check("the stage HUD stays in the open: inside the unobstructed area, never under a floating group (architecture 6.5)",
            hud.BreadcrumbPlate.IsVisibleInTree() && hud.ControlsPlate.IsVisibleInTree() && problems.Count == 0,
            $"{plates.Count} plates; {string.Join("; ", problems)}");

        // The drawn labels are a drawn overlay like the zone
        // handles — the same open area keeps them off the floating groups,
        // and each one is inside it, wherever the layout keeps the stage.
        LabelLayer labels = _shell!.Labels;
        Vector2 origin = labels.GetGlobalRect().Position;
        // For the labels, the HUD plates join the floating groups as areas to stay clear of.
        List<Rect2> plateRects = plates.Select(plate => plate.GetGlobalRect()).ToList();
        List<string> stageProblems = [];
        foreach (ViewRect label in labels.LabelPlates)
        {
            // Label rectangles are relative to the label layer, so the layer's global origin is
            // added.
            Rect2 rect = new(origin + new Vector2((float)label.X, (float)label.Y),
                new Vector2((float)label.Width, (float)label.Height));
            ReportWhereOutOfTheOpen("a label", rect, openRect, floating, plateRects, stageProblems);
        }

        Check("the stage's labels stay in the open too, clear of the floating groups and the HUD (PLC-25)",
            stageProblems.Count == 0,
            $"{labels.Labelled.Count} labels; {string.Join("; ", stageProblems)}");
    }

    /// <summary>
    /// Where a drawn rectangle stands against the open area: inside it,
    /// and not under any floating group or the stage's own HUD plates.
    /// </summary>
    private static void ReportWhereOutOfTheOpen(string name, Rect2 rect, Rect2 open,
        List<Rect2> floating, List<Rect2> plates, List<string> problems)
    {
        // Growing by 0.5 px lets a plate sit on the edge despite sub-pixel rounding.
        if (!open.Grow(0.5f).Encloses(rect))
        {
            problems.Add($"{name} {rect} leaves the unobstructed area {open}");
        }

        foreach (Rect2 blocked in floating.Concat(plates))
        {
            // Excluding borders means a rectangle that only touches a floating group is not
            // counted as under it.
            if (blocked.Intersects(rect, includeBorders: false))
            {
                problems.Add($"{name} {rect} is under {blocked}");
            }
        }
    }

    /// <summary>
    /// The first start shows the discreet first-run card over
    /// everything — logo, language choice and continue — with the focus
    /// on its button, and while it is open the window's shortcuts wait so
    /// an accelerator cannot close a panel behind it.
    /// </summary>
    private void OpenTheFirstRun()
    {
        FirstRunCard card = _shell!.FirstRun;
        // The tab total is taken before the shortcut, so any tab Ctrl+W closes shows up as a drop.
        int tabsBefore = Layout!.Groups.Sum(group => group.Tabs.Count);

        card.Open();
        Key(global::Godot.Key.W, ctrl: true);
        List<string> buttons = AlteTor.Core.Locales.Supported
            .Select(locale => card.LanguageButtons.TryGetValue(locale, out Button? button) ? button.Text : "none")
            .ToList();
        Rect2 viewport = GetViewport().GetVisibleRect();
        Check("the first run shows the logo and asks the language, each written in itself (Q505)",
            card.Visible && card.Mark.Texture is not null
            && buttons.SequenceEqual(["English", "Português (Brasil)"])
            && viewport.Encloses(card.Card.GetGlobalRect()) && card.ContinueButton.HasFocus(),
            $"visible {card.Visible}, languages {string.Join(", ", buttons)}, card {card.Card.GetGlobalRect()} in {viewport}, focus {GetViewport().GuiGetFocusOwner()?.Name}");
        Check("while it is open, the window's shortcuts wait (Ctrl+W closed nothing)",
            Layout.Groups.Sum(group => group.Tabs.Count) == tabsBefore,
            $"{tabsBefore} tabs before, {Layout.Groups.Sum(group => group.Tabs.Count)} after");
    }

    /// <summary>A click changes the interface's language at once, and shows which one is in use.</summary>
    private void PickALanguageOnTheFirstRun()
    {
        FirstRunCard card = _shell!.FirstRun;
        Localizer localizer = _host!.Localizer;
        string current = localizer.Locale;
        // Anything other than "en" maps to "en", so the step flips between the two locales
        // whichever is current.
        string other = current == "en" ? "pt-BR" : "en";

        static string ContinueIn(string locale) => locale == "en" ? "Continue" : "Continuar";

        // Click the other language, read the card, then click back.
        Click(card.LanguageButtons[other].GetGlobalRect().GetCenter());
        bool switched = localizer.Locale == other && card.ContinueButton.Text == ContinueIn(other)
            && card.LanguageButtons[other].ButtonPressed && !card.LanguageButtons[current].ButtonPressed;
        string label = card.ContinueButton.Text;
        // The label is read before clicking back, and the click back leaves later steps in the
        // starting language.
        Click(card.LanguageButtons[current].GetGlobalRect().GetCenter());
        Check("picking a language switches the whole interface at once, and back",
            switched && localizer.Locale == current && card.ContinueButton.Text == ContinueIn(current),
            $"{other}: \"{label}\", back to {localizer.Locale}: \"{card.ContinueButton.Text}\"");
    }

    /// <summary>Continue closes the card, hands the focus to the stage, and the mark is shown once.</summary>
    private void ContinueFromTheFirstRun()
    {
        FirstRunCard card = _shell!.FirstRun;
        // The focus goes to Continue first, so Enter acts on that button and nothing else.
        card.ContinueButton.GrabFocus();
        Key(global::Godot.Key.Enter);
        Check("Enter on Continue closes it, the stage takes the focus and no later start asks again",
            !card.Visible && !_host!.FirstRunPending && _shell.Stage.HasFocus(),
            $"visible {card.Visible}, pending {_host!.FirstRunPending}, focus {GetViewport().GuiGetFocusOwner()?.Name}");
    }

    /// <summary>Every closable tab has an X and a title and a tooltip.</summary>
    private void CheckEveryTabShowsItsX()
    {
        List<string> problems = [];
        foreach (TabGroup group in Layout!.Groups)
        {
            foreach (Tab tab in group.Tabs)
            {
                TabView? view = _shell!.Workspace.TabOf(tab.Id);
                if (view is null)
                {
                    problems.Add($"{tab.Address}: no view");
                    continue;
                }

                Button x = view.CloseButton;
                // Inside the group's strip — and therefore inside the
                // window's usable area, which the group's view always is.
                bool inStrip = view.GetGlobalRect().Encloses(x.GetGlobalRect());
                // Pinned tabs are exempt. An unpinned tab's X must be visible, at least 23 px wide
                // and inside the tab.
                if (!tab.Pinned && (!x.Visible || !inStrip || x.Size.X < 23))
                {
                    problems.Add($"{tab.Address}: X visible {x.Visible}, inside {inStrip}, size {x.Size}");
                }

                // A tab under the pointer reads fully — nothing of it is
                // cut off.
                if (string.IsNullOrWhiteSpace(view.Title) || view.TooltipText.Length == 0)
                {
                    problems.Add($"{tab.Address}: no title or tooltip");
                }
            }
        }

        Check("every closable tab shows its X, a title and a tooltip (ABA-01, ABA-14)",
            problems.Count == 0, string.Join("; ", problems));
    }

    /// <summary>Its X closes that tab.</summary>
    private void CloseByX()
    {
        Tab tab = Layout!.FindOpen(PanelAddress.Create("attention"))!;
        Layout.Activate(tab.Id);
        TabView view = _shell!.Workspace.TabOf(tab.Id)!;
        Click(view.CloseButton.GetGlobalRect().GetCenter());
        Check("a click on the X closes that tab, and it goes on the reopen stack (ABA-03, ABA-06)",
            Layout.FindOpen(PanelAddress.Create("attention")) is null && Layout.Closed.Count > 0
            && Layout.Closed[0].Address.Type == "attention", $"closed: {Layout.Closed.Count}");
    }

    /// <summary>Ctrl+Shift+T brings it back, where it stood.</summary>
    private void ReopenWithShortcut()
    {
        Key(global::Godot.Key.T, ctrl: true, shift: true);
        TabGroup inspector = Layout!.Inspector!;
        Check("Ctrl+Shift+T reopens it in the same group and place",
            inspector.Tabs.Select(tab => tab.Address.ToString()).Take(2).SequenceEqual(
                ["stage.list", "attention"]),
            string.Join(", ", inspector.Tabs.Select(tab => tab.Address.ToString())));
    }

    /// <summary>A middle click on a tab closes it.</summary>
    private void CloseByMiddleClick()
    {
        Tab tab = Layout!.FindOpen(PanelAddress.Create("stage.list"))!;
        Layout.Activate(tab.Id);
        TabView view = _shell!.Workspace.TabOf(tab.Id)!;
        Click(OnTab(view), button: MouseButton.Middle);
        Check("a middle click on a tab closes it (ABA-04)",
            Layout.FindOpen(PanelAddress.Create("stage.list")) is null, "stage list still open");
    }

    private void ReopenAfterMiddleClick()
    {
        Key(global::Godot.Key.T, ctrl: true, shift: true);
        Check("and Ctrl+Shift+T brings it back first in the strip",
            Layout!.Inspector!.Tabs[0].Address.Type == "stage.list", $"{Layout.Inspector.Tabs[0].Address}");
    }

    /// <summary>Ctrl+W closes the focused group's active tab, and the active one stands in neighbour's place.</summary>
    private void CloseWithCtrlW()
    {
        TabGroup inspector = Layout!.Inspector!;
        int before = inspector.Tabs.Count;

        // The active tab is the last one: closing it leaves the one
        // before sitting where it stood.
        Layout.Activate(inspector.Tabs[^1].Id);
        PanelId active = inspector.ActiveId!.Value;
        Key(global::Godot.Key.W, ctrl: true);
        bool closedActive = Layout.Tab(active) is null;
        bool neighbourRemains = Layout.Inspector!.ActiveId == Layout.Inspector.Tabs[^1].Id;

        // The reopen runs before the check, so the strip gets its tab back even when the check
        // fails; the count must then match the starting count.
        Key(global::Godot.Key.T, ctrl: true, shift: true);
        Check("Ctrl+W closes the focused group's active tab, and the left neighbour takes over (ABA-05, ABA-10)",
            closedActive && neighbourRemains && Layout.Inspector!.Tabs.Count == before,
            $"closed {closedActive}, neighbour {neighbourRemains}");
    }

    /// <summary>With 12 tabs in 380 px, none lose its X, no tab is cut without an ellipsis, and the active tab stays in view.</summary>
    private void SqueezeTheStrip()
    {
        // Several tabs per group — one tab each would never shrink, the
        // controller keeps a single tab at its width.
        foreach (PlaceholderBody body in _shell!.Stage.StarSystem.Bodies)
        {
            // Each body opens outside the active group, so all of them pile into the group whose
            // strip is measured.
            Layout!.Open(PanelCatalog.BodyAddress(body.AddressArg));
        }

        Layout!.Open(PanelAddress.Create("notifications"));
        TabGroup group = Layout.GroupOf(Layout.FindOpen(PanelAddress.Create("notifications"))!.Id)!;
        TabStrip strip = _shell.Workspace.Groups[group.Id].Strip;

        List<string> problems = [];
        int cut = 0;
        foreach (TabView tab in strip.Tabs)
        {
            Button x = tab.CloseButton;
            // Every squeezed tab must stay at least 107.5 px wide with its X visible and inside
            // the tab.
            if (!x.Visible || tab.Size.X < 107.5f || !tab.GetGlobalRect().Encloses(x.GetGlobalRect()))
            {
                problems.Add($"{tab.Title}: width {tab.Size.X:0}, X {x.Visible}");
            }

            if (tab.Title != tab.FullTitle)
            {
                cut++;
                // A cut title must end with the ellipsis and keep at least four text elements, the
                // ellipsis included, so "Ab…" fails. StringInfo counts grapheme clusters, so a
                // combined accent counts once.
                if (!tab.Title.EndsWith("…", StringComparison.Ordinal)
                    || new StringInfo(tab.Title).LengthInTextElements < 4)
                {
                    problems.Add($"{tab.FullTitle}: shown as \"{tab.Title}\"");
                }
            }
        }

        TabView active = strip.TabOf(group.ActiveId!.Value);
        // The strip's scroll viewport is relative to the strip, so the strip's global position is
        // added. 1 px of slack allows for rounding.
        Rect2 inView = new(strip.GetGlobalRect().Position + strip.Viewport.Position, strip.Viewport.Size);
        Check("with 12 tabs in 380 px the tabs shrink with an ellipsis, the X never disappears and the active tab stays in view (ABA-02, ABA-12)",
            strip.Overflowing && cut > 0 && problems.Count == 0 && inView.Grow(1).Encloses(active.GetGlobalRect()),
            $"overflow {strip.Overflowing}, {cut} titles cut, {string.Join("; ", problems)}");
    }

    /// <summary>Put the default set back for the steps that follow.</summary>
    private void CleanUpSqueeze()
    {
        PanelId keeper = Layout!.FindOpen(PanelAddress.Create("stage.list"))!.Id;
        // Everything but the stage list closes. The toast flag only goes into the detail text, and
        // Atenção is reopened for the steps that follow.
        int closed = Layout.CloseOthers(keeper);
        bool suggested = _shell!.Toasts.Toasts.Any();
        Layout.Open(PanelAddress.Create("attention"));
        Check("closing the others closes 11 tabs (Undo is offered from the menu path)",
            closed >= 11, $"{closed}, toast {suggested}");
    }

    /// <summary>Clicking a planet opens its preview and takes the keyboard focus.</summary>
    private void PickAPlanet()
    {
        StageHost stage = _shell!.Stage;
        StageObject body = new(stage.StarSystem.HomeBody);
        if (stage.ProjectionOf(body) is not { } projection)
        {
            // An unprojected planet fails the step at once, since there is no point to click.
            Check("the home planet is on the screen", false, "not projected");
            return;
        }

        // A point inside the planet free of windows — the Atenção group
        // floats over the middle of the stage.
        Rect2 stageRect = stage.GetGlobalRect();
        // The projection's position is relative to the stage, so the stage's global origin is
        // added.
        Vector2? point = OpenPointOn(stageRect.Position + projection.Position, projection.RadiusPx);
        if (point is null)
        {
            Check("part of the home planet is free of panels", false, $"{projection}");
            return;
        }

        Click(point.Value);
        TabGroup inspector = Layout!.Inspector!;
        Tab? preview = inspector.Active;
        Check("a click on a planet selects it and inspects it in the inspector's preview tab (architecture 6.5)",
            stage.Selection == body && preview is not null && preview.Preview
            && preview.Address.Equals(stage.AddressOf(body)), $"selection {stage.Selection}, active {preview?.Address}");

        // With the focus elsewhere, Z and Esc would collapse the
        // panels and clear the selection instead of the camera.
        Check("the stage took the keyboard focus (PLC-13)", stage.HasFocus(),
            GetViewport().GuiGetFocusOwner()?.Name ?? "nothing");

        // The heading is compared with the body's code exactly.
        PanelView? panel = _shell.Workspace.Groups[inspector.Id].ActivePanel as PanelView;
        Check("the inspector names the body by its code",
            panel?.HeadingText == stage.CodeOf(body), panel?.HeadingText ?? "no panel");
    }

    /// <summary>Esc with the cursor outside any panel clears the selection.</summary>
    private void EscapeClearsTheSelection()
    {
        Key(global::Godot.Key.Escape);
        Check("Esc clears the selection and never moves the camera (TEC-05)",
            _shell!.Stage.Selection is null, "still selected");
    }

    /// <summary>Ctrl+Shift+H collapses every zone and floating group, at once, leaving only the stage.</summary>
    private void CollapseAll()
    {
        // The geometry is saved before collapsing, so the restore step can compare against it.
        _before = Layout!.Geometry;
        Key(global::Godot.Key.H, ctrl: true, shift: true);

        LayoutGeometry collapsed = Layout.Geometry;
        Check("Ctrl+Shift+H collapses every zone and floating group to its handle (PLC-05)",
            Layout.CollapsedAll && Math.Abs(collapsed.VisibleStageShare - 1) < 1e-9
            && _shell!.Workspace.Handles.TryGetValue(ZoneSide.Right, out ZoneHandleView? handle)
            && handle.Visible && handle.Size.X >= 12
            && _shell.Workspace.Chips.Count == Layout.Floating.Count,
            $"share {collapsed.VisibleStageShare:P0}, handles {_shell!.Workspace.Handles.Count}, chips {_shell.Workspace.Chips.Count}");
        Check("the HUD's button now restores", _shell.Hud.CollapseButton.Text == _host!.Localizer.Text(L.Shell.RestoreAll),
            _shell.Hud.CollapseButton.Text);
    }

    /// <summary>The same command restores the layout exactly as it was.</summary>
    private void RestoreAll()
    {
        Key(global::Godot.Key.H, ctrl: true, shift: true);

        LayoutGeometry restored = Layout!.Geometry;
        Check("the same command restores exactly the layout before",
            !Layout.CollapsedAll && _before is not null
            && SameRects(_before.Zones, restored.Zones)
            && _before.Floating.SequenceEqual(restored.Floating), $"{restored.Unobstructed}");
    }

    /// <summary>Z collapses the panels like the HUD's button when the stage has the focus.</summary>
    private void CollapseWithZ()
    {
        StageHost stage = _shell!.Stage;

        // Elsewhere in the open area, away from every handle.
        Vector2 free = EmptyStagePoint();
        // Clicking empty stage gives it the focus, and the focus is read before Z so the detail
        // tells a focus failure from a collapse failure.
        Click(free);
        bool hadFocus = stage.HasFocus();
        Key(global::Godot.Key.Z);
        Check("Z with the stage focused collapses the panels", hadFocus && Layout!.CollapsedAll,
            $"stage focused {hadFocus}");
    }

    private void RestoreWithZ()
    {
        Key(global::Godot.Key.Z);
        Check("and Z restores them", !Layout!.CollapsedAll, "still collapsed");
    }

    /// <summary>Dragging a zone's edge resizes it, and the map always keeps at least its floor.</summary>
    private void DragTheSash()
    {
        Vector2 sash = _shell!.Workspace.SashOf(ZoneSide.Right)!.GetGlobalRect().GetCenter();
        Press(sash, MouseButton.Left);
        // 2000 px is far past any window width, so the drag is sure to hit the clamp.
        Move(sash, sash + new Vector2(-2000, 0), MouseButton.Left);
        Release(sash + new Vector2(-2000, 0), MouseButton.Left);

        // A drag far past the floor stops at the last width that keeps
        // half the window for the stage (ADR-0007).
        double share = Layout!.Geometry.VisibleStageShare;
        Check("dragging a zone's edge stops where the map would keep less than half the window (Q366)",
            Math.Abs(share - 0.5) < 0.003, $"{share:P2}");

        // The width is reset only after the share was read, so the measurement comes from the drag
        // alone.
        Layout.ResizeZone(ZoneSide.Right, 380);
    }

    /// <summary>A floating group moves by its header, and the shortcuts panel is floating in this layout. If it was not, it floats now: its window is wide enough and its tabs are free.</summary>
    private void MoveTheFloatingGroup()
    {
        if (Layout!.Floating.Count == 0)
        {
            PanelId shortcuts = Layout.Open(PanelAddress.Create("help.shortcuts"));
            // The panel is floated at (24, 80) with a 320 × 300 size, so a floating group always
            // exists for the drag.
            Layout.Float(shortcuts, new LogicalRect(24, 80, 320, 300));
        }

        FloatingGroup group = Layout!.Floating[0];
        LogicalRect from = group.Bounds;
        GroupView view = _shell!.Workspace.Groups[group.Group.Id];

        // Start the drag in the header's free space, right of the tab.
        TabView last = view.Strip!.Tabs[0];
        // The press lands 20 px right of the first tab's end and 14 px below the group's top, in
        // the header's free space.
        Vector2 start = new(last.GetGlobalRect().End.X + 20, view.GetGlobalRect().Position.Y + 14);
        Press(start, MouseButton.Left);
        Move(start, start + new Vector2(180, 60), MouseButton.Left);
        Release(start + new Vector2(180, 60), MouseButton.Left);

        LogicalRect moved = Layout.Floating[0].Bounds;
        Check("a floating group moves by its header (PLC-15)",
            Math.Abs(moved.X - from.X - 180) < 1 && Math.Abs(moved.Y - from.Y - 60) < 1,
            $"{from.Position} to {moved.Position}");
    }

    /// <summary>A double click on a tab maximizes its group, and the stage stops.</summary>
    private void MaximizeByDoubleClick()
    {
        TabGroup inspector = Layout!.Inspector!;
        Vector2 on = OnTab(_shell!.Workspace.TabOf(inspector.Tabs[0].Id)!);

        // The first press activates the tab (and re-lays the strip), so
        // the second arrives on its body — the pair machine counts them
        // at the press, as the drags do.
        Click(on);
        Click(on, doubleClick: true);
        GroupView view = _shell.Workspace.Groups[inspector.Id];
        Check("a double click on a tab maximizes its group over the whole window, and the stage stops (ABA-21, PLC-17)",
            Layout.MaximizedGroupId == inspector.Id
            && view.Size.Y > Layout.Geometry.Content.Height - 1 && _shell.Stage.Covered,
            $"maximized {Layout.MaximizedGroupId}, view {view.Size}");
    }

    /// <summary>Esc restores it.</summary>
    private void RestoreMaximizeWithEscape()
    {
        Key(global::Godot.Key.Escape);
        Check("Esc restores it (ABA-26)", Layout!.MaximizedGroupId is null && !_shell!.Stage.Covered,
            $"{Layout?.MaximizedGroupId}");
    }

    /// <summary>A tab moves to another zone from its menu, without a drag.</summary>
    private void MoveATabWithItsMenu()
    {
        Tab tab = Layout!.FindOpen(PanelAddress.Create("attention"))!;
        TabView view = _shell!.Workspace.TabOf(tab.Id)!;

        // A right click on the tab opens its menu.
        Click(OnTab(view), button: MouseButton.Right);
        TabMenu menu = _shell.Context.Menu;
        bool opened = menu.Tab == tab.Id;
        // The action runs directly rather than through a click on the menu item; `opened` already
        // shows the right click opened the menu.
        menu.Run(TabMenu.Items.MoveLeft);
        bool moved = Layout.ZoneOf(Layout.GroupOf(tab.Id)!.Id) == ZoneSide.Left;
        double share = Layout.Geometry.VisibleStageShare;

        // Close the submenu so it does not stay on the window for the
        // steps that follow.
        foreach (global::Godot.PopupMenu open in menu.FindChildren("*", nameof(global::Godot.PopupMenu), true, false).OfType<global::Godot.PopupMenu>())
        {
            open.Hide();
        }

        // The tab goes back to the right zone, so later steps find Atenção where the default put
        // it.
        Layout.MoveToZone(tab.Id, ZoneSide.Right);
        Check("the tab's menu (right click) moves it to another zone without a drag (ABA-08, ABA-36)",
            opened && moved && share >= 0.499999,
            $"menu for {menu.Tab}, moved {moved}, share {share:P0}");
    }

    /// <summary>The controller opens the same panel in a window of its own; the group is unstacked and floats there (architecture 7.13).</summary>
    private PopOutWindows PopOuts => GetTree().Root.GetNode<Main>("Main").PopOuts;

    private void PopOutATab()
    {
        Tab tab = Layout!.FindOpen(PanelAddress.Create("attention"))!;
        // The address is kept so the later pop-out steps can find the panel wherever it lives.
        _poppedOut = tab.Address;
        _shell!.Context.MoveToNewWindow(tab.Id);

        WorkspaceWindow? sheet = _host!.Workspace.WindowOf(tab.Id);
        Check("\"Mover para nova janela\" pops the tab out into a window of its own (ABA-08, MON-01)",
            sheet is not null && !sheet.IsMain && Layout.Tab(tab.Id) is null && PopOuts.Windows.Count == 1,
            $"window {sheet?.Id.ToString() ?? "none"}, pop-outs {PopOuts.Windows.Count}");
    }

    /// <summary>The pop-out has its own shell and stage on the shared world; its title says what it holds; its title bar is dark, and its taskbar identity is the game's.</summary>
    private void CheckThePopOut()
    {
        PopOutWindow? window = PopOuts.Windows.Values.FirstOrDefault();
        // The expected title is built from the panel's title in the current locale.
        string title = AppIdentity.WindowTitle(AppIdentity.Channel, _host!.Localizer.Text(PanelCatalog.Title(_poppedOut!)));
        Check("the pop-out has its own shell and stage on the shared world (architecture 7.12)",
            window is not null && !ReferenceEquals(window.Shell.Stage, _shell!.Stage)
            && window.Shell.Stage.PopOut == StageSetting.Minimal
            && window.Shell.Layout.FindOpen(_poppedOut!) is not null,
            window is null ? "no pop-out" : $"stage {window.Shell.Stage.PopOut}, tabs {window.Shell.Layout.Groups.Count}");
        Check("its title says what it holds (JAN-04)", window?.Title == title, window?.Title ?? "none");

        // The taskbar identity and the dark title bar live in the window
        // itself — they are not something the game calls and the shell
        // forgets, so a missing call shows here even in the editor.
        if (window is not null && DisplayServer.GetName() != "headless" && OS.GetName() == "Windows")
        {
            string? appId = AppIcon.ReadAppUserModelId(window);
            bool? dark = AppIcon.ReadDarkTitleBar(window);

            (bool Engine, bool Game)? host = NativeWindows.Read(window, GetTree().Root);
            // Only the engine flag decides; the game flag appears in the detail alone.
            bool floats = host is { Engine: true };

            Check("the pop-out is AlteTor on the taskbar, with a dark title bar (JAN-03, JAN-16, JAN-17)",
                appId == AppIdentity.AppUserModelId(AppIdentity.Channel) && dark == true && floats,
                $"id {appId ?? "none"}, dark {dark}, taskbar {host}");
        }
        else
        {
            Skip("the pop-out's taskbar identity and title bar", "Windows only");
        }
    }

    /// <summary>Its X closes the window and its panels go onto "reopen closed" as one entry.</summary>
    private void CloseThePopOut()
    {
        WorkspaceWindow? window = _host!.Workspace.Windows.FirstOrDefault(window => !window.IsMain);
        if (window is not null)
        {
            _host.Workspace.CloseWindow(window.Id);
        }

        Check("its X closes the window and its panels onto \"reopen closed\" as one entry (JAN-05)",
            window is not null && PopOuts.Windows.Count == 0
            && _host.Workspace.Closed.Count > 0 && _host.Workspace.Closed[0] is ClosedWindow { TabCount: 1 },
            $"pop-outs {PopOuts.Windows.Count}, last closed {_host.Workspace.Closed.FirstOrDefault()?.GetType().Name ?? "none"}");
    }

    /// <summary>Ctrl+Shift+T reopens the whole window with its tab.</summary>
    private void ReopenThePopOut()
    {
        Key(global::Godot.Key.T, ctrl: true, shift: true);
        WorkspaceWindow? window = _host!.Workspace.Windows.FirstOrDefault(window => !window.IsMain);
        Check("Ctrl+Shift+T reopens the whole window (JAN-05)",
            window?.Layout.FindOpen(_poppedOut!) is not null && PopOuts.Windows.Count == 1,
            $"pop-outs {PopOuts.Windows.Count}");
    }

    /// <summary>"Devolver à janela principal" brings them back and closes the window.</summary>
    private void ReturnThePopOut()
    {
        PopOutWindow? window = PopOuts.Windows.Values.FirstOrDefault();
        window?.Shell.WindowMenu.Run(WindowMenu.Items.Return);

        Check("\"Devolver à janela principal\" brings its tabs back and closes it (JAN-05)",
            window is not null && PopOuts.Windows.Count == 0 && Layout!.FindOpen(_poppedOut!) is not null,
            $"pop-outs {PopOuts.Windows.Count}");
    }

    /// <summary>Settings from the main menu and Ctrl+, — General first.</summary>
    private void OpenTheSettings()
    {
        Key(global::Godot.Key.Comma, ctrl: true);
        // Looked up by address, so a settings tab in any group is found.
        Tab? opened = Layout!.FindOpen(PanelCatalog.SettingsAddress("general"));
        // The group's ACTIVE tab, not FindOpen's: the settings front the
        // group their caller stood in.
        TabGroup? group = opened is null ? null : Layout.GroupOf(opened.Id);
        Control? panel = group is null ? null : _shell!.Workspace.Groups[group.Id].ActivePanel;
        _settings = opened?.Id;
        Check("Ctrl+, opens Settings at General, active in its group",
            opened is not null && group?.ActiveId == opened.Id && panel is SettingsPanel,
            $"tab {opened?.Address}, active {group?.Active?.Address}, panel {panel?.GetType().Name ?? "none"}");

        // The main menu holds no language switch, and its first
        // item is Settings with its gear.
        MainMenu mainMenu = _shell!.MainMenu;
        Click(_shell.StatusBar.MenuButton.GetGlobalRect().GetCenter(), button: MouseButton.Left);
        global::Godot.PopupMenu popup = mainMenu.GetNode<global::Godot.PopupMenu>("Menu");
        bool open = popup.Visible;
        // With an empty menu the id is -1, which matches no command.
        int first = popup.ItemCount > 0 ? popup.GetItemId(0) : -1;
        string firstLabel = popup.ItemCount > 0 ? popup.GetItemText(0) : "";
        bool firstHasGear = popup.ItemCount > 0 && popup.GetItemIcon(0) is not null;
        // Counts nodes named "Languages" anywhere under the menu; any at all fails the check.
        int languages = mainMenu.FindChildren("Languages", "", true, false).Count;
        // Every menu under the main menu is hidden, so none stays on screen for later steps.
        foreach (global::Godot.PopupMenu sub in mainMenu.FindChildren("*", nameof(global::Godot.PopupMenu), true, false).OfType<global::Godot.PopupMenu>())
        {
            sub.Hide();
        }

        Check("the main menu starts with Settings and its gear, and holds no language switch",
            open && first == MainMenu.Items.Settings
            && firstLabel == _host!.Localizer.Text(L.Shell.Settings) && firstHasGear && languages == 0,
            $"opened {open}, first item {first} \"{firstLabel}\", icon {firstHasGear}, language menus {languages}");
    }

    /// <summary>A language picked in Settings switches the whole interface at once — its own header included.</summary>
    private void PickALanguageInTheSettings()
    {
        Localizer localizer = _host!.Localizer;
        string current = localizer.Locale;
        string other = current == "en" ? "pt-BR" : "en";
        TabGroup? group = _settings is { } tab ? Layout!.GroupOf(tab) : null;
        if (group is null || _shell!.Workspace.Groups[group.Id].ActivePanel is not SettingsPanel settings)
        {
            // Without the settings tab from the previous step there are no language buttons to
            // click, so the step fails and stops.
            Check("the settings are open", false, $"group {group?.Id}");
            return;
        }

        // A shell tab is retitled too: its title is shared state.
        Tab attention = Layout!.FindOpen(PanelAddress.Create("attention"))!;
        // FullTitle is read rather than the shown title, so a truncated tab still compares whole.
        string Title(PanelId tab) => _shell!.Workspace.TabOf(tab)!.FullTitle;

        Click(settings.LanguageButtons[other].GetGlobalRect().GetCenter());
        bool picked = localizer.Locale == other;
        (string Attention, string Settings) shown = (Title(attention.Id), Title(_settings!.Value));
        bool pressed = settings.LanguageButtons[other].ButtonPressed
            && !settings.LanguageButtons[current].ButtonPressed;
        Click(settings.LanguageButtons[current].GetGlobalRect().GetCenter());
        string back = Title(attention.Id);
        Check("a language picked in Settings switches the whole interface at once and retitles the tabs (ABA-23), and back",
            picked && pressed && shown.Attention == localizer.Text(L.Panels.Attention.Title, other)
            && shown.Settings == localizer.Text(L.Panels.Settings.Title, other)
            && localizer.Locale == current && back == localizer.Text(L.Panels.Attention.Title, current) && back != shown.Attention
            && settings.LanguageButtons[current].ButtonPressed,
            $"{other}: \"{shown.Attention}\", \"{shown.Settings}\", pressed {pressed}; {localizer.Locale}: \"{back}\"");
    }

    /// <summary>The settings tab closes like any other.</summary>
    private void CloseTheSettings()
    {
        if (_settings is { } tab)
        {
            _shell!.Context.Close(tab);
        }

        Check("and the settings tab closes like any other",
            Layout!.FindOpen(PanelCatalog.SettingsAddress("general")) is null, "still open");
    }

    /// <summary>
    /// The pseudo-locale swaps every rendered message between
    /// braces, so a string that stays as it was is one the interface
    /// never passed through the translator to render (architecture 5.6).
    /// </summary>
    private void SwitchToThePseudoLocale()
    {
        _localeBeforePseudo = _host!.Localizer.Locale;
        // The pseudo-locale stays on for one step interval so the interface rerenders before it is
        // scanned.
        _host.Localizer.SetLocale("en-XA");
    }

    /// <summary>
    /// With the pseudo-locale on, every text the player can see —
    /// on the stage, the shell and up to a click in from it — is between
    /// braces. A text that stays as it was is one the interface never
    /// passed through the translator to render (architecture 5.6).
    /// Then the locale goes back.
    /// </summary>
    private void CheckEveryTextIsTranslated()
    {
        // These texts are shown as they are in every locale: system and body codes, language
        // names, the ticker and key labels. The comparison is ordinal.
        HashSet<string> allowed = new(StringComparer.Ordinal);
        PlaceholderSystem system = _shell!.Stage.StarSystem;
        allowed.Add(system.Code);
        allowed.UnionWith(system.Bodies.Select(body => body.Code));
        allowed.UnionWith(_host!.Localizer.Shipped.Select(language => language.Name));
        if (_host.Company.View.Value.Company is { } company)
        {
            allowed.Add(company.Ticker);
        }

        foreach (ShellAction action in Enum.GetValues<ShellAction>())
        {
            foreach (ShortcutScope scope in Enum.GetValues<ShortcutScope>())
            {
                allowed.UnionWith(_host.Shortcuts.Labels(action, scope));
                allowed.Add(_host.Shortcuts.Label(action, scope));
            }
        }

        allowed.Add(CameraKeys.Move(_host.Shortcuts));
        // A missing turn label becomes the empty string, which the scan skips anyway.
        allowed.Add(CameraKeys.Turn(_host.Shortcuts) ?? "");

        List<string> bare = [];
        void Scan(Node node, string what, string text)
        {
            // Empty text is skipped, and so is any text containing the opening bracket, so a
            // string composed around a translated part counts as translated.
            if (string.IsNullOrWhiteSpace(text) || text.Contains('⟦', StringComparison.Ordinal))
            {
                return;
            }

            // A text with no letters, such as digits or symbols, is never reported.
            if (text.Any(char.IsLetter) && !allowed.Contains(text))
            {
                bare.Add($"{node.Name} {what} \"{text}\"");
            }
        }

        Window root = GetTree().Root;
        Tab attention = Layout!.FindOpen(PanelAddress.Create("attention"))!;
        // The tab menu and the main menu are both opened so their items are scanned. The check
        // expects exactly two visible menus.
        Click(OnTab(_shell.Workspace.TabOf(attention.Id)!), button: MouseButton.Right);
        _shell.StatusBar.MenuButton.EmitSignal(BaseButton.SignalName.Pressed);

        // The open menus are collected before the scan, so the list does not depend on what the
        // scan finds later.
        List<global::Godot.PopupMenu> submenus = root.FindChildren("*", nameof(global::Godot.PopupMenu), true, false)
            .OfType<global::Godot.PopupMenu>().Where(menu => menu.Visible).ToList();
        foreach (Control control in root.FindChildren("*", nameof(Control), true, false).OfType<Control>())
        {
            if (!control.IsVisibleInTree())
            {
                continue;
            }

            Scan(control, "tooltip", control.TooltipText);
            switch (control)
            {
                case Label label:
                    Scan(control, "text", label.Text);
                    break;
                case Button button:
                    Scan(control, "text", button.Text);
                    break;
                case RichTextLabel label:
                    // The parsed text drops BBCode tags, so only what the player reads is scanned.
                    Scan(control, "text", label.GetParsedText());
                    break;
                case LineEdit edit:
                    Scan(control, "text", edit.Text);
                    Scan(control, "placeholder", edit.PlaceholderText);
                    break;
                case TextEdit edit:
                    Scan(control, "text", edit.Text);
                    Scan(control, "placeholder", edit.PlaceholderText);
                    break;
                case TabBar bar:
                    for (int i = 0; i < bar.TabCount; i++)
                    {
                        Scan(control, $"tab {i}", bar.GetTabTitle(i));
                        Scan(control, $"tab {i} tooltip", bar.GetTabTooltip(i));
                    }

                    break;
            }
        }

        // A menu's items are not controls: the open menus and their
        // submenus are read item by item.
        foreach (global::Godot.PopupMenu menu in submenus.SelectMany(menu =>
            menu.FindChildren("*", nameof(global::Godot.PopupMenu), true, false).OfType<global::Godot.PopupMenu>().Prepend(menu)))
        {
            for (int index = 0; index < menu.ItemCount; index++)
            {
                Scan(menu, $"item {index}", menu.GetItemText(index));
                Scan(menu, $"item {index} tooltip", menu.GetItemTooltip(index));
            }
        }

        // Only the top-level menus are hidden; hiding them also takes their submenus off screen.
        foreach (global::Godot.PopupMenu menu in submenus)
        {
            menu.Hide();
        }

        // Native windows are not Controls, so their titles are checked
        // here; the menus' items were read above.
        foreach (Window window in root.FindChildren("*", nameof(Window), true, false)
            .OfType<Window>().Where(window => window is not global::Godot.PopupMenu))
        {
            Scan(window, "title", window.Title);
        }

        // The menu title is read while the pseudo-locale is still on, proving the localizer itself
        // wraps text.
        string ticked = _host.Localizer.Text(L.Shell.Menu);
        // The locale is restored before the check, so a failure does not leave later steps in the
        // pseudo-locale.
        _host.Localizer.SetLocale(_localeBeforePseudo!);
        Check("in the pseudo-locale every text a player can see is between ⟦ ⟧, so none is hard-coded (architecture 5.6, TXT-01)",
            bare.Count == 0 && ticked.StartsWith('⟦') && submenus.Count == 2,
            bare.Count == 0 ? $"{ticked}, {submenus.Count} menus open" : string.Join("; ", bare));
    }

    /// <summary>
    /// A no-break space holds a measure together with its unit on
    /// one line, on the theme's own font — and the exports ship
    /// the text server's ICU data, which gives the no-break space its
    /// place in a line.
    /// </summary>
    private void CheckNoBreakSpacesHold()
    {
        Font font = GetTree().Root.Theme?.DefaultFont ?? ThemeDB.FallbackFont;
        // Measures at the same 16 px size the paragraph uses, so the width leaves room up to the
        // "k" and no further.
        float width = font.GetStringSize("Aaaa 1234 k", fontSize: 16).X;
        int SecondLineStart(string text)
        {
            TextParagraph paragraph = new() { Width = width };
            paragraph.AddString(text, font, 16);
            // Returns the second line's first character index, or -1 when everything fits on one
            // line.
            return paragraph.GetLineCount() > 1 ? paragraph.GetLineRange(1).X : -1;
        }

        // The paragraph is as wide as "Aaaa 1234 k", so "km" cannot fit on the first line. With a
        // plain space the break comes before "km" and the second line starts at index 10. With a
        // no-break space "1234 km" moves as one unit and starts at index 5.
        int withSpace = SecondLineStart("Aaaa 1234 km");
        int withNoBreak = SecondLineStart("Aaaa 1234\u00A0km");
        Check("a no-break space keeps a number on the line of its unit (NUM-17)",
            withSpace == 10 && withNoBreak == 5, $"second line at {withSpace} with a space, at {withNoBreak} with a no-break space");

        const string includeTextServerData = "internationalization/locale/include_text_server_data";
        Check("exports carry the text server's ICU data, so the no-break space holds there too (NUM-17)",
            ProjectSettings.GetSetting(includeTextServerData).AsBool(),
            "internationalization/locale/include_text_server_data is off");
    }

    /// <summary>With nothing open the stage stays, with a card that offers a way back.</summary>
    private void CloseEverything()
    {
        // Both collections are copied, because closing tabs changes them. Each tab is unpinned
        // before it is closed.
        foreach (TabGroup group in Layout!.Groups.ToList())
        {
            foreach (Tab tab in group.Tabs.ToList())
            {
                Layout.SetPinned(tab.Id, false);
                Layout.Close(tab.Id);
            }
        }

        LayoutGeometry empty = Layout.Geometry;
        Check("with every panel closed the stage stays, with a card that offers a way back (ABA-33)",
            Layout.Groups.Count == 0 && _shell!.AllClosed.Visible && empty.VisibleStageShare >= 0.999,
            $"groups {Layout.Groups.Count}, card {_shell!.AllClosed.Visible}");
    }

    private void RestoreTheDefaultLayout()
    {
        // The card's button gives back exactly the default set.
        Click(_shell!.AllClosed.RestoreButton.GetGlobalRect().GetCenter());
        Check("its button restores the default layout", Layout!.Inspector is not null && !_shell.AllClosed.Visible,
            $"inspector {Layout.Inspector is not null}");
    }

    /// <summary>The layout menu's presets: each keeps at least half of the window, the default included.</summary>
    private void ApplyEveryPreset()
    {
        // Through the main menu, as a player does: the four
        // presets, then back to the first, the default set the steps
        // after them expect.
        MainMenu menu = _shell!.MainMenu;
        IReadOnlyList<LayoutPreset> presets = LayoutCommands.Presets;
        List<string> shares = [];
        bool everyPreset = true;
        for (int index = 0; index < presets.Count; index++)
        {
            // Preset ids run from 200 upward, one per preset.
            menu.Run(FirstPresetItem + index);
            double share = Layout!.Geometry.VisibleStageShare;
            everyPreset &= share >= 0.5
                && Layout.Inspector is not null;
            shares.Add($"{presets[index].Id} {share:P0}");
        }

        Check("every preset of the menu has its inspector and leaves the stage at least half of the window (Q366)",
            everyPreset && presets.Count == 4, string.Join(", ", shares));
        // The menu goes back to the first preset, which the steps after this one expect.
        menu.Run(FirstPresetItem);
    }

    /// <summary>Layouts / Tab: the menu offers the four presets, Último layout, the default layout, and its tools — saving, sharing and importing.</summary>
    private void CheckTheLayoutsMenu()
    {
        Click(_shell!.StatusBar.MenuButton.GetGlobalRect().GetCenter());
        global::Godot.PopupMenu layouts = _shell.MainMenu.LayoutsMenu;
        // The ids are read before the menus are hidden.
        List<int> ids = Enumerable.Range(0, layouts.ItemCount).Select(index => layouts.GetItemId(index)).ToList();
        foreach (global::Godot.PopupMenu menu in _shell.MainMenu.FindChildren("*", nameof(global::Godot.PopupMenu), true, false).OfType<global::Godot.PopupMenu>())
        {
            menu.Hide();
        }

        IEnumerable<int> presets = Enumerable.Range(FirstPresetItem,
            LayoutCommands.Presets.Count);
        Check("the layouts menu offers the four presets, Último layout, saving, sharing, importing and the default layout",
            presets.All(ids.Contains) && ids.Contains(LastLayoutItem)
            && ids.Contains(SaveLayoutItem)
            && ids.Contains(ShareLayoutItem) && ids.Contains(ImportLayoutItem)
            && ids.Contains(RestoreDefaultLayoutItem)
            && !layouts.IsItemDisabled(layouts.GetItemIndex(SaveLayoutItem)),
            "items " + string.Join(", ", ids));
    }

    /// <summary>A layout saves under its name, opens from its menu item, and the Último layout brings the one it replaced back.</summary>
    private void SaveAndSwitchANamedLayout()
    {
        LayoutSession session = _host!.Layouts;

        // Negociar is open and saved as Bolsa; Logística replaces it, Bolsa
        // opens from its own item, and the Último layout brings Logística back.
        _shell!.MainMenu.Run(FirstPresetItem + 2);
        session.SaveAs("Bolsa", camera: false);
        _shell.MainMenu.Run(FirstPresetItem + 3);
        // 300 is the first saved layout, which is Bolsa when it is the only one.
        _shell.MainMenu.Run(FirstNamedLayoutItem);
        bool switched = Layout!.FindOpen(PanelAddress.Create("exchange.book")) is not null;
        _shell.MainMenu.Run(LastLayoutItem);
        bool backAgain = Layout.FindOpen(PanelAddress.Create("fleet")) is not null;
        // Bolsa is deleted before the check, so the named list must be empty afterwards; any named
        // layout saved before the run makes this fail.
        session.Delete("Bolsa");

        Check("a named layout saves, opens from the menu, and Último layout brings back the one it replaced (LAY-03, LAY-11)",
            switched && backAgain && session.Named.Count == 0,
            $"Bolsa opened the exchange {switched}, Último layout brought Logística back {backAgain}");
    }

    /// <summary>A layout copies as text and imports back (replacing the current layout), and a text that is not one changes nothing.</summary>
    private void ShareAndImportTheLayout()
    {
        LayoutSession session = _host!.Layouts;

        // The share bundles panels as they sit right now — open one the
        // other sets do not have, so the import visibly replaces.
        _shell!.MainMenu.Run(FirstPresetItem + 1);
        // Shared from the second preset, then replaced by the first, which lacks
        // production.queues, so only the good import can bring it back.
        string shared = session.Share();
        _shell.MainMenu.Run(FirstPresetItem);
        // The prefix is the one Share writes, so the rejection has to come from the body that
        // follows it.
        ShareProblem bad = session.Import("arlayout1:not a layout");
        bool unchanged = Layout!.FindOpen(PanelAddress.Create("production.queues")) is null;
        ShareProblem good = session.Import(shared);
        bool back = Layout.FindOpen(PanelAddress.Create("production.queues")) is not null;

        Check("a layout copied as text imports back, and a text that is not one changes nothing (LAY-05)",
            shared.StartsWith("arlayout1:", StringComparison.Ordinal) && bad != ShareProblem.None && unchanged
            && good == ShareProblem.None && back,
            $"{shared.Length} characters, bad text {bad}, good text {good}");
    }

    /// <summary>Restoring the default layout asks nothing and offers Undo, and Undo brings the layout back.</summary>
    private void RestoreTheDefaultAndUndo()
    {
        // Leave Negociar on screen first: the default layout takes its
        // place, and Undo brings it back.
        _shell!.MainMenu.Run(FirstPresetItem + 2);
        _shell.MainMenu.Run(RestoreDefaultLayoutItem);

        bool back = Layout!.Inspector is not null && Layout.Inspector.Tabs.Select(tab => tab.Address.ToString()).Take(2).SequenceEqual(
            ["stage.list", "attention"]);
        // The undo button is taken from the newest toast; with none, `undo` stays null and the
        // check fails.
        KitButton? undo = (_shell.Toasts.Toasts.LastOrDefault() as KitToast)?.Action;
        undo?.EmitSignal(BaseButton.SignalName.Pressed);
        bool undone = Layout!.FindOpen(PanelAddress.Create("exchange.book")) is not null;

        // Back to the default for the log and anything after.
        _shell.MainMenu.Run(RestoreDefaultLayoutItem);

        Check("Restaurar layout padrão asks nothing and offers Undo, which brings the layout back (LAY-12, PLC-19)",
            back && undo is not null && undone, $"Explorar {back}, undo button {undo is not null}, back to Negociar {undone}");
    }

    /// <summary>The settings are OS windows.</summary>
    private void CheckWindow()
    {
        Window window = GetTree().Root;
        bool native = DisplayServer.GetName() != "headless";

        if (native && OS.GetName() == "Windows")
        {
            // ADR-0008: the running process's taskbar identity is the
            // GAME's, not the engine's — the exported exe's identity rides
            // its resource, the editor binary's is a runtime call the shell
            // makes for itself.
            string? appId = AppIcon.ReadAppUserModelId(window);
            Check("taskbar identity (AppUserModelID)", appId == AppIdentity.AppUserModelId(AppIdentity.Channel), appId ?? "none");

            // ADR-0011, §10.2: the two icons Windows derives from its name,
            // played by the logo's own maths, match the D1 renders — proof
            // that Godot's image became HICONs the process paints with, not
            // that a call was made. The tolerance is what playing it back
            // costs, on the same machine; the render itself cost a little
            // more and states why.
            (double big, double small) = AppIcon.CompareWindowIcons(window);
            // Each mean difference must be at least 0 and below 16 of 255; a negative value fails.
            Check("window icons are the D1 logo",
                big >= 0 && big < 16 && small >= 0 && small < 16,
                $"mean difference big {big:0.0}, small {small:0.0} (of 255)");
        }
        else
        {
            Skip("taskbar identity and window icons", native ? "Windows only" : "headless");
        }

        // The stage's own world renders into the viewport that covers the
        // window (ADR-0006, architecture 7.2); in headless nothing is drawn
        // at all.
        if (native)
        {
            using Image image = GetViewport().GetTexture().GetImage();
            // The sampled pixel only goes into the detail text; frames rendered is what decides
            // the check.
            Color sample = image.GetPixel(image.GetWidth() / 3, image.GetHeight() / 4);
            long frames = _shell!.Stage.FramesRendered;
            Check("the stage has rendered frames", frames > 0, $"{frames} frames, sample {sample.ToHtml()}");
        }
        else
        {
            Skip("first frame", "headless runs draw nothing");
        }
    }

    private void WriteReactiveState()
    {
        State<int> probe = _host!.Reactor.State(0);
        _probeEffect = _host.Reactor.Effect(() => _probeSeen = probe.Value);
        // The write comes after the effect exists, so the effect's deferred rerun is what the next
        // step observes.
        probe.Value = 1;

        Check("an effect waits for the frame's flush", _probeSeen == 0, $"saw {_probeSeen}");
    }

    /// <summary>
    /// This runs one step interval later, so at least one frame flush lies between the write and
    /// this read.
    /// </summary>
    private void CheckTheFrameFlushed()
    {
        Check("the host's reactive flush ran the effect (architecture 6.2)",
            _probeSeen == 1, $"saw {_probeSeen}");
        // The effect is disposed so it does not outlive the test or show up in the final leak
        // count.
        _probeEffect?.Dispose();
    }

    /// <summary>Ctrl+Shift+F opens the form floating over the stage, with no origin carried from before.</summary>
    private void OpenTheFeedbackForm()
    {
        Key(global::Godot.Key.F, ctrl: true, shift: true);
        Tab? tab = Layout!.FindOpen(FeedbackAddresses.Form);
        TabGroup? group = tab is null ? null : Layout.GroupOf(tab.Id);
        PanelView? view = tab is null ? null : _shell!.Workspace.PanelOf(tab.Id);

        Check("Ctrl+Shift+F opens the feedback form floating over the stage (FBK-01, FBK-04)",
            view is FeedbackFormPanel && group is not null && Layout.FloatingOf(group.Id) is not null
            && _host!.Feedback.Service.Form.Draft.Value.Origin.IsNone,
            $"tab {tab?.Address}, panel {view?.GetType().Name ?? "none"}, floating {(group is null ? "no group" : (Layout.FloatingOf(group.Id) is not null).ToString())}");
    }

    private void CloseTheFeedbackForm()
    {
        Key(global::Godot.Key.Escape);
        bool open = Layout!.FindOpen(FeedbackAddresses.Form) is not null;
        Check("Esc closes the form (FOR-12)", !open, open ? "still open" : "closed");
    }

    /// <summary>
    /// The feedback shortcut through the product path: before the sign-in a
    /// shortcut has no shell, so the same form opens over the entry with
    /// the reply e-mail the shortcut claims — not silently nowhere.
    /// </summary>
    private void OpenTheFeedbackBeforeSignIn()
    {
        // This relies on the sign-out two steps earlier, since only the entry screen hosts this
        // dialog.
        Key(global::Godot.Key.F, ctrl: true, shift: true);
        FeedbackFormView? form = _shell!.Entry.FeedbackDialog?.Content as FeedbackFormView;
        Check("before sign-in Ctrl+Shift+F opens the same form over the entry, with the reply e-mail (Q501)",
            form is not null && form.ReplyField.IsVisibleInTree(),
            form is null ? "no form over the entry" : !form.ReplyField.IsVisibleInTree() ? "the e-mail field is hidden"
                : "the e-mail field shows");
    }

    private void CloseTheFeedbackBeforeSignIn()
    {
        Key(global::Godot.Key.Escape);
        Check("and Esc closes it over the sign-in screen",
            _shell!.Entry.FeedbackDialog is null && _shell.Entry.View is SignInView,
            _shell.Entry.FeedbackDialog is null ? $"closed, screen {_shell.Entry.View?.Name}" : "still open");

        // The session's draft is the tab's own state — a later start
        // should not remember this test's bytes.
        _host!.Feedback.Service.Form.Discard();
    }

    /// <summary>
    /// The signed-in e-mail, captured before signing out and compared once the sign-in screen
    /// returns.
    /// </summary>
    private string? _email;

    /// <summary>The button Settings → Conta offers — the account section, and what it opens.</summary>
    private void OpenTheAccount()
    {
        _shell!.Context.OpenSettings("account");
        Tab? tab = Layout!.FindOpen(PanelCatalog.SettingsAddress("account"));
        TabGroup? group = tab is null ? null : Layout.GroupOf(tab.Id);
        Control? panel = group is null ? null : _shell.Workspace.Groups[group.Id].ActivePanel;
        Check("Settings open at Account", panel is SettingsPanel { Section: AccountSettings },
            $"tab {tab?.Address}, panel {panel?.GetType().Name ?? "none"}");
    }

    /// <summary>"Sair" is on screen, and pressing it signs out.</summary>
    private void SignOutFromTheAccount()
    {
        // The e-mail is captured before the sign-out clears the session.
        _email = _host!.Online.Session.Account.Value?.Email;
        // Only a visible account section counts, so a hidden one elsewhere in the tree is ignored.
        AccountSettings? account = _shell!.Workspace.FindChildren("*", "", true, false)
            .OfType<AccountSettings>().FirstOrDefault(section => section.IsVisibleInTree());
        Check("Account offers \"Sair da conta\"", account?.SignOut.IsVisibleInTree() ?? false,
            account is null ? "no account section on screen" : "the button is hidden");
        // The signal is emitted only when the section was found; otherwise the next step reports
        // the missing sign-out.
        account?.SignOut.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>Sign-in comes back with the previous e-mail, and the store is gone.</summary>
    private void CheckTheSignInCameBack()
    {
        EntryLayer entry = _shell!.Entry;
        string? email = (entry.View as SignInView)?.Email.Text;
        Check("signing out from Settings → Conta goes back to sign-in with the e-mail filled in (AUT-09)",
            !_host!.Online.Session.IsSignedIn.Value && _host.Entry.Screen.Value == EntryScreen.SignIn
            && entry.Visible && _email is { Length: > 0 } && email == _email,
            $"signed in {_host.Online.Session.IsSignedIn.Value}, screen {_host.Entry.Screen.Value}, entry visible {entry.Visible}, e-mail \"{email}\" (expected \"{_email}\")");
    }

    private void CheckOrphans()
    {
        // Zero orphans are required at the end, so every node a step creates must be freed or
        // still in the tree by now.
        double orphans = Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
        Check("no orphan nodes", orphans == 0, $"{orphans}");
    }

    /// <summary>
    /// A point free of panels and handles: in the stage's visible area,
    /// away from the breadcrumb, the HUD's buttons, the toast column and
    /// the inspector's handle — the last remains the right zone's target
    /// once it collapses, so a press there drags the handle aside
    /// (PanelRects' masking rule).
    /// </summary>
    private Vector2 EmptyStagePoint()
    {
        LogicalRect open = Layout!.Geometry.Unobstructed;
        // 60 px left of the open area's right edge and 90 px below its top.
        return new Vector2((float)(open.Right - 60), (float)(open.Y + 90));
    }

    /// <summary>
    /// A canvas point in the window's own pixels: the root's content
    /// scale multiplies the design pixels (WindowSetup's tiers).
    /// </summary>
    private Vector2 Physical(Vector2 canvas) => canvas * _host!.ContentScale;

    /// <summary>
    /// A point on a tab's own surface — in the part of it that shows, so a
    /// tab clipped by its strip is not targeted where only the strip stands.
    /// </summary>
    private static Vector2 OnTab(TabView tab)
    {
        Rect2 visible = tab.GetGlobalRect();
        if (tab.GetParent() is Control strip)
        {
            // Clipping to the parent strip keeps the target on the part of the tab that actually
            // shows.
            visible = visible.Intersection(strip.GetGlobalRect());
        }

        // Aims near the tab's left edge rather than its centre: min(30, width/3) px in, at
        // mid-height. A 60 px visible tab is hit 20 px in, a 120 px one 30 px in.
        return new Vector2(visible.Position.X + Math.Min(30f, visible.Size.X / 3), visible.GetCenter().Y);
    }

    /// <summary>A point inside the planet and away from every group on the stage.</summary>
    private Vector2? OpenPointOn(Vector2 centre, float radius)
    {
        IReadOnlyList<LogicalRect> obstacles = Layout!.Geometry.Obstacles;
        (float X, float Y)[] offsets = [(0, 0), (0.5f, 0), (0, -0.5f), (0.5f, -0.5f), (-0.5f, -0.5f),
            (0.7f, 0), (0, 0.5f), (-0.5f, 0)];
        foreach ((float x, float y) in offsets)
        {
            Vector2 point = centre + new Vector2(x * radius, y * radius);
            bool covered = false;
            foreach (LogicalRect rect in obstacles)
            {
                covered |= rect.Contains(new LogicalPoint(point.X, point.Y));
            }

            // A candidate must miss every obstacle and also lie inside the stage's own rectangle.
            // When all eight candidates fail, the result is null.
            if (!covered && _shell!.Stage.GetGlobalRect().HasPoint(point))
            {
                return point;
            }
        }

        return null;
    }

    private void Click(Vector2 at, MouseButton button = MouseButton.Left, bool doubleClick = false)
    {
        Press(at, button, doubleClick);
        Release(at, button);
    }

    private void Press(Vector2 at, MouseButton button, bool doubleClick = false)
    {
        // A motion event goes first so hover is already at the target when the button goes down,
        // the way a real pointer would arrive.
        Vector2 target = Physical(at);
        Push(new InputEventMouseMotion { Position = target, GlobalPosition = target });
        Push(new InputEventMouseButton
        {
            Position = target,
            GlobalPosition = target,
            ButtonIndex = button,
            Pressed = true,
            DoubleClick = doubleClick,
            ButtonMask = Mask(button),
        });
    }

    private void Move(Vector2 from, Vector2 to, MouseButton held)
    {
        const int steps = 8;
        Vector2 previous = Physical(from);
        for (int i = 1; i <= steps; i++)
        {
            // The drag is split into 8 equal motion events, each carrying its own Relative. A
            // -2000 px drag moves -250 logical px per event, times the content scale.
            Vector2 at = Physical(from.Lerp(to, i / (float)steps));
            Push(new InputEventMouseMotion
            {
                Position = at,
                GlobalPosition = at,
                Relative = at - previous,
                ButtonMask = Mask(held),
            });
            previous = at;
        }
    }

    private void Release(Vector2 at, MouseButton button)
    {
        Vector2 target = Physical(at);
        // The release carries no button mask, since no button is held once it is up.
        Push(new InputEventMouseButton
        {
            Position = target,
            GlobalPosition = target,
            ButtonIndex = button,
            Pressed = false,
        });
    }

    private void Key(Key key, bool ctrl = false, bool shift = false)
    {
        // Press and release are pushed in the same frame, with both the logical and the physical
        // keycode set, so a handler matching either one sees the key.
        Push(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true, CtrlPressed = ctrl, ShiftPressed = shift });
        Push(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false, CtrlPressed = ctrl, ShiftPressed = shift });
    }

    /// <summary>
    /// Events are pushed into the root window as if they came from the OS, so they go through the
    /// same routing as real input.
    /// </summary>
    private void Push(InputEvent @event) => GetTree().Root.PushInput(@event);

    /// <summary>
    /// Any button other than these three sends no mask.
    /// </summary>
    private static MouseButtonMask Mask(MouseButton button) => button switch
    {
        MouseButton.Left => MouseButtonMask.Left,
        MouseButton.Middle => MouseButtonMask.Middle,
        MouseButton.Right => MouseButtonMask.Right,
        _ => 0,
    };

    /// <summary>
    /// The match is by side, regardless of dictionary order; the same count rules out extra zones
    /// on either side.
    /// </summary>
    private static bool SameRects(IReadOnlyDictionary<ZoneSide, LogicalRect> a, IReadOnlyDictionary<ZoneSide, LogicalRect> b) =>
        a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out LogicalRect other) && other == pair.Value);

    /// <summary>
    /// Alpha is ignored. 0.02 on the 0–1 scale is about 5 of 255 per channel.
    /// </summary>
    private static bool Near(Color a, Color b) =>
        Math.Abs(a.R - b.R) < 0.02f
        && Math.Abs(a.G - b.G) < 0.02f
        && Math.Abs(a.B - b.B) < 0.02f;

    /// <summary>
    /// A failed check records its name, so the summary and the exit code see it.
    /// </summary>
    private void Check(string name, bool passed, string detail)
    {
        if (passed)
        {
            _passed++;
            GD.Print($"[self-test] PASS {name} ({detail})");
        }
        else
        {
            _failures.Add(name);
            GD.PrintErr($"[self-test] FAIL {name} ({detail})");
        }
    }

    private void Skip(string name, string why)
    {
        // A skip is only logged and counted; it never counts as a failure.
        _skipped++;
        GD.Print($"[self-test] SKIP {name} ({why})");
    }
}
