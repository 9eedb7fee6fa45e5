using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>
/// The tab switcher. It steps through recently used tabs and lists tabs
/// rather than panels.
/// </summary>
public sealed class TabSwitcher
{
    private IReadOnlyList<PanelId> _items = [];

    public bool Open { get; private set; }
    public IReadOnlyList<PanelId> Items => _items;

    /// <summary>The highlighted entry.</summary>
    public int Selected { get; private set; }

    /// <summary>
    /// One press of tab. The first press starts on the next entry, or on the
    /// last one going back; with one tab open nothing opens. Every press after
    /// that moves the selection.
    /// </summary>
    public void Step(IReadOnlyList<PanelId> recent, bool back)
    {
        ArgumentNullException.ThrowIfNull(recent);
        if (!Open)
        {
            // With fewer than two tabs the switcher stays closed, so every later press lands here
            // again.
            if (recent.Count < 2)
                return;
            // Entries are copied so that changes to the recent list don't shift them while the
            // switcher is open.
            _items = [.. recent];
            Open = true;
            // Forward starts at index 1 and back at the last index, so four tabs going back start
            // on 3.
            Selected = back ? _items.Count - 1 : 1;
            return;
        }

        var count = _items.Count;
        // The C# remainder keeps the sign of the dividend, so count is added before the second
        // modulo. Going back from 0 with 4 entries gives (-1 % 4 + 4) % 4 = 3.
        Selected = ((Selected + (back ? -1 : 1)) % count + count) % count;
    }

    public void Select(int index)
    {
        // An index out of range, or any index while closed, is ignored.
        if (Open && index >= 0 && index < _items.Count)
            Selected = index;
    }

    /// <summary>The tab the switcher selects, or nothing if it was not open.</summary>
    public PanelId? Commit()
    {
        if (!Open)
            return null;
        // While open, Selected always lies within _items, because Step wraps it and Select checks
        // bounds.
        var chosen = _items[Selected];
        Close();
        return chosen;
    }

    public void Cancel() => Close();

    private void Close()
    {
        Open = false;
        _items = [];
        Selected = 0;
    }
}
