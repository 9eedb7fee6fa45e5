using System.Text.Json;
using AlteTor.App.Feedback;
using AlteTor.Workspace;

namespace AlteTor.App.Admin.Inbox;

/// <summary>One extra window from a place file, already laid out — opened beside the host window.</summary>
public sealed record ReplayWindow(string Source, SavedLayout Layout, StageSetting Stage,
                                  StagePlace? StageAt, SelectionPlace? Selection);

/// <summary>
/// A place file's full recording, rebuilt as workspaces.
/// </summary>
/// <remarks>
/// The host takes the first recorded window; the rest are replayed beside it (§9.10). Only panels the host ships can
/// be rebuilt — the rest are counted in <see cref="Skipped"/> and left untouched rather than guessed at.
/// </remarks>
public sealed record ReplayPlan(IReadOnlyList<ReplayWindow> Windows, IReadOnlyList<string> Skipped);

/// <summary>Rebuilds a place file's recording (§9.10).</summary>
public static class PlaceReplay
{
    /// <summary>The replayable windows of a recording, or <see langword="null"/> if it holds no window at all.</summary>
    public static ReplayPlan? Of(string placeJson)
    {
        ArgumentNullException.ThrowIfNull(placeJson);

        FeedbackPlace? place;
        // Malformed JSON gives null, as a recording with no windows does.
        try { place = JsonSerializer.Deserialize(placeJson, FeedbackJson.Default.FeedbackPlace); }
        catch (JsonException) { return null; }

        var windows = place?.Windows;
        // A list of only null entries passes here and yields a plan with no windows.
        if (windows is not { Count: > 0 }) return null;

        var skipped = new List<string>();
        // Shared across windows so group ids stay unique in the whole plan.
        var groups = new Dictionary<string, GroupId>();
        var replay = new List<ReplayWindow>();
        foreach (var window in windows.Where(static window => window is not null))
        {
            // Only the first stage entry naming this window is used, and an unknown stage name
            // becomes None.
            replay.Add(new ReplayWindow(window.Id, Layout(window, groups, skipped),
                                        Enum.TryParse(window.Stage, true, out StageSetting stage) ? stage : StageSetting.None,
                                        place.Stages?.FirstOrDefault(at => at.Window == window.Id),
                                        place.Selection?.Window == window.Id ? place.Selection : null));
        }

        return new ReplayPlan(replay, skipped);
    }

    private static SavedLayout Layout(WindowPlace window, Dictionary<string, GroupId> groups, List<string> skipped)
    {
        var zones = (window.Zones ?? []).Select(zone =>
            {
                if (!Enum.TryParse(zone.Side, true, out ZoneSide side)) return null;
                return new SavedZone(side, zone.Size, zone.Collapsed, Node(zone.Root, groups, skipped));
            })
            .Where(zone => zone?.Root is not null)
            .GroupBy(zone => zone!.Side)
            .Select(same => same.First()!) // one per edge, first wins
            .ToList();

        var floating = (window.Floating ?? [])
            .Select(entry => Group(entry.Group, groups, skipped) is { } group
                ? new SavedFloating(group, new LogicalRect(entry.X, entry.Y, entry.Width, entry.Height),
                                    entry.Collapsed, Home: null) // a pop-back is a layout move, not state
                : null)
            .OfType<SavedFloating>()
            .ToList();

        return new SavedLayout(zones, floating,
                               Known(window.FocusedGroup, groups), Known(window.MaximizedGroup, groups),
                               Collapse: null);
    }

    private static GroupId? Known(string? id, Dictionary<string, GroupId> groups)
        => id is not null && groups.TryGetValue(id, out var group) ? group : null;

    private static SavedNode? Node(NodePlace? node, Dictionary<string, GroupId> groups, List<string> skipped)
    {
        if (node?.Group is { } leaf) return Group(leaf, groups, skipped);

        if (node?.Children is not { } children || !Enum.TryParse(node.Axis, true, out SplitAxis axis)) return null;

        var built = new List<(SavedNode Node, double Size)>();
        for (var index = 0; index < children.Count; index++)
        {
            var child = Node(children[index], groups, skipped);
            if (child is null) continue;
            // Sizes follow the recorded child index, so a dropped child takes its size with it; a
            // missing or non-positive size counts as 1.
            var size = node.Sizes is { } sizes && index < sizes.Count ? sizes[index] : 1;
            built.Add((child, size > 0 ? size : 1));
        }

        // A split with one surviving child collapses to that child; with none, the node
        // disappears.
        if (built.Count <= 1) return built.Count == 1 ? built[0].Node : null;

        // a split keeps its ratios as fractions; a place file ships sizes as-is
        var total = built.Sum(child => child.Size);
        // For sizes 2 and 6 the ratios are 0.25 and 0.75.
        return new SavedSplit(axis, built.Select(child => child.Node).ToArray(), built.Select(child => child.Size / total).ToArray());
    }

    private static SavedGroup? Group(GroupPlace? group, Dictionary<string, GroupId> groups, List<string> skipped)
    {
        if (group?.Tabs is not { } tabs) return null;

        var built = new List<SavedTab>();
        foreach (var tab in tabs.Where(static tab => tab is not null))
        {
            if (PanelAddress.TryParse(tab.Address, out var address))
                built.Add(new SavedTab(address, tab.Pinned, tab.Preview, State: null));
            else
                skipped.Add(tab.Address ?? "");
        }

        // An empty group returns before taking an id, so numbering counts only groups actually
        // built.
        if (built.Count == 0) return null;

        // the codec contract: pinned tabs lead, in order, and active indexes the saved list
        built = [.. built.Where(tab => tab.Pinned), .. built.Where(tab => !tab.Pinned)];

        var id = new GroupId(groups.Count + 1);
        // Ids count up from 1; a group with no recorded id is keyed by its own id text, and a
        // repeated id keeps the latest group.
        groups[group.Id ?? id.ToString()] = id;

        // Matched after reordering, so the index fits the saved list; no match falls back to the
        // first tab.
        var active = built.FindIndex(tab => tab.Address.ToString() == group.Active);
        return new SavedGroup(id,
                              string.Equals(group.Role, "inspector", StringComparison.OrdinalIgnoreCase)
                                  ? GroupRole.Inspector : GroupRole.None,
                              built, Math.Max(0, active), LinkGroup.None);
    }
}
