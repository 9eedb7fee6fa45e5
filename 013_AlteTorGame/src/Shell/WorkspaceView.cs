using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.Game.Shell.Panels;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// Lays the pure <see cref="WindowLayout"/> out as live panels and keeps them in
/// sync as it changes.
///
/// <para>
/// Groups are reconciled with the layout rather than rebuilt: dragging changes
/// the model, and rebuilding would drop the pointer trackers feeding that drag.
/// A sash moved through a container width therefore stays coherent — groups
/// repaint in place instead of being discarded and recreated.
/// </para>
/// </summary>
public partial class WorkspaceView : Control
{
    private const float Margin = 4f;
    private const float Thickness = 8f;

    private readonly Control _dock = new();
    private readonly Control _floating = new();
    private readonly BackBufferCopy _copy = new();

    private readonly Dictionary<GroupId, GroupView> _groups = new();
    private readonly Dictionary<ZoneSide, ZoneHandleView> _handles = new();
    private readonly Dictionary<GroupId, FloatingChip> _chips = new();
    private readonly List<SashView> _sashes = new();

    private ShellContext _shell = null!;

    /// <summary>The peeked side, so a change is detected before the slide starts.</summary>
    private ZoneSide? _peeked;

    /// <summary>
    /// One shared progress drives the collapsed groups, the peek and its
    /// dividers together — they must move as a unit, not three tweens that drift.
    /// At 1 the layout is at rest.
    /// </summary>
    private float _slideProgress = 1f;
    private Tween? _slide;

    public IReadOnlyDictionary<GroupId, GroupView> Groups => _groups;
    public IReadOnlyDictionary<ZoneSide, ZoneHandleView> Handles => _handles;
    public IReadOnlyDictionary<GroupId, FloatingChip> Chips => _chips;
    public IReadOnlyList<SashView> Sashes => _sashes;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "Workspace";
        SetAnchorsPreset(LayoutPreset.FullRect);
        // A wheel over empty workspace must reach the camera below, not vanish
        // into a layer that never handled it.
        MouseFilter = MouseFilterEnum.Ignore;

