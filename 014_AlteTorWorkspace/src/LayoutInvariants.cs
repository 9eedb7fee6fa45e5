/*
 * Walks a layout tree and reports each broken split rule through the problem callback instead of
 * throwing, so one walk can report several problems; where only labels the messages.
 */
namespace AlteTor.Workspace;

/// <summary>Rules a <see cref="WindowLayout"/> keeps by construction (docs/40-layout.md), as a checkable predicate (docs/46).</summary>
public static class LayoutInvariants
{
    private static void CheckNode(LayoutNode node, string where, Action<string> problem)
    {
        // Only splits carry rules here; a tab group or any other node ends the walk at that
        // branch.
        if (node is not Split split)
        {
            return;
        }

        if (split.Children.Count < 2)
        {
            problem($"a split in the {where} has fewer than two children");
        }

        if (split.Sizes.Count != split.Children.Count)
        {
            problem($"a split in the {where} has {split.Sizes.Count} sizes for {split.Children.Count} children");
        }

        // The sum is compared within 1e-6 because shares are doubles; a zero or negative share
        // gets the same message.
        if (Math.Abs(split.Sizes.Sum() - 1) > 1e-6 || split.Sizes.Any(size => size <= 0))
        {
            problem($"a split in the {where} has sizes that do not add up to 1");
        }

        foreach (var child in split.Children)
        {
            if (child is Split childSplit && childSplit.Axis == split.Axis)
            {
                problem($"a split in the {where} nests a split on the same axis");
            }

            CheckNode(child, where, problem);
        }
    }
}
