namespace AlteTor.Workspace;

/// <summary>The arrangement of one window: where its zones, floating groups, and panels are.</summary>
public sealed class WindowLayout
{
    /// <summary>The window arrangement built from the given rules.</summary>
    /// <param name="clock">
    /// The time source for the closed-tab history. Pass
    /// <see cref="TimeProvider.System"/> (or the UI's clock) in the app, and set a fake
    /// <see cref="FakeTimeProvider"/> in tests so the history reads are deterministic.
    /// </param>
    public WindowLayout(TimeProvider clock, LayoutRules? rules = null)
        : this(clock, rules ?? LayoutRules.Default, null, WindowId.Main) { }

    private Dictionary<ZoneSide, Zone> _zones = new();
    private List<FloatingGroup> _floating = new();
    private CollapseMemory? _collapse;
    private readonly TimeProvider _clock;
    private readonly LayoutShared _shared;
    private readonly List<PanelId> _recent = new();

    private static readonly ZoneSide[] Sides = [ZoneSide.Left, ZoneSide.Top, ZoneSide.Right, ZoneSide.Bottom];

    /// <summary>One window's arrangement in a shared layout — its groups join the shared id space.</summary>
    internal WindowLayout(TimeProvider clock, LayoutRules rules, LayoutShared? shared, WindowId window)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
        Rules = rules;
        Window = window;
        _shared = shared ?? new(rules.ClosedTabLimit);
        _zones[ZoneSide.Left] = new(ZoneSide.Left, 400);
        _zones[ZoneSide.Right] = new(ZoneSide.Right, 380);
        _zones[ZoneSide.Top] = new(ZoneSide.Top, 220);
        _zones[ZoneSide.Bottom] = new(ZoneSide.Bottom, 260);
        WindowSize = Rules.ReferenceWindow;
    }

    /// <summary>The behaviour rules in force.</summary>
    public LayoutRules Rules { get; }
    /// <summary>The window this arrangement belongs to — the one workspace in default mode.</summary>
    public WindowId Window { get; }
    /// <summary>Every change to this arrangement, announced with the kind of change.</summary>
    public event Action<LayoutChange>? Changed;

    /// <summary>The live window size — geometry is computed against it.</summary>
    public LogicalSize WindowSize { get; private set; }
    /// <summary>The four zones, Left, Top, Right, Bottom in that order.</summary>
    public IReadOnlyList<Zone> Zones => new[] { _zones[ZoneSide.Left], _zones[ZoneSide.Top], _zones[ZoneSide.Right], _zones[ZoneSide.Bottom] };
    /// <summary>Floating groups in stacking order, topmost last.</summary>
    public IReadOnlyList<FloatingGroup> Floating => _floating;
    /// <summary>Which group's controls are showing. Null only when the window has no groups at all.</summary>
    public GroupId? FocusedGroupId { get; private set; }
    /// <summary>The group filling the Stage on its own, or null.</summary>
    public GroupId? MaximizedGroupId { get; private set; }
    /// <summary>Whether every zone has been collapsed at once.</summary>
    public bool CollapsedAll => _collapse is not null;
    /// <summary>A zone expanded past its collapsed state without changing what it remembers, or null.</summary>
    public ZoneSide? PeekedSide { get; private set; }
    /// <summary>The recently closed tabs that belong to this window, newest first.</summary>
    public IReadOnlyList<ClosedTab> Closed => _shared.Closed.OfType<ClosedTab>().Where(entry => entry.Place.Window == Window).ToList();
    /// <summary>Whether any window in the workspace has a tab to bring back.</summary>
    public bool AnythingToReopen => _shared.Closed.Count > 0;
    /// <summary>The workspace's panels in most-recently-used order (Ctrl+Tab walks this).</summary>
    public IReadOnlyList<PanelId> RecentTabs => _recent;

    // -------- queries (no side effects) --------

    /// <summary>The Inspector group, or null before its first tab exists.</summary>
    public TabGroup? Inspector => Groups.FirstOrDefault(group => group.Role == GroupRole.Inspector);

    /// <summary>Every group in reading order: the zones in their fixed order then the floating groups.</summary>
    public IReadOnlyList<TabGroup> Groups
    {
        get
        {
            var groups = new List<TabGroup>();
            foreach (var side in Sides) Collect(_zones[side].Root, groups);
            groups.AddRange(_floating.Select(floating => floating.Group));
            return groups;
        }
    }

    /// <summary>Where everything sits. Never modifies the layout.</summary>
    public LayoutGeometry Geometry => LayoutGeometry.Of(this);

    /// <summary>The zone carrying the given side.</summary>
    public Zone Zone(ZoneSide side) => _zones[side];
    /// <summary>The group with that id, or null when it is gone.</summary>
    public TabGroup? Group(GroupId id) => Groups.FirstOrDefault(group => group.Id == id);
    /// <summary>The group holding the given panel, or null.</summary>
    public TabGroup? GroupOf(PanelId id) => Groups.FirstOrDefault(group => group.IndexOf(id) >= 0);

    /// <summary>The tab with that id, wherever it is open.</summary>
    public Tab? Tab(PanelId id)
    {
        foreach (var group in Groups)
        {
            var index = group.IndexOf(id);
            if (index >= 0) return group.TabList[index];
        }
        return null;
    }

    /// <summary>The open tab for an address, whichever group holds it.</summary>
    public Tab? FindOpen(PanelAddress address) =>
        Groups.SelectMany(group => group.Tabs).FirstOrDefault(tab => tab.Address.Equals(address));

    /// <summary>
    /// Where a panel is already open for an address: in the Inspector, or in any group
    /// that does not follow <paramref name="following"/>.
    /// </summary>
    internal Tab? FindPlaced(PanelAddress address, LinkGroup following) =>
        Groups.Where(group => !(following != LinkGroup.None && group.LinkGroup == following) || group.Role == GroupRole.Inspector)
            .SelectMany(group => group.Tabs)
            .FirstOrDefault(tab => tab.Address.Equals(address));

    /// <summary>The side the group stands on, or null when it is floating.</summary>
    public ZoneSide? SideOf(PanelId id) => GroupOf(id) is { } group
        ? ZoneOf(group.Id) ?? FloatingOf(group.Id)?.Home
        : null;

    /// <summary>The side holding a group, or null for a floating group.</summary>
    public ZoneSide? ZoneOf(GroupId id)
    {
        foreach (var side in Sides)
            if (Contains(_zones[side].Root, id)) return side;
        return null;
    }

    /// <summary>The floating record for a group, or null in a zone.</summary>
    public FloatingGroup? FloatingOf(GroupId id) => _floating.FirstOrDefault(floating => floating.Group.Id == id);

    // -------- window --------

    /// <summary>Tells the layout how big the window is; floating groups must stay reachable.</summary>
    public void SetWindowSize(LogicalSize size)
    {
        // The negated comparisons also reject NaN, which fails every comparison.
        if (!(size.Width > 0) || !(size.Height > 0))
            throw new ArgumentOutOfRangeException(nameof(size), size, "A window has an area.");
        if (size == WindowSize) return;
        WindowSize = size;
        var squeezed = false;
        foreach (var floating in _floating)
            floating.Bounds = KeepReachable(floating.Bounds);
        squeezed = EnforceStageShare();
        // A resize that forced zones or floating groups to collapse is reported as Structure.
        // Otherwise it is reported as Geometry.
        Raise(squeezed ? LayoutChange.Structure : LayoutChange.Geometry);
    }

    // -------- open & focus --------

    /// <summary>
    /// Opens a panel in the workspace and returns its tab id, activating it.
    /// Reuses an existing tab for the address in preference to duplicating, unless
    /// <paramref name="newTab"/>; <paramref name="side"/> aims it at a zone (reusing that
    /// zone's group before creating one). Without a side the focused group is used.
    /// </summary>
    public PanelId Open(PanelAddress address, bool newTab = false, ZoneSide? side = null)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!newTab && FindOpen(address) is { } existing)
        {
            Activate(existing.Id);
            return existing.Id;
        }
        var group = side is { } aimed ? FirstGroupIn(aimed) ?? AddGroup(aimed) : TargetGroup();
        // NextPanel lives in the shared state, so panel ids stay unique across every window of the
        // workspace.
        var tab = new Tab(new PanelId(_shared.NextPanel++), address);
        Insert(group, tab, group.TabList.Count);
        Reveal(group);
        Raise(LayoutChange.Structure);
        return tab.Id;
    }

    /// <summary>
    /// Opens a panel as a new tab right after the shown tab of the focused group,
    /// without switching away from the shown tab.
    /// </summary>
    public PanelId OpenBeside(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var group = TargetGroup();
        // The new tab goes after the shown tab, or at the end. Because activate is false, it
        // becomes shown only when the group had no shown tab.
        var at = group.ActiveId is { } active ? group.IndexOf(active) + 1 : group.TabList.Count;
        var tab = new Tab(new PanelId(_shared.NextPanel++), address);
        Insert(group, tab, at, false);
        Reveal(group);
        Raise(LayoutChange.Structure);
        return tab.Id;
    }

    /// <summary>
    /// Shows a panel in the Inspector — where a second look at something belongs.
    /// A panel already open for the address — in the Inspector or in any group outside
    /// the chosen link group — is focused instead of duplicated, unless
    /// <paramref name="newTab"/>. A new panel goes to the Inspector's preview tab (the
    /// shared slot that replacements also use); <paramref name="newTab"/> adds another
    /// tab instead. Creates the Inspector on first use.
    /// </summary>
    public PanelId Inspect(PanelAddress address, bool newTab = false, LinkGroup following = LinkGroup.None)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!newTab && FindPlaced(address, following) is { } existing)
        {
            Activate(existing.Id);
            return existing.Id;
        }
        var group = Inspector ?? AddInspector();
        if (newTab)
        {
            var tab = new Tab(new PanelId(_shared.NextPanel++), address);
            // The new tab goes right after the shown tab, or at the front when nothing is shown.
            // Insert still moves it past any pinned tabs.
            var at = group.ActiveId is { } active ? group.IndexOf(active) + 1 : 0;
            Insert(group, tab, at);
            Reveal(group);
            Raise(LayoutChange.Structure);
            return tab.Id;
        }
        var preview = new Tab(new PanelId(_shared.NextPanel++), address) { Preview = true };
        // The new preview takes the old preview's slot, and that old tab leaves without an entry
        // in the closed-tab history. When there is no preview yet, the new one is appended after
        // any pinned tabs.
        var existingPreview = group.TabList.FindIndex(existing => existing.Preview);
        if (existingPreview >= 0) group.TabList[existingPreview] = preview;
        else group.TabList.Add(preview);
        group.ActiveId = preview.Id;
        Reveal(group);
        Raise(LayoutChange.Structure);
        return preview.Id;
    }

    /// <summary>Assigns a group its link group.</summary>
    public void SetLinkGroup(GroupId id, LinkGroup link)
    {
        var group = Group(id);
        if (group is null || group.LinkGroup == link) return;
        group.LinkGroup = link;
        Raise(LayoutChange.Structure);
    }

    /// <summary>
    /// A linked group following its primary stage: <paramref name="id"/> is the
    /// following group, <paramref name="address"/> the panel just opened in its primary
    /// group. The shown tab takes the address — a pinned tab, a missing tab, or an
    /// Inspector tab that is not a preview blocks the follow, and a tab already open
    /// there for the address is focused instead. Opening the very panel the group
    /// already shows does nothing, so following never re-pushes.
    /// </summary>
    public void Follow(GroupId id, PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var group = Group(id);
        // Nothing happens for a missing group, an empty group, a tab already on this address, a
        // pinned tab, or an Inspector tab that has been kept.
        if (group?.Active is not { } active || active.Address.Equals(address) || active.Pinned
            || group.Role == GroupRole.Inspector && !active.Preview)
            return;
        var existing = group.TabList.Find(tab => tab.Address.Equals(address));
        if (existing is not null)
        {
            group.ActiveId = existing.Id;
            Raise(LayoutChange.Focus);
        }
        else
        {
            // The shown tab is redirected in place, so its panel id and its slot stay the same.
            active.Address = address;
            Raise(LayoutChange.Structure);
        }
    }

    // -------- close & reopen --------

    /// <summary>Closes one tab — it lands in the closed-tabs history with where it was.</summary>
    public CloseResult Close(PanelId id, bool evenIfDirty = false)
    {
        if (!TryFind(id, out var group, out var index)) return CloseResult.NotFound;
        if (group.TabList[index].Pinned) return CloseResult.Pinned;
        if (group.TabList[index].Dirty && !evenIfDirty) return CloseResult.Dirty;
        CloseAt(group, index);
        Raise(LayoutChange.Structure);
        return CloseResult.Closed;
    }

    /// <summary>Closes the other tabs in the group, sparing pinned and unsaved ones; returns how many closed.</summary>
    public int CloseOthers(PanelId id) => CloseWhere(id, (index, keep) => index != keep, activate: true);
    /// <summary>Closes the group's tabs to the right of the panel, sparing pinned and unsaved ones.</summary>
    public int CloseToRight(PanelId id) => CloseWhere(id, (index, keep) => index > keep, activate: false);

    /// <summary>Closes every tab of the panel's type across the workspace, sparing pinned and unsaved ones.</summary>
    public int CloseOfType(PanelId id)
    {
        if (this.Tab(id) is not { } anchor) return 0;
        var type = anchor.Address.Type;
        var closed = 0;
        // Groups is a snapshot, and indexes are walked downwards. Closing a tab therefore never
        // shifts one not yet visited, and a group removed mid-walk does not disturb the iteration.
        foreach (var group in Groups.Reverse())
            for (var index = group.TabList.Count - 1; index >= 0; index--)
            {
                var tab = group.TabList[index];
                if (Spared(tab) || tab.Address.Type != type) continue;
                CloseAt(group, index);
                closed++;
            }
        if (closed > 0) Raise(LayoutChange.Structure);
        return closed;
    }

    /// <summary>Closes every tab in the group (except pinned and unsaved tabs); returns how many closed.</summary>
    public int CloseAll(GroupId groupId)
    {
        if (Group(groupId) is not { } group) return 0;
        var closed = 0;
        for (var index = group.TabList.Count - 1; index >= 0; index--)
        {
            if (Spared(group.TabList[index])) continue;
            CloseAt(group, index);
            closed++;
        }
        if (closed > 0) Raise(LayoutChange.Structure);
        return closed;
    }

    /// <summary>
    /// Brings the newest (or <paramref name="index"/>th) closed tab back: focuses the
    /// open copy when its address is open again, otherwise restores it where it was, or
    /// places it into the Stage zone when that spot is gone. Null when there is nothing
    /// to reopen.
    /// </summary>
    public PanelId? ReopenClosed(int index = 0)
    {
        var closed = Closed;
        if (index < 0 || index >= closed.Count) return null;
        var entry = closed[index];
        // Only this window's closed tabs are listed here, so restoring the entry puts the
        // tab back where it was closed — this window.
        _shared.Closed.Remove(entry);
        return Reopen(entry);
    }

    /// <summary>Brings a single closed tab back where it came from — the chosen tab in the dialog.</summary>
    internal PanelId Reopen(ClosedTab entry)
    {
        if (FindOpen(entry.Address) is { } open)
        {
            Activate(open.Id);
            return open.Id;
        }
        var place = entry.Place;
        TabGroup group;
        // The fallback chain is: the original group if it still exists; otherwise a new group on
        // the recorded side; otherwise a new floating group at the recorded bounds; otherwise the
        // target group. Insert clamps the recorded index when the group has changed.
        if (Group(place.Group) is { } back)
            group = back;
        else if (place.Side is { } side)
            group = AddGroup(side);
        else if (place.FloatingBounds is { } floating)
        {
            group = AddFloating(floating);
            FloatingOf(group.Id)!.Home = place.FloatingHome;
        }
        else group = TargetGroup();
        // A reopened tab always gets a fresh panel id. The id it had before closing is not reused.
        var tab = new Tab(new PanelId(_shared.NextPanel++), entry.Address) { Pinned = entry.Pinned };
        Insert(group, tab, place.Index);
        Reveal(group);
        Raise(LayoutChange.Structure);
        return tab.Id;
    }

    // -------- tab operations --------

    /// <summary>Moves an existing tab to another address and focuses it.</summary>
    public void Navigate(PanelId id, PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!TryFind(id, out var group, out var index)) return;
        var tab = group.TabList[index];
        if (tab.Address.Equals(address))
        {
            Activate(id); // same address — focus only
            return;
        }
        tab.Address = address;
        group.ActiveId = id;
        FocusedGroupId = group.Id;
        Raise(LayoutChange.Structure);
    }

    /// <summary>Focuses a tab and its group — what clicking a tab does; silent when nothing changes.</summary>
    public void Activate(PanelId id)
    {
        if (!TryFind(id, out var group, out _)) return;
        var before = group.ActiveId != id || FocusedGroupId != group.Id;
        group.ActiveId = id;
        FocusedGroupId = group.Id;
        if (before) Raise(LayoutChange.Focus);
    }

    /// <summary>Focuses a group without changing which of its tabs is showing.</summary>
    public void FocusGroup(GroupId id)
    {
        if (Group(id) is null || FocusedGroupId == id) return;
        FocusedGroupId = id;
        Raise(LayoutChange.Focus);
    }

    // -------- cycling & strip order --------

    /// <summary>
    /// Switches to the in-group neighbour of the shown tab: forward one tab to the
    /// right, backward one tab to the left (Ctrl+Tab / Ctrl+Shift+Tab — "within a
    /// pane"). Wraps around the group's ends; no motion at all in a single-tab group.
    /// Synchronous full-fat activation, exactly like <see cref="Activate"/>.
    /// </summary>
    public void CycleTab(int delta)
    {
        if (FocusedGroupId is not { } id || Group(id) is not { } group) return;
        if (group.TabList.Count < 2 || group.ActiveId is not { } active) return;
        var count = group.TabList.Count;
        // The second modulo makes a negative remainder positive. With 3 tabs at index 0 and delta
        // -1: (-1 % 3 + 3) % 3 = 2, the last tab. A delta of -4 also lands on 2.
        var next = ((group.IndexOf(active) + delta) % count + count) % count;
        Activate(group.TabList[next].Id);
    }

    /// <summary>
    /// Moves the tab one place in its own strip (pinned stays within the pinned run):
    /// negative delta toward the start, positive toward the end. No-op at the edge.
    /// </summary>
    public void MoveTabInStrip(PanelId id, int delta)
    {
        if (!TryFind(id, out var group, out var index)) return;
        var tab = group.TabList[index];
        var pinnedCount = group.TabList.Count(other => other.Pinned);
        // A pinned tab moves only within 0..pinnedCount-1, and an unpinned one within
        // pinnedCount..Count-1. A move that would cross the boundary stops at it.
        int minimum = tab.Pinned ? 0 : pinnedCount, maximum = tab.Pinned ? pinnedCount - 1 : group.TabList.Count - 1;
        var to = Math.Clamp(index + delta, minimum, maximum);
        if (to == index) return;
        group.TabList.RemoveAt(index);
        group.TabList.Insert(to, tab);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Marks a tab unsaved; closing one normally asks first.</summary>
    public void SetDirty(PanelId id, bool dirty)
    {
        if (this.Tab(id) is not { } tab) return;
        if (tab.Dirty == dirty) return;
        tab.Dirty = dirty;
        Raise(LayoutChange.Focus);
    }

    /// <summary>Pins or unpins a tab — pinned tabs survive the close commands and live at the front of the strip.</summary>
    public void SetPinned(PanelId id, bool pinned)
    {
        if (!TryFind(id, out var group, out var index)) return;
        var tab = group.TabList[index];
        if (tab.Pinned == pinned) return;
        group.TabList.RemoveAt(index);
        tab.Pinned = pinned;
        if (pinned) tab.Preview = false; // a pinned tab is deliberate, not transient
        // The tab is removed first, so pinnedCount excludes it. int.MaxValue clamps to the end of
        // the pinned run, and 0 clamps to the first unpinned slot.
        Insert(group, tab, pinned ? int.MaxValue : 0, false); // end of the pinned run, or front of the strip
        Raise(LayoutChange.Structure);
    }

    /// <summary>A preview tab kept open past its transient life (an inspector tab kept for comparing).</summary>
    public void KeepPreview(PanelId id)
    {
        if (this.Tab(id) is not { Preview: true } tab) return;
        tab.Preview = false;
        Raise(LayoutChange.Structure);
    }

    // -------- moving --------

    /// <summary>Moves a tab into a zone: its group when the zone holds one, otherwise a new group.</summary>
    public void MoveToZone(PanelId id, ZoneSide side)
    {
        if (!TryFind(id, out var group, out var index)) return;
        var tab = group.TabList[index];
        // Moving the only tab of a group that is already in this zone would just tear the group
        // down and put the tab back, so nothing happens.
        if (ZoneOf(group.Id) == side && group.TabList.Count == 1) return;
        Detach(group, index);
        tab.Preview = false;
        var target = FirstGroupIn(side) ?? AddGroup(side);
        Insert(target, tab, target.TabList.Count);
        Reveal(target);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Moves a tab into another group's strip — reordering within a group, or between groups.</summary>
    public void MoveTab(PanelId id, GroupId target, int index)
    {
        if (!TryFind(id, out var group, out var from) || Group(target) is not { } to) return;
        var tab = group.TabList[from];
        if (ReferenceEquals(group, to))
        {
            // Clamp into the tab's own end of the strip, so a pinned tab never lands
            // among the unpinned and an unpinned one never among the pinned (the
            // invariant Insert keeps for moves between groups).
            var pinnedCount = to.TabList.Count(other => other.Pinned);
            int minimum = tab.Pinned ? 0 : pinnedCount, maximum = tab.Pinned ? pinnedCount - 1 : to.TabList.Count - 1;
            // The drop index counts the tab's current slot, and slots after it shift left once it
            // is removed. A tab at 1 dropped at 4 lands at 3.
            var slot = Math.Clamp(index > from ? index - 1 : index, minimum, maximum);
            if (slot == from) return;
            to.TabList.RemoveAt(from);
            to.TabList.Insert(slot, tab);
            tab.Preview = false;
            to.ActiveId = tab.Id;
            FocusedGroupId = to.Id;
            Raise(LayoutChange.Structure);
            return;
        }
        Detach(group, from);
        tab.Preview = false;
        Insert(to, tab, index);
        Reveal(to);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Drops a tab against a group's edge: into a new group inserted on that side.</summary>
    public void SplitTab(PanelId id, GroupId target, SplitEdge edge)
    {
        if (!TryFind(id, out var group, out var index) || Group(target) is not { } splitTarget
            || ZoneOf(splitTarget.Id) is null || ReferenceEquals(group, splitTarget) && splitTarget.TabList.Count == 1)
            return;
        var tab = group.TabList[index];
        Detach(group, index);
        tab.Preview = false;
        var fresh = NewGroupWith(tab);
        InsertBeside(splitTarget, fresh, edge);
        Reveal(fresh);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Moves a tab into a new group appended to a zone's run.</summary>
    public void MoveToNewGroup(PanelId id, ZoneSide side)
    {
        if (!TryFind(id, out var group, out var index)) return;
        // This is the same guard as in MoveToZone: a lone tab would end up in a new group in the
        // zone it already occupies.
        if (group.TabList.Count == 1 && ZoneOf(group.Id) == side) return;
        var tab = group.TabList[index];
        Detach(group, index);
        tab.Preview = false;
        var fresh = NewGroupWith(tab);
        AppendToZone(side, fresh);
        Reveal(fresh);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Float puts the tab into a new floating group at the given bounds.</summary>
    public void Float(PanelId id, LogicalRect bounds)
    {
        if (!TryFind(id, out var group, out var index)) return;
        var tab = group.TabList[index];
        // Remember where a docked group came from, so "dock back" can return it (hot.md).
        ZoneSide? home = ZoneOf(group.Id) ?? FloatingOf(group.Id)?.Home;
        Detach(group, index);
        tab.Preview = false;
        var fresh = AddFloating(bounds);
        FloatingOf(fresh.Id)!.Home = home;
        Insert(fresh, tab, 0);
        Reveal(fresh);
        Raise(LayoutChange.Structure);
    }

    /// <summary>Docks a floating group back into its zone, keeping its group's identity.</summary>
    public void Dock(GroupId id, ZoneSide side)
    {
        if (FloatingOf(id) is not { } floating) return;
        _floating.Remove(floating);
        AppendToZone(side, floating.Group);
        Reveal(floating.Group);
        Raise(LayoutChange.Structure);
    }

    /// <summary>"Dock back" (hot.md): return a floating group to the zone it floated from — Right for one that never had a home.</summary>
    public void DockBack(GroupId id)
    {
        // A group that floated with no recorded home docks on the Right.
        if (FloatingOf(id) is { } floating) Dock(id, floating.Home ?? ZoneSide.Right);
    }

    /// <summary>Moves a floating group, keeping its header reachable on-screen.</summary>
    public void MoveFloating(GroupId id, LogicalPoint position)
    {
        if (FloatingOf(id) is not { } floating) return;
        var bounds = floating.Bounds with { X = position.X, Y = position.Y };
        var kept = KeepReachable(bounds);
        // An unchanged position neither restacks the group nor raises an event.
        if (kept == floating.Bounds) return;
        floating.Bounds = kept;
        _floating.Remove(floating);
        // Re-adding the group puts it at the end of the list, which is the top of the stacking
        // order.
        _floating.Add(floating); // raised to the top of the stack
        Raise(LayoutChange.Geometry);
    }

    /// <summary>Resizes a floating group, clamped to the minimum and the window, keeping its header reachable.</summary>
    public void ResizeFloating(GroupId id, LogicalRect bounds)
    {
        if (FloatingOf(id) is not { } floating) return;
        var fitted = FitFloating(floating, bounds);
        if (fitted == floating.Bounds) return;
        floating.Bounds = fitted;
        Raise(LayoutChange.Geometry);
    }

    /// <summary>
    /// Resizes a floating group from one edge/corner drag — computes and applies
    /// in one step, with the dragged edge leading.
    /// </summary>
    public void ResizeFloatingEdges(GroupId id, LogicalRect start, FrameEdges edges, double dx, double dy)
    {
        if (FloatingOf(id) is not { } floating) return;
        var resized = FloatingFrame.Resize(start, edges, dx, dy, Rules.MinimumFloating);
        if (edges.HasFlag(FrameEdges.Top) && resized.Y < 0) // hidden header past the top (FitFloating doesn't catch this when already tall enough) → pin top at 0, height = what's left
        {
            // The bottom edge stays where the drag left it, and the top is pinned at 0. Example: Y
            // = -40 and Height = 300 give Bottom = 260, so the result is Y = 0, Height = 260, but
            // never less than the minimum height.
            resized = resized with { Y = 0, Height = Math.Max(Rules.MinimumFloating.Height, resized.Bottom) };
        }
        var fitted = FitFloating(floating, resized, edges);
        if (fitted == floating.Bounds) return;
        floating.Bounds = fitted;
        Raise(LayoutChange.Geometry);
    }

    /// <summary>Collapses or restores a floating group to its header row.</summary>
    public void SetFloatingCollapsed(GroupId id, bool collapsed)
    {
        if (FloatingOf(id) is not { } floating || floating.Collapsed == collapsed) return;
        floating.Collapsed = collapsed;
        if (!collapsed)
        {
            // A group was not shrunk for the Stage while it was collapsed, so expanding it fits it
            // again. The other groups are then re-checked.
            floating.Bounds = FitFloating(floating, floating.Bounds);
            EnforceStageShare();
        }
        Raise(LayoutChange.Structure);
    }

    // -------- geometry commands --------

    /// <summary>Sets how much room the zone asks for when shown, clamped to its constraints.</summary>
    public void ResizeZone(ZoneSide side, double size)
    {
        var zone = _zones[side];
        if (!double.IsFinite(size)) return; // NaN clamps to NaN; infinity to nothing: both would poison Size
        // Store so the size SHOWN is the request (constraints and the stage share hold back
        // the rest): dragging just past a constraint then raises the zone 1:1 instead of
        // first spending the backoff, so re-dragging past stays 1:1 with the handle.
        var target = LayoutGeometry.LargestZoneSize(this, side, size);
        // Dividing by the shrink factor stores the pre-shrink value, so that once geometry applies
        // the factor again the zone shows the target size.
        var stored = target / LayoutGeometry.ShrinkFactor(this, side);
        // Changes below 1e-9 are treated as no change, so a drag that settles on the same size
        // raises no event.
        if (Math.Abs(stored - zone.Size) < 1e-9) return;
        zone.Size = stored;
        Raise(LayoutChange.Geometry);
    }

    /// <summary>Resizes a split's children, proportional to the sizes given.</summary>
    public void ResizeSplit(Split split, IReadOnlyList<double> sizes)
    {
        ArgumentNullException.ThrowIfNull(split);
        ArgumentNullException.ThrowIfNull(sizes);
        if (sizes.Count != split.ChildList.Count || sizes.Any(size => !double.IsFinite(size))) return; // NaN/infinity would poison every child's fraction
        // Every size is floored at 0.1 before normalizing. [3, 1] becomes [0.75, 0.25]; [0, 5]
        // becomes about [0.02, 0.98]; all-zero input becomes equal shares.
        var raw = sizes.Select(size => Math.Max(size, 0.1)).ToList(); // no child disappears entirely
        var total = raw.Sum();
        for (var i = 0; i < raw.Count; i++)
            split.SizeList[i] = raw[i] / total;
        Raise(LayoutChange.Geometry);
    }

    // -------- maximize & collapse --------

    /// <summary>Sets one group to fill the Stage region alone; toggling again restores.</summary>
    public void ToggleMaximize(GroupId id)
    {
        if (Group(id) is null) return;
        MaximizedGroupId = MaximizedGroupId == id ? null : id;
        FocusedGroupId = id;
        // EnforceStageShare does nothing while a group is maximized. It runs here so the share is
        // checked again once the maximize toggles off.
        EnforceStageShare();
        Raise(LayoutChange.Structure);
    }

    /// <summary>Restores a maximized group's normal layout — what Esc does first; false when nothing was maximized.</summary>
    public bool RestoreMaximized()
    {
        if (MaximizedGroupId is null) return false;
        MaximizedGroupId = null;
        EnforceStageShare();
        Raise(LayoutChange.Structure);
        return true;
    }

    /// <summary>
    /// Collapses every zone and floating group, or restores exactly that state.
    /// Entering is complete only when normal layout has switched off: pressing it while
    /// something is maximized clears the maximize and collapses too, so the result is never
    /// a half-applied state whose next press does something unrelated.
    /// </summary>
    public void ToggleCollapseAll()
    {
        if (_collapse is { } memory)
        {
            foreach (var side in Sides)
            {
                // A zone emptied while everything was collapsed is not restored to collapsed,
                // because an empty zone is never collapsed.
                _zones[side].Collapsed = memory.Zones[side] && !_zones[side].IsEmpty;
                _zones[side].Sticky = false;
            }
            foreach (var floating in _floating)
                floating.Collapsed = memory.Floating.TryGetValue(floating.Group.Id, out var was) ? was : floating.Collapsed;
            _collapse = null;
            EnforceStageShare();
        }
        else
        {
            _collapse = new(Sides.ToDictionary(side => side, side => _zones[side].Collapsed),
                _floating.ToDictionary(floating => floating.Group.Id, floating => floating.Collapsed));
            foreach (var zone in _zones.Values)
            {
                // Only zones with content collapse. An empty zone stays expanded.
                zone.Collapsed = !zone.IsEmpty;
                zone.Sticky = false;
            }
            foreach (var floating in _floating) floating.Collapsed = true;
            // Collapse-all clears any maximize, so the next toggle always restores the collapse.
            MaximizedGroupId = null;
        }
        Raise(LayoutChange.Structure);
    }

    /// <summary>Collapses or expands one zone (clicking its strip).</summary>
    public void SetZoneCollapsed(ZoneSide side, bool collapsed)
    {
        var zone = _zones[side];
        if (zone.IsEmpty) return;
        if (collapsed)
        {
            // A zone that is already hidden and not sticky needs nothing. A sticky one falls
            // through to have its sticky show cleared.
            if (zone.Collapsed && !zone.Sticky) return;
            // Collapsing IS the peek ending (hot.md ex-hover rule note): the zone hides
            // again, so its sticky shows of other zones end with it — no other rule for a
            // shown-from-sticky zone to leave through is needed.
            zone.Collapsed = true;
            zone.Sticky = false;
        }
        else if (CollapsedAll)
        {
            // A full "hide tools": clicking a hidden zone shows its controls over the
            // whole window until one of them is left (hot.md) — expanding it would leave
            // no Stage to sit over and nothing to close.
            if (zone.Sticky) return;
            zone.Sticky = true;
        }
        else
        {
            if (!zone.Collapsed) return;
            zone.Collapsed = false;
            // The zone just expanded is the last one the Stage share may collapse again.
            EnforceStageShare(keep: side);
        }
        Raise(LayoutChange.Structure);
    }

    /// <summary>Shows a collapsed zone over the Stage until the pointer leaves it — records nothing.</summary>
    public bool Peek(ZoneSide side)
    {
        if (!CanPeek(_zones[side])) return false;
        if (PeekedSide == side) return true;
        PeekedSide = side;
        Raise(LayoutChange.Structure);
        return true;
    }

    /// <summary>Ends a peek; false when nothing was peeked.</summary>
    public bool EndPeek()
    {
        if (PeekedSide is null) return false;
        PeekedSide = null;
        Raise(LayoutChange.Structure);
        return true;
    }

    /// <summary>
    /// Something is laid over the Stage: a peeked zone (hover) or a sticky one (click while
    /// everything is collapsed). The one question repaint-on-motion asks, because those
    /// overlays are what show while the pointer crosses the Stage.
    /// </summary>
    public bool OverStage => PeekedSide is not null || _zones.Values.Any(zone => zone.Sticky);

    /// <summary>
    /// Esc's answer to overlays over the Stage: a peek ends, a sticky zone goes back to
    /// hidden; true when something was up (hot.md).
    /// </summary>
    public bool HideOverStage() => EndPeek() || DismissSticky();

    /// <summary>All back to hidden (pointer leaving the peeked zone, or Esc).</summary>
    public bool DismissSticky()
    {
        var dismissed = false;
        foreach (var zone in _zones.Values.Where(zone => zone.Sticky))
        {
            zone.Sticky = false;
            dismissed = true;
        }
        if (dismissed) Raise(LayoutChange.Structure);
        return dismissed;
    }

    // -------- presets --------

    /// <summary>Rebuilds the arrangement from a preset's tab-address shape.</summary>
    public void ApplyPreset(LayoutPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        foreach (var zone in _zones.Values) { zone.Root = null; zone.Collapsed = false; zone.Sticky = false; }
        _floating.Clear();
        _collapse = null;
        MaximizedGroupId = null;
        FocusedGroupId = null;
        foreach (var position in preset.Zones)
        {
            var zone = _zones[position.Side];
            zone.Size = position.Size;
            zone.Collapsed = position.Collapsed;
            var weights = new List<double>();
            foreach (var spec in position.Groups)
            {
                var group = new TabGroup(new GroupId(_shared.NextGroup++), spec.Role) { LinkGroup = spec.Link };
                foreach (var address in spec.Addresses)
                    group.TabList.Add(new Tab(new PanelId(_shared.NextPanel++), address));
                // A preset group shows its first tab.
                group.ActiveId = group.TabList.Count > 0 ? group.TabList[0].Id : null;
                if (group.TabList.Count > 0 || group.Role == GroupRole.Inspector)
                {
                    AppendToZone(position.Side, group);
                    // A weight is recorded only for a group that was actually appended, so the
                    // weights line up one-to-one with the split's children.
                    weights.Add(spec.Weight);
                }
            }
            // Weights are applied only when the zone ended up as a single split with one child per
            // weight. A zone holding one group has that group as its root and needs no weights.
            if (zone.Root is Split split && split.ChildList.Count == weights.Count)
            {
                var total = weights.Sum();
                for (var i = 0; i < weights.Count; i++)
                    split.SizeList[i] = weights[i] / total;
            }
        }
        RemoveEmptyGroups();
        FocusedGroupId = Groups.FirstOrDefault()?.Id;
        EnforceStageShare();
        Raise(LayoutChange.Structure);
    }

    // -------- integration --------

    /// <summary>Removes a tab from the layout and returns it intact, for dragging across windows.</summary>
    /// <remarks>
    /// A drag's Take is not a close: nothing lands in the closed-tab history.
    /// </remarks>
    internal Tab? Take(PanelId id)
    {
        if (!TryFind(id, out var group, out var index)) return null;
        var tab = group.TabList[index];
        Detach(group, index);
        tab.Preview = false;
        Raise(LayoutChange.Structure);
        return tab;
    }

    /// <summary>Puts a tab from another window into this one, at wherever the drop landed.</summary>
    internal void Put(Tab tab, TabPlace place)
    {
        TabGroup group;
        switch (place)
        {
            case TabPlace.InGroup(var target, var tabIndex) when Group(target) is { } into:
                group = into;
                Insert(group, tab, tabIndex);
                break;
            case TabPlace.Beside(var target, var edge) when Group(target) is { } beside && ZoneOf(target) is not null:
                group = NewGroupWith(tab);
                InsertBeside(beside, group, edge);
                break;
            case TabPlace.ZoneEdge(var side):
                group = NewGroupWith(tab);
                AppendToZone(side, group);
                break;
            case TabPlace.InZone(var side):
                group = FirstGroupIn(side) ?? AddGroup(side);
                Insert(group, tab, group.TabList.Count);
                break;
            case TabPlace.Floating(var bounds):
                group = AddFloating(bounds);
                Insert(group, tab, 0);
                break;
            default:
                group = TargetGroup();
                Insert(group, tab, group.TabList.Count);
                break;
        }
        Reveal(group);
        Raise(LayoutChange.Structure);
    }

    // -------- persistence --------

    /// <summary>The layout's saved form — everything a workspace writes out.</summary>
    public SavedLayout Save() => new(
        Sides.Select(side => new SavedZone(side, _zones[side].Size, _zones[side].Collapsed, SaveNode(_zones[side].Root))).ToList(),
        _floating.Select(floating => new SavedFloating(SaveGroup(floating.Group), floating.Bounds, floating.Collapsed, floating.Home)).ToList(),
        FocusedGroupId,
        MaximizedGroupId,
        _collapse is { } memory
            ? new(Sides.Where(side => memory.Zones[side]).ToList(),
                memory.Floating.Where(pair => pair.Value).Select(pair => pair.Key).ToList())
            : null);

    /// <summary>Rebuilds this layout from saved state (caller-supplied GroupIds remap through groupIds if given).</summary>
    internal void Restore(SavedLayout saved, Func<GroupId, GroupId>? groupIds = null)
    {
        // Without a map, saved group ids are used as they are.
        var map = groupIds ?? (id => id);
        foreach (var zone in _zones.Values) { zone.Root = null; zone.Collapsed = false; zone.Sticky = false; }
        foreach (var entry in saved.Zones)
        {
            var zone = _zones[entry.Side];
            zone.Size = entry.Size;
            zone.Root = RestoreNode(entry.Root, map);
            // A zone restored without content is never marked collapsed.
            zone.Collapsed = entry.Collapsed && zone.Root is not null;
        }
        _floating.Clear();
        foreach (var entry in saved.Floating)
        {
            var floating = new FloatingGroup(RestoreGroup(entry.Group, map), entry.Bounds) { Collapsed = entry.Collapsed, Home = entry.Home };
            _floating.Add(floating);
            // Floating bounds are clamped against the current window size, not the size they were
            // saved with.
            floating.Bounds = KeepReachable(floating.Bounds);
        }
        RemoveEmptyGroups();
        _collapse = saved.Collapse is { } collapse
            ? new(Sides.ToDictionary(side => side, collapse.Zones.Contains),
                _floating.ToDictionary(floating => floating.Group.Id, floating => collapse.Floating.Select(map).Contains(floating.Group.Id)))
            : null;
        PeekedSide = null;
        // A saved focus that no longer maps to a group falls back to the first group. A missing
        // maximized group is simply dropped.
        FocusedGroupId = saved.Focused is { } focused && Group(map(focused)) is not null
            ? map(focused)
            : Groups.FirstOrDefault()?.Id;
        MaximizedGroupId = saved.Maximized is { } maximized && Group(map(maximized)) is not null
            ? map(maximized)
            : null;
        // Enforcement is skipped while collapse-all is on, so the saved zone flags stay as they
        // were written.
        if (!CollapsedAll) EnforceStageShare();
        Raise(LayoutChange.Structure);
    }

    /// <summary>The highest group id a saved layout uses, so new ids can start past it.</summary>
    internal static int HighestGroup(SavedLayout saved) => saved.AllGroups.Select(group => group.Id.Value).DefaultIfEmpty(0).Max();

    private static SavedNode? SaveNode(LayoutNode? node) => node switch
    {
        TabGroup group => SaveGroup(group),
        Split split => new SavedSplit(split.Axis, split.ChildList.Select(child => SaveNode(child)!).ToList(), split.SizeList.ToArray()),
        _ => null,
    };

    private static SavedGroup SaveGroup(TabGroup group) =>
        new(group.Id, group.Role, group.TabList.Select(tab => new SavedTab(tab.Address, tab.Pinned, tab.Preview, tab.State)).ToList(),
            group.ActiveId is { } active ? Math.Max(0, group.IndexOf(active)) : 0, group.LinkGroup);

    private LayoutNode? RestoreNode(SavedNode? node, Func<GroupId, GroupId> map)
    {
        switch (node)
        {
            case SavedGroup group:
                return RestoreGroup(group, map);
            case SavedSplit saved:
                var split = new Split(saved.Axis);
                split.ChildList.AddRange(saved.Children.Select(child => RestoreNode(child, map)!));
                split.SizeList.AddRange(saved.Sizes);
                return split;
            default:
                return null;
        }
    }

    private TabGroup RestoreGroup(SavedGroup saved, Func<GroupId, GroupId> map)
    {
        var group = new TabGroup(map(saved.Id), saved.Role) { LinkGroup = saved.Link };
        foreach (var entry in saved.Tabs)
            group.TabList.Add(new Tab(new PanelId(_shared.NextPanel++), entry.Address) { Pinned = entry.Pinned, Preview = entry.Preview, State = entry.State });
        group.ActiveId = group.TabList.Count > 0
            ? group.TabList[Math.Clamp(saved.Active, 0, group.TabList.Count - 1)].Id
            : null;
        return group;
    }

    // -------- internals --------

    internal DateTimeOffset Now => _clock.GetUtcNow();

    private TabGroup NewGroupWith(Tab tab)
    {
        var group = new TabGroup(new GroupId(_shared.NextGroup++));
        group.TabList.Add(tab);
        group.ActiveId = tab.Id;
        return group;
    }

    private void Raise(LayoutChange change)
    {
        // A peek lasts while the zone is still collapsed: if colliding regions squeeze a
        // peeked zone back open, its peek ends with it.
        if (PeekedSide is { } peeked && !CanPeek(_zones[peeked]))
        {
            PeekedSide = null;
            change = LayoutChange.Structure;
        }
        // Geometry-only changes never alter which tab is shown, so the recent-tab list is left
        // alone for them.
        if (change != LayoutChange.Geometry) TrackRecent();
        Changed?.Invoke(change);
    }

    /// <summary>
    /// Keeps the most-recently-used list current after every change: finished tabs
    /// leave it, and the focused group's shown tab moves to the front.
    /// </summary>
    private void TrackRecent()
    {
        var present = Groups.SelectMany(group => group.TabList).Select(tab => tab.Id).ToList();
        _recent.RemoveAll(id => !present.Contains(id));
        if (FocusedGroupId is { } focused && Group(focused)?.ActiveId is { } active)
        {
            _recent.Remove(active);
            _recent.Insert(0, active);
        }
        // Tabs that have not been shown yet join at the back, so every open panel appears in the
        // list exactly once.
        foreach (var id in present) if (!_recent.Contains(id)) _recent.Add(id); // panels restored before history existed
    }

    /// <summary>
    /// Nothing can be peeked while a group is maximized.
    /// </summary>
    private bool CanPeek(Zone zone) => !zone.IsEmpty && zone.Collapsed && !zone.Sticky && MaximizedGroupId is null;

    private bool TryFind(PanelId id, out TabGroup group, out int index)
    {
        foreach (var candidate in Groups)
        {
            var at = candidate.IndexOf(id);
            if (at < 0) continue;
            group = candidate;
            index = at;
            return true;
        }
        // group is meaningful only when the method returns true.
        group = null!;
        index = -1;
        return false;
    }

    private TabGroup TargetGroup() =>
        FocusedGroupId is { } focused && Group(focused) is { } group
            ? group
            : FirstGroupIn(ZoneSide.Right) ?? Groups.FirstOrDefault() ?? AddGroup(ZoneSide.Right);

    private TabGroup? FirstGroupIn(ZoneSide side)
    {
        var groups = new List<TabGroup>();
        Collect(_zones[side].Root, groups);
        return groups.FirstOrDefault();
    }

    private TabGroup AddGroup(ZoneSide side, GroupRole role = GroupRole.None)
    {
        var group = new TabGroup(new GroupId(_shared.NextGroup++), role);
        AppendToZone(side, group);
        return group;
    }

    private TabGroup AddInspector()
    {
        var group = AddGroup(ZoneSide.Right, GroupRole.Inspector);
        // A new Inspector starts in link group A.
        group.LinkGroup = LinkGroup.A;
        return group;
    }

    private TabGroup AddFloating(LogicalRect bounds)
    {
        var group = new TabGroup(new GroupId(_shared.NextGroup++));
        var floating = new FloatingGroup(group, bounds);
        _floating.Add(floating);
        // The floating record is added before fitting, because the fit measures the Stage with
        // this group already in the layout.
        floating.Bounds = FitFloating(floating, bounds); // fit at creation
        return group;
    }

    private void AppendToZone(ZoneSide side, TabGroup group)
    {
        var zone = _zones[side];
        // A split in a zone always runs on the opposite axis to the zone, so the zone's groups sit
        // side by side across its strip.
        var axis = zone.IsVertical ? SplitAxis.Horizontal : SplitAxis.Vertical; // children stack ACROSS the strip
        if (zone.Root is null)
        {
            zone.Root = group;
            return;
        }
        // A new group joins the root split only when that split already runs along this axis.
        // Otherwise the old root and the new group become the two halves of a new split.
        if (zone.Root is Split same && same.Axis == axis)
        {
            var count = same.ChildList.Count;
            for (var i = 0; i < count; i++)
                same.SizeList[i] *= count / (count + 1.0); // admitting a member: smaller, not collapsed
            same.ChildList.Add(group);
            same.SizeList.Add(1.0 / (count + 1));
            return;
        }
        var split = new Split(axis);
        split.ChildList.Add(zone.Root);
        split.ChildList.Add(group);
        split.SizeList.Add(0.5);
        split.SizeList.Add(0.5);
        zone.Root = split;
    }

    private void InsertBeside(TabGroup target, TabGroup fresh, SplitEdge edge)
    {
        var zone = _zones[ZoneOf(target.Id)!.Value];
        // Left and Right edges put the two side by side (a horizontal split, as geometry places
        // it), and Top and Bottom stack them (vertical). Any other parent axis gets a fresh two-way
        // split put in place of the target.
        var axis = edge is SplitEdge.Left or SplitEdge.Right ? SplitAxis.Horizontal : SplitAxis.Vertical;
        var before = edge is SplitEdge.Left or SplitEdge.Top;
        var (parent, where) = ParentOf(zone.Root, target);
        if (parent is not null && parent.Axis == axis)
        {
            // The target gives up half its share to the newcomer, so the parent's total is
            // unchanged. A target at 0.6 becomes 0.3 and 0.3.
            var half = parent.SizeList[where] / 2;
            parent.SizeList[where] = half;
            var at = before ? where : where + 1;
            parent.ChildList.Insert(at, fresh);
            parent.SizeList.Insert(at, half);
        }
        else
        {
            var split = new Split(axis);
            split.ChildList.Add(before ? fresh : target);
            split.ChildList.Add(before ? target : fresh);
            split.SizeList.Add(0.5);
            split.SizeList.Add(0.5);
            // A null parent means the target is the zone's root itself.
            if (parent is null) zone.Root = split;
            else parent.ChildList[where] = split;
        }
    }

    private static (Split? Parent, int Index) ParentOf(LayoutNode? node, TabGroup group)
    {
        // The result is (null, -1) both when the group is the root and when it is absent.
        // InsertBeside treats either case as the root.
        if (node is not Split split) return (null, -1);
        for (var i = 0; i < split.ChildList.Count; i++)
        {
            if (ReferenceEquals(split.ChildList[i], group)) return (split, i);
            var (parent, index) = ParentOf(split.ChildList[i], group);
            if (parent is not null) return (parent, index);
        }
        return (null, -1);
    }

    // Pinned tabs keep the front of the strip, unpinned keep the rest: inserts clamp
    // into the tab's own end instead of refusing (if moving or pinning ever splits
    // the two runs apart, every later insert and the next pin repairs it).
    private void Insert(TabGroup group, Tab tab, int index, bool activate = true)
    {
        var pinnedCount = group.TabList.Count(other => other.Pinned);
        // The index is clamped into the tab's own run. With 2 pinned of 5 tabs, an unpinned tab
        // aimed at 0 lands at 2, and a pinned tab aimed at 9 lands at 2, the end of the pinned
        // run.
        var at = tab.Pinned ? Math.Clamp(index, 0, pinnedCount) : Math.Clamp(index, pinnedCount, group.TabList.Count);
        group.TabList.Insert(at, tab);
        // Even without activation, a group that had no shown tab shows the inserted one, so a
        // non-empty group always has an active tab.
        if (activate || group.ActiveId is null) group.ActiveId = tab.Id;
    }

    private void Reveal(TabGroup group)
    {
        FocusedGroupId = group.Id;
        if (MaximizedGroupId is { } maximized && maximized != group.Id)
            MaximizedGroupId = null;
        if (ZoneOf(group.Id) is { } side)
        {
            var zone = _zones[side];
            // While everything is collapsed, revealing a group leaves its zone hidden and shows it
            // as sticky over the Stage.
            if (CollapsedAll) { zone.Collapsed = true; zone.Sticky = true; } // stay hidden; show it over the Stage (hot.md)
            else if (zone.Collapsed) zone.Collapsed = false;
            EnforceStageShare(keep: side);
        }
        else if (FloatingOf(group.Id) is { } floating)
        {
            floating.Collapsed = false;
            _floating.Remove(floating);
            _floating.Add(floating); // raised to the top
            EnforceStageShare();
        }
    }

    private static bool Spared(Tab tab) => tab.Pinned || tab.Dirty;

    private void CloseAt(TabGroup group, int index)
    {
        var tab = group.TabList[index];
        var side = ZoneOf(group.Id);
        var floating = side is null ? FloatingOf(group.Id) : null;
        // The closed entry records the group, the slot, and either the side or the floating bounds
        // and home, so a reopen can find the same spot or rebuild a similar one.
        _shared.Push(new ClosedTab(tab.Address, tab.Pinned, new(group.Id, index, side, floating?.Bounds, floating?.Home, Window), Now));
        Detach(group, index);
    }

    private void Detach(TabGroup group, int index)
    {
        var tab = group.TabList[index];
        group.TabList.RemoveAt(index);
        if (group.ActiveId == tab.Id)
            group.ActiveId = group.TabList.Count == 0 ? null : group.TabList[Math.Min(index, group.TabList.Count - 1)].Id;
        // A group never stays empty: losing its last tab removes it from its zone or from the
        // floating list.
        if (group.TabList.Count == 0) RemoveGroup(group);
    }

    private void RemoveGroup(TabGroup group)
    {
        var side = ZoneOf(group.Id);
        if (side is { } zoneSide)
        {
            var zone = _zones[zoneSide];
            zone.Root = Without(zone.Root, group);
            if (zone.Root is null)
            {
                zone.Collapsed = false;
                zone.Sticky = false;
            }
        }
        else if (FloatingOf(group.Id) is { } floating)
        {
            _floating.Remove(floating);
        }
        if (MaximizedGroupId == group.Id) MaximizedGroupId = null;
        if (FocusedGroupId == group.Id)
        {
            // Focus prefers another group on the same side before falling back to the first group
            // anywhere. It becomes null only when no group is left.
            var inside = side is null ? null : Groups.FirstOrDefault(other => ZoneOf(other.Id) == side);
            FocusedGroupId = (inside ?? Groups.FirstOrDefault())?.Id;
        }
    }

    private void RemoveEmptyGroups()
    {
        foreach (var group in Groups.Where(group => group.TabList.Count == 0).ToList())
            RemoveGroup(group);
    }

    // -------- reconciliation --------

    private static LayoutNode? Without(LayoutNode? node, TabGroup group)
    {
        if (node is null || ReferenceEquals(node, group)) return null;
        if (node is not Split split) return node;
        // The loop runs backwards so RemoveAt does not shift children that have not been visited
        // yet. Each child's share is removed together with it, keeping both lists the same length.
        for (var i = split.ChildList.Count - 1; i >= 0; i--)
        {
            var kept = Without(split.ChildList[i], group);
            if (kept is null)
            {
                split.ChildList.RemoveAt(i);
                split.SizeList.RemoveAt(i);
            }
            else split.ChildList[i] = kept;
        }
        if (split.ChildList.Count == 0) return null;
        // A split left with one child is replaced by that child, so no single-member split
        // survives.
        if (split.ChildList.Count == 1) return split.ChildList[0];
        // The remaining shares are renormalized to sum to 1. Removing a 0.5 child from [0.25, 0.5,
        // 0.25] leaves [0.5, 0.5].
        var total = split.SizeList.Sum();
        for (var i = 0; i < split.SizeList.Count; i++)
            split.SizeList[i] /= total;
        return split;
    }

    private int CloseWhere(PanelId id, Func<int, int, bool> closes, bool activate)
    {
        if (!TryFind(id, out var group, out _)) return 0;
        var closed = 0;
        for (var index = group.TabList.Count - 1; index >= 0; index--)
        {
            // keep is re-read on each pass because closing a tab before the kept one moves it one
            // place left. The kept tab itself is never closed, so the group always survives.
            var keep = group.IndexOf(id);
            var tab = group.TabList[index];
            if (Spared(tab) || !closes(index, keep)) continue;
            CloseAt(group, index);
            closed++;
        }
        // The kept tab comes into view when asked to, or when the shown tab was closed.
        if (activate || group.ActiveId is not { } shown || group.IndexOf(shown) < 0)
        {
            group.ActiveId = id;
            FocusedGroupId = group.Id;
        }
        // With activate set, an event is raised even when nothing closed, because the kept tab may
        // have just become shown and focused.
        if (closed > 0 || activate) Raise(LayoutChange.Structure);
        return closed;
    }

    private static void Collect(LayoutNode? node, List<TabGroup> groups)
    {
        if (node is TabGroup group) groups.Add(group);
        else if (node is Split split)
            foreach (var child in split.ChildList)
                Collect(child, groups);
    }

    private static bool Contains(LayoutNode? node, GroupId id) => node switch
    {
        TabGroup group => group.Id == id,
        Split split => split.ChildList.Any(child => Contains(child, id)),
        _ => false,
    };

    /// <summary>
    /// Collapses zones (and, if still needed, floating groups) until the Stage has its minimum.
    /// Returns true when it had to intervene.
    /// </summary>
    private bool EnforceStageShare(ZoneSide? keep = null)
    {
        // Stage-maximized: Stage *is* the active group — zones collapse/restore
        // untouched; nothing here runs until the maximize ends.
        if (MaximizedGroupId is not null) return false;
        var squeezed = false;
        // Zones are given up in the order Top, Bottom, Left, Right. The kept side is left out here
        // and is tried only after every floating group has been collapsed.
        var shrinkable = Sides.Where(side => side != keep).OrderBy(side => side switch
        {
            ZoneSide.Top => 0,
            ZoneSide.Bottom => 1,
            ZoneSide.Left => 2,
            _ => 3,
        }).ToList();
        // The loop collapses one thing per pass and re-measures. The 1e-9 tolerance stops a share
        // that equals the minimum, apart from rounding, from collapsing anything more.
        while (Geometry.VisibleStageShare < Rules.MinimumStageShare - 1e-9)
        {
            var pick = shrinkable.Select(side => _zones[side]).FirstOrDefault(candidate => candidate.IsExpanded);
            if (pick is not null) { pick.Collapsed = true; squeezed = true; continue; }
            var floating = _floating.FirstOrDefault(candidate => !candidate.Collapsed);
            if (floating is not null) { floating.Collapsed = true; squeezed = true; continue; }
            // The zone the caller wanted kept goes last, but it still goes if nothing else can
            // free enough room.
            if (keep is { } side && _zones[side].IsExpanded)
            {
                _zones[side].Collapsed = true;
                squeezed = true;
                continue;
            }
            break; // no Stage overlap left, or nothing can compress further
        }
        return squeezed;
    }

    /// <summary>Keeps a floating group reachable: within its variable width, the header stays grabbable.</summary>
    private LogicalRect KeepReachable(LogicalRect bounds)
    {
        var statusTop = WindowSize.Height - Rules.StatusBarHeight;
        // Keeps at least 96 units of the group's width inside the window on either side. For width
        // 300 in a 1000-wide window, X is held to -204..904. The Math.Max keeps the upper bound
        // from falling below the lower one in a very narrow window, since Math.Clamp throws when
        // min exceeds max.
        var x = Math.Clamp(bounds.X, -(bounds.Width - 96), Math.Max(-(bounds.Width - 96), WindowSize.Width - 96));
        // The header must not go above the window top, nor below the top of the status bar minus
        // one header height. Math.Max(0, …) keeps the range valid when the window is shorter than
        // the status bar plus a header.
        var y = Math.Clamp(bounds.Y, 0, Math.Max(0, statusTop - Rules.FloatingHeaderHeight));
        return bounds with { X = x, Y = y };
    }

    /// <summary>
    /// Sizes a floating group as large as possible without squeezing the Stage below its
    /// minimum. When <paramref name="dragged"/> names the edge or corner being
    /// dragged, only the sides along that drag shrink — the opposite edge stays put, so a
    /// drag grows just the requested way instead of recentring. Without it (the
    /// bounds came whole) every side takes part.
    /// </summary>
    private LogicalRect FitFloating(FloatingGroup floating, LogicalRect requested, FrameEdges? dragged = null)
    {
        var min = Rules.MinimumFloating;
        // The window size is floored at the minimum so Math.Clamp always gets a valid range, even
        // in a window smaller than the minimum floating size.
        var maxW = Math.Max(min.Width, WindowSize.Width);
        var maxH = Math.Max(min.Height, WindowSize.Height - Rules.StatusBarHeight);
        var wanted = requested with
        {
            Width = Math.Clamp(requested.Width, min.Width, maxW),
            Height = Math.Clamp(requested.Height, min.Height, maxH),
        };
        var original = floating.Bounds;
        var horizontal = dragged is not { } e || (e & (FrameEdges.Left | FrameEdges.Right)) != 0;
        var vertical = dragged is not { } e2 || (e2 & (FrameEdges.Top | FrameEdges.Bottom)) != 0;
        LogicalRect At(double t) => KeepReachable(new(
            dragged is { } d && d.HasFlag(FrameEdges.Left) ? wanted.Right - (horizontal ? min.Width + (wanted.Width - min.Width) * t : wanted.Width) : wanted.X,
            dragged is { } d2 && d2.HasFlag(FrameEdges.Top) ? wanted.Bottom - (vertical ? min.Height + (wanted.Height - min.Height) * t : wanted.Height) : wanted.Y,
            horizontal ? min.Width + (wanted.Width - min.Width) * t : wanted.Width,
            vertical ? min.Height + (wanted.Height - min.Height) * t : wanted.Height));
        // Share measures the Stage with the candidate bounds temporarily written into the live
        // group, because Geometry reads the layout's current state.
        double Share(double t) { floating.Bounds = At(t); return Geometry.VisibleStageShare; }
        double factor;
        // A collapsed group shows only its header, so it keeps the full requested size without any
        // probing.
        if (floating.Collapsed || Share(1) >= Rules.MinimumStageShare - 1e-9)
            factor = 1; // nothing given up at all
        else
        {
            var low = 0.0;          // always acceptable — the minimum size
            var high = 1.0;         // known to squeeze the Stage below its minimum
            // t = 0 is the minimum size and t = 1 is the wanted size. Thirty halvings narrow the
            // factor to about one billionth. low only ever moves to a value that passed, so the
            // result never squeezes the Stage below its minimum.
            for (var step = 0; step < 30; step++) // bisection: the share is monotone in the factor
            {
                var mid = (low + high) / 2;
                if (Share(mid) >= Rules.MinimumStageShare - 1e-9) low = mid;
                else high = mid;
            }
            factor = low;
        }
        // Puts the real bounds back after probing, so the caller decides whether to apply the
        // result and whether to raise a change.
        floating.Bounds = original;
        return At(factor);
    }

    private sealed record CollapseMemory(Dictionary<ZoneSide, bool> Zones, Dictionary<GroupId, bool> Floating);
}