        _dock.Name = "Dock";
        _dock.SetAnchorsPreset(LayoutPreset.FullRect);
        _dock.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_dock);

        // The peek needs the already-drawn shell behind the panels.
        _copy.Name = "BlurCopy";
        // Sitting between the dock and the floating layer, the copy holds what the dock drew but
        // no floating group.
        _copy.CopyMode = BackBufferCopy.CopyModeEnum.Viewport;
        AddChild(_copy);

        _floating.Name = "Floating";
        _floating.SetAnchorsPreset(LayoutPreset.FullRect);
        _floating.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_floating);
    }

    public TabView? TabOf(PanelId id)
    {
        foreach (var group in _groups.Values)
        {
            // The first group holding the tab wins, in dictionary order.
            if (group.Strip.TabOf(id) is { } tab) return tab;
        }

        return null;
    }

    public PanelView? PanelOf(PanelId id)
    {
        foreach (var group in _groups.Values)
        {
            if (group.PanelOf(id) is PanelView panel) return panel;
        }

        return null;
    }

    /// <summary>
    /// Every group view drawn in the stack, bottom-most first, so the last entry
    /// is what the pointer sees — the order the interaction hit testing walks.
    /// </summary>
    public void Stacked(List<GroupView> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        Collect(_dock, into);
        Collect(_floating, into);
    }

    private static void Collect(Control layer, List<GroupView> into)
    {
        for (var index = 0; index < layer.GetChildCount(); index++)
        {
            // Hidden views are excluded, so a group without a rect is never a hit-test candidate.
            if (layer.GetChild(index) is GroupView group && group.Visible && !group.IsQueuedForDeletion())
            {
                into.Add(group);
            }
        }
    }

    public SashView? SashOf(ZoneSide side) =>
        _sashes.FirstOrDefault(sash => sash.Side == side);

    /// <summary>
    /// Builds everything from scratch.
    /// </summary>
    public void Rebuild()
    {
        foreach (var control in _groups.Values.Cast<Control>()
                     .Concat(_handles.Values).Concat(_chips.Values))
        {
            // Detaching at once keeps freed views out of the layers while Sync builds their
            // replacements in the same frame.
            control.GetParent()?.RemoveChild(control);
            control.QueueFree();
        }

        _groups.Clear();
        _handles.Clear();
        _chips.Clear();
        Sync();
    }

    public void Sync()
    {
        var layout = _shell.Layout;
        var present = new HashSet<GroupId>();

        foreach (var group in layout.Groups)
        {
            present.Add(group.Id);

            if (!_groups.TryGetValue(group.Id, out var view))
            {
                view = new GroupView();
                view.Build(_shell, group.Id);
                _groups[group.Id] = view;
            }

            var floating = layout.FloatingOf(group.Id) is not null;
            var zone = layout.ZoneOf(group.Id);
            var placement = (floating, zone) switch
            {
                _ when layout.MaximizedGroupId == group.Id => GroupPlacement.Maximized,
                (true, _) => GroupPlacement.Floating,
                (false, not null) when layout.PeekedSide == zone => GroupPlacement.Peek,
                (false, not null) when layout.Zone(zone.Value).Collapsed => GroupPlacement.Sticky,
                (false, _) => GroupPlacement.Docked,
            };

            // Re-parenting is what moves a group between the dock and the
            // floating layer.
            var layer = floating ? _floating : _dock;
            // Moving the same node keeps its state, so a drag in progress survives the move
            // between layers.
            if (view.GetParent() != layer)
            {
                view.GetParent()?.RemoveChild(view);
                layer.AddChild(view);
            }

            view.Sync(group, placement, zone, layout.FocusedGroupId == group.Id);
        }

        // The snapshot lets entries be removed while the loop runs.
        foreach (var (id, view) in _groups.ToList())
        {
            if (!present.Contains(id))
            {
                _groups.Remove(id);
                // QueueFree leaves the view as a child until the frame ends, which is why Collect
                // skips views queued for deletion.
                view.QueueFree();
            }
        }

        // A last child receives the pointer over anything beneath it.
        foreach (var floating in layout.Floating)
        {
            if (_groups.TryGetValue(floating.Group.Id, out var view) && view.GetParent() == _floating)
            {
                // Views are raised in layout order, so the last floating entry ends up on top.
                _floating.MoveChild(view, -1);
            }
        }

        SyncHandles();
        SyncChips();
        SyncSashes();

        SyncSlide(layout.PeekedSide);
        Place();
    }

    /// <summary>
    /// Places every live group from the current geometry, without rebuilding —
    /// a resize and a sash drag both only need the rects repositioned.
    /// </summary>
    public void Place()
    {
        var layout = _shell.Layout;
        var geometry = layout.Geometry;

        foreach (var (id, view) in _groups)
        {
            LogicalRect? rect = null;
            // While a group is maximized, every other group gets no rect and is hidden.
            if (geometry.Maximized is { } maximized && layout.MaximizedGroupId == id)
            {
                rect = maximized;
            }
            else if (geometry.Maximized is null)
            {
                if (geometry.Groups.TryGetValue(id, out var docked))
                {
                    rect = docked;
                }
                else
                {
                    foreach (var (floatingId, bounds) in geometry.Floating)
                    {
                        // If an id appears more than once, the last match wins.
                        if (floatingId == id) rect = bounds;
                    }
                }
            }

            // A collapsed group is not hidden — it must be on screen when the
            // peek slides it over what is already drawn.
            view.Visible = rect is not null;
            if (rect is { } placed)
            {
                view.Position = new Vector2((float)placed.X, (float)placed.Y);
                view.Size = new Vector2((float)placed.Width, (float)placed.Height);
            }
        }

        foreach (var (side, handle) in _handles)
        {
            // Handles are hidden while a group is maximized, even when the geometry has a rect for
            // them.
            if (geometry.Handles.TryGetValue(side, out var rect) && geometry.Maximized is null)
            {
                handle.Visible = true;
                handle.Position = new Vector2((float)rect.X, (float)rect.Y);
                handle.Size = new Vector2((float)rect.Width, (float)rect.Height);
            }
            else
            {
                handle.Visible = false;
            }
        }

        foreach (var (id, chip) in _chips)
        {
            // A chip whose group is no longer floating falls back to the default rect at the
            // origin.
            var rect = layout.FloatingOf(id)?.Bounds ?? default;
            chip.Visible = geometry.Maximized is null;
            chip.Position = new Vector2((float)rect.X, (float)rect.Y);
        }

        PlaceSashes(geometry);
        SlidePeek(layout, geometry);
    }

    /// <summary>
    /// Animates the whole peek as one unit. Groups and dividers are only
    /// offset for the brief swing; their clicks still fall on the rects the
    /// layout computed, so the offset never becomes two hit owners.
    /// </summary>
    private void SyncSlide(ZoneSide? peeked)
    {
        // Repeated syncs with the same peeked side must not restart a slide that is already
        // running.
        if (peeked == _peeked) return;
        _peeked = peeked;

        _slide?.Kill();
        _slide = null;
        // Progress is reset before the early return, so a cancelled slide or one that is not
        // animated snaps to rest instead of freezing part-way.
        _slideProgress = 1f;

        var duration = _shell.Spec.Duration(120);
        // With no peek, a zero duration, or a view outside the tree, the band is placed at rest
        // with no animation.
        if (peeked is null || duration <= 0 || !IsInsideTree()) return;

        _slideProgress = 0f;
        _slide = CreateTween();
        _slide.TweenMethod(Callable.From<float>(SetSlide), 0f, 1f, duration)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Steps the shared slide progress and repositions everything.
    /// </summary>
    private void SetSlide(float progress)
    {
        _slideProgress = progress;
        // Every tween step runs a full Place, so the slide stays consistent with any geometry
        // change made during the swing.
        Place();
    }

    /// <summary>
    /// Shifts the peeked band plus its dividers. The peek overlays the already
    /// drawn shell and must not displace the ordinary split groups.
    /// </summary>
    private void SlidePeek(WindowLayout layout, LayoutGeometry geometry)
    {
        if (_slideProgress >= 1f || layout.PeekedSide is not { } side ||
            !geometry.Zones.TryGetValue(side, out var band)) return;

        // Progress 0 pushes the band a full band width out toward its own edge, and 1 leaves it at
        // rest. A left band 300 wide at progress 0.5 is shifted by -150.
        var remaining = 1f - _slideProgress;
        var offset = side switch
        {
            ZoneSide.Left => new Vector2(-(float)band.Width * remaining, 0),
            ZoneSide.Right => new Vector2((float)band.Width * remaining, 0),
            ZoneSide.Top => new Vector2(0, -(float)band.Height * remaining),
            _ => new Vector2(0, (float)band.Height * remaining),
        };

        var bandRect = new Rect2((float)band.X, (float)band.Y, (float)band.Width, (float)band.Height);

        foreach (var (id, view) in _groups)
        {
            // Place has just reset every placed group from the geometry, so the offset is added
            // once per step and does not build up across tween ticks.
            if (layout.ZoneOf(id) == side) view.Position += offset;
        }

        // A generic sash below the band would otherwise stay behind as a seam.
        foreach (var sash in _sashes)
        {
            // Only a sash whose centre lies inside the band moves with it, which covers the zone's
            // own edge sash and its inner dividers.
            if (sash.Visible && bandRect.HasPoint(sash.GetRect().GetCenter()))
            {
                sash.Position += offset;
            }
        }
    }

    /// <summary>
    /// Handles live in the same layer as docked groups, in the zone's own rect,
    /// so a peek is a handle swapped for its band rather than an overlay.
    /// </summary>
    private void SyncHandles()
    {
        var layout = _shell.Layout;

        foreach (var zone in layout.Zones)
        {
            // An empty zone gets no handle even when it is collapsed.
            var wanted = !zone.IsEmpty && zone.Collapsed;

            if (wanted && !_handles.ContainsKey(zone.Side))
            {
                var handle = new ZoneHandleView();
                handle.Build(_shell, zone.Side);
                _dock.AddChild(handle);
                _handles[zone.Side] = handle;
            }
            else if (!wanted && _handles.Remove(zone.Side, out var gone))
            {
                gone.QueueFree();
            }

            if (!wanted) continue;

            var tabs = layout.Groups.Where(group => layout.ZoneOf(group.Id) == zone.Side)
                .SelectMany(group => group.Tabs).ToList();
            _handles[zone.Side].Sync(tabs);

            // A later child would win the pointer where the rects overlap.
            _dock.MoveChild(_handles[zone.Side], 0);
        }
    }

    private void SyncChips()
    {
        var layout = _shell.Layout;
        var wanted = layout.Floating.Where(floating => floating.Collapsed).Select(floating => floating.Group.Id)
            .ToHashSet();

        foreach (var (id, chip) in _chips.ToList())
        {
            if (!wanted.Contains(id))
            {
                _chips.Remove(id);
                chip.QueueFree();
            }
        }

        foreach (var id in wanted)
        {
            if (!_chips.TryGetValue(id, out var chip))
            {
                chip = new FloatingChip();
                chip.Build(_shell, id);
                _floating.AddChild(chip);
                _chips[id] = chip;
            }

            if (layout.Group(id) is { } group) chip.Sync(group);
        }
    }

    private void SyncSashes()
    {
        // Sashes are recreated on every Sync rather than reconciled like groups.
        foreach (var sash in _sashes) sash.QueueFree();
        _sashes.Clear();

        var layout = _shell.Layout;
        // Maximized: there is no split to resize.
        if (layout.MaximizedGroupId is not null) return;

        foreach (var zone in layout.Zones)
        {
            if (zone.IsExpanded)
            {
                var sash = new SashView();
                sash.BuildForZone(_shell, zone.Side);
                _dock.AddChild(sash);
                _sashes.Add(sash);
            }

            // Only expanded, sticky or peeked zones get inner dividers. A plain collapsed zone has
            // nothing to drag.
            if (zone.IsExpanded || zone.Sticky || layout.PeekedSide == zone.Side)
            {
                AddDividers(zone.Root);
            }
        }
    }

    private void AddDividers(LayoutNode node)
    {
        if (node is not Split split) return;

        // A split with n children gets n - 1 dividers. One with a single child gets none.
        for (int index = 0; index + 1 < split.Children.Count; index++)
        {
            var sash = new SashView();
            sash.BuildForSplit(_shell, split, index);
            _dock.AddChild(sash);
            _sashes.Add(sash);
        }

        // Nested splits get their own dividers, each tied to its own split.
        foreach (var child in split.Children) AddDividers(child);
    }

    private void PlaceSashes(LayoutGeometry geometry)
    {
        foreach (var sash in _sashes)
        {
            if (sash.Side is { } side && geometry.Zones.TryGetValue(side, out var zone))
            {
                var rect = side switch
                {
                    ZoneSide.Left => new Rect2((float)zone.Right - Margin, (float)zone.Y, Thickness, (float)zone.Height),
                    ZoneSide.Right => new Rect2((float)zone.X - Margin, (float)zone.Y, Thickness, (float)zone.Height),
                    ZoneSide.Top => new Rect2((float)zone.X, (float)zone.Bottom - Margin, (float)zone.Width, Thickness),
                    _ => new Rect2((float)zone.X, (float)zone.Y - Margin, (float)zone.Width, Thickness),
                };
                sash.Position = rect.Position;
                sash.Size = rect.Size;
                sash.Visible = true;
                continue;
            }

            // The drag math needs the split's own rect, not one child's.
            if (sash.Divider is { } divider && SplitRect(geometry, divider.Split) is { } splitRect)
            {
                // Offsets count everything up to this divider, exactly what the
                // drag math reads back.
                double before = 0;
                // The divider sits after child Index, so the sum covers children 0 through Index.
                // For example, sizes 0.25, 0.5, 0.25 with Index 1 give 0.75, and on a split 800
                // wide at X 0 the line falls at 600.
                for (int index = 0; index <= divider.Index; index++) before += divider.Split.Sizes[index];

                if (divider.Split.Axis == SplitAxis.Horizontal)
                {
                    var lineX = splitRect.X + (splitRect.Width * before);
                    // Margin is half of Thickness, so the 8-wide sash is centred on the line. In
                    // that example it spans 596 to 604.
                    sash.Position = new Vector2((float)lineX - Margin, (float)splitRect.Y);
                    sash.Size = new Vector2(Thickness, (float)splitRect.Height);
                    sash.SplitLength = (float)splitRect.Width;
                }
                else
                {
                    var lineY = splitRect.Y + (splitRect.Height * before);
                    sash.Position = new Vector2((float)splitRect.X, (float)lineY - Margin);
                    sash.Size = new Vector2((float)splitRect.Width, Thickness);
                    sash.SplitLength = (float)splitRect.Height;
                }
                sash.Visible = true;
                continue;
            }

            sash.Visible = false;
        }
    }

    /// <summary>
    /// The rect a split occupies, derived from its members — the layout places
    /// panels, not splits, so the container rect is not stored anywhere.
    /// </summary>
    private static LogicalRect? SplitRect(LayoutGeometry geometry, Split split)
    {
        var rects = new List<LogicalRect>();
        Collect(split, geometry, rects);
        // Null means no member of the split has a rect, which hides that split's dividers.
        if (rects.Count == 0) return null;

        var left = rects.Min(rect => rect.X);
        var top = rects.Min(rect => rect.Y);
        var right = rects.Max(rect => rect.Right);
        var bottom = rects.Max(rect => rect.Bottom);
        // Deliberately not flooring these at 1: a near-zero extent is a legal
        // collapse, and a fake minimum would make the drag math disagree with
        // the geometry.
        return new LogicalRect(left, top, right - left, bottom - top);
    }

    private static void Collect(LayoutNode node, LayoutGeometry geometry, List<LogicalRect> rects)
    {
        switch (node)
        {
            case TabGroup group when geometry.Groups.TryGetValue(group.Id, out var rect):
                rects.Add(rect);
                break;
            case Split nested:
                foreach (var child in nested.Children) Collect(child, geometry, rects);
                break;
        }
    }
}
