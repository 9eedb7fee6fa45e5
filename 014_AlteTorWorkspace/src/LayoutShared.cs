/*
 * Mutable state shared across a layout: next panel and group numbers starting at 1, and closed
 * entries kept most recent first and capped at closedLimit, skipping tabs from Temporary windows.
 */
namespace AlteTor.Workspace;

using System.Collections.Generic;

internal sealed class LayoutShared(int closedLimit)
{
    public int NextPanel { get; set; } = 1;
    public int NextGroup { get; set; } = 1;
    public List<ClosedEntry> Closed { get; } = [];
    public HashSet<WindowId> Temporary { get; } = [];

    public void Push(ClosedEntry entry)
    {
        if (entry is ClosedTab tab && Temporary.Contains(tab.Place.Window))
        {
            return;
        }
        Closed.Insert(0, entry);
        if (Closed.Count > closedLimit)
        {
            Closed.RemoveRange(closedLimit, Closed.Count - closedLimit);
        }
    }
}
