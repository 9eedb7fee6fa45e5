namespace AlteTor.Workspace;

/// <summary>
/// The persisted shape of a side zone: its side, size, collapsed flag and the
/// root node of its layout tree.
/// </summary>
public sealed record SavedZone(ZoneSide Side, double Size, bool Collapsed, SavedNode Root);

/// <summary>
/// Polymorphic node shape.
/// </summary>
public abstract record SavedNode
{
    /// <summary>
    /// Private protected keeps derivation inside this assembly, so the node kinds are limited to
    /// those declared here, such as SavedGroup and SavedSplit.
    /// </summary>
    private protected SavedNode()
    {
    }
}

public sealed record SavedGroup(
    GroupId Id,
    GroupRole Role,
    IReadOnlyList<SavedTab> Tabs,
    int Active,
    LinkGroup Link) : SavedNode;

public sealed record SavedSplit(
    SplitAxis Axis,
    IReadOnlyList<SavedNode> Children,
    IReadOnlyList<double> Sizes) : SavedNode;

/// <summary>
/// A placed panel and its view state.
/// </summary>
public sealed record SavedTab(
    PanelAddress Address,
    bool Pinned,
    bool Preview,
    PanelState? State = null);

public sealed record SavedFloating(
    SavedGroup Group,
    LogicalRect Bounds,
    bool Collapsed,
    ZoneSide? Home);

/// <summary>
/// The whole workspace: the main window and every window opened beside it, the closed-tab and
/// closed-window history they share, and the ids they draw from one space.
/// </summary>
public sealed class WorkspaceModel
{
    private readonly List<WorkspaceWindow> _windows = [];
    private readonly LayoutShared _shared;
    private int _nextWindow = 1;
    private WindowId _active = WindowId.Main;

    /// <param name="clock">The time source for the closed history.</param>
    /// <param name="rules">The layout rules every window follows; the defaults when null.</param>
    public WorkspaceModel(TimeProvider clock, LayoutRules? rules)
    {
        ArgumentNullException.ThrowIfNull(clock);
        Clock = clock;
        Rules = rules ?? LayoutRules.Default;
        _shared = new(Rules.ClosedTabLimit);
        Main = Add(WindowId.Main);
    }

    public TimeProvider Clock { get; }
    public LayoutRules Rules { get; }
    /// <summary>The main window; the same object, with the same layout, for the model's life.</summary>
    public WorkspaceWindow Main { get; }
    /// <summary>The open windows, the main one first.</summary>
    public IReadOnlyList<WorkspaceWindow> Windows => _windows;
    /// <summary>The closed tabs and windows of every window, newest first.</summary>
    public IReadOnlyList<ClosedEntry> Closed => _shared.Closed;
    /// <summary>The stage setting a window opened from now on starts with.</summary>
    public StageSetting NewWindowStage { get; set; }

    /// <summary>Any change to any window, its arrangement or the closed history.</summary>
    public event Action? Changed;
    public event Action<WorkspaceWindow>? WindowOpened;
    public event Action<WorkspaceWindow>? WindowClosed;
    /// <summary>A window is asked to the front, or took focus.</summary>
    public event Action<WorkspaceWindow>? WindowActivated;
    /// <summary>A window's stage, link, keep-in-front or inspect-in setting changed.</summary>
    public event Action<WorkspaceWindow>? WindowSettingsChanged;

    /// <summary>The open window with that id, or null.</summary>
    public WorkspaceWindow? Window(WindowId id) => _windows.Find(window => window.Id == id);

    /// <summary>The window holding the tab, or null when no window does.</summary>
    public WorkspaceWindow? WindowOf(PanelId id) => _windows.Find(window => window.Layout.Tab(id) is not null);

    /// <summary>Where the window's inspections open: the window it names, while that is open, else itself.</summary>
    public WorkspaceWindow InspectTarget(WindowId id)
    {
        var window = Window(id) ?? Main;
        return window.InspectIn is { } target && Window(target) is { } other ? other : window;
    }

    // -------- opening --------

    /// <summary>
    /// Opens a panel: the open tab for the address in whichever window holds it, brought forward,
    /// unless <paramref name="newTab"/>; otherwise a new tab in the active window.
    /// </summary>
    public PanelId Open(PanelAddress address, bool newTab = false)
    {
        ArgumentNullException.ThrowIfNull(address);
        var window = (newTab ? null : _windows.Find(open => open.Layout.FindOpen(address) is not null))
            ?? Window(_active) ?? Main;
        FocusWindow(window.Id);
        return window.Layout.Open(address, newTab);
    }

