using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.Game.Stage;
using AlteTor.Localization;
using AlteTor.Workspace;
using AlteTor.Game.Theme;
using AlteTor.App.Theming;
using AlteTor.App.CommandPalette;
using AlteTor.App.Selection;
using AlteTor.App.Feedback;
using AlteTor.App.Entry;
using AlteTor.Game.Kit;
using AlteTor.App.Kit;
using AlteTor.Domain;
using AlteTor.Game.Shell.Panels;

namespace AlteTor.Game.Shell;

/// <summary>
/// What every panel and the menu can reach: the shell around them, the panel in
/// question's stage. A panel never holds a route to `ShellView` — it asks
/// the context, so reorganising the tree (popping a window) cannot strand it.
/// </summary>
public sealed partial class ShellContext : IPaletteCommands
{
    public ShellContext(AppHost host, WorkspaceWindow window, StageHost stage)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(window);
        Host = host;
        Window = window;
        Stage = stage;
    }

    /// <summary>Raised with a group's id when one of its tabs was closed from the strip.</summary>
    public event Action<GroupId> ClosedFromStrip;

    /// <summary>The app's top-level services — log, data, settings, audio.</summary>
    public AppHost Host { get; }

    /// <summary>This window. `Layout` is its arrangement.</summary>
    public WorkspaceWindow Window { get; }

    /// <summary>The main window's or a popped one's arrangement.</summary>
    public WindowLayout Layout => Window.Layout;

    /// <summary>
    /// Where the arrangement is kept and saved: the application's, which
    /// outlives the installed interface that created this context.
    /// </summary>
    public WorkspaceModel Workspace => Host.Workspace;

    /// <summary>True for the application's first window, which can never be popped out.</summary>
    public bool IsMain => Window.IsMain;

    /// <summary>The live panels in this window. Null until built.</summary>
    public WorkspaceView Views { get; set; }

    /// <summary>The tab switcher's state.</summary>
    public TabSwitcher Switcher { get; } = new();

    /// <summary>The tab switcher, for tests that cycle without a window owned key.</summary>
    public TabSwitcherView SwitcherView { get; set; }

    /// <summary>Public drag routing and switcher.</summary>
    public ShellDrags Drags { get; } = new();

    public TabDragging TabDrags { get; set; }

    /// <summary>Opens a web address outside the game; the system browser unless replaced.</summary>
    public Action<Uri> Browser { get; set; } = address => OS.ShellOpen(address.AbsoluteUri);

    /// <summary>The application's one shared stage.</summary>
    public StageHost Stage { get; }

    /// <summary>The one `ThemeSpec` all controls derive from.</summary>
    public ThemeSpec Spec => Host.ThemeSpec;

    /// <summary>The current locale's words.</summary>
    public Localizer Localizer => Host.Localizer;

    /// <summary>Every action tied to at most one key.</summary>
    public ShortcutRegistry Shortcuts => Host.Shortcuts;

    /// <summary>The words in Geist italic, cut once: tabs slant their addresses, to mark one that's unsent.</summary>
    private Font _italic;

    public Font TabFont => Host.Fonts.Sans(ThemeSpec.Token(TextStyle.Body).Weight);
    /// <summary>
    /// Tabs use the Body size less one point.
    /// </summary>
    public int TabFontSize => Spec.FontSize(TextStyle.Body) - 1;

    /// <summary>The tab font, obliqued.</summary>
    public Font ItalicFont => _italic ??= new FontVariation { BaseFont = Host.Fonts.Sans(ThemeSpec.Token(TextStyle.Body).Weight), VariationTransform = new Transform2D(new Vector2(1, 0), new Vector2(0.2f, 1), Vector2.Zero) };

    /// <summary>The transient words overlay, or null if This window has no stage.</summary>
    public ToastLayer Toasts { get; set; }

    /// <summary>The visible tab menu, or null if This window has no stage.</summary>
    public TabMenu Menu { get; set; }

    /// <summary>The command palette, or null if This window has no stage.</summary>
    public PaletteOverlay Palette { get; set; }

    /// <summary>True while a shortcut is being rebound, so the keys don't also act.</summary>
    public bool RecordingKeys { get; set; }

    /// <summary>The command palette's recently run results — one list for every window, kept by the application it completes.</summary>
    public PaletteRecency Recency => Host.PaletteRecency;

    /// <summary>Right-click menu for an object in the sky, set by The root control after build.</summary>
    public StageMenu StageMenu { get; set; }

    /// <summary>Region-first focus and four-place reversal table.</summary>
    public RegionFocus Regions { get; set; }

    /// <summary>
    /// <paramref name="text"/>, with the keys that run <paramref name="action"/> appended when it has any.
    /// </summary>
    public string WithKeys(string text, ShellAction action, ShortcutScope context = ShortcutScope.Window) => WithKeys(text, Shortcuts.Label(action, context));

    /// <summary>An explicit key moment with the same affordance rule.</summary>
    public string WithKeys(string text, string keys) => keys.Length == 0 ? text : Text(L.Common.WithShortcut(text, keys));

    /// <summary>
    /// The words for the current culture. Returns a snapshot — a menu reads it
    /// once when it builds.
    /// </summary>
    public string Text(Msg message) => Localizer.Text(message);

    /// <summary>Takes a tab off the strip from its close button; the host removes the strip and its drags.</summary>
    public void CloseTabFromButton(PanelId id)
    {
        // The owning group is looked up before closing, because once the tab is gone it has no
        // group to report.
        var owner = Layout.GroupOf(id);
        if (Close(id) && owner != null)
            ClosedFromStrip?.Invoke(owner.Id);
    }

    /// <summary>The dialog asking whether to close a tab that holds unsent words.</summary>
    private KitDialog _unsent;

    /// <summary>Close one tab, however it was asked: the key, the × on its strip, a palette command,
    /// panel drag. True if it closed. A pinned tab does not close, and says so; the message the
    /// player sent is a different thing from one they did not, so that one asks before it goes.</summary>
    public bool Close(PanelId id)
    {
        // Only CloseResult.Closed reports true. An unsent tab returns false here even if the
        // player closes it from the dialog later, so callers must not count on that close.
        switch (Layout.Close(id))
        {
            case CloseResult.Closed: return true;
            case CloseResult.Pinned:
                Toasts?.Show(Text(L.Tab.UnpinToClose));
                return false;
            case CloseResult.Dirty:
                AskToCloseUnsent(id);
                return false;
            default: return false;
        }
    }

    /// <summary>The close dialog while it is up, for tests and for shutdown to wait on.</summary>
    public KitDialog UnsentDialog => _unsent is { IsOpen: true } ? _unsent : null;

    /// <summary>
    /// Ask before a tab holding unsent words closes: cancel and leave it open, close it and keep
    /// the words, or close it and discard them.
    /// </summary>
    private void AskToCloseUnsent(PanelId id)
    {
        var held = Layout.Tab(id);
        // Only one unsent-words dialog at a time. A second request while one is open, or before
        // the views are built, is dropped, and the tab stays open.
        if (held == null || Views == null || UnsentDialog != null) return;
        var title = Text(PanelCatalog.Title(held.Address));
        var keep = new KitButton(ButtonKind.Secondary, () => L.Kit.Dialog.Cancel) { Name = "Cancel" };
        var close = new KitButton(ButtonKind.Secondary, () => L.Tab.Unsent.Keep) { Name = "Keep" };
        var discard = new KitButton(ButtonKind.Danger, () => L.Tab.Unsent.Discard) { Name = "Discard" };
        var words = KitText.Make(TextStyle.Body, () => L.Tab.Unsent.Body(title), wrap: true);
        words.CustomMinimumSize = new Vector2(280, 0);
        var dialog = new KitDialog(() => L.Tab.Unsent.Title, words, [(keep, DialogRole.Cancel), (close, DialogRole.Primary), (discard, DialogRole.Danger)]);
        // Both choices close the dialog first and then close the tab with evenIfDirty set. Passing
        // evenIfDirty is what lets the layout close a tab it would otherwise answer with Dirty
        // again.
        close.Pressed += () => { dialog.Close(); Layout.Close(id, evenIfDirty: true); };
        // The panel is told to drop its unsent words before the tab leaves the layout, while its
        // view can still be reached by id.
        discard.Pressed += () => { dialog.Close(); Views?.PanelOf(id)?.DiscardUnsent(); Layout.Close(id, evenIfDirty: true); };
        _unsent = dialog;
        dialog.Open(Views);
    }

    /// <summary>This window's place for the feedback form, made once.</summary>
    public IFeedbackScene FeedbackScene => _feedbackScene ??= Host.Feedback.SceneOf(this);

    /// <summary>
    /// Open — or raise — the feedback form, from wherever the player is. The
    /// player does not choose where it lands; the form finds it, and clicking
    /// into it is all it takes to type.
    /// </summary>
    public void OpenFeedback(FeedbackOrigin origin = null)
    {
        var form = Host.Feedback.Service.Form;
        // An already-open form is raised with its contents rather than opened afresh. Both paths
        // carry the origin, with FeedbackOrigin.None when none was given.
        if (!FeedbackAddresses.IsFormOpen(Workspace)) form.OpenAsync(origin ?? FeedbackOrigin.None, FeedbackScene);
        else form.OpenWhileShownAsync(origin ?? FeedbackOrigin.None, FeedbackScene);
        var id = FeedbackAddresses.OpenForm(Workspace, Window.Id);
        // Focusing is deferred to idle time, after the form's tab has been opened. If no
        // FeedbackFormPanel is found by then, the null checks make it do nothing.
        Callable.From(() => (Views?.PanelOf(id) as FeedbackFormPanel)?.TakeFocus()).CallDeferred();
    }


    private IFeedbackScene _feedbackScene;

    /// <summary>Close the active tab in the focused group.</summary>
    public void CloseActive()
    {
        // Does nothing when no group is focused or the focused group has no active tab.
        if (Layout.FocusedGroupId is { } groupId && Layout.Group(groupId)?.ActiveId is { } activeId)
            Close(activeId);
    }

    /// <summary>Reopen the most recently closed panel, whichever window it came from.</summary>
    public void ReopenLast() => Workspace.ReopenClosed();
    /// <summary>Close every open panel of a kind, in one undoable step.</summary>
    public void CloseOfType(PanelId id) => OfferUndo(Layout.CloseOfType(id));

    /// <summary>Arrange the panels after a preset.</summary>
    public void ApplyPreset(LayoutPreset preset) => Layouts.ApplyPreset(preset);

    /// <summary>The web address of a site page, in the current locale.</summary>
    public Uri SiteAddress(SitePage page) => SiteLinks.Of(page, Host.Online.ApiOrigin, Localizer.Locale);

    /// <summary>Open a site page in the browser.</summary>
    public void OpenSite(SitePage page) => Browser(SiteAddress(page));

    /// <summary>Move a tab into a window of its own.</summary>
    public void MoveToNewWindow(PanelId id) => Workspace.PopOut(id, NewWindowBounds(Stage.GetWindow()), OneScreen);


    /// <summary>Open the reading of a stage object in this window, following a link group.</summary>
    public void Inspect(StageObject target, LinkGroup following = LinkGroup.None)
        => Workspace.Inspect(Window.Id, Stage.AddressOf(target), newTab: false, following);

    /// <summary>A click on a stage object: inspect it, and share it with the readings that follow the stage.</summary>
    public void StageClicked(StageObject target)
    {
        Inspect(target, Window.StageLink);
        // Sharing comes after the inspection, from the stage's current selection rather than from
        // target alone.
        ShareStageSelection();
    }

    /// <summary>Put this window's stage selection in the shared link group, for readings to follow, from a click that did not open one.</summary>
    public void ShareStageSelection() => Host.Selection.Select(Window.StageLink, SelectionOf(Stage.Selected), Stage);

    /// <summary>Entities behind stage picks, for a new reading's link.</summary>
    public EntitySelection SelectionOf(IReadOnlyList<StageObject> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        // Each stage object is mapped to its entity in the list's order.
        return EntitySelection.Of(objects.Select(Stage.EntityOf));
    }

    /// <summary>Put a received selection in view: pick the replicas it names that are here, for the object inspector to reach.</summary>
    public void HighlightOnStage(EntitySelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var found = new List<StageObject>();
        foreach (var entity in selection.Objects)
            if (Stage.ObjectOf(entity) is { } held) found.Add(held);
        // An empty selection always clears the stage. A non-empty one that names nothing on this
        // stage leaves the current pick alone, so a foreign selection does not wipe it.
        if (found.Count > 0 || selection.IsEmpty) Stage.SetSelection(found);
    }

    /// <summary>Select one object on the stage and fly to it.</summary>
    public void ShowOnStage(EntityRef entity)
    {
        // Entities with no replica on this stage are ignored: no selection change, no flight.
        if (Stage.ObjectOf(entity) is { } held)
        {
            // Selects before flying, so the flight goes to the object now selected.
            Stage.Select(held);
            Stage.FlyTo(held);
        }
    }

    public void ShowOnStage(PanelAddress address)
    {
        if (PanelCatalog.EntityOf(address) is { } entity) ShowOnStage(entity);
    }

    /// <summary>
    /// Open `entity`'s reading as its own tab — in this window, unlinked.
    /// The catalogue says where the address leads.
    /// </summary>
    public void OpenInNewTab(EntityRef entity)
    {
        // Entities the catalogue has no address for open nothing.
        if (PanelCatalog.AddressOf(entity) is { } address)
            Workspace.Inspect(Window. Id, address, newTab: true, LinkGroup.None);
    }

    /// <summary>Open a reading in a window of its own, with its place on the workspace map.</summary>
    public void OpenInNewWindow(EntityRef entity)
    {
        // Entities the catalogue has no address for are ignored, and no window opens.
        if (PanelCatalog.AddressOf(entity) is not { } address) return;
        var window = Stage.GetWindow();
        var size = NewWindowBounds(window);
        Workspace.OpenInNewWindow(address, size, OneScreen);
    }

    /// <summary>Bounds for a new window: at least the pop-out minimum, cascaded from this one on its screen.</summary>
    internal ScreenRect NewWindowBounds(Window window)
    {
        var scale = window.ContentScaleFactor;
        var minimum = Layout.Rules.MinimumPopOut;
        // The rule's minimum is floored at 520×600 and then scaled to pixels. For example, a
        // 400×300 minimum at a factor of 2 gives 1040×1200.
        var size = new Vector2I(Mathf.RoundToInt(Math.Max(minimum.Width, 520) * scale), Mathf.RoundToInt(Math.Max(minimum.Height, 600) * scale));
        var position = Offset(window, size);
        return new ScreenRect(position.X, position.Y, size.X, size.Y);
    }

    /// <summary>The whole-sky window, on the next screen when there is one.</summary>
    public void OpenStageWindow()
    {
        var window = Stage.GetWindow();
        var screens = DisplayServer.GetScreenCount();
        Rect2I area;
        if (screens > 1)
            area = DisplayServer.ScreenGetUsableRect((window.CurrentScreen + 1) % screens);
        else
        {
            var scale = window.ContentScaleFactor;
            var minimum = Layout.Rules.MinimumPopOut;
            // Same rule as NewWindowBounds, with a wider 960 floor, for a single screen only.
            var size = new Vector2I(Mathf.RoundToInt(Math.Max(minimum.Width, 960) * scale), Mathf.RoundToInt(Math.Max(minimum.Height, 600) * scale));
            area = new Rect2I(Offset(window, size), size);
        }
        Workspace.OpenStageWindow(new ScreenRect(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y), OneScreen);
    }

    private static Vector2I Offset(Window window, Vector2I size)
    {
        var area = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        // The cascade step is 48 logical pixels, scaled; at a factor of 1.5 it is 72 pixels right
        // and down from this window.
        var steps = Mathf.RoundToInt(48f * window.ContentScaleFactor);
        var position = window.Position + new Vector2I(steps, steps);
        // The upper clamp bound is raised to the area's start so it never falls below the lower
        // bound, which Math.Clamp rejects. For example, an area spanning x 0..1920 with a
        // 2000-wide window gives 1920 - 2000 = -80, raised to 0, so the window is pinned to the
        // left edge.
        return new Vector2I(Math.Clamp(position.X, area.Position.X, Math.Max(area.Position.X, area.End.X - size.X)), Math.Clamp(position.Y, area.Position.Y, Math.Max(area.Position.Y, area.End.Y - size.Y)));
    }

    /// <summary>
    /// True with one screen, or when the display server reports none.
    /// </summary>
    public static bool OneScreen => DisplayServer.GetScreenCount() <= 1;

    public static ScreenRect UsableArea(ScreenPoint point)
    {
        // A point on no screen falls back to the primary screen's usable area.
        var screen = DisplayServer.GetPrimaryScreen();
        for (var i = 0; i < DisplayServer.GetScreenCount(); i++)
        {
            var bounds = new Rect2I(DisplayServer.ScreenGetPosition(i), DisplayServer.ScreenGetSize(i));
            if (bounds.HasPoint(new Vector2I(point.X, point.Y))) { screen = i; break; }
        }
        var area = DisplayServer.ScreenGetUsableRect(screen);
        return new ScreenRect(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y);
    }

    private Window.ModeEnum _beforeFullscreen;

    /// <summary>Toggle fullscreen on this window, from the menu or the key.</summary>
    public void ToggleFullscreen()
    {
        // The stage's window is the one toggled, so a pop-out's stage toggles its own window.
        var window = Stage.GetWindow();
        var full = window.Mode == Godot.Window.ModeEnum.Fullscreen;
        // The mode to return to is saved only when entering fullscreen. Any mode other than
        // Maximized is remembered as Windowed.
        if (!full)
            _beforeFullscreen = window.Mode == Godot.Window.ModeEnum.Maximized ? Godot.Window.ModeEnum.Maximized : Godot.Window.ModeEnum.Windowed;

        // Pop-out windows apply fullscreen through their own method and are handed the mode to
        // restore. The main window just switches Mode.
        if (window is PopOutWindow pop)
            pop.SetFullscreen(!full, _beforeFullscreen);
        else
            window.Mode = full ? _beforeFullscreen : Godot.Window.ModeEnum.Fullscreen;
    }

    /// <summary>Close every other tab in this tab's group.</summary>
    public void CloseOthers(PanelId id) => OfferUndo(Layout.CloseOthers(id));
    /// <summary>Close every tab to the right of this one.</summary>
    public void CloseToRight(PanelId id) => OfferUndo(Layout.CloseToRight(id));
    /// <summary>Close every unpinned tab in this group.</summary>
    public void CloseAll(GroupId group) => OfferUndo(Layout.CloseAll(group));
    /// <summary>Toggle maximize on a panel's whole group.</summary>
    public void ToggleMaximizeOf(PanelId id)
    {
        if (Layout.GroupOf(id) is { } group) Layout.ToggleMaximize(group.Id);
    }

    /// <summary>Open the tab menu for a panel, at a screen position.</summary>
    public void ShowTabMenu(PanelId id, Vector2 screenPosition) => Menu?.Open(id, screenPosition);

    /// <summary>A tab's title in the current language, or empty when the layout holds no such tab.</summary>
    public string TitleOf(WindowLayout layout, PanelId id)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // An id not held by the layout yields an empty string rather than null.
        return layout.Tab(id) is { } tab ? Text(PanelCatalog.Title(tab.Address)) : "";
    }

    /// <summary>The window row's name for another window: the front tab of its focused group, or of its first group — the stage, for a window with none of a reading in front.</summary>
    public string WindowName(WorkspaceWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var layout = window.Layout;
        // The focused group is preferred, then the first group.
        var group = layout.FocusedGroupId is { } focused ? layout.Group(focused) : null;
        if (group == null && layout.Groups.Count > 0) group = layout.Groups[0];
        // A window whose chosen group has no active tab, or which has no groups, is named as the
        // stage alone.
        if (group?.ActiveId is not { } active) return Text(L.Window.StageOnly);
        return TitleOf(layout, active);
    }

    private void OpenStageSelection(bool newWindow)
    {
        // Nothing selected on the stage means nothing opens.
        if (Stage.Selection is not { } object_) return;
        var entity = Stage.EntityOf(object_);
        if (newWindow) OpenInNewWindow(entity);
        else OpenInNewTab(entity);
    }
    /// <summary>
    /// Run a shell action, from the menu bar or a key. Actions the shell
    /// does not handle go to the stage.
    /// </summary>
    public void Run(ShellAction action)
    {
        // Every action is recorded in the feedback trail before dispatch, including the ones that
        // fall through to the stage.
        Host.Feedback.Service.Trail.Record(action);
        switch (action)
        {
            case ShellAction.CloseTab: CloseActive(); break;
            case ShellAction.ReopenClosed: ReopenLast(); break;
            case ShellAction.CollapseAll: Layout.ToggleCollapseAll(); break;
            case ShellAction.NextTab: Layout.CycleTab(1); break;
            case ShellAction.PreviousTab: Layout.CycleTab(-1); break;
            case ShellAction.MoveTabRight: case ShellAction.MoveTabLeft:
                if (Layout.FocusedGroupId is { } group && Layout.Group(group)?.ActiveId is { } held)
                    Layout.MoveTabInStrip(held, action == ShellAction.MoveTabRight ? 1 : -1);
                break;
            case ShellAction.Escape: Escape(); break;
            case ShellAction.NextRegion: Regions?.Cycle(back: false); break;
            case ShellAction.PreviousRegion: Regions?.Cycle(back: true); break;
            case ShellAction.OpenSettings: OpenSettings(); break;
            case ShellAction.SendFeedback: OpenFeedback(); break;
            case ShellAction.RecentTab: case ShellAction.RecentTabBack: SwitcherView?.Step(back: action == ShellAction.RecentTabBack); break;
            case ShellAction.ToggleFullscreen: ToggleFullscreen(); break;
            case ShellAction.TabMenu:
                if (Stage.HasFocus() && StageMenu is { } stageMenu) stageMenu.OpenFromKeyboard();
                else ShowActiveTabMenu(); break;
            case ShellAction.OpenInNewTab: OpenStageSelection(newWindow: false); break;
            case ShellAction.OpenInNewWindow: OpenStageSelection(newWindow: true); break;
            case ShellAction.ToggleMaximize:
                if (Layout.FocusedGroupId is { } maximized) Layout.ToggleMaximize(maximized);
                break;
            case ShellAction.OpenPalette: Palette?.Open(); break;
            case ShellAction.MyFeedback: Workspace.Open(FeedbackAddresses.Mine); break;
            case ShellAction.Help: Layout.Open(PanelCatalog.SettingsAddress("help")); break;
            case ShellAction.Encyclopedia: Layout.Open(PanelAddress.Create("encyclopedia")); break;
            case ShellAction.RestoreLayout: Layouts.RestoreDefault(); break;
            case ShellAction.SignOut: SignOut(); break;
            case ShellAction.Quit: Host.Quit(0); break;
            case ShellAction.MoveTabToNewWindow:
                if (Layout.FocusedGroupId is { } moved && Layout.Group(moved)?.ActiveId is { } moving)
                    MoveToNewWindow(moving);
                break;
            case ShellAction.NewStageWindow: OpenStageWindow(); break;
            default:
                // Every other action belongs to the stage.
                Stage.Act(action);
                break;
        }
    }

    /// <summary>
    /// Created on first use and kept for this context's life.
    /// </summary>
    public LayoutCommands Layouts => _layouts ??= new LayoutCommands(this);
    private LayoutCommands _layouts;

    private void ShowActiveTabMenu()
    {
        if (Layout.FocusedGroupId is not { } focused
         || Layout.Group(focused)?.ActiveId is not { } active) return;
        var tab = Views?.TabOf(active);
        // The menu opens just under the active tab. The tab's height is scaled into screen pixels;
        // without a tab view, it opens at the stage's position.
        var position = tab != null
            ? tab.GetScreenPosition() + new Vector2(0, tab.Size.Y * Stage.GetWindow().ContentScaleFactor)
            : Stage.GetScreenPosition();
        ShowTabMenu(active, position);
    }

    /// <summary>Once per event, however many windows name it — the palette does not speak for each.</summary>
    private bool _stateResetQueued;

    public void PanelStateReset()
    {
        // Many calls within one frame queue a single deferred toast.
        if (_stateResetQueued) return;
        _stateResetQueued = true;
        Callable.From(() =>
        {
            // The flag is cleared before the toast, so a reset in a later frame queues its own.
            _stateResetQueued = false;
            Toasts?.Show(Text(L.Layouts.PanelStateReset));
        }).CallDeferred();
    }

    /// <summary>Open Settings on one tab, and carry focus to one control the palette named.</summary>
    public void ShowSetting(string section, string control)
    {
        OpenSettings(section);
        if (control == null) return;
        var address = PanelCatalog.SettingsAddress(section);
        // Deferred so Settings has been opened before the panel is looked for. The search spans
        // every window, since Settings may live in another one.
        Callable.From(() => Host.Windows.All
                .Select(shell => shell.Context.Layout.FindOpen(address) is { } tab ? shell.Context.PanelOf(tab.Id) : null)
                .OfType<SettingsPanel>().FirstOrDefault()?.FocusControl(control))
            .CallDeferred();
    }

    /// <summary>Forget the command palette's recently run commands.</summary>
    public void ForgetRecent() => Host.ForgetPaletteRecency();

    private PanelView FocusedPanel()
    {
        for (Node node = Stage.GetViewport()?.GuiGetFocusOwner(); node != null; node = node.GetParent())
            if (node is PanelView panel) return panel;
        return null;
    }

    /// <summary>
    /// Undo one step, the first that applies in <see cref="EscapeOrder"/>: the gesture in flight,
    /// the focused panel's own, a maximized group, what shows over the stage, then the stage's
    /// selection.
    /// </summary>
    public void Escape()
    {
        var panel = FocusedPanel();
        switch (EscapeOrder.Next(new EscapeState(
            Dragging: Drags.Active,
            PanelTakesEscape: panel?.CanEscape ?? false,
            Maximized: Layout.MaximizedGroupId is not null,
            OverStage: Layout.OverStage,
            StageFocused: Stage.HasFocus(),
            StageSelection: Stage.Selected.Count > 0)))
        {
            case EscapeStep.CancelDrag: Drags.Cancel(); break;
            case EscapeStep.Panel: panel.Escape(); break;
            case EscapeStep.RestoreMaximized: Layout.RestoreMaximized(); break;
            case EscapeStep.HideOverStage: Layout.HideOverStage(); break;
            case EscapeStep.ClearSelection: Stage.SetSelection([]); break;
        }
    }
    /// <summary>Settings opens as settings, not as a document to read.</summary>
    public void OpenAddress(PanelAddress address)
    {
        // A settings address's first argument is taken as the section name.
        if (PanelCatalog.IsSettings(address))
            OpenSettings(address.Args[0]);
        else
            Layout.Open(address);
    }

    /// <summary>The control showing a tab's panel in this window, or null.</summary>
    public Control PanelOf(PanelId id)
        => Layout.GroupOf(id) is { } owner && Views is { } views ? views.Groups.GetValueOrDefault(owner.Id)?.PanelOf(id) : null;

    /// <summary>Open Settings on a tab, in the window that already shows Settings, else in this one.</summary>
    public void OpenSettings(string section = null)
    {
        // This window is searched first, so when it already shows Settings it keeps them.
        // Otherwise the first window showing Settings is chosen, else this one.
        var host = Workspace.Windows.Prepend(Window)
            .FirstOrDefault(window => window.Layout.Groups.Any(group => group.Tabs.Any(tab => PanelCatalog.IsSettings(tab.Address)))) ?? Window;
        // With no section named, Settings opens on "general".
        SettingsTabs.Show(host.Layout, section ?? "general");
        Workspace.FocusWindow(host.Id);
    }

    /// <summary>Sign out on request: log why, and end the session.</summary>
    public void SignOut()
    {
        Host.Log.Info("auth", "Signing out: the player asked.");
        Host.Online.Session.LogoutAsync();
    }

    private void OfferUndo(int closed)
    {
        // A step that closed nothing offers no undo toast.
        if (closed <= 0) return;
        Toasts?.Show(Text(L.Shell.TabsClosed(closed)), Text(L.Shell.Undo), () =>
        {
            // Reopens as many closed tabs as this step closed, each one taken back from the
            // layout's closed list.
            for (var i = 0; i < closed; i++) Layout.ReopenClosed();
        });
    }
}
