using AlteTor.Api.Planner;

namespace AlteTor.App.Planner;

/// <summary>One row of the sketch: what the part is, how deep, the path it is keyed by, and whether
/// it is open.</summary>
public sealed record PlanRow(PlanNode Node, int Depth, string Path, bool Open)
{
    public bool HasInputs => Node.Inputs.Count > 0;

    /// <summary>A row that names a recipe and a building and is not a cycle.</summary>
    public bool ShowsWork =>
        Node is { Recipe: not null, Building: not null } && Node.Leaf != PlanLeaf.Cycle;

    /// <summary>Only a row that shows its work, with more than one route to choose from, offers a
    /// switch.</summary>
    public bool CanSwitchRoute => ShowsWork && Node.Routes.Count > 1;
}

/// <summary>The tree as rows for the sketch to draw in one pass — hidden subtrees simply absent,
/// siblings kept together, so hiding a level tightens the lines instead of collapsing them in
/// place.</summary>
public static class PlanTree
{
    /// <summary>Walks the chain once, stopping at closed nodes. The root starts open and everything
    /// below it starts closed; a path in <paramref name="toggled"/> flips its node.</summary>
    public static IReadOnlyList<PlanRow> Rows(PlanNode root, IReadOnlySet<string> toggled)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(toggled);
        var rows = new List<PlanRow>();
        // The root's path is its item alone. Each child adds "/" and its own item, so two siblings
        // with the same item share a path and open or close together.
        Add(rows, root, 0, root.Item, toggled);
        return rows;
    }

    private static void Add(
        List<PlanRow> rows, PlanNode node, int depth, string path, IReadOnlySet<string> toggled)
    {
        // The comparison reads as (depth == 0) != toggled. The root is open unless toggled, and
        // every other node is closed unless toggled. A node with no inputs never opens, whatever
        // the toggle says.
        var open = node.Inputs.Count > 0 && depth == 0 != toggled.Contains(path);
        rows.Add(new PlanRow(node, depth, path, open));
        // A closed node gives no rows for anything below it.
        if (!open) return;

        foreach (var input in node.Inputs)
            Add(rows, input, depth + 1, path + "/" + input.Item, toggled);
    }
}