    /// <summary>Shows a panel in the Inspector of the window <paramref name="from"/> inspects in.</summary>
    public PanelId Inspect(WindowId from, PanelAddress address, bool newTab, LinkGroup following)
        => InspectTarget(from).Layout.Inspect(address, newTab, following);

    /// <summary>Moves a tab into a window of its own at <paramref name="bounds"/>, on the side it stood on;
    /// <paramref name="keepInFront"/> keeps the window over the main one (as where there is one screen).</summary>
    public WindowId? PopOut(PanelId id, ScreenRect bounds, bool keepInFront)
    {
        if (WindowOf(id) is not { } source) return null;
        var side = source.Layout.SideOf(id) ?? ZoneSide.Right;
        var window = OpenWindow(bounds, keepInFront);
        MoveTab(id, window.Id, new TabPlace.InZone(side));
        return Opened(window);
    }

    /// <summary>Opens a panel in a new window of its own.</summary>
    public WindowId OpenInNewWindow(PanelAddress address, ScreenRect bounds, bool keepInFront)
    {
        ArgumentNullException.ThrowIfNull(address);
        var window = OpenWindow(bounds, keepInFront);
        window.Layout.Open(address);
        return Opened(window);
    }

    /// <summary>Opens a window for the stage alone.</summary>
    public WindowId OpenStageWindow(ScreenRect bounds, bool keepInFront)
    {
        var window = OpenWindow(bounds, keepInFront);
        window.StageOnly = true;
        return Opened(window);
    }

    /// <summary>
    /// Opens a temporary window named <paramref name="name"/> on a layout from elsewhere (a
    /// replayed place): its groups take fresh ids, and nothing closed in it is kept.
    /// </summary>
    public WindowId OpenTemporaryWindow(SavedLayout layout, ScreenRect bounds, StageSetting stage, string name)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(name);
        var window = OpenWindow(bounds, false);
        window.Stage = stage;
        window.Temporary = name;
        _shared.Temporary.Add(window.Id);
        var fresh = new Dictionary<GroupId, GroupId>();
        window.Layout.Restore(layout, id => fresh.TryGetValue(id, out var mapped) ? mapped : fresh[id] = new GroupId(_shared.NextGroup++));
        return Opened(window);
    }

    // -------- windows --------

    /// <summary>Makes a window the active one (where <see cref="Open"/> puts panels) and asks it to the front.</summary>
    public void FocusWindow(WindowId id)
    {
        if (Window(id) is not { } window) return;
        _active = id;
        WindowActivated?.Invoke(window);
    }

    /// <summary>Where a window is on screen, as it reports it.</summary>
    public void SetBounds(WindowId id, ScreenRect bounds, WindowMode mode)
    {
        if (Window(id) is not { } window || window.Bounds == bounds && window.Mode == mode) return;
        window.Bounds = bounds;
        window.Mode = mode;
        Changed?.Invoke();
    }

    public void SetStage(WindowId id, StageSetting stage) => Set(id, window => window.Stage = stage);

    public void SetStageLink(WindowId id, LinkGroup link) => Set(id, window => window.StageLink = link);

    public void SetKeepInFront(WindowId id, bool keep) => Set(id, window => window.KeepInFront = keep);

    /// <summary>Sends the window's inspections to <paramref name="target"/>; the window itself means here.</summary>
    public void SetInspectIn(WindowId id, WindowId target) => Set(id, window => window.InspectIn = target == id ? null : target);

    /// <summary>Moves a tab, keeping its id, to a place in a window (this or another).</summary>
    public void MoveTab(PanelId id, WindowId target, TabPlace place)
    {
        if (WindowOf(id) is not { } source || Window(target) is not { } window) return;
        var tab = source.Layout.Take(id)!;
        window.Layout.Put(tab, place);
    }

    /// <summary>Brings a window's tabs back to the main window, where each stood, and closes it.</summary>
    public void ReturnToMain(WindowId id)
    {
        if (Window(id) is not { IsMain: false } window) return;
        foreach (var group in window.Layout.Groups)
        {
            TabPlace place = window.Layout.FloatingOf(group.Id) is { } floating
                ? new TabPlace.Floating(floating.Bounds)
                : new TabPlace.InZone(window.Layout.ZoneOf(group.Id) ?? ZoneSide.Right);
            foreach (var tab in group.Tabs.ToList())
                MoveTab(tab.Id, WindowId.Main, place);
        }
        Remove(window);
        Changed?.Invoke();
    }

    /// <summary>Closes a window other than the main one; it goes onto the closed history as one entry.</summary>
    public void CloseWindow(WindowId id)
    {
        if (Window(id) is not { IsMain: false } window) return;
        // A temporary window leaves nothing to reopen.
        if (window.Temporary is null) _shared.Push(new ClosedWindow(window.Save(), Clock.GetUtcNow()));
        Remove(window);
        Changed?.Invoke();
    }

    /// <summary>Brings back the newest (or <paramref name="index"/>th) closed tab or window of any window.</summary>
    public void ReopenClosed(int index = 0)
    {
        if (index < 0 || index >= _shared.Closed.Count) return;
        var entry = _shared.Closed[index];
        _shared.Closed.RemoveAt(index);
        switch (entry)
        {
            case ClosedTab tab:
                // A tab whose window is gone comes back in the main window.
                var window = Window(tab.Place.Window) ?? Main;
                window.Layout.Reopen(tab);
                FocusWindow(window.Id);
                break;
            case ClosedWindow closed:
                Opened(Restored(closed.Saved, Window(closed.Saved.Id) is null ? closed.Saved.Id : NewWindowId()));
                break;
        }
        Changed?.Invoke();
    }

    // -------- whole workspace --------

    /// <summary>The workspace's saved form: every window but the temporary ones, and the closed history.</summary>
    public WorkspaceSnapshot Snapshot() =>
        new([.. _windows.Where(window => window.Temporary is null).Select(window => window.Save())], [.. _shared.Closed]);

    /// <summary>Puts a saved workspace down whole, its closed history with it.</summary>
    public void Restore(WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        Apply(workspace);
        _shared.Closed.Clear();
        _shared.Closed.AddRange(workspace.Closed);
        Changed?.Invoke();
    }

    /// <summary>Puts a saved workspace's windows down in place of the open ones; the closed history stays.</summary>
    public void Apply(WorkspaceSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        var main = workspace.Main;
        CloseOthers();
        // Ids the saved layouts use are taken as they are, so new ones start past them all.
        _shared.NextGroup = Math.Max(_shared.NextGroup, workspace.Windows.Max(window => WindowLayout.HighestGroup(window.Layout)) + 1);
        _nextWindow = Math.Max(_nextWindow, workspace.Windows.Max(window => window.Id.Value) + 1);
        Main.Take(main);
        Main.Layout.Restore(main.Layout);
        foreach (var saved in workspace.Windows.Where(window => !window.IsMain && Window(window.Id) is null))
            Opened(Restored(saved, saved.Id));
        Changed?.Invoke();
    }

    /// <summary>Back to one window on a preset, with nothing closed to reopen.</summary>
    public void Reset(LayoutPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        CloseOthers();
        _shared.Closed.Clear();
        Main.Layout.ApplyPreset(preset);
        Changed?.Invoke();
    }

    // -------- internals --------

    private WorkspaceWindow Add(WindowId id)
    {
        var window = new WorkspaceWindow(id, new WindowLayout(Clock, Rules, _shared, id));
        window.Layout.Changed += _ => Changed?.Invoke();
        _windows.Add(window);
        return window;
    }

    private WindowId NewWindowId() => new(_nextWindow++);

    private WorkspaceWindow OpenWindow(ScreenRect bounds, bool keepInFront)
    {
        var window = Add(NewWindowId());
        window.Bounds = bounds;
        window.Stage = NewWindowStage;
        window.KeepInFront = keepInFront;
        return window;
    }

    private WorkspaceWindow Restored(SavedWindow saved, WindowId id)
    {
        var window = Add(id);
        window.Take(saved);
        window.Layout.Restore(saved.Layout);
        return window;
    }

    /// <summary>Announces a window just added and makes it the active one.</summary>
    private WindowId Opened(WorkspaceWindow window)
    {
        WindowOpened?.Invoke(window);
        FocusWindow(window.Id);
        Changed?.Invoke();
        return window.Id;
    }

    private void Remove(WorkspaceWindow window)
    {
        _windows.Remove(window);
        _shared.Temporary.Remove(window.Id);
        if (_active == window.Id) _active = WindowId.Main;
        WindowClosed?.Invoke(window);
    }

    /// <summary>Closes every window but the main one, keeping nothing of them.</summary>
    private void CloseOthers()
    {
        foreach (var window in _windows.Where(window => !window.IsMain).ToList())
            Remove(window);
    }

    private void Set(WindowId id, Action<WorkspaceWindow> change)
    {
        if (Window(id) is not { } window) return;
        change(window);
        WindowSettingsChanged?.Invoke(window);
        Changed?.Invoke();
    }
}
